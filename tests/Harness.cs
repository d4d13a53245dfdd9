/*
 * Runs the built programs as a user would: the backend stand-in on loopback, and SelvaRa.exe under
 * mono with a data folder of its own, typed to in JSON lines and read from its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelvaRa.Tests
{
    static class Harness
    {
        public static string Exe(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

        /// <summary>
        /// Each call makes a new folder, named by a GUID, under selvara-tests in the temp path, so
        /// tests never share files.
        /// </summary>
        public static string TempDir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selvara-tests", Guid.NewGuid().ToString("N"))).FullName; }

        public static string GameFolder()
        {
            string dir = TempDir(), bin = Directory.CreateDirectory(Path.Combine(dir, "FortniteGame", "Binaries", "Win64")).FullName;
            File.Copy(Exe("FortniteClient-Win64-Shipping.exe"), Path.Combine(bin, "FortniteClient-Win64-Shipping.exe"));
            return dir;
        }

        /// <summary>
        /// Launcher passes data as XDG_DATA_HOME, which mono takes as local application data, so
        /// the launcher's Root is data/SelvaRa.
        /// </summary>
        public static string SettingsFile(string data) { return Path.Combine(data, "SelvaRa", "settings.json"); }

        public static Dictionary<string, object> Settings(string data) { return (Dictionary<string, object>)Json.Parse(File.ReadAllText(SettingsFile(data))); }

        /// <summary>
        /// Gives "" until something is logged, so tests can poll it.
        /// </summary>
        public static string Log(string data)
        {
            string log = Path.Combine(data, "SelvaRa", "launcher.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        public static void Command(string file, string args)
        {
            // Fails the test if the program still runs after 20 seconds; the exit code is not
            // checked.
            using (var p = Process.Start(file, args)) Assert.True(p.WaitForExit(20000));
        }
    }

    /// <summary>A program run under mono; every output line is kept.</summary>
    sealed class Run : IDisposable
    {
        readonly Process process = new Process();
        /// <summary>
        /// Every access locks the list itself, and the output handler pulses it so Wait rescans at
        /// once.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        public Run(string exe, string args, Dictionary<string, string> env)
        {
            process.StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            foreach (var pair in env) process.StartInfo.EnvironmentVariables[pair.Key] = pair.Value;
            process.OutputDataReceived += (_, e) => { lock (Lines) { Lines.Add(e.Data ?? ""); Monitor.PulseAll(Lines); } };
            process.Start();
            process.BeginOutputReadLine();
        }

        /// <summary>The first line, so far or within 30 seconds, that matches.</summary>
        public string Wait(Func<string, bool> match)
        {
            // Each pass rescans from the first line, so a line already matched matches again;
            // waiting for a later line needs text that only it has, as with reply ids.
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            lock (Lines)
            {
                string hit;
                while ((hit = Lines.FirstOrDefault(match)) == null)
                {
                    if (DateTime.UtcNow > until) throw new TimeoutException("no such line in:\n" + string.Join("\n", Lines));
                    // Waiting releases the lock so the handler can add lines, and wakes on a pulse
                    // or every half second to check the deadline.
                    Monitor.Wait(Lines, 500);
                }
                return hit;
            }
        }

        public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        public int Exit()
        {
            Assert.True(process.WaitForExit(20000));
            return process.ExitCode;
        }

        public void Dispose() { try { process.Kill(); } catch { } }
    }

    /// <summary>The backend stand-in, with users and news files of its own.</summary>
    sealed class Site : IDisposable
    {
        public readonly string Users, News, Address;
        public readonly Run Run;

        public Site(string news = "", params string[] update)
        {
            string dir = Harness.TempDir();
            File.WriteAllText(Users = Path.Combine(dir, "users.txt"), "bob@x.com:pw1:Bob\n");
            File.WriteAllText(News = Path.Combine(dir, "news.txt"), news);
            string args = string.Join(" ", new[] { "0", Users, News }.Concat(update).Select(a => "\"" + a + "\""));
            Run = new Run(Harness.Exe("Backend.exe"), args, new Dictionary<string, string>());
            Address = Run.Wait(l => l.StartsWith("http://"));
        }

        /// <summary>The one-time codes handed out so far, oldest first.</summary>
        public List<string> Codes()
        {
            lock (Run.Lines) return Run.Lines.Where(l => l.StartsWith("POST /api/launcher/login -> 200")).Select(l => l.Split('=')[1]).ToList();
        }

        public void Dispose() { Run.Dispose(); }
    }

    /// <summary>SelvaRa.exe pointed at a site, once its page has loaded.</summary>
    sealed class Launcher : IDisposable
    {
        public readonly Run Run;
        int lastId;

        public Launcher(string data, Site site)
        {
            Run = new Run(Harness.Exe("SelvaRa.exe"), "", new Dictionary<string, string>
            { ["XDG_DATA_HOME"] = data, ["SELVARA_API"] = site.Address, ["SELVARA_GAME_SECONDS"] = "3" });
            Run.Wait(l => l == "SelvaRa");
        }

        public int Send(string method, params object[] args)
        {
            Run.Send(Json.Write(new Dictionary<string, object> { ["id"] = ++lastId, ["method"] = method, ["args"] = args }));
            return lastId;
        }

        /// <summary>
        /// The comma keeps id 1 from matching the reply to id 10 or 11.
        /// </summary>
        public Dictionary<string, object> Reply(int id) { return Parse(Run.Wait(l => l.StartsWith("{\"id\":" + id + ","))); }

        public Dictionary<string, object> Call(string method, params object[] args) { return Reply(Send(method, args)); }

        public Dictionary<string, object> Result(string method, params object[] args) { return (Dictionary<string, object>)Call(method, args)["result"]; }

        /// <summary>
        /// As with any Wait, asking twice for one event name returns the first such line again.
        /// </summary>
        public Dictionary<string, object> Event(string name) { return (Dictionary<string, object>)Parse(Run.Wait(l => l.StartsWith("{\"evt\":\"" + name + "\"")))["payload"]; }

        static Dictionary<string, object> Parse(string line) { return (Dictionary<string, object>)Json.Parse(line); }

        public void Close()
        {
            // The reply is not awaited; the launcher must exit with 0 within 20 seconds.
            Send("Close");
            Assert.Equal(0, Run.Exit());
        }

        public void Dispose() { Run.Dispose(); }
    }
}
