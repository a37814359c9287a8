using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FlameSending.Views;

/// <summary>The robot illustration's place in the layout; its art is not part of this repository.</summary>
public sealed class RobotHero : FrameworkElement
{
    public bool IsVoiceHero { get; set; }
}

/// <summary>Stacks a grid's columns into rows while the grid is narrower than its breakpoint.</summary>
public static class ResponsiveGrid
{
    /// <summary>
    /// For grids whose children all sit in row 0: while narrow, each child moves to column 0 and
    /// to the row numbered as its column was, spanning the width; wide again, the row gives the
    /// column back.
    /// </summary>
    public static void SetBreakpoint(Grid grid, double width)
    {
        bool narrow = false;
        grid.SizeChanged += (_, e) =>
        {
            if (narrow == e.NewSize.Width < width) return;
            narrow = !narrow;
            var columns = grid.ColumnDefinitions.Count;
            grid.RowDefinitions.Clear();
            if (narrow) for (var i = 0; i < columns; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foreach (UIElement child in grid.Children)
            {
                if (narrow) { Grid.SetRow(child, Grid.GetColumn(child)); Grid.SetColumn(child, 0); }
                else { Grid.SetColumn(child, Grid.GetRow(child)); Grid.SetRow(child, 0); }
                Grid.SetColumnSpan(child, narrow ? Math.Max(1, columns) : 1);
            }
        };
    }
}

/// <summary>The navigation buttons' state, for their styles to read.</summary>
public static class NavigationState
{
    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.RegisterAttached("IsCompact", typeof(bool), typeof(NavigationState), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(NavigationState), new PropertyMetadata(false));

    public static bool GetIsCompact(DependencyObject element) => (bool)element.GetValue(IsCompactProperty);
    public static void SetIsCompact(DependencyObject element, bool value) => element.SetValue(IsCompactProperty, value);
    public static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject element, bool value) => element.SetValue(IsActiveProperty, value);
}

/// <summary>
/// Keeps a borderless window, when maximised, inside its monitor's work area instead of over the
/// taskbar.
/// </summary>
public static class ShellWindowBounds
{
    [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MinMaxInfo { public NativePoint Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    public static void Attach(Window window) => window.SourceInitialized += (_, _) =>
        HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(Hook);

    /// <summary>WM_GETMINMAXINFO (0x24): the maximised size and place become the work area's.</summary>
    private static nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != 0x24) return 0;
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // MONITOR_DEFAULTTONEAREST is 2.
        if (!GetMonitorInfo(MonitorFromWindow(window, 2), ref info)) return 0;
        var limits = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        limits.MaxPosition = new NativePoint { X = info.Work.Left - info.Monitor.Left, Y = info.Work.Top - info.Monitor.Top };
        limits.MaxSize = new NativePoint { X = info.Work.Right - info.Work.Left, Y = info.Work.Bottom - info.Work.Top };
        Marshal.StructureToPtr(limits, lParam, false);
        return 0;
    }
}
