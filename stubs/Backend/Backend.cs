/*
 * Stand-in for the selvara.com site, for trying and testing the launcher on this machine: a
 * console program on a loopback HttpListener.
 *   Backend.exe <port|0> <users-file> <news-file> [<version> <installer-file>]
 * It prints its address, then a line for each request. The users file holds email:password:username
 * lines and, like the news file, is read again for each request. A good login mints a random
 * one-time code, which POST /api/launcher/exchange turns into its username once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Backend
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly Dictionary<string, string> codes = new Dictionary<string, string>();

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string address = "http://127.0.0.1:" + port;
        var listener = new HttpListener();
        listener.Prefixes.Add(address + "/");
        listener.Start();
        Console.WriteLine(address);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            string note = "";
            try { note = Answer(ctx, args, address); }
            catch (Exception ex) { ctx.Response.StatusCode = 500; note = ex.Message; }
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + ctx.Response.StatusCode + " " + note);
            ctx.Response.Close();
        }
    }

    static string Answer(HttpListenerContext ctx, string[] args, string address)
    {
        string route = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
        if (route == "POST /api/launcher/login")
        {
            var body = Read(ctx);
            string email = Field(body, "email"), password = Field(body, "password");
            string[] user = File.ReadAllLines(args[1]).Select(l => l.Split(':'))
                .FirstOrDefault(u => u.Length == 3 && u[0] == email && u[1] == password);
            if (user == null)
                return Send(ctx, 401, new { error = "Wrong email or password." }, email + " refused");
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            string code = string.Concat(bytes.Select(b => b.ToString("x2")));
            lock (codes) codes[code] = user[2];
            return Send(ctx, 200, new { username = user[2], code }, email + " code=" + code);
        }
        if (route == "POST /api/launcher/exchange")
        {
            string code = Field(Read(ctx), "code"), username;
            lock (codes)
            {
                if (!codes.TryGetValue(code, out username))
                    return Send(ctx, 400, new { error = "unknown or used code" }, "code=" + code);
                codes.Remove(code);
            }
            return Send(ctx, 200, new { username }, "code=" + code + " user=" + username);
        }
        if (route == "GET /api/launcher/news")
            return Write(ctx, 200, "text/plain; charset=utf-8", File.ReadAllBytes(args[2]), "");
        if (route == "GET /api/launcher/latest" && args.Length > 4)
        {
            byte[] file = File.ReadAllBytes(args[4]);
            string sha;
            using (var hash = SHA256.Create()) sha = string.Concat(hash.ComputeHash(file).Select(b => b.ToString("x2")));
            return Send(ctx, 200, new { launcherVersion = args[3], installerUrl = address + "/download/SelvaRaSetup.msi", installerBytes = file.LongLength, installerSha256 = sha }, args[3]);
        }
        if (route == "GET /download/SelvaRaSetup.msi" && args.Length > 4)
            return Write(ctx, 200, "application/octet-stream", File.ReadAllBytes(args[4]), "");
        return Write(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"), "");
    }

    static Dictionary<string, object> Read(HttpListenerContext ctx)
    {
        using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            return json.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    static string Field(Dictionary<string, object> body, string name)
    {
        return body.TryGetValue(name, out object v) ? Convert.ToString(v) : "";
    }

    static string Send(HttpListenerContext ctx, int status, object answer, string note)
    {
        return Write(ctx, status, "application/json", Encoding.UTF8.GetBytes(json.Serialize(answer)), note);
    }

    static string Write(HttpListenerContext ctx, int status, string type, byte[] body, string note)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        return note;
    }
}
