/*
 * Runs a single desktop window per session that shows a local HTTP service's pages in a WebView2
 * control, and opens the system browser instead when WebView2 cannot start. Main uses a named
 * mutex to decide whether this process becomes the window. A later launch sends its file path over
 * a named pipe and exits, and a background thread in the first instance passes each received path
 * to MainForm.ShowFromOutside on the UI thread. MainForm reads the port and desk key from files
 * shared with the service, waits for the service to answer, navigates to it, and then injects any
 * pending file into the page as base64. The page posts string messages back to start, stop or
 * restart the service, retry, or pick a folder, and the window bounds are saved to a per-user text
 * file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// The Dorsatec Label Automator window. It shows the Label Automator's own
// browser pages served by the local service. A file given on the command
// line is sent to the running window (or to a newly started one) over a
// local pipe and handed to the page.
internal static class Program
{
    /// <summary>
    /// Shown as "v1.1.0" in the corner of every placeholder page.
    /// </summary>
    public const string Version = "1.1.0";
    /// <summary>
    /// Used both for reading the service state through ServiceController and as the name passed to
    /// sc.
    /// </summary>
    public const string ServiceName = "DorsatecLabelAutomator";
    /// <summary>
    /// Also names the mutex; the "Local\" prefix scopes it to the current session, so each
    /// logged-on user can have one window.
    /// </summary>
    const string PipeName = "DorsatecLabelAutomatorApp";

    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// WinForms dialogs and the WebView2 control need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // This must run before any window exists. If the newer call returns false or throws, the
        // older system-wide call is tried, and if that also fails the process keeps the default
        // awareness.
        try
        {
            // Per-monitor DPI awareness, so the window and the pages are
            // sharp at every Windows scale factor (150%, 175%, …).
            if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware();
        }
        catch { try { SetProcessDPIAware(); } catch { } }

        // Only args[0] is considered, and only when it names an existing file. It is made absolute
        // because the running instance may have a different working directory.
        string file = (args.Length > 0 && File.Exists(args[0])) ? Path.GetFullPath(args[0]) : null;
        bool newInstance;
        // newInstance is true only for the process that created the mutex. The using keeps it held
        // for the whole of Application.Run, so later launches see it while the window is open.
        using (new Mutex(true, "Local\\" + PipeName, out newInstance))
        {
            // Even without a file this still connects and sends an empty string, which makes the
            // running window restore and come to the front.
            if (!newInstance)
            {
                // The window is already open: give it the file and leave.
                HandToRunning(file);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm(file);
            // The pipe server starts before the message loop so a launch during start-up can
            // already connect.
            StartPipe(form);
            Application.Run(form);
        }
    }

    /// <summary>
    /// Connect waits up to 3000 ms. A timeout or any other error is swallowed, so the second launch
    /// exits silently and its file is dropped.
    /// </summary>
    static void HandToRunning(string file)
    {
        try
        {
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                pipe.Connect(3000);
                // The message has no length prefix; closing the client ends it, and that is where
                // the server's CopyTo returns.
                var b = Encoding.UTF8.GetBytes(file ?? "");
                pipe.Write(b, 0, b.Length);
            }
        }
        catch { }
    }

    /// <summary>
    /// Serves one client at a time: each pass creates a fresh server stream, reads until the client
    /// closes, and disposes it. After any error it waits 500 ms before retrying, so a lasting
    /// failure does not spin the CPU.
    /// </summary>
    static void StartPipe(MainForm form)
    {
        // Accepts one file per connection and hands it to the window.
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In))
                    {
                        pipe.WaitForConnection();
                        var ms = new MemoryStream();
                        pipe.CopyTo(ms);
                        string path = Encoding.UTF8.GetString(ms.ToArray());
                        // BeginInvoke moves the call to the UI thread, which owns the form and the
                        // WebView2. Not waiting for it keeps the pipe loop free for the next
                        // connection.
                        form.BeginInvoke(new Action(() => form.ShowFromOutside(path)));
                    }
                }
                catch { Thread.Sleep(500); }
            }
        });
        // As a background thread, the endless loop does not keep the process alive after the
        // window closes.
        thread.IsBackground = true;
        thread.Start();
    }
}

/// <summary>
/// pendingFile holds at most one file, and a newer one replaces an undelivered one. It is sent to
/// the page only while ready is true.
/// </summary>
internal class MainForm : Form
{
    // File to deliver to the web app once it is loaded
    string pendingFile;
    /// <summary>
    /// Set to false by every OpenControlPage call. It becomes true only after a successful
    /// navigation whose source starts with http, meaning the service page rather than an in-memory
    /// placeholder.
    /// </summary>
    bool ready;
    readonly WebView2 web = new WebView2();
    /// <summary>
    /// Machine-wide folder shared with the service; settings.json and desk.key are read from here.
    /// </summary>
    readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                            "Dorsatec", "Label Automator");
    readonly string appDir = Path.GetDirectoryName(Application.ExecutablePath);
    /// <summary>
    /// Per-user file holding "x,y,width,height,max|normal".
    /// </summary>
    readonly string stateFile = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Dorsatec", "Label Automator", "window.txt");

    public MainForm(string file)
    {
        pendingFile = file;
        Text = "Dorsatec Label Automator";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = Color.FromArgb(246, 243, 238);
        MinimumSize = new Size(760, 520);
        // Manual placement, so the Location that RestoreWindow sets is honoured.
        StartPosition = FormStartPosition.Manual;
        RestoreWindow();

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = Color.FromArgb(246, 243, 238);
        Controls.Add(web);

        // Start runs on Load, once the window handle exists, which the WebView2 initialisation
        // needs.
        Load += async (s, e) => await Start();
        FormClosing += (s, e) => SaveWindow();
    }

    // ---- settings of the running service

    int Port()
    {
        // Takes the first "port": digits match in the text, without a JSON parser. A missing file,
        // no match, or a number too large for int all fall back to 8765. It is read again on every
        // BaseUrl call, so a changed port is picked up on the next poll or navigation.
        try
        {
            string json = File.ReadAllText(Path.Combine(dataDir, "settings.json"));
            var m = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)");
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        catch { }
        return 8765;
    }

    string DeskKey()
    {
        // Trim removes a trailing newline. When the file cannot be read the key is empty, and the
        // URL then carries no desk part.
        try { return File.ReadAllText(Path.Combine(dataDir, "desk.key")).Trim(); }
        catch { return ""; }
    }

    string BaseUrl() => "http://localhost:" + Port() + "/";

    // ---- startup: environment, then page

    async Task Start()
    {
        try
        {
            // ARM64 maps to win-arm64 and X86 to win-x86; AMD64, any other value, or an unset
            // variable maps to win-x64.
            string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "AMD64";
            string runtime = arch.ToUpperInvariant() == "ARM64" ? "win-arm64" :
                             arch.ToUpperInvariant() == "X86" ? "win-x86" : "win-x64";
            string native = Path.Combine(appDir, "runtimes", runtime, "native");
            // The loader folder must be set before any environment is created. It is skipped when
            // the folder is absent, so the default loader search applies.
            if (Directory.Exists(native)) CoreWebView2Environment.SetLoaderDllFolderPath(native);

            // Browser profile data goes to a per-user folder, which can be written without
            // administrator rights.
            string userData = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Dorsatec", "Label Automator", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            // The built-in browser could not start: the system browser shows it instead
            OpenOutside(BaseUrl(), ex.Message);
            // Closing the form ends the process once the external browser has been asked to show
            // the service.
            Close();
            return;
        }

        var core = web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = true;
        core.WebMessageReceived += (s, e) => OnMessage(e.TryGetWebMessageAsString());
        core.NewWindowRequested += (s, e) =>
        {
            // new windows open in the system browser instead
            e.Handled = true;
            // Handled is set first, so every popup is suppressed. Only absolute http or https
            // targets go on to the shell; any other scheme is dropped.
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) return;
            try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); } catch { }
        };
        core.NavigationCompleted += async (s, e) =>
        {
            if (!e.IsSuccess) return;
            if (core.Source.StartsWith("http"))   // the control page is up: deliver a pending file
            {
                ready = true;
                await DeliverFile();
            }
        };

        await OpenControlPage();
    }

    /// <summary>
    /// Clears ready, shows a "Starting" placeholder, and polls the service for up to 12 seconds. It
    /// then shows either the page with start and retry buttons or the service itself.
    /// </summary>
    async Task OpenControlPage()
    {
        ready = false;
        web.CoreWebView2.NavigateToString(Page("Starting…", "Connecting to the Label Automator service on this PC.", false));
        if (!await ServerAnswers(12))
        {
            web.CoreWebView2.NavigateToString(Page("The Label Automator service is not running",
                "The service prints in the background, also when this window is closed. Start it here (Windows asks for administrator rights).",
                true));
            return;
        }
        string key = DeskKey();
        // The viewer route is used when a file is waiting, the dashboard otherwise.
        string route = pendingFile != null ? "#/viewer" : "#/dashboard";
        web.CoreWebView2.Navigate(BaseUrl() + (key.Length > 0 ? "#desk=" + key + "&" + route.Substring(1) : route));
    }

    async Task<bool> ServerAnswers(int seconds)
    {
        // Polls the hello endpoint, waiting 500 ms after each failed attempt until the deadline.
        // Only an OK status returns true; errors and error statuses surface as exceptions and are
        // caught.
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl() + "api/hello");
                request.Timeout = 1500;
                // With no proxy, localhost is contacted directly instead of through any system
                // proxy.
                request.Proxy = null;
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    if (response.StatusCode == HttpStatusCode.OK) return true;
            }
            catch { /* not ready yet */ }
            await Task.Delay(500);
        }
        return false;
    }

    // ---- files: deliver one to the web app

    public void ShowFromOutside(string path)
    {
        // The window is always restored and raised, even when the path is empty or missing.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            pendingFile = path;
            // DeliverFile is not awaited here; its own try/catch reports failures.
            if (ready) DeliverFile();   // otherwise the load-finished handler delivers it
        }
    }

    async Task DeliverFile()
    {
        // pendingFile is cleared before the first await, so a second call cannot send the same
        // file twice. A file that arrives during the delay stays pending.
        if (pendingFile == null || !ready) return;
        string path = pendingFile;
        pendingFile = null;
        try
        {
            var info = new FileInfo(path);
            // The limit is 62,914,560 bytes. A larger file is reported and dropped. Base64 grows
            // the data by about a third, so the injected string can approach 80 MB.
            if (info.Length > 60 * 1024 * 1024)
            {
                MessageBox.Show(this, "This file is larger than 60 MB; open a smaller file.", Text);
                return;
            }
            string b64 = Convert.ToBase64String(File.ReadAllBytes(path));
            // Backslashes must be doubled before quotes are escaped, or the backslash added for
            // each quote would be doubled too; O'Brien.pdf becomes O\'Brien.pdf. The base64 text
            // contains no quote or backslash, so it needs no escaping.
            string name = Path.GetFileName(path).Replace("\\", "\\\\").Replace("'", "\\'");
            // give the web app a moment to register its file handler after the route change
            await Task.Delay(600);
            // If the page has not defined __openFile, the script does nothing and the file is not
            // delivered.
            await web.CoreWebView2.ExecuteScriptAsync(
                "window.__openFile && window.__openFile('" + name + "', '" + b64 + "')");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The file could not be opened: " + ex.Message, Text);
        }
    }

    // ---- messages from the page

    void OnMessage(string msg)
    {
        if (msg == "start-service" || msg == "restart-service" || msg == "stop-service")
        {
            // Stop leaves the current page in place; start and restart reload the control page
            // once the command returns.
            string verb = msg == "start-service" ? "start" : msg == "stop-service" ? "stop" : "restart";
            RunServiceCommand(verb);
            if (verb != "stop") OpenControlPage();
        }
        else if (msg == "retry")
        {
            OpenControlPage();
        }
        else if (msg != null && msg.StartsWith("pick-folder"))
        {
            // "pick-folder" optionally carries the path the dialog should start at
            PickFolder(msg.Length > 12 ? msg.Substring(12) : "");
        }
    }

    // Opens the Windows folder dialog and answers the web page with the
    // chosen folder, null when the dialog was cancelled.
    void PickFolder(string start)
    {
        string chosen = null;
        using (var dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Choose the folder the labels are saved in";
            dialog.ShowNewFolderButton = true;
            // The start folder is used only if it exists; errors from malformed paths are ignored.
            try { if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) dialog.SelectedPath = start; }
            catch { }
            if (dialog.ShowDialog(this) == DialogResult.OK) chosen = dialog.SelectedPath;
        }
        // The JSON is built by hand, escaping only backslashes and double quotes. C:\Labels
        // becomes {"type":"folder","path":"C:\\Labels"}.
        string json = "{\"type\":\"folder\",\"path\":" +
            (chosen == null ? "null" : "\"" + chosen.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") + "}";
        try { web.CoreWebView2.PostWebMessageAsJson(json); }
        catch { }
    }

    void RunServiceCommand(string verb)
    {
        try
        {
            // For a restart, the commands are chained with "&", so start runs after the 3-second
            // pause even if stop fails.
            string args = verb == "restart"
                ? "/c sc stop " + Program.ServiceName + " & timeout /t 3 /nobreak >nul & sc start " + Program.ServiceName
                : "/c sc " + verb + " " + Program.ServiceName;
            // "runas" asks Windows for administrator rights. If the user declines, Process.Start
            // throws and the message box below reports it.
            var psi = new ProcessStartInfo("cmd.exe", args)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            var process = Process.Start(psi);
            // Waits up to 30 seconds on the UI thread without checking the exit code.
            if (process != null) process.WaitForExit(30000);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The service could not be changed: " + ex.Message, Text);
        }
    }

    /// <summary>
    /// Static, so the final message box has no owner window. The reason is shown only when both
    /// launches fail.
    /// </summary>
    static void OpenOutside(string url, string why)
    {
        // Falls back to the Edge app window, then the default browser.
        try { Process.Start(new ProcessStartInfo("msedge.exe", "--app=" + url) { UseShellExecute = true }); return; }
        catch { }
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return; }
        catch { }
        MessageBox.Show("Open " + url + " in your browser. (" + why + ")", "Dorsatec Label Automator");
    }

    // ---- placeholder pages

    string Page(string title, string text, bool buttons)
    {
        string svc = "";
        // Status text such as Running or Stopped. Any exception, for example when no service has
        // that name, shows as "not installed". The status is queried on every call, even when no
        // buttons are shown.
        try { using (var sc = new ServiceController(Program.ServiceName)) svc = sc.Status.ToString(); }
        catch { svc = "not installed"; }
        return "<!doctype html><html><head><meta charset='utf-8'>" +
            "<style>body{margin:0;min-height:100vh;display:grid;place-items:center;font:14px/1.5 Inter,'Segoe UI',system-ui,sans-serif;color:#1E2A24;background:#EDE8E0}" +
            ".c{position:relative;max-width:520px;padding:24px 26px;border-radius:12px;background:#fff;border:1px solid #D9D2C7;box-shadow:0 1px 2px rgba(30,42,36,.08)}" +
            "h1{font-size:20px;font-weight:600;margin:0 0 8px;color:#1F4D3A}p{color:#5C6660;margin:0 0 16px}" +
            "button{font:inherit;font-weight:500;padding:8px 14px;border-radius:8px;border:1px solid #D9D2C7;background:#EDE8E0;color:#1E2A24;margin-right:8px;cursor:pointer}" +
            ".p{background:#1F4D3A;border-color:#1F4D3A;color:#F6F3EE}.v{position:fixed;right:8px;bottom:5px;font-size:10px;color:#9AA39D}small{color:#9AA39D}</style></head>" +
            "<body><div class='c'><h1>" + WebUtility.HtmlEncode(title) + "</h1><p>" + WebUtility.HtmlEncode(text) + "</p>" +
            (buttons ? "<p><small>Service state: " + WebUtility.HtmlEncode(svc) + "</small></p>" +
                "<button class='p' onclick=\"chrome.webview.postMessage('start-service')\">Start the service</button>" +
                "<button onclick=\"chrome.webview.postMessage('retry')\">Try again</button>" : "") +
            "</div><div class='v'>v" + Program.Version + "</div></body></html>";
    }

    // ---- window position

    void RestoreWindow()
    {
        // Default: 1360x860 centred in the primary working area. On a 1920x1040 area at 0,0 it
        // sits at (280, 90), and Math.Max keeps it at the top-left corner on smaller screens.
        Size = new Size(1360, 860);
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(work.Left + Math.Max(0, (work.Width - Width) / 2),
                             work.Top + Math.Max(0, (work.Height - Height) / 2));
        try
        {
            string[] parts = File.ReadAllText(stateFile).Split(',');
            var rect = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
            // Saved bounds are applied only if they touch some screen's working area, so a window
            // last placed on a disconnected monitor opens at the default spot.
            foreach (Screen s in Screen.AllScreens)
                if (s.WorkingArea.IntersectsWith(rect)) { Bounds = rect; break; }
            // A missing or malformed file throws and is caught, keeping the default placement.
            if (parts.Length > 4 && parts[4] == "max") WindowState = FormWindowState.Maximized;
        }
        catch { }
    }

    void SaveWindow()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            // When maximised or minimised, RestoreBounds gives the normal-state rectangle. A
            // maximised window therefore reopens at that size and is then maximised, and a
            // minimised one is saved as normal.
            Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(stateFile, b.X + "," + b.Y + "," + b.Width + "," + b.Height + "," +
                (WindowState == FormWindowState.Maximized ? "max" : "normal"));
        }
        catch { }
    }
}
