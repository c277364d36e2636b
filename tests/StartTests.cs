using Xunit;

namespace Tests;

public sealed class StartTests : Play
{
    [Fact]
    public void PluginLoads()
    {
        Assert.Contains("Loading [R.E.P.O. Client Tools 0.0.1]", Host.StartOutput);
        Assert.Contains("Show nearby player names", Run("key F4"));
    }
}
