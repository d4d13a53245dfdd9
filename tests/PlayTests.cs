using System.Net.Sockets;
using Xunit;

namespace SelvaRa.Tests
{
    public class PlayTests
    {
        [Fact]
        public void Play_StartsTheGameThroughTheProxyWithAFreshCode()
        {
            using (var site = new Site())
            using (var app = new Launcher(Harness.TempDir(), site))
            {
                app.Result("SignIn", "bob@x.com", "pw1", true);
                app.Call("SaveFolder", Harness.GameFolder());
                var r = app.Result("Play");
                Assert.Equal(true, r["ok"]);
                // The port the launcher's proxy listens on; once the launcher has closed,
                // connecting to it must be refused.
                int port = (int)r["port"];
                Assert.True(port > 0);
                Assert.Equal("The game is already running.", app.Result("Play")["error"]);

                app.Run.Wait(l => l == "game: exchange 200 {\"username\":\"Bob\"}");
                // Play signed in again with the saved password, and the game used that new code.
                var codes = site.Codes();
                // One code comes from SignIn and one from Play, and codes[1] is the later.
                Assert.Equal(2, codes.Count);
                site.Run.Wait(l => l == "POST /api/launcher/exchange -> 200 code=" + codes[1] + " user=Bob");
                app.Event("closed");

                app.Close();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            }
        }

        [Fact]
        public void Play_NeedsACodeAndAGameFolder()
        {
            using (var site = new Site())
            using (var app = new Launcher(Harness.TempDir(), site))
            {
                // Before any sign-in there is no code to hand the game.
                Assert.Equal("Could not get a sign-in code. Sign in again.", app.Result("Play")["error"]);
                app.Result("SignIn", "bob@x.com", "pw1", false);
                Assert.StartsWith("Pick the game folder first", (string)app.Result("Play")["error"]);

                // Without a saved password the code of the sign-in itself is used.
                app.Call("SaveFolder", Harness.GameFolder());
                Assert.Equal(true, app.Result("Play")["ok"]);
                site.Run.Wait(l => l == "POST /api/launcher/exchange -> 200 code=" + site.Codes()[0] + " user=Bob");
                app.Event("closed");

                app.Call("SignOut");
                // Signing out drops the code again.
                Assert.Equal("Could not get a sign-in code. Sign in again.", app.Result("Play")["error"]);
            }
        }
    }
}
