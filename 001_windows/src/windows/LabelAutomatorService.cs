using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

// The Windows service that keeps the Dorsatec Label Automator server running
// in the background, including when nobody is signed in.
//
// It does not reimplement anything: it starts the portable Node.js
// (node\node.exe) with the server program (server.mjs), keeps that process
// running, reads its messages, and writes them to a log file under
// C:\ProgramData\Dorsatec\Label Automator\logs\service.log so that a
// technician can see what happened if something goes wrong.

public class LabelAutomatorService : ServiceBase
{
    public const string Name = "DorsatecLabelAutomator";

    static readonly int[] RestartPausesSeconds = { 2, 5, 15, 30, 60 };

    readonly object gate = new object();
    readonly ManualResetEvent stopSignal = new ManualResetEvent(false);

    Thread supervisor;
    volatile bool stopping;
    Process node;

    const int StopWaitMs = 20000; // up to this long for the server to say goodbye

    public LabelAutomatorService()
    {
        ServiceName = Name;
        CanStop = true;
        CanShutdown = true;
        AutoLog = true;
    }

    static string InstallDir()
    {
        // The folder above the one this program lives in holds node\ and
        // server.mjs.
        string serviceDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        // BaseDirectory ends with a separator. Without the trim, GetDirectoryName would return the
        // service folder itself instead of its parent.
        return Path.GetDirectoryName(serviceDir);
    }

    static string DataDir()
    {
        string configured = Environment.GetEnvironmentVariable("AUTOMATOR_DATA");
        if (!String.IsNullOrEmpty(configured)) return configured;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Dorsatec", "Label Automator");
    }

    static readonly object logGate = new object();

