/*
 * Appends timestamped lines to launcher.log in the launcher's root folder. Logging never throws:
 * a line that cannot be written is lost.
 */
using System;
using System.Globalization;
using System.IO;

namespace SelvaRa
{
    static class Log
    {
        static readonly object gate = new object();

        public static void Write(string text)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine;
                lock (gate) File.AppendAllText(Path.Combine(new Paths().Root, "launcher.log"), line);
            }
            catch { }
        }
    }
}
