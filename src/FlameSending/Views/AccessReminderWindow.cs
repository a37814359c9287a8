/*
 * Shows a small borderless, topmost notice in the bottom-right corner of the work area telling the
 * user that hotkeys need sign-in or a subscription, and raises events when the user picks the
 * account action or exits. Callers set the text with SetState or SetTrialExpired before showing
 * it. SetTrialExpired also sets a flag and relabels OK, so that pressing OK raises ExitRequested
 * after closing. ShowActivated is off, and extra extended window styles plus a message hook are
 * applied once the native handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using FlameSending.Services;

namespace FlameSending.Views;

public sealed class AccessReminderWindow : Window
{
    private readonly TextBlock message;
    private readonly Button action;
    private readonly Button ok;
    /// <summary>
    /// Set only by SetTrialExpired and cleared by SetState; it decides whether OK also raises
    /// ExitRequested.
    /// </summary>
    private bool expired;

    public event Action? ExitRequested;
    public event Action? AccountRequested;

    public AccessReminderWindow()
    {
        message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,16) };
        action = new Button { MinWidth = 100, Margin = new Thickness(8,0,0,0) };
        ok = new Button { Content = "OK", MinWidth = 65 };
        Title = "ShuFlow notification";
        Width = 370;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(17, 24, 20));
        Foreground = Brushes.White;
        var root = new StackPanel { Margin = new Thickness(18) };
        var close = new Button { Content = "×", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Width = 28 };
        close.Click += (_, _) => Close();
        root.Children.Add(close); root.Children.Add(message);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Close runs before the event is raised, so handlers see the notice already closed; with
        // expired false, OK only dismisses it.
        ok.Click += (_, _) => { Close(); if (expired) ExitRequested?.Invoke(); };
        action.Click += (_, _) => { Close(); AccountRequested?.Invoke(); };
        row.Children.Add(ok); row.Children.Add(action); root.Children.Add(row); Content = root;
        // The native handle exists only from SourceInitialized on, so styles and the hook are
        // attached here; the current extended style is read and ORed so its existing bits are
        // kept.
        SourceInitialized += (_, _) => { var handle = new WindowInteropHelper(this).Handle; SetWindowLongPtr(handle, -20, GetWindowLongPtr(handle, -20) | 0x08000000 | 0x00000080); HwndSource.FromHwnd(handle)!.AddHook(NoActivate); };
        // Placement waits for ContentRendered because ActualWidth and ActualHeight are known only
        // after layout; e.g. with a work area right edge of 1920 and ActualWidth 370, Left becomes
        // 1920 - 370 - 16 = 1534.
        ContentRendered += (_, _) => { var work = SystemParameters.WorkArea; Left = work.Right - ActualWidth - 16; Top = work.Bottom - ActualHeight - 16; };
    }

    public void SetState(bool signedIn, bool russian)
    {
        expired = false;
        ok.Content = "OK";
        // signedIn true means the subscription is what is missing, false means sign-in is missing;
        // the non-russian branches use literal English text instead of localization keys.
        message.Text = russian ? signedIn ? LocalizationService.Current["UI.aad5f9d924b0"] : LocalizationService.Current["UI.c4d43ed15f02"] : signedIn ? "An active subscription is required to insert text" : "Sign in to use hotkeys";
        action.Content = russian ? signedIn ? LocalizationService.Current["UI.659ad690ef24"] : LocalizationService.Current["Sign in"] : signedIn ? "Renew" : "Sign in";
    }

    public void SetTrialExpired(bool russian)
    {
        expired = true;
        message.Text = LocalizationService.Current["Trial ended\n\nYour free 3 days have ended. Subscribe to continue using hotkeys."];
        action.Content = LocalizationService.Current["Subscribe"]; ok.Content = LocalizationService.Current["Exit"];
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern long GetWindowLongPtr(nint h,int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern long SetWindowLongPtr(nint h,int index,long value);
    /// <summary>
    /// Answers only message 0x0021 itself, marking it handled and returning 3; every other message
    /// returns 0 with handled left false, so WPF processes it normally.
    /// </summary>
    private static nint NoActivate(nint h, int msg, nint w, nint l, ref bool handled) { if (msg == 0x0021) { handled = true; return 3; } return 0; }
}
