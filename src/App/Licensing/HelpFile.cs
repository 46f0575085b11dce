using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace App.Licensing
{
    /// <summary>
    /// Opens the plugin's user guide (Resources\Batch_Layout_Generator_Help.html) in the
    /// default browser, optionally scrolled to a named section.
    /// 
    /// The browser is pointed at the local file, with a "#anchor" fragment appended when a
    /// section is requested.
    /// 
    /// Failures are never thrown: a missing guide or a failed launch is reported as
    /// null / false.
    /// </summary>
    public static class HelpFile
    {
        /// <summary>File name of the guide as bundled in the plugin package.</summary>
        public const string HelpFileName = "Batch_Layout_Generator_Help.html";

        /// <summary>
        /// Absolute path of the bundled guide, or null when it is not present.
        /// </summary>
        public static string FindHelpFile()
        {
            try
            {
                // Assembly.Location can be empty when the assembly was loaded from bytes rather
                // than a file; without a directory there is nowhere to look, so the guide counts
                // as absent.
                string dir = Path.GetDirectoryName(typeof(HelpFile).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return null;

                // Three locations, in priority order:
                //   1) a Resources folder next to the assembly;
                //   2) a Resources folder one level above the assembly;
                //   3) the guide copied next to the assembly.
                string[] candidates =
                {
                    Path.GetFullPath(Path.Combine(dir, "Resources", HelpFileName)),
                    Path.GetFullPath(Path.Combine(dir, "..", "Resources", HelpFileName)),
                    Path.GetFullPath(Path.Combine(dir, HelpFileName)),
                };
                // The first existing candidate wins, so a Resources copy shadows a guide placed
                // directly beside the assembly.
                foreach (string candidate in candidates)
                    if (File.Exists(candidate)) return candidate;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Opens the guide, optionally at a named section, in the default browser.
        /// 
        /// Returns true when the OS accepted the request. Any failure — guide not
        /// installed, URI build failure, no associated handler — is reported as false
        /// rather than thrown.
        /// </summary>
        /// <param name="section">
        /// Optional HTML id fragment WITHOUT the leading '#'. Empty/null opens the top of the guide.
        /// </param>
        public static bool OpenHelp(string section = null)
        {
            string path = FindHelpFile();
            if (path == null) return false;

            try
            {
                string uri = new Uri(path).AbsoluteUri;
                // The section is appended verbatim; a section containing '#' or spaces is passed
                // through unescaped.
                if (!string.IsNullOrEmpty(section)) uri = uri + "#" + section;

                // UseShellExecute = true is what hands the URL to the user's default
                // browser on .NET (Core / .NET 5+).
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                // True means only that the shell accepted the launch, not that the page or the
                // section was found.
                return true;
            }
            catch { return false; }
        }
    }
}
