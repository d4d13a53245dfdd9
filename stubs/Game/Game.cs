/*
 * Stand-in for the game client, built as FortniteClient-Win64-Shipping.exe: it takes the
 * one-time code from -AUTH_PASSWORD and the launcher's proxy from -proxy, exchanges the code
 * through the proxy, prints the answer, stays up SELVARA_GAME_SECONDS seconds (5 when unset) and
 * exits. It never reads standard input, which belongs to the launcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Game
{
    static int Main(string[] args)
    {
        string Arg(string name) => args.Where(a => a.StartsWith(name + "=")).Select(a => a.Substring(name.Length + 1)).FirstOrDefault() ?? "";
        var req = (HttpWebRequest)WebRequest.Create(Arg("-proxy").TrimEnd('/') + "/api/launcher/exchange");
        req.Method = "POST";
        req.Proxy = null;
        req.ContentType = "application/json";
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { code = Arg("-AUTH_PASSWORD") }));
        using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
        using (resp)
        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            Console.WriteLine("game: exchange " + (int)resp.StatusCode + " " + r.ReadToEnd());
        if (!int.TryParse(Environment.GetEnvironmentVariable("SELVARA_GAME_SECONDS"), out int seconds)) seconds = 5;
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        return resp.StatusCode == HttpStatusCode.OK ? 0 : 1;
    }
}
