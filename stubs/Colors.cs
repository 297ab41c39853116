// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod : byte { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, Foreground = 197, None = 200 }

public sealed class Color
{
    Color(ColorMethod m, short index) { ColorMethod = m; ColorIndex = index; }
    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorMethod, colorIndex);
    public ColorMethod ColorMethod { get; }
    public short ColorIndex { get; }
    public override string ToString() => ColorIndex.ToString();
}

public struct Transparency
{
    public Transparency(byte alpha) { Alpha = alpha; }
    public byte Alpha { get; }
}
