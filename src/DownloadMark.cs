using System.IO;

namespace DeskWebInstaller {
    // Passes the web installer's own mark of the web on to the setup it starts, so the setup is
    // treated as downloaded from the same zone.
    internal static class DownloadMark {
        private const string Zone = ":Zone.Identifier";

        internal static void Apply(string source, string target) {
            if (File.Exists(source + Zone))
                File.WriteAllBytes(target + Zone, File.ReadAllBytes(source + Zone));
        }
    }
}
