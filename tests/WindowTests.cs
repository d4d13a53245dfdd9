/*
 * These tests check the launcher's window and its message protocol. Each test starts a Site and a
 * Launcher on a temporary data folder, sends named methods, and checks the replies, the saved
 * settings and the log. The folder-picker test drives a real dialog with xdotool keystrokes, so it
 * needs a display where that tool can find the window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace SelvaRa.Tests
{
    public class WindowTests
    {
        [Fact]
        public void Start_ShowsThePageAndAnswersTheProtocol()
        {
            using (var site = new Site())
            using (var app = new Launcher(Harness.TempDir(), site))
            {
                // A fresh data folder starts signed out with no game folder.
                var state = app.Result("GetInitialState");
                Assert.Equal("1.0.0", state["build"]);
                Assert.Equal(false, state["signedIn"]);
                Assert.Equal("", state["gameDir"]);

                // A line that is not JSON gets no reply, a message without a method gets "no
                // method", and an unknown method gets an error that names it.
                app.Run.Send("not json");
                app.Run.Send("{\"id\":7,\"args\":[]}");
                app.Run.Send("{\"id\":8,\"method\":\"Fly\"}");
                Assert.Equal("no method", app.Reply(7)["error"]);
                Assert.Equal("unknown method: Fly", app.Reply(8)["error"]);
                // Three id-prefixed lines means GetInitialState plus ids 7 and 8, so the "not
                // json" line produced no reply.
                lock (app.Run.Lines) Assert.Equal(3, app.Run.Lines.Count(l => l.StartsWith("{\"id\":")));
            }
        }

        [Fact]
        public void SaveFolder_IsKeptAcrossRestartAndValidOnlyWithTheGameExe()
        {
            string data = Harness.TempDir(), game = Harness.GameFolder();
            using (var site = new Site())
            {
                using (var app = new Launcher(data, site))
                {
                    // A fresh temporary folder is saved but reported invalid, while the folder
                    // from GameFolder is valid after a restart.
                    app.Call("SaveFolder", Harness.TempDir());
                    Assert.Equal(false, app.Result("GetInitialState")["gameDirValid"]);
                    app.Call("SaveFolder", game);
                    app.Close();
                }
                using (var app = new Launcher(data, site))
                {
                    var state = app.Result("GetInitialState");
                    Assert.Equal(game, state["gameDir"]);
                    Assert.Equal(true, state["gameDirValid"]);
                }
            }
        }

        [Fact]
        public void PickFolder_OkGivesThePathAndCancelGivesNull()
        {
            string game = Harness.GameFolder();
            using (var site = new Site())
            using (var app = new Launcher(Harness.TempDir(), site))
            {
                app.Call("SaveFolder", game); // the dialog opens on the saved folder
                // Send returns the request id without waiting, so the reply can only be read after
                // the key press closes the dialog.
                int id = app.Send("PickFolder");
                Press("Return");
                var pick = (Dictionary<string, object>)app.Reply(id)["result"];
                Assert.Equal(game, pick["path"]);
                Assert.Equal(true, pick["valid"]);

                id = app.Send("PickFolder");
                // Cancelling still answers ok, with a null result instead of a path.
                Press("Escape");
                var cancelled = app.Reply(id);
                Assert.Equal(true, cancelled["ok"]);
                Assert.Null(cancelled["result"]);
            }
        }

        /// <summary>
        /// xdotool waits with --sync until a window with the dialog's title exists, then the test
        /// pauses 500 ms before sending the key.
        /// </summary>
        static void Press(string key)
        {
            Harness.Command("xdotool", "search --sync --name \"Browse For Folder\"");
            Thread.Sleep(500);
            Harness.Command("xdotool", "key " + key);
        }

        [Fact]
        public void OpenUrl_HandsOnlyHttpLinksToTheShell()
        {
            string data = Harness.TempDir();
            using (var site = new Site())
            using (var app = new Launcher(data, site))
            {
                // Non-http links and empty text are both answered ok but leave no open-url entry
                // in the log.
                Assert.Equal(true, app.Call("OpenUrl", "ftp://x")["ok"]);
                Assert.Equal(true, app.Call("OpenUrl", "")["ok"]);
                Assert.DoesNotContain("open-url", Harness.Log(data));
                // This machine has no program that opens links, so the shell's refusal is logged.
                Assert.Equal(true, app.Call("OpenUrl", "https://selvara.com/news")["ok"]);
                Assert.Contains("open-url", Harness.Log(data));
            }
        }

        [Fact]
        public void Minimize_AnswersAndClose_EndsTheProcess()
        {
            using (var site = new Site())
            using (var app = new Launcher(Harness.TempDir(), site))
            {
                Assert.Equal(true, app.Call("Minimize")["ok"]);
                app.Close();
            }
        }
    }
}
