// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

// The host application: documents, idle time and system variables.
public static class Application
{
    static readonly Dictionary<string, object> Vars = new(StringComparer.OrdinalIgnoreCase)
    {
        ["COLORTHEME"] = (short)0,
    };

    public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    public static event EventHandler Idle;
    public static event SystemVariableChangedEventHandler SystemVariableChanged;

    public static object GetSystemVariable(string name) =>
        Vars.TryGetValue(name, out var v) ? v : throw new Exception(ErrorStatus.InvalidInput);

    public static void SetSystemVariable(string name, object value)
    {
        Vars[name] = value;
        SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
    }

    // Host-driving member (not in the real API): raises Idle, as the host does when it waits for input.
    public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}
