// Stand-in for the CAD host's application services (not the real product): the document
// manager, documents, system variables and the host's events. The example host in
// stubs/AcadHost drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CTAB"] = "Model", ["TILEMODE"] = (short)1, ["LAYOUTREGENCTL"] = (short)2, ["REGENMODE"] = (short)1,
            ["CMDECHO"] = (short)1, ["FILEDIA"] = (short)1, ["WSCURRENT"] = "Drafting & Annotation", ["ONLINEUSERID"] = string.Empty,
            ["DWGNAME"] = "Drawing1.dwg", ["PSLTSCALE"] = (short)1, ["MSLTSCALE"] = (short)1
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static MainWindow MainWindow { get; } = new MainWindow();

        public static event EventHandler Idle;

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            if (string.Equals(name, "CTAB", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument != null)
                return LayoutManager.Current.CurrentLayout;
            if (SystemVariables.TryGetValue(name, out var value)) return value;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: unknown system variable " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (string.Equals(name, "CTAB", StringComparison.OrdinalIgnoreCase))
            {
                LayoutManager.Current.CurrentLayout = (string)value;
                return;
            }
            if (!SystemVariables.ContainsKey(name))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: unknown system variable " + name);
            SystemVariables[name] = value;
            RaiseSystemVariableChanged(name);
        }

        internal static void RaiseSystemVariableChanged(string name) =>
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));

        /// <summary>Raises the host's idle event (the example host does so between commands).</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>The host's alert box: here the message is printed.</summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine("[alert] " + message);

        private static readonly List<object> Shown = new List<object>();

        /// <summary>The windows the host was asked to show (modal or modeless), in order.</summary>
        public static IReadOnlyList<object> ShownWindows => Shown;

        public static bool? ShowModalWindow(System.Windows.Window window)
        {
            Shown.Add(window);
            Console.WriteLine("[host] dialog " + window.GetType().Name);
            return window.ShowDialog();
        }

        /// <summary>
        /// owner and persistSizeAndPosition are ignored in this stub, whereas AutoCAD parents the
        /// window to the owner and can restore its saved size and position.
        /// </summary>
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window window, bool persistSizeAndPosition)
        {
            Shown.Add(window);
            Console.WriteLine("[host] window " + window.GetType().Name);
            window.Show();
        }

        /// <summary>
        /// Does nothing in this stub; AutoCAD refreshes the display.
        /// </summary>
        public static void UpdateScreen() { }
    }

    public sealed class MainWindow
    {
        /// <summary>
        /// Gives a zero handle in this stub, unlike AutoCAD, which returns the handle of its main
        /// window.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The host's application object, as the plug-in reaches it without ".Core".</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        /// <summary>The host's preferences (a COM object on the real host; here file paths only).</summary>
        public static object Preferences { get; } = new HostPreferences();

        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
    }

    public sealed class HostPreferences
    {
        public HostFilePreferences Files { get; } = new HostFilePreferences();
    }

    public sealed class HostFilePreferences
    {
        public string TemplateDwgPath { get; set; } = string.Empty;
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed class DocumentCollection : System.Collections.IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; private set; }
        public int Count => _documents.Count;

        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;

        /// <summary>Opens a drawing: a new default one when fileName is null, else one read from a file.</summary>
        public Document Open(string fileName)
        {
            var db = new Database(fileName == null, false);
            if (fileName != null) db.ReadDwgFile(fileName, System.IO.FileShare.Read, true, string.Empty);
            var doc = new Document(db, fileName ?? "Drawing" + (_documents.Count + 1) + ".dwg");
            _documents.Add(doc);
            Activate(doc);
            return doc;
        }

        public void Activate(Document doc)
        {
            MdiActiveDocument = doc;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        }

        public System.Collections.IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

        public void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _documents.Remove(doc);
            doc.IsDisposed = true;
            doc.Database.Dispose();
            if (MdiActiveDocument == doc)
            {
                MdiActiveDocument = null;
                if (_documents.Count > 0) Activate(_documents.Last());
            }
        }
    }

    public sealed class Document
    {
        /// <summary>Command strings sent to the host's command line, in order; the host runs them.</summary>
        public static Queue<string> CommandQueue { get; } = new Queue<string>();

        internal Document(Database db, string name)
        {
            Database = db;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public bool IsDisposed { get; internal set; }
        public TransactionManager TransactionManager => Database.TransactionManager;

        public event EventHandler ImpliedSelectionChanged;

        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Takes no lock in this stub, whereas AutoCAD locks the document until the returned
        /// DocumentLock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// activate, wrapUpInactiveDoc and echoCommand are ignored in this stub; the string only
        /// joins CommandQueue and runs when the example host empties that queue.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            CommandQueue.Enqueue(command);
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}
