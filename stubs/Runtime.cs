// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;

namespace Autodesk.AutoCAD.Runtime;

// Base of the host's wrapped objects.
public abstract class RXObject : IDisposable
{
    public virtual void Dispose() { }
}

// Runtime class of a database object.
public sealed class RXClass
{
    internal RXClass(string dxfName) { DxfName = dxfName; }
    public string DxfName { get; }
}

public enum ErrorStatus
{
    OK, InvalidInput, KeyNotFound, NullObjectId, WasErased, NotOpenForWrite, DuplicateRecordName,
    NoDatabase, AlreadyInDb, RegappIdNotFound, NotApplicable, NoActiveTransactions, InvalidIndex
}

// The host's error: its message is the status name, e.g. "eWasErased".
public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : base("e" + errorStatus) { ErrorStatus = errorStatus; }
    public ErrorStatus ErrorStatus { get; }
}

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

[Flags]
public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string group, string globalName, CommandFlags flags)
    {
        GroupName = group; GlobalName = globalName; Flags = flags;
    }
    public string GroupName { get; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}
