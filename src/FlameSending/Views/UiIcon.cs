/*
 * Draws one named line icon, chosen by Kind from a static geometry table and stroked with round
 * caps and joins but never filled. Paths lie in a 24-unit square. OnRender maps a 26-unit box onto
 * the element's actual size with a one-unit offset, which leaves a margin so strokes on the edges
 * are not cut off. All three properties affect rendering, so changing any of them redraws the
 * icon. Stroke follows the Accent resource unless a value is given.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FlameSending.Views;

public sealed class UiIcon : FrameworkElement
{
    /// <summary>
    /// Unknown or null kinds render the About icon, so that key must stay in Icons.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(string), typeof(UiIcon), new FrameworkPropertyMetadata("Home", FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The Turquoise default is replaced in OnInitialized by a reference to the Accent resource
    /// when nothing else has set Stroke.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(UiIcon), new FrameworkPropertyMetadata(Brushes.Turquoise, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Thickness is in icon grid units, so it scales with the element; at 52 pixels wide, 1.7 draws
    /// about 3.4 pixels.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(UiIcon), new FrameworkPropertyMetadata(1.7, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    /// <summary>
    /// Builds a gear from 32 vertices around (12,12), spaced PI/16 apart and starting half a step
    /// before straight up. Vertices where i % 4 is 1 or 2 sit on the 10.5 tooth radius and the rest
    /// on the 8 root radius, which gives 8 teeth. A circle of radius 4 forms the hub, and the group
    /// is frozen so the static instance can be shared.
    /// </summary>
    private static Geometry SidebarGear()
    {
        var gear = new StreamGeometry();
        using (var c = gear.Open())
            for (int i = 0; i < 32; i++)
            {
                double angle = ((i - 0.5) * Math.PI / 16) - Math.PI / 2;
                double radius = i % 4 is 1 or 2 ? 10.5 : 8;
                var point = new Point(12 + radius * Math.Cos(angle), 12 + radius * Math.Sin(angle));
                // The first vertex opens a closed figure, so the last LineTo is joined back to it.
                if (i == 0) c.BeginFigure(point, true, true);
                else c.LineTo(point, true, false);
            }
        var group = new GeometryGroup();
        group.Children.Add(gear);
        group.Children.Add(new EllipseGeometry(new Point(12, 12), 4, 4));
        group.Freeze();
        return group;
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Only a default Stroke is replaced; a local, style or template value is kept, and the
        // dynamic reference follows later changes to Accent.
        if (DependencyPropertyHelper.GetValueSource(this, StrokeProperty).BaseValueSource == BaseValueSource.Default)
            SetResourceReference(StrokeProperty, "Accent");
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A null Kind becomes the empty string, which is not a key, so the About icon is drawn.
        var geometry = Icons.TryGetValue(Kind ?? "", out var value) ? value : Icons["About"];
        // For a 52 by 52 element the scale is 2, and after the one-unit shift a path point (0,0)
        // lands at (2,2) and (24,24) lands at (50,50).
        dc.PushTransform(new ScaleTransform(ActualWidth / 26, ActualHeight / 26));
        dc.PushTransform(new TranslateTransform(1, 1));
        dc.DrawGeometry(null, new Pen(Stroke, StrokeThickness)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
        }, geometry);
        // Pops the translate and then the scale, matching the two pushes in reverse order.
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Static table keyed by Kind, with coordinates kept within the 0 to 24 grid that OnRender maps
    /// to the element; because the shapes are only stroked, closed shapes draw as outlines.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Icons = new()
    {
        ["Home"] = Geometry.Parse("M2,11 L12,2 22,11 M5,10 L5,22 10,22 10,15 15,15 15,22 20,22 20,10"),
        ["Library"] = Geometry.Parse("M2,3 L10,3 12,5 14,3 22,3 22,21 14,21 12,23 10,21 2,21 Z M12,5 L12,23 M5,7 L9,7 M5,11 L9,11 M15,7 L19,7 M15,11 L19,11"),
        ["Shortcuts"] = Geometry.Parse("M5,3 L19,3 Q23,3 23,7 L23,15 Q23,19 19,19 L9,19 3,23 4,18 Q1,17 1,14 L1,7 Q1,3 5,3 M7,10 L8,10 M12,10 L13,10 M17,10 L18,10"),
        ["Voice"] = Geometry.Parse("M9,3 Q9,0 12,0 Q15,0 15,3 L15,12 Q15,15 12,15 Q9,15 9,12 Z M5,10 L5,12 Q5,19 12,19 Q19,19 19,12 L19,10 M12,19 L12,24 M8,24 L16,24"),
        ["Profiles"] = Geometry.Parse("M8,5 A4,4 0 1 0 16,5 A4,4 0 1 0 8,5 M3,23 L3,18 Q3,12 12,12 Q21,12 21,18 L21,23 Z"),
        ["SidebarSettings"] = SidebarGear(),
        ["Settings"] = Geometry.Parse("M9,1 L15,1 16,5 20,5 23,10 20,13 21,17 16,21 13,19 9,22 4,19 5,15 1,12 3,7 7,7 Z M8,12 A4,4 0 1 0 16,12 A4,4 0 1 0 8,12"),
        ["Statistics"] = Geometry.Parse("M3,23 L3,14 6,14 6,23 Z M11,23 L11,7 14,7 14,23 Z M19,23 L19,1 22,1 22,23 Z"),
        ["About"] = Geometry.Parse("M1,12 A11,11 0 1 0 23,12 A11,11 0 1 0 1,12 M12,10 L12,18 M12,5 L12,6"),
        ["Keyboard"] = Geometry.Parse("M2,4 L22,4 22,20 2,20 Z M5,8 L7,8 M10,8 L12,8 M15,8 L17,8 M5,12 L7,12 M10,12 L12,12 M15,12 L17,12 M6,16 L18,16"),
        ["Lock"] = Geometry.Parse("M6,10 L6,6 Q6,0 12,0 Q18,0 18,6 L18,10 M3,10 L21,10 21,24 3,24 Z M12,15 L12,19"),
        ["Bolt"] = Geometry.Parse("M14,0 L4,14 11,14 9,24 21,9 13,9 Z"),
        ["Search"] = Geometry.Parse("M2,9 A7,7 0 1 0 16,9 A7,7 0 1 0 2,9 M14,15 L23,24"),
        ["Globe"] = Geometry.Parse("M1,12 A11,11 0 1 0 23,12 A11,11 0 1 0 1,12 M1,12 L23,12 M3,6 L21,6 M3,18 L21,18 M12,1 Q3,12 12,23 Q21,12 12,1 Z"),
        ["Arrow"] = Geometry.Parse("M8,3 L17,12 8,21"),
        ["Document"] = Geometry.Parse("M5,1 L15,1 21,7 21,23 5,23 Z M15,1 L15,7 21,7 M8,12 L17,12 M8,17 L17,17"),
        ["Plus"] = Geometry.Parse("M12,2 L12,22 M2,12 L22,12"),
        ["Calendar"] = Geometry.Parse("M3,5 L21,5 21,22 3,22 Z M3,10 L21,10 M7,2 L7,7 M17,2 L17,7 M7,14 L10,14 M14,14 L17,14 M7,18 L10,18 M14,18 L17,18"),
        ["Clock"] = Geometry.Parse("M1,12 A11,11 0 1 0 23,12 A11,11 0 1 0 1,12 M12,5 L12,12 18,15"),
        ["Check"] = Geometry.Parse("M3,12 L9,19 22,4")
    };
}