    static void Log(string text)
    {
        try
        {
            string dir = Path.Combine(DataDir(), "logs");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "service.log");
            // Output and error lines arrive on separate threads, and the size check, rename and
            // append must not interleave.
            lock (logGate)
            {
                FileInfo info = new FileInfo(file);
                // Past 5 MB the log becomes service.old.log, replacing any earlier one, so at most
                // two files are kept.
                if (info.Exists && info.Length > 5L * 1024 * 1024)
                {
                    string older = Path.Combine(dir, "service.old.log");
                    if (File.Exists(older)) File.Delete(older);
                    File.Move(file, older);
                }
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
            }
        }
        catch { /* logging must never bring the service down */ }
    }

    protected override void OnStart(string[] args)
    {
        StartSupervisor();
    }

    protected override void OnStop()
    {
        // This leaves room for the 20 second wait for the server plus the 3 second join of the
        // supervisor.
        RequestAdditionalTime(25000);
        StopNode();
    }

    protected override void OnShutdown()
    {
        StopNode();
    }

    void StartSupervisor()
    {
        stopping = false;
        // A stop from an earlier run leaves the signal set, and the new loop would then quit after
        // its first pause.
        stopSignal.Reset();
        Log("Service started.");
        supervisor = new Thread(Supervise);
        // A background thread cannot keep the process alive after the service returns.
        supervisor.IsBackground = true;
        supervisor.Start();
    }

    void Supervise()
    {
        int attempt = 0;
        while (!stopping)
        {
            DateTime started = DateTime.UtcNow;
            int code = RunNodeOnce();
            // An exit caused by StopNode must not be logged as unexpected or restarted.
            if (stopping) break;

            // A run that lasted a while means the previous failure has been
            // fixed, so the next restart starts again from the short pause.
            TimeSpan lived = DateTime.UtcNow - started;
            // A run longer than five minutes resets the backoff. Shorter runs keep climbing, so a
            // server that crashes quickly waits longer each time.
            if (lived.TotalMinutes > 5) attempt = 0;

            // The index is clamped to the last entry. Attempts 0, 1, 2, 3 and 4 pause 2, 5, 15, 30
            // and 60 seconds, and every later attempt also pauses 60.
            int pause = RestartPausesSeconds[Math.Min(attempt, RestartPausesSeconds.Length - 1)];
            attempt++;
            string why = code == 3 ? " (its port is used by another program)" : "";
            Log("The server stopped unexpectedly with code " + code + why + ". Starting it again in " + pause + " seconds.");
            // StopNode sets the signal, so a stop ends the pause at once instead of waiting up to
            // a full minute.
            if (stopSignal.WaitOne(pause * 1000)) break;
        }
    }

    int RunNodeOnce()
    {
        string root = InstallDir();
        string nodeExe = Path.Combine(root, "node", "node.exe");
        string serverJs = Path.Combine(root, "server.mjs");
        if (!File.Exists(nodeExe) || !File.Exists(serverJs))
        {
            Log("Cannot start: " + (!File.Exists(nodeExe) ? nodeExe : serverJs) + " is missing. Run Install again.");
            // The -1 goes back to Supervise like any exit code, so a missing file is retried with
            // the same backoff.
            return -1;
        }

        try
        {
            // The script path is quoted so an install folder with spaces still reaches node as one
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo(nodeExe, "\"" + serverJs + "\"");
            psi.WorkingDirectory = root;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Tell the server to stop when it reads "stop" on its own input.
            psi.EnvironmentVariables["AUTOMATOR_STDIN_STOP"] = "1";

            Process p = new Process();
            p.StartInfo = psi;
            p.OutputDataReceived += new DataReceivedEventHandler(delegate(object s, DataReceivedEventArgs e)
            { if (!String.IsNullOrEmpty(e.Data)) Log("server: " + e.Data); });
            p.ErrorDataReceived += new DataReceivedEventHandler(delegate(object s, DataReceivedEventArgs e)
            { if (!String.IsNullOrEmpty(e.Data)) Log("server: " + e.Data); });
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            lock (gate)
            {
                // StopNode reads this field under the same lock, so it sees either the running
                // process or null.
                node = p;
            }
            Log("Server started (process " + p.Id + ").");

            p.WaitForExit();
            int code = p.ExitCode;

            lock (gate)
            {
                node = null;
            }
            p.Dispose();
            return code;
        }
        catch (Exception ex)
        {
            Log("The server could not be started: " + ex.Message);
            lock (gate)
            {
                node = null;
            }
            return -1;
        }
    }

    void StopNode()
    {
        stopping = true;
        stopSignal.Set();
        Process p;
        lock (gate)
        {
            p = node;
        }
        if (p != null)
        {
            try
            {
                Log("Stopping the server...");
                // "stop" on the program's own standard input is the server's
                // agreed way of being stopped cleanly.
                try
                {
                    p.StandardInput.WriteLine("stop");
                    p.StandardInput.Close();
                }
                catch { }
                if (!p.WaitForExit(StopWaitMs))
                {
                    Log("The server did not stop in time; ending it.");
                    try { p.Kill(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log("Problem while stopping: " + ex.Message);
            }
        }
        // The join is bounded so a stuck supervisor cannot hold up the stop.
        if (supervisor != null) supervisor.Join(3000);
        Log("Service stopped.");
    }

    public static void Main(string[] args)
    {
        if (args != null && args.Length > 0 && args[0] == "--console")
        {
            // For testing on a desktop: run it in this window instead of as a
            // service, and wait for Enter before stopping, so the server can be
            // seen running.
            LabelAutomatorService console = new LabelAutomatorService();
            console.StartSupervisor();
            Console.WriteLine("Dorsatec Label Automator is running in this window. Press Enter to stop.");
            Console.ReadLine();
            console.StopNode();
            return;
        }
        if (Environment.UserInteractive)
        {
            Console.WriteLine("This program is the Windows service of the Dorsatec Label Automator.");
            Console.WriteLine("It is started by Windows. To install it, double-click Install.cmd.");
            return;
        }
        ServiceBase.Run(new ServiceBase[] { new LabelAutomatorService() });
    }
}
