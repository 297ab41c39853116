// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices;

// The same application as Core.Application (one shared state).
public static class Application
{
    public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
    public static event SystemVariableChangedEventHandler SystemVariableChanged
    {
        add => Core.Application.SystemVariableChanged += value;
        remove => Core.Application.SystemVariableChanged -= value;
    }
    public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    // Host-driving member (not in the real API): see Core.Application.RaiseIdle.
    public static void RaiseIdle() => Core.Application.RaiseIdle();
}

public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

public sealed class SystemVariableChangedEventArgs : EventArgs
{
    internal SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
    public string Name { get; }
    public bool Changed { get; }
}

public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

public sealed class DocumentCollectionEventArgs : EventArgs
{
    internal DocumentCollectionEventArgs(Document d) { Document = d; }
    public Document Document { get; }
}

public sealed class DocumentDestroyedEventArgs : EventArgs
{
    internal DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }
    public string FileName { get; }
}

public sealed class DocumentCollection : IEnumerable
{
    readonly List<Document> _docs = new();
    Document _active;
    int _made;

    public int Count => _docs.Count;
    public IEnumerator GetEnumerator() => _docs.ToArray().GetEnumerator();

    // Setting it activates that document and raises DocumentActivated.
    public Document MdiActiveDocument
    {
        get => _active;
        set
        {
            if (value == null || !_docs.Contains(value)) throw new Exception(ErrorStatus.InvalidInput);
            if (value == _active) return;
            _active = value;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
        }
    }

    public event DocumentCollectionEventHandler DocumentCreated;
    public event DocumentCollectionEventHandler DocumentActivated;
    public event DocumentCollectionEventHandler DocumentToBeDestroyed;
    public event DocumentDestroyedEventHandler DocumentDestroyed;

    // Runs the callback at once (this host has a single thread and no command queue).
    public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);

    internal Document Create(string template)
    {
        var d = new Document("Drawing" + ++_made + ".dwg", new Database(true, false));
        _docs.Add(d);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
        MdiActiveDocument = d;
        return d;
    }

    internal void Close(Document d)
    {
        if (!_docs.Contains(d)) throw new Exception(ErrorStatus.InvalidInput);
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(d));
        _docs.Remove(d);
        if (_active == d)
        {
            _active = null;
            if (_docs.Count > 0) MdiActiveDocument = _docs[_docs.Count - 1];
        }
        DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(d.Name));
    }
}

public static class DocumentCollectionExtension
{
    // A new drawing (the template is not read); it becomes the active document.
    public static Document Add(this DocumentCollection docCol, string templateFileName) => docCol.Create(templateFileName);
}

public static class DocumentExtension
{
    // Closes without saving: DocumentToBeDestroyed, then another document is activated, then DocumentDestroyed.
    public static void CloseAndDiscard(this Document doc) => Core.Application.DocumentManager.Close(doc);
}

public sealed class DocumentLock : IDisposable
{
    internal DocumentLock() { }
    public void Dispose() { }
}

public sealed class Document
{
    internal Document(string name, Database db)
    {
        Name = name;
        Database = db;
        Editor = new Editor(this);
    }

    public string Name { get; }
    public Database Database { get; }
    public Editor Editor { get; }

    // Names of the running commands ("" when none). The setter is host-driving (read-only in the real API).
    public string CommandInProgress { get; set; } = "";

    public DocumentLock LockDocument() => new DocumentLock();

    // Echoes the string when asked; nothing is executed here.
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
    {
        if (echoCommand) Console.Out.Write(command);
    }
}
