// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): application, documents, system variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application
    {
        internal Application() { }

        private static readonly DocumentCollection _dokumenti = new DocumentCollection();
        /// <summary>
        /// This stub has only these three system variables, so any other name throws eInvalidInput;
        /// AutoCAD knows many more.
        /// </summary>
        private static readonly Dictionary<string, object> _spremenljivke = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["COLORTHEME"] = (short)0,
            ["BACKGROUNDPLOT"] = (short)2,
            ["PLOTTRANSPARENCYOVERRIDE"] = (short)1,
        };

        public static DocumentCollection DocumentManager => _dokumenti;

        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            if (!_spremenljivke.TryGetValue(name, out object vrednost)) throw new Runtime.Exception("eInvalidInput");
            return vrednost;
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (!_spremenljivke.TryGetValue(name, out object staro)) throw new Runtime.Exception("eInvalidInput");
            _spremenljivke[name] = Convert.ChangeType(value, staro.GetType(), CultureInfo.InvariantCulture);
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        internal static void SproziIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Application : Core.Application
    {
        private Application() { }

        // Ni zaslona: okno se ne pokaže.
        public static bool? ShowModalWindow(System.Windows.Window window) => false;
    }

    public sealed class DocumentCollection
    {
        // Nizi iz SendStringToExecute; izvede jih gostitelj po tekočem ukazu.
        internal static readonly Queue<string> Vrsta = new Queue<string>();
        private Document _aktiven;

        internal DocumentCollection() { }

        public Document MdiActiveDocument
        {
            // Reading this creates a drawing when none is active, while AutoCAD gives null when no
            // document is open.
            get => _aktiven ??= new Document(new Database());
            set => _aktiven = value;
        }
    }

    public sealed class Document
    {
        private static int _stevec;

        internal Document(Database db)
        {
            Database = db;
            Editor = new Editor(this);
            Name = "Drawing" + ++_stevec + ".dwg";
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        /// <summary>
        /// The returned lock does nothing on Dispose, unlike AutoCAD's, which locks the document
        /// until it is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            DocumentCollection.Vrsta.Enqueue(command);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        void IDisposable.Dispose() { }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }
}
