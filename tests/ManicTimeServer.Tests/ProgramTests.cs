/*
 * Runs the built server as a separate process. It checks that SIGINT and SIGTERM each stop it with
 * exit code 0 and a "stopped" line, that -setup serves its page and Blazor script until
 * interrupted, and that -install is refused off Windows with a JSON error line.
 */
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

public class ProgramTests
{
    [Fact]
    public void CtrlCStopsTheServer()
    {
        using var program = new ProgramProcess();
        // The signal is sent only after this prompt appears, once the server has finished
        // starting.
        program.WaitForLine(l => l == "Press Ctrl+C to stop.");

        program.Interrupt();

        Assert.Equal(0, program.WaitForExit());
        Assert.Contains(program.Lines, l => l.StartsWith("ManicTime Server ") && l.EndsWith(" stopped."));
    }

    [Fact]
    public void SigTermStopsTheServer()
    {
        using var program = new ProgramProcess();
        program.WaitForLine(l => l == "Press Ctrl+C to stop.");

        program.Terminate();

        Assert.Equal(0, program.WaitForExit());
        Assert.Contains(program.Lines, l => l.StartsWith("ManicTime Server ") && l.EndsWith(" stopped."));
    }

    [Fact]
    public async Task SetupServesItsFirstPageAndItsScriptsUntilCtrlC()
    {
        using var program = new ProgramProcess("-setup");
        // The setup address is the last space-separated word of that line.
        using var client = new HttpClient { BaseAddress = new Uri(program.WaitForLine(l => l.StartsWith("ManicTime Server Setup: ")).Split(' ').Last()) };

        Assert.Contains("<title>", await client.GetStringAsync(""));
        Assert.Contains("Blazor", await client.GetStringAsync("_framework/blazor.web.js"));

        program.Interrupt();
        Assert.Equal(0, program.WaitForExit());
    }

    [Fact]
    public void InstallIsRefusedOffWindowsInJsonLines()
    {
        using var program = new ProgramProcess("-install", "-consoleOutputFormat", "json");

        var exitCode = program.WaitForExit();

        // With the JSON output format the error is the only line starting with "{"; Single fails
        // if there are none or several.
        var error = JObject.Parse(program.Lines.Single(l => l.StartsWith("{")));
        Assert.NotEqual(0, exitCode);
        Assert.Equal("Error", (string)error["type"]);
        Assert.Equal("Install is supported only on Windows", (string)error["text"]);
    }
}
