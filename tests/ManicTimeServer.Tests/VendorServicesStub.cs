/*
 * Runs the Python vendor-services stub as a child process for the tests, passing it port 0 and a
 * fresh temporary reports folder, and reads its URL from the first line it prints. Dispose kills
 * the process, then deletes that folder and everything in it.
 */
using System.Diagnostics;

namespace ManicTimeServer.Tests;

/// <summary>stubs/vendor_services.py on a free port of 127.0.0.1, keeping the error reports it receives in a temporary folder.</summary>
public sealed class VendorServicesStub : IDisposable
{
    private readonly Process _process;

    public VendorServicesStub(string latestVersion = null)
    {
        var repositoryDir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up parent folders from the test binaries until one contains the stub script.
        while (!File.Exists(Path.Combine(repositoryDir.FullName, "stubs", "vendor_services.py")))
            repositoryDir = repositoryDir.Parent;
        var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(repositoryDir.FullName, "stubs", "vendor_services.py"), "--port", "0", "--reports-dir", ReportsDir })
            startInfo.ArgumentList.Add(arg);
        if (latestVersion != null)
        {
            startInfo.ArgumentList.Add("--latest-version");
            startInfo.ArgumentList.Add(latestVersion);
        }
        _process = Process.Start(startInfo);
        // Blocks until the stub prints its first line; removing the "Listening on " prefix leaves
        // the URL.
        Url = _process.StandardOutput.ReadLine()!.Replace("Listening on ", "");
    }

    public string Url { get; }

    /// <summary>
    /// The initializer runs before the constructor body, so this folder already exists when it is
    /// passed as --reports-dir.
    /// </summary>
    public string ReportsDir { get; } = Directory.CreateTempSubdirectory("mts-reports-").FullName;

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(ReportsDir, true);
    }
}
