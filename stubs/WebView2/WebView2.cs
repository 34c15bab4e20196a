/*
 * The control is a TextBox and a button panel. CoreWebView2, created by EnsureCoreWebView2Async,
 * fills both on each Navigate or NavigateToString through Show, then raises NavigationCompleted
 * later on the control's thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

// Stand-in for Microsoft's WebView2 browser control (the NuGet package
// Microsoft.Web.WebView2), whose Edge runtime does not exist off Windows.
// It runs no JavaScript: it shows a page's address and text, a button for
// each chrome.webview.postMessage('...') and each target="_blank" link in it,
// and a line for each script run and each message posted to the page.

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly TextBox View = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        internal readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };

        public WebView2()
        {
            Controls.Add(View);
            Controls.Add(Buttons);
        }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored here, unlike the real control, which starts its
        /// browser process from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        // The loader DLL is native Windows code; there is none to load here.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 control;

        internal CoreWebView2(WinForms.WebView2 control) { this.control = control; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async void Navigate(string uri)
        {
            Source = uri;
            string html;
            bool ok = true;
            try
            {
                using (var client = new WebClient { Proxy = null, Encoding = System.Text.Encoding.UTF8 })
                    html = await client.DownloadStringTaskAsync(uri);
            }
            catch (Exception ex)
            {
                html = WebUtility.HtmlEncode(ex.Message);
                ok = false;
            }
            Show(html, ok);
        }

        public void NavigateToString(string htmlContent)
        {
            Source = "about:blank";
            Show(htmlContent, true);
        }

        /// <summary>
        /// Nothing runs: every script gives "null", whereas the real control returns the script's
        /// result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            AddLine("script: " + (javaScript.Length > 200 ? javaScript.Substring(0, 200) + "…" : javaScript));
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            AddLine("message: " + webMessageAsJson);
        }

        void AddLine(string line)
        {
            control.View.AppendText(Environment.NewLine + line);
        }

        void Show(string html, bool ok)
        {
            string text = Regex.Replace(html, "<(style|script)[^>]*>.*?</\\1>|<[^>]*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            control.View.Text = Source + Environment.NewLine + Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " ").Trim();
            control.Buttons.Controls.Clear();
            foreach (Match m in Regex.Matches(html, "chrome\\.webview\\.postMessage\\('([^']*)'\\)"))
            {
                string message = m.Groups[1].Value;
                AddButton(message, () => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)));
            }
            foreach (Match m in Regex.Matches(html, "<a\\b[^>]*>", RegexOptions.IgnoreCase))
            {
                Match href = Regex.Match(m.Value, "href=[\"']([^\"']*)");
                if (!href.Success || !Regex.IsMatch(m.Value, "target=[\"']_blank")) continue;
                string target = WebUtility.HtmlDecode(href.Groups[1].Value);
                AddButton(target, () =>
                {
                    var args = new CoreWebView2NewWindowRequestedEventArgs(target);
                    NewWindowRequested?.Invoke(this, args);
                    if (!args.Handled) Navigate(target);   // the real control opens a new window
                });
            }
            control.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok))));
        }

        void AddButton(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            control.Buttons.Controls.Add(button);
        }
    }
}
