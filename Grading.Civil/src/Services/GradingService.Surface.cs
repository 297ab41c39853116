using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Grading.Civil.Model;
using Grading.Core;

namespace Grading.Civil.Services
{
    static partial class GradingService
    {
        /// <summary>Стили поверхностей чертежа: (имя, id).</summary>
        public static List<(string, ObjectId)> SurfaceStyles(Database db, Transaction tr)
        {
            var list = new List<(string, ObjectId)>();
            foreach (ObjectId id in CivilDocument.GetCivilDocument(db).Styles.SurfaceStyles)
                list.Add((((SurfaceStyle)tr.GetObject(id, OpenMode.ForRead)).Name, id));
            return list;
        }

        /// <summary>
        /// TIN-поверхность площадки: создаётся при первом построении, при перестроении та же
        /// поверхность получает новые точки, структурные линии и границы.
        /// </summary>
        static void UpdateSurface(Database db, Transaction tr, GradingSettings s, GradingResult r, Vector3d origin)
        {
            // When Resolve gives a null id, a new surface is created and its handle is stored in
            // the settings, so later builds reuse it.
            var id = Resolve(db, s.SurfaceHandle);
            TinSurface tin;
            if (id.IsNull)
            {
                id = TinSurface.Create(db, UniqueSurfaceName(db, tr, s.SurfaceName));
                tin = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);
                s.SurfaceHandle = tin.Handle.ToString();
            }
            else
            {
                tin = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);
                // Имя могло смениться в настройках; прежние данные перестроением заменяются.
                if (tin.Name != s.SurfaceName) tin.Name = UniqueSurfaceName(db, tr, s.SurfaceName, id);
                tin.DeleteVertices(tin.Vertices.ToList());
                while (tin.BreaklinesDefinition.Count > 0) tin.BreaklinesDefinition.RemoveAt(0);
                while (tin.BoundariesDefinition.Count > 0) tin.BoundariesDefinition.RemoveAt(0);
            }
            // An unset or unknown style name yields the default tuple, whose id is null, so the
            // surface keeps its current style. Names match case-sensitively.
            var style = SurfaceStyles(db, tr).FirstOrDefault(x => x.Item1 == s.SurfaceStyle).Item2;
            if (!style.IsNull) tin.StyleId = style;

            // Engine coordinates are relative to origin in plan. Local (10, 5, 120) with origin
            // (1000, 2000) becomes (1010, 2005, 120), and Z is not shifted.
            Point3d W(Vec3 p) => new Point3d(p.X + origin.X, p.Y + origin.Y, p.Z);
            tin.AddVertices(new Point3dCollection(r.Points.Select(W).ToArray()));
            foreach (var line in r.Breaklines)
                tin.BreaklinesDefinition.AddStandardBreaklines(new Point3dCollection(line.Select(W).ToArray()), 0.1, 0, 0, 0);
            tin.BoundariesDefinition.AddBoundaries(Pts2(r.Outer, origin, true), 0.1, SurfaceBoundaryType.Outer, true);
            foreach (var hole in r.Holes)
                tin.BoundariesDefinition.AddBoundaries(Pts2(hole, origin, true), 0.1, SurfaceBoundaryType.Hide, true);
        }
    }

    /// <summary>Слои графики площадки.</summary>
    internal static class Layers
    {
        /// <summary>Слой с этим именем; недостающий создаётся с заданным цветом.</summary>
        public static string Ensure(Database db, Transaction tr, string name, short colorIndex)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as it is, with its color kept. The table is opened for
            // write only when a layer has to be added.
            if (lt.Has(name)) return name;
            lt.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex) };
            lt.Add(rec);
            // Registering the new record with the transaction makes it commit or roll back
            // together with it.
            tr.AddNewlyCreatedDBObject(rec, true);
            return name;
        }
    }
}
