/*
 * What the site reports about the newest launcher: its version and where its installer is, with
 * the installer's size in bytes and its SHA-256 as hex.
 */
namespace SelvaRa
{
    sealed class LatestInfo
    {
        public string LauncherVersion { get; set; }
        public string InstallerUrl { get; set; }
        public long InstallerBytes { get; set; }
        public string InstallerSha256 { get; set; }
    }
}
