using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DeskWebInstaller {
    // Checks who signed a downloaded file. The file's digest is not checked here; the SHA-256 from
    // the manifest covers its content.
    internal static class Authenticode {
        internal static bool IsExpectedPublisher(string path) {
            X509Certificate2 signer;
            try {
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            } catch (CryptographicException) {
                // An unsigned file has no signer to trust.
                return false;
            }
            using (X509Chain chain = new X509Chain()) {
                return chain.Build(signer)
                    && signer.GetNameInfo(X509NameType.SimpleName, false) == ReleaseInstaller.Publisher;
            }
        }
    }
}
