/*
 * Fits a panel rectangle onto the screen nearest its centre by first shrinking it to that screen's
 * size and then clamping its origin inside it.
 */
namespace Consierge;

public readonly record struct PixelRect(double X, double Y, double Width, double Height);

public static class PanelPosition
{
    public static PixelRect Clamp(PixelRect panel, IReadOnlyList<PixelRect> screens)
    {
        if (screens.Count == 0) return panel;
        // Non-finite coordinates or a non-positive size are replaced by a 360x240 rect at the
        // first screen's origin.
        if (!double.IsFinite(panel.X) || !double.IsFinite(panel.Y) ||
            !double.IsFinite(panel.Width) || !double.IsFinite(panel.Height) ||
            panel.Width <= 0 || panel.Height <= 0)
            panel = new PixelRect(screens[0].X, screens[0].Y, 360, 240);
        var home = screens.OrderBy(s => Distance(panel, s)).First();
        // Shrinking first keeps each clamp's upper bound at or above its lower bound, which
        // Math.Clamp requires.
        var w = Math.Min(panel.Width, home.Width);
        var h = Math.Min(panel.Height, home.Height);
        return new PixelRect(Math.Clamp(panel.X, home.X, home.X + home.Width - w),
            Math.Clamp(panel.Y, home.Y, home.Y + home.Height - h), w, h);
    }
    /// <summary>
    /// Squared distance from the panel centre to the closest point of s, which is zero when the
    /// centre lies inside s.
    /// </summary>
    internal static double Distance(PixelRect p, PixelRect s)
    {
        var cx = Math.Clamp(p.X + p.Width / 2, s.X, s.X + s.Width);
        var cy = Math.Clamp(p.Y + p.Height / 2, s.Y, s.Y + s.Height);
        return Math.Pow(p.X + p.Width / 2 - cx, 2) + Math.Pow(p.Y + p.Height / 2 - cy, 2);
    }
}
