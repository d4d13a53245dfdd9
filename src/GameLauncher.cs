/*
 * Starts the game from the saved folder with a one-time sign-in code, behind a local proxy that
 * carries the game's requests to the SelvaRa site, and reports when the game has exited. The
 * proxy is started by the first launch and stays up until StopProxy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SelvaRa
{
    sealed class GameLauncher
    {
        readonly Paths paths;
        Process game;

        public GameLauncher(Paths p) { paths = p; }

        /// <summary>The game folder to launch from, set by MainForm before each launch.</summary>
        public string GameDir { get; set; }

        public LocalProxy Proxy { get; private set; }

        /// <summary>True while the game this launcher started has not exited.</summary>
        public bool GameRunning { get { return game != null && !game.HasExited; } }

        static string GameExe(string dir)
        {
            return Path.Combine(dir, "FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe");
        }

        public static bool LooksLikeGameFolder(string dir)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(GameExe(dir));
        }

        /// <summary>
        /// Returns null once the game has started, else an error text for the page. onState gets
        /// "closed" when the game exits.
        /// </summary>
        public string Launch(string code, Action<string> onState)
        {
            if (!LooksLikeGameFolder(GameDir))
                return "Pick the game folder first: it must hold FortniteGame\\Binaries\\Win64\\FortniteClient-Win64-Shipping.exe.";
            try
            {
                if (Proxy == null) Proxy = new LocalProxy(Backend.BaseAddress);
                string exe = GameExe(GameDir);
                var p = new Process
                {
                    StartInfo = new ProcessStartInfo(exe,
                        "-AUTH_TYPE=exchangecode -AUTH_PASSWORD=" + code + " -proxy=http://127.0.0.1:" + Proxy.Port)
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) },
                    EnableRaisingEvents = true,
                };
                p.Exited += (_, __) => { Log.Write("game exited with " + p.ExitCode); onState("closed"); };
                p.Start();
                game = p;
                Log.Write("game started: " + exe);
                return null;
            }
            catch (Exception ex)
            {
                Log.Write("launch: " + ex);
                return "Could not start the game: " + ex.Message;
            }
        }

        public void StopProxy()
        {
            Proxy?.Stop();
            Proxy = null;
        }
    }

    /// <summary>
    /// An HttpListener on a free loopback port that forwards each request's method, path, query,
    /// content type and body to the site and hands back the site's status, type and body.
    /// </summary>
    sealed class LocalProxy
    {
        readonly HttpListener listener = new HttpListener();
        readonly string target;

        public int Port { get; }

        public LocalProxy(string target)
        {
            this.target = target;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Forward(ctx));
                }
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
        }

        void Forward(HttpListenerContext ctx)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(target + ctx.Request.Url.PathAndQuery);
                req.Method = ctx.Request.HttpMethod;
                req.Proxy = null;
                req.Timeout = 30000;
                if (ctx.Request.ContentType != null) req.ContentType = ctx.Request.ContentType;
                if (ctx.Request.HasEntityBody)
                    using (Stream s = req.GetRequestStream()) ctx.Request.InputStream.CopyTo(s);
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
                using (resp)
                using (Stream body = resp.GetResponseStream())
                {
                    ctx.Response.StatusCode = (int)resp.StatusCode;
                    ctx.Response.ContentType = resp.ContentType;
                    body.CopyTo(ctx.Response.OutputStream);
                }
            }
            catch (Exception ex)
            {
                Log.Write("proxy " + ctx.Request.Url.PathAndQuery + ": " + ex.Message);
                try { ctx.Response.StatusCode = 502; } catch { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        public void Stop()
        {
            listener.Close();
        }
    }
}
