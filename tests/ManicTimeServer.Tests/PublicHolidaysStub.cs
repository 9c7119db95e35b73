/*
 * Starts the Python script with port 0 and takes its URL from the first line of its output.
 * Dispose kills the script and waits for it to exit.
 */
using System.Diagnostics;

namespace ManicTimeServer.Tests;

/// <summary>stubs/public_holidays.py on a free port of 127.0.0.1.</summary>
public sealed class PublicHolidaysStub : IDisposable
{
    private readonly Process _process;

    public PublicHolidaysStub()
    {
        var repositoryDir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until a folder holding stubs/public_holidays.py is
        // found.
        while (!File.Exists(Path.Combine(repositoryDir.FullName, "stubs", "public_holidays.py")))
            repositoryDir = repositoryDir.Parent;
        _process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(repositoryDir.FullName, "stubs", "public_holidays.py"), "--port", "0" }, RedirectStandardOutput = true });
        // ReadLine blocks until the script prints its "Listening on" line; removing that prefix
        // leaves the URL.
        Url = _process.StandardOutput.ReadLine()!.Replace("Listening on ", "");
    }

    public string Url { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
