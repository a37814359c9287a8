using System.Windows;

namespace FlameSending.Views;

/// <summary>The radial menu's sector rule: sector 0 at the top, then clockwise.</summary>
public static class RadialGeometry
{
    /// <summary>The hub inside this share of the radius cancels, like a point outside the circle.</summary>
    public const double Hub = 0.3;

    public static int Hit(Point fromCentre, double radius, int sectors) => Sector(fromCentre.X, fromCentre.Y, radius, sectors);

    /// <summary>
    /// The sector under a point given from the centre (y down), or -1 in the hub, outside the
    /// radius or with no sectors. Each sector is centred on its direction, so with 4 sectors
    /// straight up is 0, right is 1, down 2 and left 3.
    /// </summary>
    public static int Sector(double x, double y, double radius, int sectors)
    {
        var distance = Math.Sqrt(x * x + y * y);
        if (sectors <= 0 || distance < radius * Hub || distance > radius) return -1;
        var degrees = (Math.Atan2(x, -y) * 180 / Math.PI + 360) % 360;
        return (int)((degrees + 180.0 / sectors) / (360.0 / sectors)) % sectors;
    }
}
