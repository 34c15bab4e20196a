/*
 * Each test writes settings with a fresh port into the machine-wide data folder and may start the
 * stub server. It then runs the app's entry point on its own STA thread and takes the first open
 * form. The stub browser's TextBox and buttons are read and clicked only on that thread, through
 * Invoke and BeginInvoke. Dispose closes the window, kills the server, stops the service and
 * removes the files the test wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The window's jobs, through the app's own entry point on an STA thread (under
// Xvfb), with the stand-in browser and the stand-in server.
[TestCaseOrderer("InWrittenOrder", "Tests")]
public class WindowTests : IDisposable
{
    /// <summary>
    /// The app reads this shared folder, so each test rewrites settings.json, and Dispose removes
    /// settings.json and desk.key.
    /// </summary>
    static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorsatec", "Label Automator");
    static readonly string Home = Path.Combine(Path.GetTempPath(), "automator-window-" + Guid.NewGuid().ToString("N"));
    readonly int port = ServiceTests.FreePort();
    /// <summary>
    /// The whole folder is deleted only when it did not exist before the test.
    /// </summary>
    readonly bool wroteDataDir = !Directory.Exists(DataDir);
    Process server;
    Thread ui;
    Form form;

    static WindowTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);   // window.txt
        // Programs started by name, such as cmd.exe in Dispose, are looked up in the stubs folder
        // before the rest of PATH.
        Environment.SetEnvironmentVariable("PATH", ServiceTests.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public WindowTests()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "settings.json"), "{ \"port\": " + port + " }");
    }

    public void Dispose()
    {
        if (form != null) Close();
        if (server != null) { server.Kill(); server.WaitForExit(); }
        // The service is stopped after every test, since a test may have started it.
        Process.Start("cmd.exe", "/c sc stop DorsatecLabelAutomator").WaitForExit();
        foreach (string name in new[] { "settings.json", "desk.key" }) File.Delete(Path.Combine(DataDir, name));
        if (wroteDataDir) Directory.Delete(DataDir, true);
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
    }

    void StartServer()
    {
        server = Process.Start(new ProcessStartInfo(Path.Combine(ServiceTests.Stubs, "node", "node.exe"), "\"" + Path.Combine(ServiceTests.Stubs, "server.mjs") + "\"") { UseShellExecute = false });
        Assert.True(ServiceTests.WaitFor(() => ServiceTests.Answers(port), 15));
    }

    void Open(params string[] args)
    {
        // The entry point blocks until its window closes, so it gets a thread that Close can join.
        // STA is set because WinForms dialogs such as the folder picker need it.
        ui = new Thread(() =>
        {
            // Mono's WindowsFormsSynchronizationContext resumes async code on the thread of
            // the process's first window; the app's windows here each have a thread of their own.
            var control = new Control();
            // Creating the control here gives it a handle on this thread before reflection stores
            // it as the private field.
            control.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, control);
            Assembly.Load("App").EntryPoint.Invoke(null, new object[] { args });
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ServiceTests.WaitFor(() => Application.OpenForms.Count > 0, 15));
        form = Application.OpenForms[0];
    }

    void Close()
    {
        // Closing must happen on the window's thread. The join then shows the entry point returned
        // within 10 seconds.
        form.Invoke(new Action(form.Close));
        Assert.True(ui.Join(10000));
        form = null;
    }

    /// <summary>
    /// The controls belong to the ui thread, so reads go through Invoke there.
    /// </summary>
    T OnUi<T>(Func<T> read) { return (T)form.Invoke(read); }
    WebView2 Web { get { return form.Controls.OfType<WebView2>().Single(); } }
    string Source { get { return OnUi(() => Web.CoreWebView2 == null ? "" : Web.CoreWebView2.Source); } }
    /// <summary>
    /// The stub's text holds the address line, the page text, and one line per script run or
    /// message posted.
    /// </summary>
    string Shown { get { return OnUi(() => Web.Controls.OfType<TextBox>().Single().Text); } }

    void Click(string button)
    {
        // BeginInvoke returns at once, so a click that opens a modal dialog does not block the
        // test thread.
        form.BeginInvoke(new Action(() => Web.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == button).PerformClick()));
    }

    /// <summary>
    /// The expected address puts the key read from desk.key into the fragment, ahead of
    /// "&amp;/dashboard".
    /// </summary>
    string Dashboard { get { return "http://localhost:" + port + "/#desk=" + File.ReadAllText(Path.Combine(DataDir, "desk.key")) + "&/dashboard"; } }

    void OpenDashboard()
    {
        StartServer();
        Open();
        Assert.True(ServiceTests.WaitFor(() => Source == Dashboard, 15), Source);
    }

    static string Label(string name, string text)
    {
        Directory.CreateDirectory(Home);
        File.WriteAllText(Path.Combine(Home, name), text);
        return Path.Combine(Home, name);
    }

    [Fact]
    public void TakesAFileOverThePipeFromASecondStart()
    {
        string file = Label("second.txt", "second");
        OpenDashboard();
        using (var pipe = new NamedPipeClientStream(".", "DorsatecLabelAutomatorApp", PipeDirection.Out))
        {
            pipe.Connect(3000);
            // The path goes as raw UTF-8 bytes with no terminator, and disposing the client ends
            // the message.
            byte[] path = Encoding.UTF8.GetBytes(file);
            pipe.Write(path, 0, path.Length);
        }
        // The file's name and encoded contents must reach the page as a call to __openFile, seen
        // here as a script line.
        Assert.True(ServiceTests.WaitFor(() => Shown.Contains("__openFile('second.txt', 'c2Vjb25k')"), 15), Shown);
    }

    [Fact]
    public void OpensTheDashboardWithTheDeskKey()
    {
        OpenDashboard();
        Assert.Contains("Dorsatec Label Automator", Shown);
    }

    [Fact]
    public void ShowsThePlaceholderUntilTheServiceAnswers()
    {
        Open();
        Assert.True(ServiceTests.WaitFor(() => Shown.Contains("The Label Automator service is not running"), 20), Shown);
        Assert.Contains("Service state: not installed", Shown);
        StartServer();
        Click("retry");
        Assert.True(ServiceTests.WaitFor(() => Source == Dashboard, 15), Source);
    }

    [Fact]
    public void HandsAFileFromTheCommandLineToTheViewer()
    {
        StartServer();
        Open(Label("label's.txt", "label"));
        // The apostrophe in the file name must arrive backslash-escaped inside the script's quoted
        // string.
        Assert.True(ServiceTests.WaitFor(() => Shown.Contains("__openFile('label\\'s.txt', 'bGFiZWw=')"), 15), Shown);
        Assert.EndsWith("&/viewer", Source);
    }

    [Fact]
    public void AnswersPickFolderWithNullWhenCancelled()
    {
        OpenDashboard();
        // This button stands for a postMessage found in the stub server's page, and clicking it
        // raises WebMessageReceived. The folder dialog then becomes the second open form.
        Click("pick-folder:" + DataDir);
        Assert.True(ServiceTests.WaitFor(() => Application.OpenForms.Count > 1, 10));
        Form dialog = Application.OpenForms[1];
        // Closing the dialog without a choice is the cancel case. The app answers with a null
        // path, which the stub shows as a message line.
        dialog.Invoke(new Action(dialog.Close));
        Assert.True(ServiceTests.WaitFor(() => Shown.Contains("message: {\"type\":\"folder\",\"path\":null}"), 10), Shown);
    }

    [Fact]
    public void SendsANewWindowLinkOutOfTheWindow()
    {
        OpenDashboard();
        // The click raises NewWindowRequested for a target="_blank" link. An unchanged Source
        // shows the app marked it handled, so the stub did not navigate.
        Click("https://www.dorsatec.com/");
        Assert.Equal(Dashboard, Source);
    }

    [Fact]
    public void RestoresThePlaceSavedOnClosing()
    {
        StartServer();
        Open();
        // The bounds are set on the window's thread, and closing then saves them for the next Open
        // to restore.
        form.Invoke(new Action(() => form.Bounds = new Rectangle(40, 30, 900, 640)));
        Close();
        Open();
        Assert.Equal(new Rectangle(40, 30, 900, 640), OnUi(() => form.Bounds));
    }

    [Fact]
    public void StartsRestartsAndStopsTheService()
    {
        Open();
        // With no service installed the placeholder offers a start button, and starting can take
        // up to 30 seconds to reach the dashboard.
        Assert.True(ServiceTests.WaitFor(() => Shown.Contains("Start the service"), 20), Shown);
        Click("start-service");
        Assert.True(ServiceTests.WaitFor(() => Source.EndsWith("&/dashboard"), 30), Source);
        string log = Path.Combine(DataDir, "logs", "service.log");
        // Counting starts before the restart lets a higher count prove that a new server start
        // happened.
        int started = Regex.Matches(File.ReadAllText(log), "Server started").Count;
        Click("restart-service");
        Assert.True(ServiceTests.WaitFor(() => Regex.Matches(File.ReadAllText(log), "Server started").Count > started, 30));
        Assert.Contains("server: Label Automator server stopped.", File.ReadAllText(log));
        Assert.True(ServiceTests.WaitFor(() => Source == Dashboard, 30), Source);
        Click("stop-service");
        Assert.True(ServiceTests.WaitFor(() => !ServiceTests.Answers(port), 30));
    }
}

// The app serves its pipe from the first window of a process (one window a
// process): the window's tests run in the order they are written, the pipe's first.
public class InWrittenOrder : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
    {
        // Test cases sort by their method's index in this list. A name not found gives -1 and
        // would sort first.
        var names = typeof(WindowTests).GetMethods().Select(m => m.Name).ToList();
        return testCases.OrderBy(c => names.IndexOf(c.TestMethod.Method.Name));
    }
}
