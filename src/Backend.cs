/*
 * Talks to the SelvaRa site: sign-in, the news text and the newest launcher's details. The site's
 * address is SELVARA_API when that variable is set, else https://selvara.com. Network failures
 * never throw out of here: sign-in gives a failed LoginResult, news and latest give null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SelvaRa
{
    static class Backend
    {
        public static string BaseAddress
        {
            get
            {
                string api = Environment.GetEnvironmentVariable("SELVARA_API");
                return (string.IsNullOrEmpty(api) ? "https://selvara.com" : api).TrimEnd('/');
            }
        }

        /// <summary>
        /// 200 carries the username and a one-time code for the game; any other answer carries the
        /// site's error text.
        /// </summary>
        public static LoginResult Login(string email, string password)
        {
            try
            {
                string body = Json.Write(new Dictionary<string, object> { ["email"] = email, ["password"] = password });
                string text = Send("POST", "/api/launcher/login", body, out HttpStatusCode status);
                LoginResult r = new JavaScriptSerializer().Deserialize<LoginResult>(text) ?? new LoginResult();
                r.Ok = status == HttpStatusCode.OK;
                if (!r.Ok && string.IsNullOrEmpty(r.Error)) r.Error = "Sign-in failed (" + (int)status + ").";
                return r;
            }
            catch (Exception ex)
            {
                Log.Write("login: " + ex.Message);
                return new LoginResult { Ok = false, Error = "Could not reach the SelvaRa site. Check your connection and try again." };
            }
        }

        public static string News()
        {
            try
            {
                string text = Send("GET", "/api/launcher/news", null, out HttpStatusCode status);
                return status == HttpStatusCode.OK ? text : null;
            }
            catch (Exception ex) { Log.Write("news: " + ex.Message); return null; }
        }

        public static LatestInfo Latest()
        {
            try
            {
                string text = Send("GET", "/api/launcher/latest", null, out HttpStatusCode status);
                return status == HttpStatusCode.OK ? new JavaScriptSerializer().Deserialize<LatestInfo>(text) : null;
            }
            catch (Exception ex) { Log.Write("latest: " + ex.Message); return null; }
        }

        /// <summary>
        /// Sends one request, with a JSON body when json is not null, and returns the answer's text
        /// whatever its status.
        /// </summary>
        static string Send(string method, string path, string json, out HttpStatusCode status)
        {
            var req = (HttpWebRequest)WebRequest.Create(BaseAddress + path);
            req.Method = method;
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.Proxy = null;
            if (json != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json";
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                status = resp.StatusCode;
                return r.ReadToEnd();
            }
        }
    }
}
