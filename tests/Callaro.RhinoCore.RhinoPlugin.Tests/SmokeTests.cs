using Rhino.Runtime;
using Xunit;

public class PluginLoadTests
{
    [Fact]
    public void PluginLoadsAndRegistersItsCommands()
    {
        PluginHost.Load();
        Assert.Contains("XRStart", StandInHost.CommandNames);
    }
}
