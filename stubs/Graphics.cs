// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface;

// Anything the host can draw (every database object; transient graphics).
public abstract class Drawable : Autodesk.AutoCAD.Runtime.RXObject { }

public enum TransientDrawingMode { Main = 0, Highlight = 1, DirectTopmost = 2, DirectShortTerm = 3, Contrast = 4 }

// Temporary graphics: nothing is drawn here.
public class TransientManager
{
    TransientManager() { }
    public static TransientManager CurrentTransientManager { get; } = new TransientManager();
    public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) => true;
    public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => true;
}
