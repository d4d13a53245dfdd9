/*
 * These tests cover sign-in, remembered sign-in, sign-out and the news fetch. Each test drives a
 * Launcher against a Site and then checks the replies, the events and the settings saved in a
 * temporary data folder. Several tests reuse one data folder across successive Launcher sessions,
 * so each session depends on what the previous one saved. The order of the sessions is therefore
 * part of what is tested.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SelvaRa.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignIn_RememberedIsProtectedAndSignsInSilentlyUntilThePasswordChanges()
        {
            // Four launches below share this folder, and the last two show that a failed silent
            // sign-in removes the stored password.
            string data = Harness.TempDir();
            using (var site = new Site())
            {
                using (var app = new Launcher(data, site))
                {
                    var r = app.Result("SignIn", "bob@x.com", "pw1", true);
                    Assert.Equal(true, r["ok"]);
                    Assert.Equal("Bob", r["name"]);
                    var saved = Harness.Settings(data);
                    Assert.Equal("bob@x.com", saved["Email"]);
                    Assert.Equal("Bob", saved["Name"]);
                    Assert.NotEqual("", saved["ProtectedPassword"]);
                    // The raw settings text is searched for the plain password and for its Base64
                    // form, so storing it merely encoded would fail.
                    string text = File.ReadAllText(Harness.SettingsFile(data));
                    Assert.DoesNotContain("pw1", text);
                    Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes("pw1")), text);
                    app.Close();
                }
                using (var app = new Launcher(data, site))
                {
                    // The result already reports signedIn as true, and the "state" event that
                    // follows also carries the user's name.
                    Assert.Equal(true, app.Result("GetInitialState")["signedIn"]);
                    var state = app.Event("state");
                    Assert.Equal(true, state["signedIn"]);
                    Assert.Equal("Bob", state["name"]);
                    app.Close();
                }
                // The password changed on the site: the silent sign-in fails and drops it.
                File.WriteAllText(site.Users, "bob@x.com:pw2:Bob\n");
                using (var app = new Launcher(data, site))
                {
                    // This result is not checked; only the later "state" event shows the failed
                    // silent sign-in.
                    app.Result("GetInitialState");
                    Assert.Equal(false, app.Event("state")["signedIn"]);
                    app.Close();
                }
                // On the next launch, GetInitialState reports signed out at once, which shows the
                // stored password was dropped rather than kept for a retry.
                using (var app = new Launcher(data, site))
                    Assert.Equal(false, app.Result("GetInitialState")["signedIn"]);
            }
        }

        [Fact]
        public void SignIn_WithAWrongPasswordOrTheSiteDown_FailsAndKeepsTheSettings()
        {
            string data = Harness.TempDir();
            using (var site = new Site())
            using (var app = new Launcher(data, site))
            {
                // A folder is saved first so the settings file has known content to compare after
                // both failed sign-ins.
                app.Call("SaveFolder", "/games");
                string before = File.ReadAllText(Harness.SettingsFile(data));
                var r = app.Result("SignIn", "bob@x.com", "nope", true);
                Assert.Equal(false, r["ok"]);
                Assert.Equal("Wrong email or password.", r["error"]);

                // Disposing the site makes it unreachable, and the error is checked only by its
                // prefix.
                site.Dispose();
                r = app.Result("SignIn", "bob@x.com", "pw1", true);
                Assert.Equal(false, r["ok"]);
                Assert.StartsWith("Could not reach", (string)r["error"]);
                // Neither the wrong password nor the unreachable site may change the settings file
                // at all.
                Assert.Equal(before, File.ReadAllText(Harness.SettingsFile(data)));
            }
        }

        [Fact]
        public void SignIn_WithoutRememberAndSignOut_KeepNoPassword()
        {
            string data = Harness.TempDir();
            using (var site = new Site())
            {
                using (var app = new Launcher(data, site))
                {
                    Assert.Equal(true, app.Result("SignIn", "bob@x.com", "pw1", false)["ok"]);
                    Assert.Equal("", Harness.Settings(data)["ProtectedPassword"]);
                    // Remember also comes as the text "1"; any other text, such as "yes", means no.
                    app.Result("SignIn", "bob@x.com", "pw1", "yes");
                    Assert.Equal("", Harness.Settings(data)["ProtectedPassword"]);
                    app.Result("SignIn", "bob@x.com", "pw1", "1");
                    Assert.NotEqual("", Harness.Settings(data)["ProtectedPassword"]);

                    // Signing out clears both the stored password and the Remember flag.
                    app.Call("SignOut");
                    var saved = Harness.Settings(data);
                    Assert.Equal("", saved["ProtectedPassword"]);
                    Assert.Equal(false, saved["Remember"]);
                    app.Close();
                }
                using (var app = new Launcher(data, site))
                    Assert.Equal(false, app.Result("GetInitialState")["signedIn"]);
            }
        }

        [Fact]
        public void FetchNews_GivesTheTextCutAt1200AndTodaysDate()
        {
            using (var site = new Site("Season 2 is live."))
            using (var app = new Launcher(Harness.TempDir(), site))
            {
                var news = app.Result("FetchNews");
                Assert.Equal("Season 2 is live.", news["text"]);
                Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), news["date"]);

                // A text of 1500 characters comes back as its first 1200 characters plus one
                // ellipsis character.
                File.WriteAllText(site.News, new string('n', 1500));
                Assert.Equal(new string('n', 1200) + "…", app.Result("FetchNews")["text"]);

                // An empty news text gives an empty date too, not today's date.
                File.WriteAllText(site.News, "");
                news = app.Result("FetchNews");
                Assert.Equal("", news["text"]);
                Assert.Equal("", news["date"]);
            }
        }
    }
}
