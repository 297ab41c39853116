/*
 * Turns saved grading settings into a computed design surface and redraws all of its graphics in
 * the drawing. Build reads the boundary and building lines through ReadInput and runs
 * GradingEngine. It then erases the previous graphics by the handles stored for the settings Id,
 * rebuilds the surface, lets Drawer add new entities while collecting their handles, refreshes
 * tagged wall tables, and saves handles and settings in one transaction. The static Last map keeps
 * each settings Id's latest result in memory, so InsertWallTable works only after a Build in the
 * same session. Entities are tied to their settings by GradingStore tags and the stored handle
 * list, which EraseGraphics, RedrawForbidden and Delete rely on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using CivilKit.Shared.Licensing;
using Grading.Civil.Model;
using Grading.Civil.Storage;
using Grading.Core;

namespace Grading.Civil.Services
{
    static partial class GradingService
    {
        /// <summary>
        /// Russian culture for numbers in messages and tables, so decimals are written with a
        /// comma, e.g. 2.5 becomes "2,50".
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public const string Product = "grading";
        /// <summary>
        /// The version string keeps three parts of the assembly version, e.g. 2.1.0; the last
        /// argument is the Russian hint shown with the license text.
        /// </summary>
        public static readonly ProductLicense License = new ProductLicense("grading", typeof(GradingService).Assembly.GetName().Version.ToString(3), "в палитре «Проектная поверхность» (команда PPU)");
        /// <summary>
        /// Every public entry that changes the drawing through Build calls this first, so a refused
        /// license stops work before any transaction starts.
        /// </summary>
        public static void EnsureLicense() { if (!License.CanUse) throw new UserException(License.DenyReason()); }
        /// <summary>Идёт перестройка поверхности.</summary>
        public static bool Building { get; private set; }

        /// <summary>
        /// Caption text shared by the user interface; it is not used in this file.
        /// </summary>
        public const string Title = "Проектная поверхность участка";

        /// <summary>Время этапов последнего построения.</summary>
        public static string LastTimings;

        /// <summary>Последний результат расчёта по настройке: нужен для вставки ведомости.</summary>
        public static readonly Dictionary<string, (GradingResult Result, Vector3d Origin)> Last = new Dictionary<string, (GradingResult, Vector3d)>();

        /// <summary>Столбцы ведомости подпорных стенок.</summary>
        public static readonly string[] WallHeader = { "Марка", "Где", "Длина, м", "Высота наим., м", "Высота наиб., м", "Толщина, м" };

        /// <summary>
        /// Validates the settings in a fixed order: boundary set, at least one building, boundary
        /// still present, at least three points, closed. On success, sources lists the boundary
        /// first and then each building in settings order. origin is the rounded first boundary
        /// vertex; the Drawer adds it back to result coordinates, so the engine works in
        /// coordinates relative to it.
        /// </summary>
        public static GradingInput ReadInput(Database db, Transaction tr, GradingSettings s, out Vector3d origin, out List<ObjectId> sources)
        {
            sources = new List<ObjectId>();
            // Checked before anything is resolved, so an empty selection gets its own message
            // instead of the "deleted line" message.
            if (s.Boundary == null) throw new UserException("Выберите характерную линию границы участка.");
            if (s.Buildings.Count == 0) throw new UserException("Добавьте хотя бы одно здание (характерную линию по контуру).");

            var b = Resolve(db, s.Boundary.Handle);
            if (b.IsNull) throw new UserException("Линия границы участка удалена из чертежа — выберите её заново.");
            sources.Add(b);

            var bObj = tr.GetObject(b, OpenMode.ForRead);
            var pts = CivilLines.Points(bObj, tr, out bool closed);
            if (pts.Count < 3) throw new UserException("В линии границы участка меньше трёх точек.");
            if (!closed) throw new UserException("Линия границы участка не замкнута — замкните её.");
            // Z is forced to 0 and X, Y are rounded to whole units, e.g. a first vertex (1234.6,
            // 567.2) gives origin (1235, 567, 0).
            origin = new Vector3d(Math.Round(pts[0].X), Math.Round(pts[0].Y), 0);

            var input = new GradingInput { Params = s.ToParams() };
            input.Boundary = CivilLines.ToLine(bObj, tr, origin, "граница");
            // Any building whose line was erased aborts the whole read, so the engine never sees a
            // partial list.
            foreach (var b2 in s.Buildings)
            {
                var id = Resolve(db, b2.Handle);
                if (id.IsNull) throw new UserException($"Линия здания «{b2.Name}» удалена из чертежа — уберите её из списка.");
                sources.Add(id);
                input.Buildings.Add(CivilLines.ToLine(tr.GetObject(id, OpenMode.ForRead), tr, origin, b2.Name));
            }
            // Forbidden ranges are copied as they are; S0 and S1 are not checked here.
            foreach (var f in s.Forbidden)
                input.Forbidden.Add(new BoundaryRange(f.S0, f.S1));
            return input;
        }

        /// <summary>
        /// Handles are stored as hexadecimal strings, e.g. "2A" becomes handle 42. Null or empty
        /// input, unparsable text, an unknown handle and an erased object all return ObjectId.Null
        /// instead of throwing.
        /// </summary>
        public static ObjectId Resolve(Database db, string handle)
        {
            if (string.IsNullOrEmpty(handle)) return ObjectId.Null;
            try
            {
                var h = new Handle(Convert.ToInt64(handle, 16));
                if (db.TryGetObjectId(h, out var id) && !id.IsErased) return id;
            }
            catch (System.Exception) { }
            return ObjectId.Null;
        }

        /// <summary>Вершины выбранной границы (для запрет-полос); null — линию удалили.</summary>
        public static List<Point3d> BoundaryPoints(Database db, GradingSettings s)
        {
            // The null-conditional lets a missing Boundary reach Resolve as null, which returns
            // ObjectId.Null and so a null result.
            var id = Resolve(db, s.Boundary?.Handle);
            if (id.IsNull) return null;
            // An open-close transaction of its own, so it can be called while another transaction
            // is already open, as DrawForbidden does during Build.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var pts = CivilLines.Points(tr.GetObject(id, OpenMode.ForRead), tr, out _);
                tr.Commit();
                return pts;
            }
        }

        /// <summary>Расчёт поверхности и перестройка всей её графики в чертеже.</summary>
        public static GradingSummary Build(Document doc, GradingSettings s)
        {
            // The license is checked before Building is set, so a refusal leaves the flag
            // untouched.
            EnsureLicense();
            var db = doc.Database;
            var ed = doc.Editor;
            // The flag is reset in finally, so a UserException from validation or the engine does
            // not leave it stuck at true.
            Building = true;
            try
            {
                using (doc.LockDocument())
                {
                    // Every change below runs in this one transaction; an exception before Commit
                    // discards the erase and redraw together.
                    using var tr = db.TransactionManager.StartTransaction();
                    ed.WriteMessage("\nПроектная поверхность: расчёт...");
                    var input = ReadInput(db, tr, s, out var origin, out _);
                    GradingResult r;
                    // A default token means the engine run cannot be cancelled from here.
                    try { r = GradingEngine.Run(input, default(CancellationToken)); }
                    catch (GradingException e) { throw new UserException(e.Message); }

                    // The stopwatch starts after the engine, whose time comes from r.Elapsed; the
                    // three marks split the rest into phases, e.g. marks at 0.2 s and 1.0 s with
                    // 1.5 s total give cleanup 0.20, surface 0.80, graphics 0.50.
                    var sw = Stopwatch.StartNew();
                    // The registered application has to exist before any entity is tagged with
                    // extended data.
                    GradingStore.EnsureRegApp(db, tr);
                    // Old graphics are erased before drawing, and the handle list starts empty, so
                    // the saved list ends up holding only objects from this build.
                    EraseGraphics(db, tr, s.Id);
                    var handles = new List<string>();
                    double erased = sw.Elapsed.TotalSeconds;
                    UpdateSurface(db, tr, s, r, origin);
                    double surfaced = sw.Elapsed.TotalSeconds;
                    // The Drawer appends the handle of every model space entity and slope block it
                    // creates to handles, which is saved below.
                    new Drawer(db, tr, s, origin, handles).DrawAll(r);
                    // Tables inserted earlier with InsertWallTable are refilled from the new
                    // result so their numbering matches the new wall labels.
                    UpdateWallTables(db, tr, s, r);
                    LastTimings = string.Format("расчёт {0:0.00} с, очистка {1:0.00}, поверхность {2:0.00}, графика {3:0.00}",
                        r.Elapsed.TotalSeconds, erased, surfaced - erased, sw.Elapsed.TotalSeconds - surfaced);

                    var st = r.Stats;
                    s.Result = new GradingSummary
                    {
                        MinSlope = st.MinSlope, MaxSlope = st.MaxSlope, MaxWall = st.MaxWall, MaxFill = st.MaxFill, MaxCut = st.MaxCut,
                        FillLength = st.FillLength, CutLength = st.CutLength, WallLength = st.WallLength,
                        Walls = r.Walls.Count, Gratings = r.Gratings.Count, Problems = r.Problems.Count,
                        Seconds = r.Elapsed.TotalSeconds, BuiltAt = DateTime.Now
                    };
                    // Handles and settings are written in the same transaction as the graphics, so
                    // they change only if the drawing change commits.
                    GradingStore.SaveHandles(db, tr, s.Id, handles);
                    GradingStore.Save(db, tr, s);
                    tr.Commit();
                    // Updated only after Commit succeeds, so a failed build keeps the previous
                    // result for InsertWallTable.
                    Last[s.Id] = (r, origin);

                    // Slopes are multiplied by 1000 to print per mille, e.g. 0.005 prints as 5 ‰;
                    // the Ru culture gives decimal commas.
                    ed.WriteMessage(string.Format(Ru, "\nПроектная поверхность «{0}»: уклоны {1:0.#}–{2:0.#} ‰, откосы: насыпь до {3:0.##} м, выемка до {4:0.##} м, стенки {5:0.#} м (до {6:0.##} м), решёток {7}, проблемных мест {8} ({9:0.0} с).",
                        s.SurfaceName, st.MinSlope * 1000, st.MaxSlope * 1000, st.MaxFill, st.MaxCut, st.WallLength, st.MaxWall, r.Gratings.Count, r.Problems.Count, r.Elapsed.TotalSeconds));
                    // Engine warnings are printed one per line after the summary, each with a "!"
                    // marker.
                    foreach (var w in r.Warnings) ed.WriteMessage("\n  ! " + w);
                    return s.Result;
                }
            }
            finally
            {
                Building = false;
            }
        }

        /// <summary>Сохранить настройки поверхности в чертеже.</summary>
        public static void Save(Document doc, GradingSettings s)
        {
            // Writes only the settings record; drawing graphics and stored handles are not
            // touched.
            using (doc.LockDocument())
            {
                using var t = doc.Database.TransactionManager.StartTransaction();
                GradingStore.Save(doc.Database, t, s);
                t.Commit();
            }
        }

        /// <summary>Перерисовать запрет-полосы по текущим данным, без пересчёта поверхности.</summary>
        public static void RedrawForbidden(Document doc, GradingSettings s)
        {
            // Forbidden strips are swept by their tag rather than by stored handles, so strips
            // missing from the handle list are removed too.
            using (doc.LockDocument())
            {
                using var t = doc.Database.TransactionManager.StartTransaction();
                var db = doc.Database;
                GradingStore.EnsureRegApp(db, t);
                var ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId o in ms)
                {
                    if (o.ObjectClass.DxfName != "LWPOLYLINE") continue;
                    var e = t.GetObject(o, OpenMode.ForRead);
                    var tag = GradingStore.GetTag(e);
                    if (tag?.Item1 == s.Id && tag?.Item2 == "forbidden")
                    {
                        e.UpgradeOpen();
                        e.Erase();
                    }
                }
                // New strip handles are appended to the existing list instead of replacing it, so
                // graphics from the last Build stay tracked; handles of the strips erased above
                // remain in the list but Resolve skips erased objects later.
                var result = GradingStore.LoadHandles(db, t, s.Id);
                // A zero origin is enough because forbidden strips are drawn from boundary points
                // read straight from the drawing, not from engine coordinates.
                new Drawer(db, t, s, new Vector3d(), result).DrawForbidden();
                GradingStore.SaveHandles(db, t, s.Id, result);
                GradingStore.Save(db, t, s);
                t.Commit();
            }
        }

        /// <summary>
        /// With deleteSurface the surface object and the stored settings are removed. Otherwise
        /// only the graphics go and the settings stay, with an empty handle list. Last loses the
        /// entry in both cases.
        /// </summary>
        public static void Delete(Document doc, GradingSettings s, bool deleteSurface)
        {
            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    EraseGraphics(doc.Database, tr, s.Id);
                    if (deleteSurface)
                    {
                        var sv = Resolve(doc.Database, s.SurfaceHandle);
                        // A surface that was already erased or never created resolves to Null and
                        // is skipped.
                        if (!sv.IsNull) tr.GetObject(sv, OpenMode.ForWrite).Erase();
                        GradingStore.Delete(doc.Database, tr, s.Id);
                    }
                    else GradingStore.SaveHandles(doc.Database, tr, s.Id, new string[0]);
                    tr.Commit();
                }
            }
            // Removed after the transaction block; if the transaction throws, this line is not
            // reached and Last keeps the entry.
            Last.Remove(s.Id);
        }

        /// <summary>Стереть графику прежних вычислений вместе с их блоками.</summary>
        static void EraseGraphics(Database db, Transaction tr, string id)
        {
            // Block definitions are put aside because a definition can be erased only once nothing
            // references it, and its references are in the same handle list.
            var blocks = new List<ObjectId>();
            foreach (var h in GradingStore.LoadHandles(db, tr, id))
            {
                var o = Resolve(db, h);
                if (o.IsNull) continue;
                var e = tr.GetObject(o, OpenMode.ForWrite);
                // Definitions that still have references after the loop stay in the drawing.
                if (e is BlockTableRecord) blocks.Add(o); // блоки — в самом конце, когда ссылок уже не будет
                else e.Erase();
            }
            foreach (var o in blocks)
            {
                var btr = (BlockTableRecord)tr.GetObject(o, OpenMode.ForWrite);
                // Counts only direct references; a definition still inserted somewhere, for
                // example by a copy the user made, is kept.
                if (btr.GetBlockReferenceIds(true, false).Count == 0) btr.Erase();
            }
            // A second sweep by tag catches forbidden strips that are not in the handle list.
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId o in ms)
            {
                if (o.ObjectClass.DxfName != "LWPOLYLINE") continue;
                var e = tr.GetObject(o, OpenMode.ForRead);
                var tag = GradingStore.GetTag(e);
                if (tag?.Item1 == id && tag?.Item2 == "forbidden")
                {
                    e.UpgradeOpen();
                    e.Erase();
                }
            }
        }

        /// <summary>
        /// Shifts engine points by the origin into 2D drawing points and, if close is set, repeats
        /// the first point, e.g. [(0,0),(10,0)] with origin (100,50) gives
        /// (100,50),(110,50),(100,50). An empty list stays empty.
        /// </summary>
        static Point2dCollection Pts2(List<Vec2> pts, Vector3d o, bool close)
        {
            var c = new Point2dCollection();
            foreach (var p in pts) c.Add(new Point2d(p.X + o.X, p.Y + o.Y));
            if (close && pts.Count > 0) c.Add(new Point2d(pts[0].X + o.X, pts[0].Y + o.Y));
            return c;
        }

        /// <summary>
        /// Compares names case-insensitively and leaves out the surface self, so renaming a surface
        /// to its own name is not a clash. When the name is taken it tries "name (2)", "name (3)"
        /// and so on until one is free.
        /// </summary>
        static string UniqueSurfaceName(Database db, Transaction tr, string name, ObjectId self = default)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in CivilDocument.GetCivilDocument(db).GetSurfaceIds())
                if (id != self) names.Add(((Autodesk.Civil.DatabaseServices.Surface)tr.GetObject(id, OpenMode.ForRead)).Name);
            if (!names.Contains(name)) return name;
            for (int n = 2; ; n++)
            {
                var candidate = $"{name} ({n})";
                if (!names.Contains(candidate)) return candidate;
            }
        }

        /// <summary>Строки ведомости подпорных стенок.</summary>
        public static List<string[]> WallRows(GradingResult r, GradingSettings s)
            => r.Walls.Select((w, i) => new[]
            {
                "ПС-" + (i + 1),
                w.Fill ? "Насыпь" : "Выемка",
                w.Length.ToString("0.0", Ru),
                w.HMin.ToString("0.00", Ru),
                w.HMax.ToString("0.00", Ru),
                s.WallThickness.ToString("0.00", Ru)
            }).ToList();

        /// <summary>
        /// Needs an entry in Last, which exists only after a Build in the current session, because
        /// the table is filled from the cached result. The new table is tagged "walltable" so the
        /// next Build refills it.
        /// </summary>
        public static void InsertWallTable(Document doc, GradingSettings s, Point3d at)
        {
            if (!Last.TryGetValue(s.Id, out var last)) throw new UserException("Сначала постройте поверхность.");
            using (doc.LockDocument())
            {
                using var tr = doc.Database.TransactionManager.StartTransaction();
                var db = doc.Database;
                GradingStore.EnsureRegApp(db, tr);
                // The table uses the drawing's current table style; size and text are set
                // afterwards by FillTable.
                var table = new Table { Position = at, TableStyle = db.Tablestyle };
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(table);
                // The table is added to the database before it is filled and tagged.
                tr.AddNewlyCreatedDBObject(table, true);
                FillTable(table, s, last.Result);
                GradingStore.Tag(table, s.Id, "walltable");
                tr.Commit();
            }
        }

        /// <summary>
        /// Only tables in model space whose tag carries this settings Id and the role "walltable"
        /// are refilled; other tables are left alone.
        /// </summary>
        static void UpdateWallTables(Database db, Transaction tr, GradingSettings s, GradingResult r)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId o in ms)
            {
                if (o.ObjectClass.DxfName != "ACAD_TABLE") continue;
                var e = tr.GetObject(o, OpenMode.ForRead);
                var tag = GradingStore.GetTag(e);
                if (tag?.Item1 != s.Id || tag?.Item2 != "walltable") continue;
                e.UpgradeOpen();
                FillTable((Table)e, s, r);
            }
        }

        /// <summary>
        /// Row 0 holds the title, row 1 the column names and rows from 2 the walls, so the size is
        /// walls + 2. With h = 1.25 the factor h / 1.25 is 1, so columns take the widths as listed
        /// and rows are 3.0 high.
        /// </summary>
        static void FillTable(Table t, GradingSettings s, GradingResult r)
        {
            var rows = WallRows(r, s);
            double h = 1.25;
            // SetSize also shrinks a table reused from an earlier build with more walls.
            t.SetSize(rows.Count + 2, WallHeader.Length);
            t.SetRowHeight(h * 2.4);
            var widths = new double[] { 10, 12, 12, 16, 16, 13 };
            for (int c = 0; c < WallHeader.Length; c++) t.Columns[c].Width = widths[c] * h / 1.25;
            t.Cells[0, 0].TextString = "Ведомость подпорных стенок";
            t.Cells[0, 0].TextHeight = h * 1.1;
            for (int c = 0; c < WallHeader.Length; c++)
            {
                t.Cells[1, c].TextString = WallHeader[c];
                t.Cells[1, c].TextHeight = h;
            }
            for (int i = 0; i < rows.Count; i++)
                for (int c = 0; c < WallHeader.Length; c++)
                {
                    t.Cells[i + 2, c].TextString = rows[i][c];
                    t.Cells[i + 2, c].TextHeight = h;
                    // The mark and fill/cut columns are left-aligned; numeric columns are centred.
                    t.Cells[i + 2, c].Alignment = c < 2 ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                }
            // Recomputes the table layout after sizes and text have changed.
            t.GenerateLayout();
        }

        /// <summary>Графика результата в пространстве модели; ручки всех объектов копятся в общем списке.</summary>
        sealed class Drawer
        {
            /// <summary>
            /// All drawing goes through one transaction owned by the caller; Drawer never commits.
            /// </summary>
            readonly Database _db;
            readonly Transaction _tr;
            readonly GradingSettings _s;
            readonly Vector3d _o;
            /// <summary>
            /// List shared with the caller; every model space entity added through Add, and each
            /// slope block definition, appends its handle here.
            /// </summary>
            readonly List<string> _handles;
            readonly BlockTableRecord _ms;

            public Drawer(Database db, Transaction tr, GradingSettings s, Vector3d o, List<string> handles)
            {
                _db = db;
                _tr = tr;
                _s = s;
                _o = o;
                _handles = handles;
                // Model space is opened for write once and reused by every Add call.
                _ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            }

            /// <summary>
            /// A blank prefix means none; otherwise the trimmed prefix is put in front of every
            /// layer and block name.
            /// </summary>
            string Prefix => string.IsNullOrWhiteSpace(_s.LayerPrefix) ? "" : _s.LayerPrefix.Trim();

            /// <summary>
            /// Passes the prefixed layer name and its color index to Layers.Ensure and uses the
            /// name it returns.
            /// </summary>
            string Layer(string name, short color) => Layers.Ensure(_db, _tr, Prefix + name, color);

            /// <summary>
            /// Moves an engine point back into drawing coordinates by adding the origin; Z is set
            /// to 0.
            /// </summary>
            Point3d P(Vec2 p) => new Point3d(p.X + _o.X, p.Y + _o.Y, 0);

            /// <summary>
            /// Entities added to model space are tagged with the settings Id and a role and have
            /// their handle recorded. Entities placed in a block definition through into get
            /// neither, because they are removed with their block.
            /// </summary>
            void Add(Entity e, string layer, string role, BlockTableRecord into = null)
            {
                e.Layer = layer;
                (into ?? _ms).AppendEntity(e);
                _tr.AddNewlyCreatedDBObject(e, true);
                if (into == null)
                {
                    GradingStore.Tag(e, _s.Id, role);
                    _handles.Add(e.Handle.ToString());
                }
            }

            /// <summary>
            /// Builds a lightweight polyline with straight segments and a constant width; Z of the
            /// input points is dropped.
            /// </summary>
            static Polyline Pline(IEnumerable<Point3d> pts, bool closed, double width = 0)
            {
                var p = new Polyline();
                int i = 0;
                foreach (var pt in pts) p.AddVertexAt(i++, new Point2d(pt.X, pt.Y), 0, width, width);
                p.Closed = closed;
                return p;
            }

            /// <summary>
            /// Forbidden strips first, then slopes, walls, valleys, gratings and problem marks.
            /// </summary>
            public void DrawAll(GradingResult r)
            {
                DrawForbidden();
                DrawSlopes(r);
                DrawWalls(r);
                DrawValleys(r);
                DrawGratings(r);
                DrawProblems(r);
            }

            public void DrawForbidden()
            {
                // Reads boundary vertices from the drawing; if the boundary line is gone, nothing
                // is drawn.
                if (_s.Forbidden.Count == 0) return;
                var boundary = BoundaryPoints(_db, _s);
                if (boundary == null) return;
                string layer = Layer("Запрет откосов", 6);
                foreach (var f in _s.Forbidden)
                {
                    var part = CivilLines.Part(boundary, f.S0, f.S1);
                    // Ranges giving fewer than two points are skipped; strips are 0.6 wide on a
                    // layer with color 6.
                    if (part.Count >= 2) Add(Pline(part, false, 0.6), layer, "forbidden");
                }
            }

            void DrawSlopes(GradingResult r)
            {
                if (r.Slopes.Count == 0) return;
                string layer = Layer("Откосы", 7);
                var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForWrite);
                // The name needs an Id of at least six characters because of Substring(0, 6).
                // Characters that are not allowed in block names are replaced by Safe.
                string baseName = Safe(Prefix + "Откос_" + _s.Id.Substring(0, 6));
                int n = 0;
                foreach (var slope in r.Slopes)
                {
                    n++;
                    string name = baseName + "_" + n;
                    int k = 2;
                    while (bt.Has(name)) name = baseName + "_" + n + "_" + k++;

                    var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
                    bt.Add(btr);
                    _tr.AddNewlyCreatedDBObject(btr, true);

                    var top = Pline(slope.Top.Select(P), false);
                    // Content on layer 0 with color index 0 (ByBlock) takes its layer and color
                    // from the block reference.
                    top.Layer = "0";
                    top.ColorIndex = 0;
                    btr.AppendEntity(top);
                    _tr.AddNewlyCreatedDBObject(top, true);

                    var bottom = Pline(slope.Bottom.Select(P), false);
                    bottom.Layer = "0";
                    bottom.ColorIndex = 0;
                    btr.AppendEntity(bottom);
                    _tr.AddNewlyCreatedDBObject(bottom, true);

                    foreach (var (a, b) in slope.Strokes)
                    {
                        var line = new Line(P(a), P(b)) { Layer = "0", ColorIndex = 0 };
                        btr.AppendEntity(line);
                        _tr.AddNewlyCreatedDBObject(line, true);
                    }
                    // The definition's handle is recorded so EraseGraphics can remove it after its
                    // reference is erased.
                    _handles.Add(btr.Handle.ToString());

                    // Inserted at the origin because the block content is already in drawing
                    // coordinates.
                    var reference = new BlockReference(Point3d.Origin, btr.ObjectId);
                    Add(reference, layer, slope.Fill ? "slope-fill" : "slope-cut");
                }
            }

            /// <summary>
            /// Each wall is either a filled outline between Outer and Inner or, with fewer than two
            /// Inner points, a wide polyline along Outer with the wall thickness as its width.
            /// </summary>
            void DrawWalls(GradingResult r)
            {
                if (r.Walls.Count == 0) return;
                string layer = Layer("Подпорные стенки", 30);
                int n = 0;
                foreach (var w in r.Walls)
                {
                    n++;
                    if (w.Inner.Count >= 2)
                    {
                        var outer = w.Outer.Select(P).ToList();
                        // For closed walls, the last Outer point repeats the first and is dropped,
                        // so the closed polyline does not get a zero-length segment.
                        if (w.Closed && outer.Count > 1) outer.RemoveAt(outer.Count - 1);
                        if (w.Closed)
                        {
                            Add(Pline(outer, true), layer, "wall");
                            Add(Pline(w.Inner.Select(P), true), layer, "wall");
                        }
                        else
                        {
                            // For open walls, Inner is appended in reverse so outer and inner
                            // lines form one closed outline around the wall body.
                            outer.AddRange(Enumerable.Reverse(w.Inner).Select(P));
                            Add(Pline(outer, true), layer, "wall");
                        }
                    }
                    else Add(Pline(w.Outer.Select(P), w.Closed, _s.WallThickness), layer, "wall");

                    // Needs at least one Outer point. The label goes at the middle Outer vertex,
                    // moved toward the Inner side by thickness + 1.5, e.g. 1.8 for a 0.3 wall.
                    var mid = w.Outer[w.Outer.Count / 2];
                    // The Inner index is clamped so it stays in range when Inner is shorter than
                    // expected.
                    var dir = ((w.Inner.Count > 0 ? w.Inner[Math.Min(w.Inner.Count - 1, w.Inner.Count / 2)] : mid) - mid).Normalized();
                    var label = new MText
                    {
                        Contents = "ПС-" + n,
                        TextHeight = 1.25,
                        Location = P(mid + dir * (_s.WallThickness + 1.5)),
                        Attachment = AttachmentPoint.MiddleCenter
                    };
                    Add(label, layer, "wall-label");
                }
            }

            /// <summary>
            /// Each valley is first drawn as a 3D polyline with its elevations; Civil then tries to
            /// turn it into a feature line.
            /// </summary>
            void DrawValleys(GradingResult r)
            {
                if (r.Valleys.Count == 0) return;
                string layer = Layer("Лотки", 4);
                int n = 0;
                foreach (var valley in r.Valleys)
                {
                    n++;
                    var pts = new Point3dCollection(valley.Select(p => new Point3d(p.X + _o.X, p.Y + _o.Y, p.Z)).ToArray());
                    var poly = new Polyline3d(Poly3dType.SimplePoly, pts, false);
                    // Added, and its handle recorded, before FeatureLine.Create, which needs the
                    // polyline's ObjectId.
                    Add(poly, layer, "valley");
                    try
                    {
                        string name = string.Format("{0} — лоток {1}", _s.Name, n);
                        var fid = Autodesk.Civil.DatabaseServices.FeatureLine.Create(UniqueFeatureName(name), poly.ObjectId);
                        var fl = (Entity)_tr.GetObject(fid, OpenMode.ForWrite);
                        fl.Layer = layer;
                        GradingStore.Tag(fl, _s.Id, "valley");
                        _handles.Add(fl.Handle.ToString());
                        // After a successful conversion the source polyline is erased; its
                        // recorded handle then resolves to Null and is skipped.
                        poly.Erase();
                    }
                    catch (System.Exception) { }
                }
            }

            /// <summary>
            /// Checks only siteless feature lines, case-insensitively. If reading them fails, the
            /// set stays partial or empty and the name is used as it is. A taken name gets " (2)",
            /// " (3)" and so on.
            /// </summary>
            string UniqueFeatureName(string name)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (ObjectId id in CivilDocument.GetCivilDocument(_db).GetSitelessFeatureLineIds())
                        names.Add(((Autodesk.Civil.DatabaseServices.FeatureLine)_tr.GetObject(id, OpenMode.ForRead)).Name);
                }
                catch (System.Exception) { }
                if (!names.Contains(name)) return name;
                for (int n = 2; ; n++)
                {
                    var candidate = $"{name} ({n})";
                    if (!names.Contains(candidate)) return candidate;
                }
            }

            /// <summary>
            /// Each grating is a reference to one shared block placed at the grating elevation,
            /// with its elevation written beside it at Z 0.
            /// </summary>
            void DrawGratings(GradingResult r)
            {
                if (r.Gratings.Count == 0) return;
                string layer = Layer("Дождеприёмные решётки", 5);
                var block = GratingBlock();
                foreach (var g in r.Gratings)
                {
                    // The shared definition's handle is not recorded, so EraseGraphics leaves it
                    // and GratingBlock finds it by name on later builds.
                    var reference = new BlockReference(new Point3d(g.X + _o.X, g.Y + _o.Y, g.Z), block);
                    Add(reference, layer, "grating");
                    var label = new MText
                    {
                        Contents = g.Z.ToString("0.00", Ru),
                        TextHeight = 0.8,
                        Location = new Point3d(g.X + _o.X + 0.6, g.Y + _o.Y + 0.6, 0),
                        Attachment = AttachmentPoint.BottomLeft
                    };
                    Add(label, layer, "grating-label");
                }
            }

            /// <summary>
            /// Reuses an existing block with the prefixed name, otherwise defines a 0.8 by 0.5
            /// frame centred on the origin with five bars at X = -0.26, -0.13, 0, 0.13 and 0.26.
            /// </summary>
            ObjectId GratingBlock()
            {
                string name = Safe(Prefix + "Решётка");
                var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(name)) return bt[name];
                // The block table is opened for write only when a new definition has to be added.
                bt.UpgradeOpen();
                var btr = new BlockTableRecord { Name = name };
                bt.Add(btr);
                _tr.AddNewlyCreatedDBObject(btr, true);

                var frame = Pline(new[]
                {
                    new Point3d(-0.4, -0.25, 0), new Point3d(0.4, -0.25, 0),
                    new Point3d(0.4, 0.25, 0), new Point3d(-0.4, 0.25, 0)
                }, true);
                frame.Layer = "0";
                frame.ColorIndex = 0;
                btr.AppendEntity(frame);
                _tr.AddNewlyCreatedDBObject(frame, true);

                for (int i = -2; i <= 2; i++)
                {
                    var bar = new Line(new Point3d(i * 0.13, -0.25, 0), new Point3d(i * 0.13, 0.25, 0)) { Layer = "0", ColorIndex = 0 };
                    btr.AppendEntity(bar);
                    _tr.AddNewlyCreatedDBObject(bar, true);
                }
                return btr.ObjectId;
            }

            /// <summary>
            /// Each problem can have a solid hatch over its grid cells, a 0.4-wide polyline and a
            /// numbered label "!n" at its point.
            /// </summary>
            void DrawProblems(GradingResult r)
            {
                if (r.Problems.Count == 0) return;
                string layer = Layer("Проблемы", 1);
                int n = 0;
                foreach (var pr in r.Problems)
                {
                    n++;
                    if (pr.Cells.Count > 0)
                    {
                        var hatch = new Hatch();
                        hatch.SetDatabaseDefaults(_db);
                        // The hatch is added to the database before its pattern and loops are set.
                        Add(hatch, layer, "problem");
                        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        hatch.Transparency = new Autodesk.AutoCAD.Colors.Transparency(114);
                        // Each cell (a, b) is an axis-aligned rectangle from corner a to the
                        // opposite corner b, closed by repeating the first point, e.g. a = (0,0),
                        // b = (5,5) gives a 5 by 5 square.
                        foreach (var (a, b) in pr.Cells)
                        {
                            var loop = new Point2dCollection
                            {
                                new Point2d(a.X + _o.X, a.Y + _o.Y),
                                new Point2d(b.X + _o.X, a.Y + _o.Y),
                                new Point2d(b.X + _o.X, b.Y + _o.Y),
                                new Point2d(a.X + _o.X, b.Y + _o.Y),
                                new Point2d(a.X + _o.X, a.Y + _o.Y)
                            };
                            // Five zero bulges, one per loop point, keep every edge straight.
                            hatch.AppendLoop(HatchLoopTypes.Polyline, loop, new DoubleCollection(new double[5]));
                        }
                        // Builds the fill once all loops have been added.
                        hatch.EvaluateHatch(true);
                    }
                    if (pr.Line.Count >= 2) Add(Pline(pr.Line.Select(P), false, 0.4), layer, "problem");
                    var label = new MText
                    {
                        Contents = "!" + n,
                        TextHeight = 1.2,
                        Location = P(pr.At),
                        Attachment = AttachmentPoint.MiddleCenter
                    };
                    Add(label, layer, "problem-label");
                }
            }

            /// <summary>
            /// Replaces each of the listed characters with an underscore, e.g. "A/B:1" becomes
            /// "A_B_1"; this is used for block names.
            /// </summary>
            static string Safe(string s)
            {
                foreach (var c in new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' })
                    s = s.Replace(c, '_');
                return s;
            }
        }
    }
}
