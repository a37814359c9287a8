/*
 * Draws a decorative, non-interactive tinted background. It is designed in a fixed 600×220 unit
 * space and scaled to the element's actual size. Every kind gets a dot grid and twelve Bézier
 * strands, and Kind selects an extra overlay. Opacity pulses whenever the element is visible and
 * client-area animation is enabled. All brushes derive from UiPalette.Primary with varying alpha.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FlameSending.Views;

public sealed class FlowArtwork : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any Kind change trigger a fresh OnRender.
    /// </summary>
    public static readonly DependencyProperty KindProperty=DependencyProperty.Register(nameof(Kind),typeof(string),typeof(FlowArtwork),new FrameworkPropertyMetadata("Wave",FrameworkPropertyMetadataOptions.AffectsRender)); public string Kind{get=>(string)GetValue(KindProperty);set=>SetValue(KindProperty,value);}
    public FlowArtwork(){IsHitTestVisible=false;CacheMode=new BitmapCache();Loaded+=(_,_)=>Animate();IsVisibleChanged+=(_,_)=>Animate();Unloaded+=(_,_)=>BeginAnimation(OpacityProperty,null);}
    /// <summary>
    /// Reads the base (non-animated) opacity so repeated calls don't compound. With base 1 it
    /// pulses between 0.45 and 1, 1.1 s each way.
    /// </summary>
    private void Animate(){double from=(double)GetAnimationBaseValue(OpacityProperty);BeginAnimation(OpacityProperty,null);if(IsVisible && SystemParameters.ClientAreaAnimation)BeginAnimation(OpacityProperty,new DoubleAnimation(from*.45,from,TimeSpan.FromSeconds(1.1)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}});}
    /// <summary>
    /// Builds and freezes a new brush on every call, keeping the primary RGB and replacing its
    /// alpha.
    /// </summary>
    private static SolidColorBrush B(int alpha){Color c=UiPalette.Primary;var b=new SolidColorBrush(Color.FromArgb((byte)alpha,c.R,c.G,c.B));b.Freeze();return b;}
    protected override void OnRender(DrawingContext dc)
    {
        // Both pushes are undone by the two pops at the end. For example, a 1200×440 element gives
        // scale 2,2.
        if(ActualWidth<=0||ActualHeight<=0)return;dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));dc.PushTransform(new ScaleTransform(ActualWidth/600,ActualHeight/220));
        // Dots sit on a 13×14 grid, and points where (x+y)%3==0 are brighter. For example,
        // (120,10) gives 130%3=1, so that dot is faint.
        for(int x=120;x<590;x+=13)for(int y=10;y<215;y+=14)dc.DrawEllipse(B((x+y)%3==0?85:34),null,new Point(x,y),.7,.7);
        // Strand 0 gets the strong, thicker pen. The other strands' control points shift with i so
        // they fan out.
        for(int i=0;i<12;i++){var g=new StreamGeometry();using(var c=g.Open()){c.BeginFigure(new Point(-40,125+i*2),false,false);c.BezierTo(new Point(90,240-i*2),new Point(130,-70+i*4),new Point(265,80+i*2),true,false);c.BezierTo(new Point(410,245-i*3),new Point(440,-75+i*6),new Point(650,35+i*5),true,false);}dc.DrawGeometry(null,new Pen(B(i==0?190:34),i==0?1.4:.65),g);}
        // Comparison is case-sensitive. The default "Wave" or any unmatched value draws no
        // overlay.
        if(Kind=="Logo")
        {
            // This extra scale around (410,130) is popped at the end of the Logo branch.
            dc.PushTransform(new ScaleTransform(1.25,1.08,410,130));var glow=new RadialGradientBrush(B(85).Color,Colors.Transparent);dc.DrawEllipse(glow,null,new Point(410,130),165,95);
            foreach(int layer in new[]{0,1,2})dc.DrawEllipse(B(10),new Pen(B(layer==1?160:85),1),new Point(410,175),95+layer*22,22+layer*8);
            dc.DrawGeometry(new LinearGradientBrush(B(77).Color,B(13).Color,30),new Pen(B(176),1.2),Geometry.Parse("M350,52 L380,35 475,62 475,167 449,185 350,157 Z"));
            // Stroking the same outline wide-faint then narrower builds a soft halo before the
            // fill.
            var handle=Geometry.Parse("M350,52 L449,80 449,185 350,157 Z"); dc.DrawGeometry(null,new Pen(B(8),13),handle);dc.DrawGeometry(null,new Pen(B(34),5),handle);
            dc.DrawGeometry(new LinearGradientBrush(B(71).Color,B(3).Color,90),new Pen(B(222),1.4),handle);
            dc.DrawGeometry(null,new Pen(B(89),1),Geometry.Parse("M360,61 L438,84 438,172 360,150 Z M449,80 L475,62"));
            var ft=new FormattedText("S",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI Semibold"),54,B(255),VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft,new Point(382,87));dc.DrawRectangle(new LinearGradientBrush(Colors.Transparent,B(128).Color,0),null,new Rect(395,0,2,180));dc.Pop();
        }
        else if(Kind=="Voice")for(int i=0;i<58;i++){double amp=7+44*Math.Exp(-Math.Pow((i-29)/15.0,2))*(.25+Math.Abs(Math.Sin(i*.53)));dc.DrawLine(new Pen(B(85),1.5),new Point(165+i*7,110-amp),new Point(165+i*7,110+amp));}
        else if(Kind=="Messages"){dc.DrawGeometry(B(31),new Pen(B(119),1),Geometry.Parse("M255,105 L535,35 535,95 255,165 Z M290,183 L560,113 560,164 290,224 Z"));dc.DrawLine(new Pen(B(170),3),new Point(275,125),new Point(480,73));dc.DrawLine(new Pen(B(85),3),new Point(310,198),new Point(485,153));}
        // Pops the scale, then the clip.
        dc.Pop();dc.Pop();
    }
}
