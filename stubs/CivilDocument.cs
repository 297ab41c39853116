// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Civil.ApplicationServices;

// The Civil 3D side of a drawing. A new drawing has one surface style, «Стандарт».
public sealed class CivilDocument
{
    readonly Database _db;

    CivilDocument(Database db)
    {
        _db = db;
        var style = new SurfaceStyle { Name = "Стандарт" };
        db.Register(style, null, null);
        Styles = new StylesRoot(new SurfaceStyleCollection(new List<ObjectId> { style.ObjectId }));
    }

    public static CivilDocument GetCivilDocument(Database db) => (CivilDocument)(db.Civil ?? (db.Civil = new CivilDocument(db)));

    public StylesRoot Styles { get; }

    ObjectIdCollection Ids<T>() => new ObjectIdCollection(_db.Objects.Values.OfType<T>().Cast<DBObject>()
        .Where(o => !o.IsErased).OrderBy(o => o._handle).Select(o => o.ObjectId).ToArray());

    public ObjectIdCollection GetSurfaceIds() => Ids<Surface>();

    // Every feature line here is siteless.
    public ObjectIdCollection GetSitelessFeatureLineIds() => Ids<FeatureLine>();

    // Adds a Civil object to a block (model space) inside the database's latest open transaction, if any.
    internal static ObjectId AddTo(BlockTableRecord space, AutoCAD.DatabaseServices.Entity e)
    {
        var tr = space.Database.Top;
        tr?.Write(space);
        return space.Append(e, tr);
    }
}
