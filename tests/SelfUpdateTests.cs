using System;
using System.IO;
using System.Threading;
using Xunit;

namespace SelvaRa.Tests
{
    public class SelfUpdateTests
    {
        readonly Paths paths;

        public SelfUpdateTests()
        {
            // xUnit builds a new instance for each test, so each test gets a Paths root under a
            // fresh folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Harness.TempDir());
            paths = new Paths();
        }

        static string Installer(int size)
        {
            string file = Path.Combine(Harness.TempDir(), "setup.msi");
            // Its bytes are zero; the tests use only its length, its hash and the downloaded copy.
            File.WriteAllBytes(file, new byte[size]);
            return file;
        }

        [Fact]
        public void Start_WithANewerLauncherOffered_LogsTheDecisionAndKeepsWorking()
        {
            string data = Harness.TempDir();
            using (var site = new Site("", "9.9.9", Installer(10)))
            using (var app = new Launcher(data, site))
            {
                Assert.Equal(true, app.Call("GetInitialState")["ok"]);
                // The offered installer is on loopback, which is not one of the site's hosts.
                string decided = "self-update: staying on 1.0.0 (site offers 9.9.9).";
                // Polls the log for up to 10 seconds, 100 tries of 100 ms, since the update check
                // runs on its own thread.
                for (int i = 0; i < 100 && !Harness.Log(data).Contains(decided); i++) Thread.Sleep(100);
                Assert.Contains(decided, Harness.Log(data));
                // The window still answers after the refused update.
                Assert.Equal(true, app.Call("Minimize")["ok"]);
            }
        }

        [Fact]
        public void Download_KeepsTheInstallerOnlyWhenSizeAndHashMatch()
        {
            string installer = Installer(100000);
            using (var site = new Site("", "2.0.0", installer))
            {
                Environment.SetEnvironmentVariable("SELVARA_API", site.Address);
                LatestInfo latest = Backend.Latest();
                string msi = SelfUpdate.Download(latest, paths, CancellationToken.None);
                Assert.Equal(Path.Combine(paths.UpdateDir, "SelvaRaSetup-2.0.0.msi"), msi);
                Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(msi));

                // A wrong hash of the right length.
                latest.InstallerSha256 = new string('0', 64);
                Assert.Throws<IOException>(() => SelfUpdate.Download(latest, paths, CancellationToken.None));
                // A refused download leaves no installer behind.
                Assert.Empty(Directory.GetFiles(paths.UpdateDir, "*.msi"));

                // Fetched again to get the true hash back, so only the size is wrong.
                latest = Backend.Latest();
                latest.InstallerBytes--;
                Assert.Throws<IOException>(() => SelfUpdate.Download(latest, paths, CancellationToken.None));
                Assert.Empty(Directory.GetFiles(paths.UpdateDir, "*.msi"));
            }
        }

        /// <summary>
        /// Each part compares as a number, so 1.10.0 beats 1.9.9 because 10 &gt; 9; a two-part or
        /// non-numeric version is refused.
        /// </summary>
        [Theory]
        [InlineData("1.10.0", "1.9.9", true)]
        [InlineData("1.0.0", "1.0.0", false)]
        [InlineData("0.9.9", "1.0.0", false)]
        [InlineData("1.0", "1.0.0", false)]
        [InlineData("1.0.x", "1.0.0", false)]
        public void IsNewer_ComparesEachNumberAndRefusesBadText(string offered, string mine, bool newer)
        {
            Assert.Equal(newer, SelfUpdate.IsNewer(offered, mine));
        }

        [Fact]
        public void Wanted_TakesOnlyHttpsFromTheSiteAndOneTryADay()
        {
            var latest = new LatestInfo { LauncherVersion = "2.0.0", InstallerUrl = "https://selvara.com/SelvaRaSetup.msi" };
            Assert.True(SelfUpdate.Wanted(latest, "1.0.0", paths));
            Assert.False(SelfUpdate.Wanted(latest, "2.0.0", paths));

            latest.InstallerUrl = "http://selvara.com/SelvaRaSetup.msi";
            Assert.False(SelfUpdate.Wanted(latest, "1.0.0", paths));
            latest.InstallerUrl = "https://downloads.example.com/SelvaRaSetup.msi";
            Assert.False(SelfUpdate.Wanted(latest, "1.0.0", paths));

            latest.InstallerUrl = "https://selvara.com/SelvaRaSetup.msi";
            Directory.CreateDirectory(paths.UpdateDir);
            string attempt = Path.Combine(paths.UpdateDir, "last-attempt.txt");
            // last-attempt.txt holds the version and a UTC tick count: a try 23 hours ago blocks
            // another, and one 25 hours ago allows it.
            File.WriteAllText(attempt, "2.0.0|" + DateTime.UtcNow.AddHours(-23).Ticks);
            Assert.False(SelfUpdate.Wanted(latest, "1.0.0", paths));
            File.WriteAllText(attempt, "2.0.0|" + DateTime.UtcNow.AddHours(-25).Ticks);
            Assert.True(SelfUpdate.Wanted(latest, "1.0.0", paths));
        }

        [Fact]
        public void InstallerCommand_WaitsThenInstallsPassivelyWithALog()
        {
            string msi = Path.Combine(paths.UpdateDir, "SelvaRaSetup-2.0.0.msi");
            // cmd's /c runs the line and exits; three pings of loopback wait about two seconds,
            // then msiexec installs with only a progress bar, no restart and a verbose log.
            Assert.Equal("/c ping -n 3 127.0.0.1 >nul & msiexec.exe /i \"" + msi + "\" /passive /norestart /l*v \"" +
                Path.Combine(paths.UpdateDir, "install.log") + "\"", SelfUpdate.InstallerCommand(msi, paths));
        }
    }
}
