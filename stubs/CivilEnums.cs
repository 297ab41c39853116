// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
namespace Autodesk.Civil;

public enum FeatureLinePointType { PIPoint = 1, ElevationPoint = 2, AllPoints = 3 }
public enum SurfaceBoundaryType { Outer = 0, Hide = 1, Show = 2, DataClip = 3 }
