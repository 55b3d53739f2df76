// Stand-in for the Artefact setup, which is outside this project. It records that it ran by adding
// its own path to the file that ARTEFACT_SETUP_RECORD names (by default artefact-setup-ran.txt in
// the temporary folder), then exits with the code that ARTEFACT_SETUP_EXIT names, or 0.
using System;
using System.IO;

internal static class Setup {
    private static int Main() {
        string record = Environment.GetEnvironmentVariable("ARTEFACT_SETUP_RECORD")
            ?? Path.Combine(Path.GetTempPath(), "artefact-setup-ran.txt");
        File.AppendAllText(record, typeof(Setup).Assembly.Location + Environment.NewLine);
        int code;
        return int.TryParse(Environment.GetEnvironmentVariable("ARTEFACT_SETUP_EXIT"), out code) ? code : 0;
    }
}
