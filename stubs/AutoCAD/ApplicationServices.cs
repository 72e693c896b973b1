// Stand-in for AutoCAD (not Autodesk's code): the application, its documents and system variables, with only the
// members this project calls.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application
    {
        /// <summary>
        /// Only these four system variables exist here, unlike AutoCAD's hundreds; any other name
        /// throws.
        /// </summary>
        private static readonly Dictionary<string, object> _systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "CMDECHO", (short)1 }, { "EXPERT", (short)0 }, { "PICKSTYLE", (short)1 }, { "LUPREC", (short)4 }
        };

        protected Application() { }

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static MainWindow MainWindow { get; } = new MainWindow();

        public static object GetSystemVariable(string name)
            => _systemVariables.TryGetValue(name, out object v) ? v : throw new AcException(ErrorStatus.InvalidInput, name);

        public static void SetSystemVariable(string name, object value)
        {
            if (!_systemVariables.ContainsKey(name)) throw new AcException(ErrorStatus.InvalidInput, name);
            _systemVariables[name] = value;
        }

        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Application : Core.Application
    {
        private Application() { }
    }

    // No window of its own here.
    public sealed class MainWindow
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }

        // A new empty drawing, made the active one.
        public Document Add(string templateFileName)
        {
            // The template is ignored, whereas AutoCAD builds the new drawing from it.
            MdiActiveDocument = new Document();
            return MdiActiveDocument;
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// No lock is held, unlike AutoCAD, where disposing releases a real document lock.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public DocumentLock LockDocument() => new DocumentLock();

        // Queued as typed input: the command line reads it before anything else.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => Editor.Enqueue(command);
    }
}
