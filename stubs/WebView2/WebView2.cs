/*
 * Stand-in for the Edge WebView2 control, which does not run here: only the namespaces and
 * members that MainForm calls. The page is this process's console: NavigateToString prints the
 * page's <title> on one line and reports a successful navigation, each line read from standard
 * input then arrives on the UI thread as a web message, and each message posted to the page is
 * written to standard output as one line.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public enum CoreWebView2ProcessFailedReason { Unexpected }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }

        /// <summary>The page posts strings, so each input line is the string itself.</summary>
        public string TryGetWebMessageAsString() { return message; }
        public string WebMessageAsJson { get { return new JavaScriptSerializer().Serialize(message); } }
    }

    public sealed class CoreWebView2
    {
        // The page's text is UTF-8 whatever the console's locale says.
        static readonly TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        readonly Control host;
        Thread reader;

        internal CoreWebView2(Control host) { this.host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
#pragma warning disable 67 // no browser process here to fail
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void NavigateToString(string html)
        {
            Match title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            PostWebMessageAsString(title.Groups[1].Value.Trim());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
            if (reader != null) return;
            reader = new Thread(ReadPage) { IsBackground = true };
            reader.Start();
        }

        void ReadPage()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string msg = line;
                try { host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(msg)))); }
                catch (InvalidOperationException) { return; } // the window is gone
            }
        }

        public void PostWebMessageAsString(string message)
        {
            lock (output) output.WriteLine(message);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
