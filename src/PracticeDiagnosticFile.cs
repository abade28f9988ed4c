/*
 * Holds the path of the diagnostic log behind a lock object and a writer. Initialize only clears
 * LogPath. Calls to Write are removed at compile time unless PRACTICE_SANDBOX_DIAGNOSTICS is
 * defined.
 */
using System.Diagnostics;
using System.IO;

namespace PracticeSandbox
{
    internal static class PracticeDiagnosticFile
    {
        static readonly object Gate = new object();
        static StreamWriter writer;

        internal static string LogPath { get; private set; } = "";

        internal static void Initialize()
        {
            LogPath = "";
        }

        [Conditional("PRACTICE_SANDBOX_DIAGNOSTICS")]
        internal static void Write(string tag, string message)
        {
        }
    }
}
