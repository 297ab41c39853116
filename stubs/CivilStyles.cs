// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles;

public abstract class StyleBase : DBObject
{
    public string Name { get; set; }
}

public sealed class SurfaceStyle : StyleBase
{
    internal override string Dxf => "AECC_SURFACE_STYLE";
}

public sealed class SurfaceStyleCollection : IEnumerable<ObjectId>
{
    readonly List<ObjectId> _ids;
    internal SurfaceStyleCollection(List<ObjectId> ids) { _ids = ids; }
    IEnumerable<ObjectId> Live => _ids.Where(i => !i.IsErased);
    public int Count => Live.Count();
    public bool Contains(string name) => Live.Any(i => string.Equals(((StyleBase)i.O).Name, name, StringComparison.OrdinalIgnoreCase));
    public ObjectId this[string name] =>
        Live.FirstOrDefault(i => string.Equals(((StyleBase)i.O).Name, name, StringComparison.OrdinalIgnoreCase)) is var id && !id.IsNull
            ? id : throw new ArgumentException("Стиль поверхности не найден: " + name);
    public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class StylesRoot
{
    internal StylesRoot(SurfaceStyleCollection surfaceStyles) { SurfaceStyles = surfaceStyles; }
    public SurfaceStyleCollection SurfaceStyles { get; }
}
