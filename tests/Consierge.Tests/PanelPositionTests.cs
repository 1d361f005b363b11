/*
 * Tests trace PanelPosition.Clamp through edge pull-back, choosing among screens, broken-rect
 * fallback, shrinking and the empty screen list.
 */
namespace Consierge.Tests;

public class PanelPositionTests
{
    static readonly PixelRect Left = new(0, 0, 1920, 1040);
    static readonly PixelRect Right = new(1920, 0, 1280, 984);

    /// <summary>
    /// 1560 is 1920-360 and 800 is 1040-240, the furthest origins that keep the panel on screen.
    /// </summary>
    [Fact]
    public void PullsAPanelPastTheEdgeBackIn()
        => Assert.Equal(new PixelRect(1560, 800, 360, 240), PanelPosition.Clamp(new(1800, 900, 360, 240), [Left]));

    [Fact]
    public void PlacesThePanelOnTheScreenNearestItsCentre()
    {
        // The centre (3180,1020) is 36 px below Right but 1260 px from Left, so Right wins, and
        // 2840=3200-360 and 744=984-240.
        Assert.Equal(new PixelRect(2840, 744, 360, 240), PanelPosition.Clamp(new(3000, 900, 360, 240), [Left, Right]));
        Assert.Equal(new PixelRect(1920, 0, 360, 240), PanelPosition.Clamp(new(1900, -50, 360, 240), [Left, Right]));
    }

    [Theory]
    [InlineData(double.NaN, 0, 360, 240)]
    [InlineData(0, double.PositiveInfinity, 360, 240)]
    [InlineData(500, 500, 0, 240)]
    [InlineData(500, 500, 360, -1)]
    public void AStoredBrokenRectFallsBackToTheFirstScreen(double x, double y, double width, double height)
        => Assert.Equal(new PixelRect(1920, 0, 360, 240), PanelPosition.Clamp(new(x, y, width, height), [Right, Left]));

    [Fact]
    public void ShrinksAPanelLargerThanItsScreen()
        => Assert.Equal(new PixelRect(1920, 0, 1280, 984), PanelPosition.Clamp(new(1900, 10, 1500, 1200), [Right]));

    [Fact]
    public void WithoutScreensThePanelIsUnchanged()
    {
        var panel = new PixelRect(double.NaN, 5, -1, 7);
        Assert.Equal(panel, PanelPosition.Clamp(panel, []));
    }
}
