using Xunit;
namespace IslandTools.Tests;
public class SmokeTest : HostTest
{
    [Fact]
    public void Paints()
    {
        OpenMine();
        Map(MelsaNex.UiKit.Custom.UiPointerKind.Move, 3, 5);
        Assert.Contains("Tile 3,5", Screen);
    }
}
