/*
 * The start: builds the launcher's folders, checks for a newer launcher on a background thread
 * while the window runs, and after the window has closed hands a finished download to the
 * installer. The window never waits on the update check; its errors go to the log only.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace SelvaRa
{
    static class Program
    {
        /// <summary>This launcher's version, "major.minor.patch", as SelfUpdate compares it.</summary>
        public const string LauncherVersion = "1.0.0";

        [STAThread]
        static void Main()
        {
            var paths = new Paths();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var closing = new CancellationTokenSource();
            LatestInfo latest = null;
            string msi = null;
            var update = new Thread(() =>
            {
                try
                {
                    latest = Backend.Latest();
                    if (!SelfUpdate.Wanted(latest, LauncherVersion, paths))
                    {
                        Log.Write("self-update: staying on " + LauncherVersion + " (site offers " + (latest?.LauncherVersion ?? "nothing") + ").");
                        return;
                    }
                    Log.Write("self-update: fetching launcher " + latest.LauncherVersion + ".");
                    msi = SelfUpdate.Download(latest, paths, closing.Token);
                    Log.Write("self-update: downloaded " + msi + ".");
                }
                catch (Exception ex) { Log.Write("self-update: " + ex.Message); }
            }) { IsBackground = true };
            update.Start();

            Application.Run(new MainForm(paths));
            closing.Cancel();

            if (msi != null)
            {
                try { SelfUpdate.StartInstaller(msi, latest.LauncherVersion, paths); }
                catch (Exception ex) { Log.Write("self-update: " + ex.Message); }
            }
        }
    }
}
