using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using BatchLayoutGeneratorPro.Hosting;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>Starts the plug-in once on the CAD host's stand-in, as the example host does.</summary>
    internal static class PluginHost
    {
        private static readonly object Gate = new object();
        private static bool _started;

        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                if (Autodesk.Windows.ComponentManager.Ribbon == null) Autodesk.Windows.ComponentManager.CreateRibbon();
                if (AcApp.DocumentManager.MdiActiveDocument == null) AcApp.DocumentManager.Open(null);
                // A fresh stamp keeps the check at load inside its 24h throttle: no test fetches the manifest URL the code names.
                string stamp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchLayoutGeneratorPro", "update_check.stamp");
                Directory.CreateDirectory(Path.GetDirectoryName(stamp));
                File.WriteAllText(stamp, DateTime.UtcNow.ToString("o"));
                new AcadPluginApplication().Initialize();
                _started = true;
            }
        }

        /// <summary>Opens a new drawing (or one read from a file) and makes it the active one.</summary>
        public static Document Open(string fileName = null)
        {
            Start();
            return AcApp.DocumentManager.Open(fileName);
        }

        /// <summary>Runs an action with its prompts answered by the input lines; returns what it wrote.</summary>
        public static string Run(string input, Action action)
        {
            var output = new StringWriter();
            var previousOut = Console.Out;
            Editor.Input = new StringReader(input ?? string.Empty);
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(previousOut); }
            return output.ToString();
        }
    }
}
