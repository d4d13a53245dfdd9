/*
 * Runs the launcher window, which hosts a WebView2 page loaded from an embedded HTML resource and
 * serves that page's requests over web messages. Each incoming JSON message names a method and its
 * arguments. It is parsed on the UI thread, run on a thread-pool worker by Dispatch, and answered
 * through Reply with the same id. PostToWeb carries every answer and every unsolicited event back
 * to the UI thread. Sign-in state lives in two places shared by those workers: the saved Settings
 * and the cached lastSession, which Play falls back on when no fresh login succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SelvaRa
{
    /// <summary>
    /// Host window: a borderless form with a full-bleed WebView2 hosting
    /// the embedded launcher UI.  JS and C# talk via web-message JSON,
    /// with an id-tagged request/response protocol so we can await calls.
    /// </summary>
    sealed class MainForm : Form
    {
        /// <summary>
        /// Win32 ShowWindow command value that restores a minimized window to its normal size and
        /// position.
        /// </summary>
        const int SW_RESTORE = 9;

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);

        readonly Paths paths;
        readonly Settings settings;
        readonly GameLauncher game;

        WebView2 web;
        bool bootDone;

        // cached session from the last successful login (for Play)
        LoginResult lastSession;

        /// <summary>
        /// Settings are loaded and the game launcher is built before any UI exists, so the first
        /// GetInitialState request already sees saved values.
        /// </summary>
        public MainForm(Paths p)
        {
            paths = p;
            settings = Settings.Load(paths);
            game = new GameLauncher(paths);

            Text = "SelvaRa";
            BackColor = Color.FromArgb(10, 10, 15);
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1100, 680);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(960, 600);
            // Borderless window, so the web page draws its own title bar and reaches Minimize and
            // Close through Dispatch.
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            // A missing or unreadable icon resource is ignored and the default icon stays.
            try { using (var s = Res.Open("app.ico")) Icon = new Icon(s); } catch { }

            // The WebView is built on Load rather than in the constructor, so the form's handle
            // exists for the async setup and for the error dialog.
            Load += (_, __) => InitWebView();
            // Stops the game launcher's proxy whenever the window closes, whichever way the close
            // was started.
            FormClosing += (_, __) => game.StopProxy();
        }

        // ------------------------------------------------------------------
        // WebView2 setup
        // ------------------------------------------------------------------

        async void InitWebView()
        {
            try
            {
                web = new WebView2();
                web.Dock = DockStyle.Fill;
                web.DefaultBackgroundColor = Color.FromArgb(10, 10, 15);
                Controls.Add(web);

                // Keeps the WebView2 profile under the launcher's own root folder, created first
                // if it does not yet exist.
                string userData = Path.Combine(paths.Root, "webview2");
                Directory.CreateDirectory(userData);
                var env = await CoreWebView2Environment.CreateAsync(null, userData);

                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                // Turns off dev tools, the default context menu, the status bar, browser shortcuts
                // and zoom, so the page behaves like a fixed app window.
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsZoomControlEnabled = false;

                core.ProcessFailed += (_, args) =>
                    Log.Write($"process failed: {args.ProcessFailedKind} reason={args.Reason}");

                core.WebMessageReceived += OnWebMessage;
                core.NavigationCompleted += (_, e) =>
                {
                    // Sets the flag only on the first successful navigation; later navigations and
                    // failed ones leave it unchanged.
                    if (!bootDone && e.IsSuccess)
                    {
                        bootDone = true;
                    }
                };

                string html = LoadEmbeddedText("launcher.html");
                // Loads the embedded page as a string, so no file or web server is needed at run
                // time.
                core.NavigateToString(html);
            }
            catch (Exception ex)
            {
                // Any setup failure, such as a missing runtime or a missing launcher.html
                // resource, is logged, shown to the user, and the window closes.
                Log.Write("WebView2 init failed: " + ex);
                MessageBox.Show(this,
                    "SelvaRa launcher could not start WebView2 (" + ex.Message + ").\n\n" +
                    "The Edge WebView2 runtime may be missing. Install it from " +
                    "https://developer.microsoft.com/microsoft-edge/webview2/",
                    "SelvaRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        // ------------------------------------------------------------------
        // Web <-> C#: JSON protocol
        //   JS -> C#:  {"id":N, "method":"SignIn", "args":[...]}   (id optional for fire-and-forget)
        //   C# -> JS:  {"id":N, "ok":true,  "result":{...}}  or  {"id":N, "ok":false, "error":"..."}
        //   C# -> JS:  {"evt":"state", "payload":{...}}           (unsolicited events)
        // ------------------------------------------------------------------

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw;
            try
            {
                // TryGetWebMessageAsString throws when the page posted a non-string value, so the
                // catch below reads the raw JSON form instead.
                raw = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(raw))
                    raw = e.WebMessageAsJson;
            }
            catch
            {
                try { raw = e.WebMessageAsJson; } catch { return; }
            }
            if (string.IsNullOrEmpty(raw)) return;

            Dictionary<string, object> msg = null;
            try { msg = Json.Parse(raw) as Dictionary<string, object>; } catch { }
            // Messages that are not JSON objects are dropped without any reply.
            if (msg == null) return;

            int id = 0;
            // A missing or non-numeric id becomes 0, and the reply still goes out under id 0.
            try { id = Convert.ToInt32(msg.ContainsKey("id") ? msg["id"] : 0); } catch { }
            string method = msg.ContainsKey("method") ? msg["method"] as string : null;
            List<object> args = msg.ContainsKey("args") ? msg["args"] as List<object> : new List<object>();

            if (string.IsNullOrEmpty(method))
            {
                // A message without a method gets an error reply at once, without a worker.
                Reply(id, false, null, "no method");
                return;
            }

            // Work runs off the UI thread so blocking network calls do not freeze the window; a
            // result or thrown exception becomes an ok or error reply.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    object result = Dispatch(method, args ?? new List<object>());
                    Reply(id, true, result, null);
                }
                catch (Exception ex)
                {
                    Log.Write($"dispatch {method}: {ex.Message}");
                    Reply(id, false, null, ex.Message);
                }
            });
        }

        /// <summary>
        /// Runs on a worker thread: methods that touch the form or show a dialog marshal back
        /// through Invoke, which blocks the worker until the UI thread is done.
        /// </summary>
        object Dispatch(string method, List<object> args)
        {
            switch (method)
            {
                case "GetInitialState": return GetInitialState();
                case "SignIn": return SignIn(Str(args, 0), Str(args, 1), Bool(args, 2));
                case "SignOut": SignOut(); return null;
                case "PickFolder": return PickFolder();
                case "SaveFolder": SaveFolder(Str(args, 0)); return null;
                case "Play": return Play();
                case "FetchNews": return FetchNews();
                case "OpenUrl": OpenUrl(Str(args, 0)); return null;
                case "Minimize": Invoke(new Action(() => { WindowState = FormWindowState.Minimized; })); return null;
                case "Close": Invoke(new Action(Close)); return null;
            }
            // Unknown names throw, and OnWebMessage turns that into an error reply carrying this
            // message.
            throw new Exception("unknown method: " + method);
        }

        /// <summary>
        /// Missing, out-of-range or null arguments read as an empty string; for args ["a", null],
        /// index 1 and index 5 both give "".
        /// </summary>
        static string Str(List<object> a, int i) { return a != null && i < a.Count && a[i] != null ? Convert.ToString(a[i]) : ""; }
        /// <summary>
        /// Accepts a JSON boolean, or the strings "true" or "1"; "yes", "True", null or a missing
        /// index all give false.
        /// </summary>
        static bool Bool(List<object> a, int i) { return a != null && i < a.Count && a[i] != null && (a[i] is bool ? (bool)a[i] : (Convert.ToString(a[i]) == "true" || Convert.ToString(a[i]) == "1")); }

        void Reply(int id, bool ok, object result, string error)
        {
            var resp = new Dictionary<string, object> { ["id"] = id, ["ok"] = ok };
            // A success reply carries result even when it is null; a failure carries error, with
            // null turned into an empty string.
            if (ok) resp["result"] = result; else resp["error"] = error ?? "";
            PostToWeb(resp);
        }

        // Unsolicited event to the UI
        internal void PushEvent(string name, object payload)
        {
            PostToWeb(new Dictionary<string, object> { ["evt"] = name, ["payload"] = payload ?? new Dictionary<string, object>() });
        }

        /// <summary>
        /// Serializes on the calling thread, then posts on the UI thread; BeginInvoke does not
        /// wait, so workers are never held up by the page.
        /// </summary>
        void PostToWeb(object obj)
        {
            // Messages sent before the WebView control exists are dropped.
            if (web == null) return;
            string json = Json.Write(obj);
            Action act = () =>
            {
                try
                {
                    if (web != null && web.CoreWebView2 != null)
                        web.CoreWebView2.PostWebMessageAsString(json);
                }
                catch (Exception ex) { Log.Write("post: " + ex.Message); }
            };
            try
            {
                if (InvokeRequired) BeginInvoke(act); else act();
            }
            catch (Exception ex) { Log.Write("post marshal: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // Methods exposed to JS
        // ------------------------------------------------------------------

        object GetInitialState()
        {
            string name = settings.Name;
            // Counts as signed in only when both an email and a protected password are stored; the
            // cached session plays no part here.
            bool signedIn = !string.IsNullOrEmpty(settings.Email) && !string.IsNullOrEmpty(settings.ProtectedPassword);

            // Try to re-sign silently in the background when remembered credentials exist.
            if (signedIn)
            {
                // The silent sign-in finishes later and reports through a "state" event, so this
                // reply does not wait on the network.
                ThreadPool.QueueUserWorkItem(_ => TrySilentSignIn());
            }
            bool dirValid = GameLauncher.LooksLikeGameFolder(settings.GameDir);

            return new Dictionary<string, object>
            {
                ["build"] = Program.LauncherVersion,
                ["signedIn"] = signedIn,
                ["name"] = name ?? "",
                ["gameDir"] = settings.GameDir ?? "",
                ["gameDirValid"] = dirValid,
                ["online"] = true,
            };
        }

        /// <summary>
        /// On success stores the email and display name, and keeps the password only when remember
        /// is set; on failure settings are left as they were.
        /// </summary>
        object SignIn(string email, string password, bool remember)
        {
            email = (email ?? "").Trim();
            LoginResult r = Backend.Login(email, password);
            if (!r.Ok)
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = r.Error ?? "Sign-in failed." };

            lock (settings)
            {
                settings.Email = email;
                // Without a username from the backend, the name is the part of the email before the
                // first '@', or the whole email if it has none.
                settings.Name = r.Username ?? email.Split('@')[0];
                settings.SetPassword(remember ? password : "", remember);
                settings.Save(paths);
                lastSession = r;
                return new Dictionary<string, object> { ["ok"] = true, ["name"] = settings.Name };
            }
        }

        /// <summary>
        /// Keeps the email and name, stores an empty password with remember off, and drops the
        /// cached session.
        /// </summary>
        void SignOut()
        {
            lock (settings)
            {
                settings.SetPassword("", false);
                settings.Save(paths);
                lastSession = null;
            }
        }

        /// <summary>
        /// The dialog must run on the UI thread; the worker waits in Invoke until it closes.
        /// Cancelling returns null, and nothing is saved here, since SaveFolder does that.
        /// </summary>
        object PickFolder()
        {
            string pick = null;
            Invoke(new Action(() =>
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Pick the folder that holds FortniteGame\\Binaries\\Win64\\FortniteClient-Win64-Shipping.exe";
                    if (!string.IsNullOrEmpty(settings.GameDir) && Directory.Exists(settings.GameDir))
                        dlg.SelectedPath = settings.GameDir;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        pick = dlg.SelectedPath;
                }
            }));
            if (pick == null) return null;
            return new Dictionary<string, object> { ["path"] = pick, ["valid"] = GameLauncher.LooksLikeGameFolder(pick) };
        }

        /// <summary>
        /// Saves the path as given, without checking it; a null becomes an empty string.
        /// </summary>
        void SaveFolder(string path)
        {
            lock (settings)
            {
                settings.GameDir = path ?? "";
                settings.Save(paths);
            }
        }

        object Play()
        {
            if (game.GameRunning)
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = "The game is already running." };
            // A failed pre-launch login() wastes the player's one-time code, so
            // mint a fresh one at launch with the saved credentials; the last
            // sign-in's code is only an offline fallback.
            LoginResult session = lastSession;
            // A fresh login is tried only when remember is on and a non-empty password is stored;
            // if it fails, the cached session from the last sign-in is used.
            string pw = settings.Remember ? settings.GetPassword() : null;
            if (!string.IsNullOrEmpty(pw))
            {
                LoginResult fresh = Backend.Login(settings.Email, pw);
                if (fresh.Ok) session = fresh;
            }
            if (session == null || !session.Ok)
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = "Could not get a sign-in code. Sign in again." };

            // Passes the current folder to the launcher just before each launch, so a folder
            // changed since startup is used.
            game.GameDir = settings.GameDir;
            // Launch returns null on success or an error text; the callback raises a "closed"
            // event for the page when the game reports it has closed.
            string status = game.Launch(session.Code, state =>
            {
                if (state == "closed")
                    PushEvent("closed", null);
            });
            if (status != null)
                return new Dictionary<string, object> { ["ok"] = false, ["error"] = status };
            // Reports the proxy port, or 0 when the launcher has no proxy.
            return new Dictionary<string, object> { ["ok"] = true, ["port"] = game.Proxy != null ? game.Proxy.Port : 0 };
        }

        object FetchNews()
        {
            // An empty or null news text gives empty text and an empty date.
            string text = Backend.News();
            if (string.IsNullOrEmpty(text))
                return new Dictionary<string, object> { ["text"] = "", ["date"] = "" };
            // The date is today's UTC date at fetch time, not a date taken from the news.
            string date = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // Longer texts are cut to 1200 characters plus an ellipsis; a 1500-character text
            // comes back as 1201 characters.
            string trimmed = text.Length > 1200 ? text.Substring(0, 1200) + "…" : text;
            return new Dictionary<string, object> { ["text"] = trimmed, ["date"] = date };
        }

        void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Only http and https links are handed to the shell; any other scheme is ignored
            // without an error.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Write("open-url: " + ex.Message); }
        }

        /// <summary>
        /// Runs on a thread-pool worker started by GetInitialState; exceptions are logged and no
        /// event is sent.
        /// </summary>
        void TrySilentSignIn()
        {
            try
            {
                string pw = settings.GetPassword();
                if (string.IsNullOrEmpty(pw) || string.IsNullOrEmpty(settings.Email)) return;
                LoginResult r = Backend.Login(settings.Email, pw);
                // Under the settings lock, as SignIn, SignOut and SaveFolder take it; a sign-in or
                // sign-out made meanwhile has replaced the password tried here and wins.
                lock (settings)
                {
                    if (settings.GetPassword() != pw) return;
                    if (r.Ok)
                    {
                        lastSession = r;
                        settings.Name = r.Username ?? settings.Name;
                        settings.Save(paths);
                        PushEvent("state", new Dictionary<string, object> { ["signedIn"] = true, ["name"] = settings.Name });
                    }
                    else
                    {
                        // Stale credentials — drop them so the login screen appears.
                        settings.SetPassword("", false);
                        // Saving the cleared password means the next GetInitialState reports signed
                        // out.
                        settings.Save(paths);
                        PushEvent("state", new Dictionary<string, object> { ["signedIn"] = false });
                    }
                }
            }
            catch (Exception ex) { Log.Write("silent sign-in: " + ex.Message); }
        }

        // Reads a text file embedded in the assembly by manifest resource name.
        static string LoadEmbeddedText(string name)
        {
            // The page text is read as UTF-8; a missing resource throws from Res.Open.
            using (Stream s = Res.Open(name))
            using (var r = new StreamReader(s, new UTF8Encoding(false)))
                return r.ReadToEnd();
        }
    }

    /// <summary>Resource lookup that tolerates the compiler's default resource namespace.</summary>
    static class Res
    {
        /// <summary>
        /// Tries the exact name first, then the first resource ending in "." plus the name, so
        /// "launcher.html" also matches a resource named "Launcher.launcher.html". If nothing
        /// matches, it throws IOException.
        /// </summary>
        public static Stream Open(string name)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            Stream s = asm.GetManifestResourceStream(name);
            if (s != null) return s;
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase) || n.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return asm.GetManifestResourceStream(n);
            throw new IOException("resource not found: " + name);
        }
    }
}
