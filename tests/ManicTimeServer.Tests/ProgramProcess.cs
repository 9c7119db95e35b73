/*
 * Runs the built server DLL with dotnet as a child process. It first writes a settings file into
 * the test output folder that points the server at a new temporary data folder and port 0, and
 * turns off the version check. Standard output and standard error are gathered into one locked
 * list that WaitForLine, WaitForExit and the tests read. Interrupt and Terminate send signals
 * through kill, and Dispose kills the process tree and deletes the data folder.
 */
using System.Diagnostics;

namespace ManicTimeServer.Tests;

/// <summary>
/// The built server run as a user runs it (dotnet ManicTimeServer.dll), from this test's output folder, with a
/// settings file there that points it at a temporary data folder and a free port.
/// </summary>
public sealed class ProgramProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    private readonly string _dataDir = Directory.CreateTempSubdirectory("mts-").FullName;

    public string DataDir => _dataDir;

    public ProgramProcess(params string[] args)
    {
        // JsonConvert.ToString quotes and escapes the path, so backslashes in it still give valid
        // JSON.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ManicTimeServerSettings.json"),
            $$"""{ "paths": { "dataDir": {{Newtonsoft.Json.JsonConvert.ToString(_dataDir)}} }, "web": { "host": { "portNumber": 0 } }, "automaticVersionCheck": { "enabled": false } }""");
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ManicTimeServer.dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        _process = Process.Start(startInfo);
        // These handlers run on reader threads, hence the lock; a null Data marks the end of the
        // stream.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string[] Lines
    {
        get { lock (_lines) return _lines.ToArray(); }
    }

    public int WaitForExit()
    {
        // After the timed wait succeeds, the untimed WaitForExit also waits for the redirected
        // output to be fully read, so Lines is complete.
        if (!_process.WaitForExit(60_000))
            throw new TimeoutException("The server did not exit: " + string.Join(Environment.NewLine, Lines));
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public string WaitForLine(Func<string, bool> match)
    {
        var stopwatch = Stopwatch.StartNew();
        // Polls every 100 ms for up to 60 s, and gives up early once the process has exited.
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(60))
        {
            var line = Lines.FirstOrDefault(match);
            if (line != null)
                return line;
            if (_process.HasExited)
                break;
            Thread.Sleep(100);
        }
        // Waiting for exit drains the remaining output, so the exception message lists every line
        // that was printed.
        if (_process.HasExited)
            _process.WaitForExit();
        throw new TimeoutException("No such line (exit " + (_process.HasExited ? _process.ExitCode : "-") + ") in: " + string.Join(Environment.NewLine, Lines));
    }

    /// <summary>What Ctrl+C sends.</summary>
    public void Interrupt()
    {
        // Sends SIGINT through the Unix kill command; on a Unix system this is the same signal as
        // Ctrl+C.
        Process.Start("kill", new[] { "-INT", _process.Id.ToString() }).WaitForExit();
    }

    /// <summary>What a service manager or `kill` sends.</summary>
    public void Terminate()
    {
        Process.Start("kill", new[] { "-TERM", _process.Id.ToString() }).WaitForExit();
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not just the dotnet host.
        if (!_process.HasExited)
            _process.Kill(true);
        _process.Dispose();
        Directory.Delete(_dataDir, true);
    }
}
