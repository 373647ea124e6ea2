using System.Diagnostics;
using VellaRen.Core;

namespace VellaRen.Tests;

public class CheckProgramTests
{
    private static (string Output, int Code) Check(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VellaRen.Check.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output.Trim(), process.ExitCode);
    }

    [Fact]
    public void BadCallAndUnknownServicePrintEmptyListAndExitTwo()
    {
        Assert.Equal(("[]", 2), Check("--services"));
        Assert.Equal(("[]", 2), Check("--services", "discord,nosuch"));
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
