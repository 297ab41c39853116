// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
namespace Autodesk.AutoCAD.Internal;

public static class Utils
{
    public static void SetFocusToDwgView() { }
}
