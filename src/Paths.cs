/*
 * The launcher's own folders: the root under the user's local application data, created on first
 * use, and the update folder inside it that SelfUpdate downloads into.
 */
using System;
using System.IO;

namespace SelvaRa
{
    sealed class Paths
    {
        public string Root { get; }
        public string UpdateDir { get; }

        public Paths()
        {
            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaRa");
            Directory.CreateDirectory(Root);
            UpdateDir = Path.Combine(Root, "update");
        }
    }
}
