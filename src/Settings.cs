/*
 * The saved settings in settings.json under the launcher's root: who signed in, the game folder,
 * and the password when remember is on, kept protected for the current Windows user with DPAPI.
 * A missing or unreadable file gives the defaults.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SelvaRa
{
    sealed class Settings
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
        public bool Remember { get; set; }
        public string GameDir { get; set; } = "";

        static string FileIn(Paths paths) { return Path.Combine(paths.Root, "settings.json"); }

        public static Settings Load(Paths paths)
        {
            try { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FileIn(paths))) ?? new Settings(); }
            catch { return new Settings(); }
        }

        public void Save(Paths paths)
        {
            File.WriteAllText(FileIn(paths), Json.Write(this));
        }

        /// <summary>An empty password clears the stored one.</summary>
        public void SetPassword(string password, bool remember)
        {
            ProtectedPassword = string.IsNullOrEmpty(password) ? "" : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
            Remember = remember;
        }

        /// <summary>The stored password, or "" when there is none or it cannot be read back.</summary>
        public string GetPassword()
        {
            try
            {
                if (string.IsNullOrEmpty(ProtectedPassword)) return "";
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }
    }
}
