using VellaRen.Core;

namespace VellaRen.Tests;

public class CheckProgramTests
{
    [Fact]
    public void BadCallPrintsNothingAndUnknownServicePrintsEmptyListBothExitTwo()
    {
        Assert.Equal(("", 2), Temp.Run("VellaRen.Check", "--services"));
        Assert.Equal(("[]", 2), Temp.Run("VellaRen.Check", "--services", "discord,nosuch"));
    }

    [Fact]
    public async Task ProbePassesAndFailsAgainstLocalServer()
    {
        using var server = new LocalHttp();
        var outcomes = await new ProbeRunner().RunCustomAsync(
            [new("up", "Up", [], [server.Url("/ok")], []), new("down", "Down", [], [server.Url("/missing")], [])], null, CancellationToken.None, 2);
        Assert.True(outcomes[0].Success);
        Assert.Equal(2, outcomes[0].Passed);
        Assert.False(outcomes[1].Success);
        Assert.Equal("Service returned HTTP 404", outcomes[1].Error);
    }
}
