/*
 * Decides whether a newer launcher installer should be fetched, downloads and checks it, and
 * starts a delayed msiexec run through cmd.exe. Wanted passes only when the offered version is
 * strictly newer, the installer address is https on an allowed host, and no same-version attempt
 * is recorded within a day. Download streams into a .partial file and renames it only after the
 * size and SHA-256 match. StartInstaller needs the path that Download returns. It records the
 * attempt that Wanted later reads and starts cmd.exe with InstallerCommand's arguments.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SelvaRa
{
    // SelfUpdate.cs — keeps the launcher itself current.
    //
    //   The launcher cannot overwrite itself while it is running, so a newer installer is
    //   downloaded next to it as SelvaRaSetup-<version>.msi, checked against the size and the
    //   SHA-256 fingerprint the site reports, and later handed to cmd.exe, which waits a moment
    //   and runs msiexec on it.
    internal static class SelfUpdate
    {
        /// <summary>
        /// "major.minor.patch" → three numbers, or null when the text is not in that form.
        /// </summary>
        public static int[] ParseVersion(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length > 20) return null;
            var p = v.Split('.');
            if (p.Length != 3) return null;
            var r = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (p[i].Length == 0 || p[i].Length > 4) return null;
                // digits only — no signs, spaces or culture oddities
                foreach (char c in p[i]) if (c < '0' || c > '9') return null;
                r[i] = int.Parse(p[i], CultureInfo.InvariantCulture);
            }
            return r;
        }

        /// <summary>Strictly newer, never just "different".</summary>
        public static bool IsNewer(string offered, string mine)
        {
            var a = ParseVersion(offered);
            var b = ParseVersion(mine);
            // A version that fails to parse on either side counts as not newer, so bad text never
            // starts an update.
            if (a == null || b == null) return false;
            for (int i = 0; i < 3; i++)
            {
                // The first differing part decides. "1.10.0" against "1.9.9" compares 10 with 9
                // and counts as newer, which a plain string comparison would get wrong. Equal
                // versions fall through to false.
                if (a[i] != b[i]) return a[i] > b[i];
            }
            return false;
        }

        static string AttemptFile(Paths paths)
        {
            return Path.Combine(paths.UpdateDir, "last-attempt.txt");
        }

        /// <summary>
        /// Is there a newer launcher worth fetching? Needs all of:
        ///   - the site reported a launcher version NEWER than this one;
        ///   - it also reported an https installer address on our own site; and
        ///   - this version hasn't already been tried within the last day.
        /// Nothing here is written down — true means only "fetch it and see".
        /// </summary>
        public static bool Wanted(LatestInfo latest, string mine, Paths paths)
        {
            if (latest == null || string.IsNullOrEmpty(latest.LauncherVersion) ||
                string.IsNullOrEmpty(latest.InstallerUrl)) return false;
            if (!IsNewer(latest.LauncherVersion, mine)) return false;

            // Only ever download our own installer, from our own site, over https.
            try
            {
                var url = new Uri(latest.InstallerUrl);
                // Hosts are compared exactly after lowercasing, so other subdomains are refused. A
                // malformed address throws in the Uri constructor, and the catch turns that into
                // false.
                if (url.Scheme != "https") return false;
                var host = url.Host.ToLowerInvariant();
                if (host != "selvara.com" && host != "www.selvara.com" && host != "play.selvara.com") return false;
            }
            catch { return false; }

            // One try per version a day.
            try
            {
                // The record is "version|UTC ticks", as StartInstaller writes it. Only a record
                // for this same version younger than one day blocks the fetch. An attempt 23 hours
                // ago blocks, while one 25 hours ago, a different version or an unparsable record
                // lets it through.
                var last = File.ReadAllText(AttemptFile(paths)).Split('|');
                if (last.Length == 2 && last[0] == latest.LauncherVersion &&
                    long.TryParse(last[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) &&
                    DateTime.UtcNow - new DateTime(t, DateTimeKind.Utc) < TimeSpan.FromDays(1))
                {
                    Log.Write("launcher " + latest.LauncherVersion + " was already tried today; not trying again yet.");
                    return false;
                }
            }
            catch { /* no readable last-attempt file: go ahead */ }
            return true;
        }

        /// <summary>
        /// Downloads the new installer into the update folder, rejecting anything that
        /// isn't exactly the file the site announced (size AND SHA-256). Older installers in
        /// the folder are removed first. Returns the installer's path.
        /// </summary>
        public static string Download(LatestInfo latest, Paths paths, CancellationToken ct)
        {
            Directory.CreateDirectory(paths.UpdateDir);
            // Clearing earlier installers leaves at most the new one in the folder. A file that
            // cannot be deleted is skipped silently.
            foreach (var old in Directory.GetFiles(paths.UpdateDir, "*.msi"))
            {
                try { File.Delete(old); } catch { }
            }

            var msi = Path.Combine(paths.UpdateDir, "SelvaRaSetup-" + latest.LauncherVersion + ".msi");
            // Downloading under a separate name means an unfinished or rejected download never
            // carries the .msi name.
            var partial = msi + ".partial";

            var req = (HttpWebRequest)WebRequest.Create(latest.InstallerUrl);
            req.Method = "GET";
            req.UserAgent = "VelriNor/self-update";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            // With no proxy set, the request connects directly instead of using the system proxy.
            req.Proxy = null;
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new IOException("site answered " + (int)resp.StatusCode + " for the launcher installer.");

                using (var body = resp.GetResponseStream())
                using (var fs = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[65536];
                    long total = 0;
                    int n;
                    while ((n = body.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancellation is checked only between reads, so it takes effect once the
                        // current read returns, which the 30-second ReadWriteTimeout bounds.
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        total += n;
                        // Stops an oversized body early rather than after it is fully written.
                        // When InstallerBytes is zero or negative, neither this check nor the
                        // final one looks at size.
                        if (latest.InstallerBytes > 0 && total > latest.InstallerBytes)
                            throw new IOException("the launcher installer is bigger than the site said.");
                        fs.Write(buf, 0, n);
                    }
                }
            }

            var got = new FileInfo(partial).Length;
            var sha = Sha256(partial);
            // Both sides of the fingerprint check are lowercase hex, because Sha256 emits
            // lowercase and the site's value is lowercased.
            if ((latest.InstallerBytes > 0 && got != latest.InstallerBytes) ||
                sha != (latest.InstallerSha256 ?? "").ToLowerInvariant())
            {
                try { File.Delete(partial); } catch { }
                throw new IOException("the downloaded installer does not match the site's fingerprint; thrown away.");
            }

            // File.Move fails when the target exists, which is why any same-named file is deleted
            // first.
            if (File.Exists(msi)) File.Delete(msi);
            File.Move(partial, msi);
            return msi;
        }

        /// <summary>
        /// The arguments for the helper cmd.exe: wait a moment, then run a passive install
        /// without restarting, with a verbose log in the update folder.
        /// </summary>
        public static string InstallerCommand(string msi, Paths paths)
        {
            var log = Path.Combine(paths.UpdateDir, "install.log");
            // Pinging the local machine three times gives a pause of about two seconds, with
            // output discarded. The single & runs msiexec afterwards whatever ping returns.
            return "/c ping -n 3 127.0.0.1 >nul & " +
                   "msiexec.exe /i \"" + msi + "\" /passive /norestart /l*v \"" + log + "\"";
        }

        /// <summary>
        /// Records the attempt and hands the new installer to cmd.exe.
        /// </summary>
        public static void StartInstaller(string msi, string version, Paths paths)
        {
            // The attempt is recorded before the installer starts. Even if the install later
            // fails, Wanted skips this version for a day.
            File.WriteAllText(AttemptFile(paths), version + "|" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            // The full cmd.exe path comes from the system directory. UseShellExecute false
            // together with CreateNoWindow keeps the helper console hidden.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"), InstallerCommand(msi, paths))
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = paths.UpdateDir });
            Log.Write("updating the launcher to " + version + ": the installer starts once this window has closed.");
        }

        static string Sha256(string path)
        {
            using (var hash = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var bytes = hash.ComputeHash(fs);
                var sb = new StringBuilder(bytes.Length * 2);
                // "x2" gives two lowercase hex digits per byte, so the 32-byte hash becomes 64
                // characters.
                foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
