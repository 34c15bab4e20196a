/*
 * Each test builds its own install and data folders under a fresh temporary root. It copies in the
 * service assembly, the stub node.exe and the stub server, and writes a settings file carrying a
 * free port. Start launches the service under mono in console mode, pointing AUTOMATOR_DATA at the
 * data folder. Stop writes a blank line to its input and waits for it to exit. The tests then poll
 * the log and the server's /api/hello through WaitFor. WindowTests reuses the static helpers
 * Stubs, FreePort, Answers and WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The service's jobs, each through its own Main in console mode, run as a
// process from a temporary install folder laid out as on Windows.
public class ServiceTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" form gives each test instance its own folder, and Dispose deletes the whole
    /// tree.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "automator-" + Guid.NewGuid().ToString("N"));
    readonly string install, data, log;
    readonly int port = FreePort();

    public ServiceTests()
    {
        install = Path.Combine(root, "install");
        data = Path.Combine(root, "data");
        log = Path.Combine(data, "logs", "service.log");
        Directory.CreateDirectory(Path.Combine(install, "service"));
        Directory.CreateDirectory(Path.Combine(install, "node"));
        Directory.CreateDirectory(Path.Combine(data, "logs"));
        string service = typeof(LabelAutomatorService).Assembly.Location;
        File.Copy(service, Path.Combine(install, "service", Path.GetFileName(service)));
        File.Copy(Path.Combine(Stubs, "node", "node.exe"), Path.Combine(install, "node", "node.exe"));
        File.Copy(Path.Combine(Stubs, "server.mjs"), Path.Combine(install, "server.mjs"));
        // The service and the stub server read this port, and Answers checks the same number.
        File.WriteAllText(Path.Combine(data, "settings.json"), "{ \"port\": " + port + " }");
    }

    public void Dispose() { Directory.Delete(root, true); }

    internal static string Stubs
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }
    }

    internal static int FreePort()
    {
        // Port 0 makes the system pick an unused port, which is read back and then released for
        // the service to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static bool Answers(int port)
    {
        // Any non-empty body counts as an answer, while a refused connection or an HTTP error
        // gives false.
        try { using (var client = new WebClient { Proxy = null }) return client.DownloadString("http://localhost:" + port + "/api/hello").Length > 0; }
        catch (WebException) { return false; }
    }

    internal static bool WaitFor(Func<bool> condition, int seconds)
    {
        // This polls every 200 ms until the deadline, so 15 seconds is about 75 tries. One last
        // check after the deadline still counts a condition that turned true late.
        for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(200))
            if (condition()) return true;
        return condition();
    }

    /// <summary>
    /// The log may not exist yet right after start, so a missing file reads as empty.
    /// </summary>
    string Log() { return File.Exists(log) ? File.ReadAllText(log) : ""; }

    Process Start()
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(install, "service", "LabelAutomatorService.exe") + "\" --console")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables["AUTOMATOR_DATA"] = data;
        return Process.Start(psi);
    }

    void Stop(Process service)
    {
        // An empty line on standard input is what console mode takes as the signal to stop, as the
        // first test relies on.
        service.StandardInput.WriteLine();
        Assert.True(service.WaitForExit(30000));
        Assert.Contains("Service stopped.", Log());
    }

    [Fact]
    public void RunsTheServerUntilEnterStopsIt()
    {
        var service = Start();
        Assert.True(WaitFor(() => Answers(port), 15));
        Stop(service);
        string text = Log();
        Assert.Contains("Service started.", text);
        Assert.Matches(@"Server started \(process \d+\)\.", text);
        Assert.Contains("server: Label Automator server listening on http://localhost:" + port + "/", text);
        Assert.Contains("Stopping the server...", text);
        Assert.DoesNotContain("did not stop in time", text);
        Assert.False(Answers(port));
    }

    [Fact]
    public void RestartsTheServerWhenItsPortIsUsedByAnotherProgram()
    {
        var other = new TcpListener(IPAddress.Loopback, port);
        other.Start();
        try
        {
            var service = Start();
            // The test waits for the 5-second message, then checks that the first restart after
            // exit code 3 used 2 seconds. The delay grows between attempts.
            Assert.True(WaitFor(() => Log().Contains("Starting it again in 5 seconds."), 20));
            Stop(service);
            Assert.Contains("The server stopped unexpectedly with code 3 (its port is used by another program). Starting it again in 2 seconds.", Log());
        }
        finally { other.Stop(); }
    }

    [Fact]
    public void LogsAMissingNodeAndMovesAFullLogAside()
    {
        File.Delete(Path.Combine(install, "node", "node.exe"));
        // The log is 5 MiB plus one byte (5,242,881 bytes). Finding exactly that size in
        // service.old.log shows the service moved the whole file aside before logging.
        File.WriteAllText(log, new string('x', 5 * 1024 * 1024 + 1));
        var service = Start();
        Assert.True(WaitFor(() => Log().Contains("Starting it again in 2 seconds."), 15));
        Stop(service);
        Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(Path.Combine(data, "logs", "service.old.log")).Length);
        Assert.Contains("Cannot start: " + Path.Combine(install, "node", "node.exe") + " is missing. Run Install again.", Log());
        Assert.Contains("The server stopped unexpectedly with code -1.", Log());
    }
}
