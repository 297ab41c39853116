using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Grading.Civil;
using Grading.Civil.Model;
using Grading.Civil.Services;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The host stand-in, the licence and the console are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Grading.Tests
{
    /// <summary>
    /// A new drawing in the host stand-in with one site: a 60 × 40 m boundary (3D polyline at
    /// 100, its east side at 95) around a building at 100.5. Output of the editor is captured.
    /// </summary>
    sealed class Drawing : IDisposable
    {
        // The plug-in is loaded once per process, as NETLOAD does, into an open drawing.
        static string _loadOutput;
        public static string Load()
        {
            if (_loadOutput != null) return _loadOutput;
            var w = new StringWriter(); var old = Console.Out;
            Console.SetOut(w);
            try { new PluginApp().Initialize(); } finally { Console.SetOut(old); }
            return _loadOutput = w.ToString();
        }

        readonly TextWriter _oldOut = Console.Out;
        public readonly StringWriter Out = new StringWriter();
        public readonly Document Doc = Application.DocumentManager.Add("acad.dwt");
        public Database Db => Doc.Database;
        public readonly GradingSettings S;
        public readonly ObjectId Boundary, Building;
        // World offset of the site, so the plug-in's origin shift is exercised.
        public const double X0 = 512300, Y0 = 6701200;

        public Drawing(bool licensed = true)
        {
            Console.SetOut(Out);
            GradingService.License.CanUse = licensed;
            Boundary = Poly(new[] { (0.0, 0.0, 100.0), (60, 0, 95), (60, 40, 95), (0, 40, 100) });
            Building = Poly(Rect(20, 14, 36, 26, 100.5));
            S = Site("Площадка 1", Boundary, Building);
        }

        public static (double, double, double)[] Rect(double x0, double y0, double x1, double y1, double z)
            => new[] { (x0, y0, z), (x1, y0, z), (x1, y1, z), (x0, y1, z) };

        /// <summary>A closed 3D polyline in model space, in site coordinates.</summary>
        public ObjectId Poly((double x, double y, double z)[] pts)
        {
            using var tr = Db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForWrite);
            var p = new Polyline3d(Poly3dType.SimplePoly,
                new Point3dCollection(pts.Select(q => new Point3d(q.x + X0, q.y + Y0, q.z)).ToArray()), true);
            ms.AppendEntity(p);
            tr.AddNewlyCreatedDBObject(p, true);
            tr.Commit();
            return p.ObjectId;
        }

        public GradingSettings Site(string name, ObjectId? boundary, params ObjectId[] buildings)
        {
            var s = new GradingSettings { Name = name, Resolution = 0.5 };
            if (boundary != null) s.Boundary = Ref(boundary.Value);
            foreach (var b in buildings) s.Buildings.Add(Ref(b));
            Registry.Get(Db).Add(s);
            return s;
        }

        public static LineRef Ref(ObjectId id) => new LineRef { Handle = id.Handle.ToString(), Name = "Линия " + id.Handle };

        /// <summary>Opens an object for write in its own transaction and commits, as an edit does.</summary>
        public void Edit(ObjectId id, Action<DBObject> change = null)
        {
            using var tr = Db.TransactionManager.StartTransaction();
            change?.Invoke(tr.GetObject(id, OpenMode.ForWrite));
            tr.Commit();
        }

        public T Read<T>(ObjectId id, Func<DBObject, T> f)
        {
            using var tr = Db.TransactionManager.StartOpenCloseTransaction();
            return f(tr.GetObject(id, OpenMode.ForRead));
        }

        /// <summary>Live model space objects of a DXF class.</summary>
        public ObjectId[] ModelSpace(string dxf = null) => Read(SymbolUtilityServices.GetBlockModelSpaceId(Db),
            o => ((BlockTableRecord)o).Cast<ObjectId>().Where(i => !i.IsErased && (dxf == null || i.ObjectClass.DxfName == dxf)).ToArray());

        public void Dispose()
        {
            Console.SetOut(_oldOut);
            GradingService.License.CanUse = false;
            Doc.CloseAndDiscard();
        }
    }
}
