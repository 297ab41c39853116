/*
 * These tests drive the grading services against an in-memory drawing and cover several areas:
 * site storage read back through GradingStore and Registry, Build making one TIN surface and
 * tagged graphics, errors turned into UserException messages, forbidden ranges drawn as a single
 * polyline, the wall table, and CivilLines reading arcs and polylines. The three helpers read
 * state back from the database: Surfaces lists live surface ids, Handles loads a site's handle
 * list, and Tag reads an object's site and role tag. Each test builds its own Drawing and disposes
 * it at the end.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Grading.Civil.Model;
using Grading.Civil.Services;
using Grading.Civil.Storage;
using Xunit;

namespace Grading.Tests
{
    public class CivilTests
    {
        /// <summary>
        /// Erased ids are filtered out, so a surface removed by GradingService.Delete no longer
        /// counts.
        /// </summary>
        static ObjectId[] Surfaces(Drawing d) => CivilDocument.GetCivilDocument(d.Db).GetSurfaceIds().Cast<ObjectId>().Where(i => !i.IsErased).ToArray();
        static string[] Handles(Drawing d, string id)
        {
            // The transaction is disposed without Commit because this helper only reads.
            using var tr = d.Db.TransactionManager.StartTransaction();
            return GradingStore.LoadHandles(d.Db, tr, id).ToArray();
        }
        /// <summary>
        /// The tag is nullable, so callers use ?. and an untagged object gives a null site and a
        /// null role.
        /// </summary>
        static (string, string)? Tag(Drawing d, ObjectId id) => d.Read(id, o => GradingStore.GetTag(o));

        [Fact]
        public void Storage_SiteIsReadBackFromTheDrawing()
        {
            using var d = new Drawing();
            // The non-integer start 12.5 checks that fractional stations survive the round trip.
            d.S.Forbidden.Add(new ForbiddenRange { S0 = 12.5, S1 = 30 });
            d.S.SlopeMax = 60;
            // MinSlope is NaN so the read-back can be checked with double.IsNaN further down.
            d.S.Result = new GradingSummary { Walls = 2, MaxWall = 1.25, MinSlope = double.NaN };
            // A long name makes the XML span several 240-character strings.
            d.S.Name = new string('Ж', 500);
            GradingService.Save(d.Doc, d.S);
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                GradingStore.SaveHandles(d.Db, tr, d.S.Id, new[] { "1A", "2B" });
                tr.Commit();
            }

            // Forgetting the database drops the registered sites, so Get must rebuild them from
            // the drawing; the NotSame check proves that a new object was read.
            Registry.Forget(d.Db);
            var s = Assert.Single(Registry.Get(d.Db));
            Assert.NotSame(d.S, s);
            Assert.Equal((d.S.Id, d.S.Name, 60.0), (s.Id, s.Name, s.SlopeMax));
            // Handles are compared because the read-back references are new objects.
            Assert.Equal(d.S.Boundary.Handle, s.Boundary.Handle);
            Assert.Equal(d.S.Buildings.Select(b => b.Handle), s.Buildings.Select(b => b.Handle));
            Assert.Equal((12.5, 30.0), (s.Forbidden[0].S0, s.Forbidden[0].S1));
            Assert.Equal((2, 1.25), (s.Result.Walls, s.Result.MaxWall));
            Assert.True(double.IsNaN(s.Result.MinSlope));
            Assert.Equal(new[] { "1A", "2B" }, Handles(d, s.Id));

            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                // A single Delete must clear both the site record and its handle list, as the two
                // empty results show.
                GradingStore.Delete(d.Db, tr, s.Id);
                tr.Commit();
            }
            Assert.Empty(Handles(d, s.Id));
            Assert.Empty(GradingStore.LoadAll(d.Db));
        }

        [Fact]
        public void Build_MakesOneSurfaceAndReplacesItsGraphics()
        {
            using var d = new Drawing();
            // Build returns the summary and also stores it on the site as d.S.Result.
            var r = GradingService.Build(d.Doc, d.S);
            Assert.True(r.Walls > 0 && r.MaxFill > 2 && d.S.Result == r);

            var surface = Assert.Single(Surfaces(d));
            // The vertex count is kept so the rebuild below can be shown to give the same TIN.
            int vertices = d.Read(surface, o => ((TinSurface)o).Vertices.Count);
            Assert.Equal(d.S.SurfaceHandle, surface.Handle.ToString());
            d.Read(surface, o =>
            {
                var tin = (TinSurface)o;
                Assert.Equal(d.S.SurfaceName, tin.Name);
                Assert.True(tin.Vertices.Count > 500);
                // The outer boundary and the building's hide boundary are in drawing coordinates.
                Assert.Equal(2, tin.BoundariesDefinition.Count);
                var outer = tin.BoundariesDefinition[0];
                Assert.Equal(SurfaceBoundaryType.Outer, outer.BoundaryType);
                // The outer boundary includes the corner at (60, 40) offset by X0 and Y0, which
                // shows the points are not left relative to the site.
                Assert.Contains(outer.Points.Cast<Point2d>(), p => p.GetDistanceTo(new Point2d(Drawing.X0 + 60, Drawing.Y0 + 40)) < 1e-6);
                Assert.Equal(SurfaceBoundaryType.Hide, tin.BoundariesDefinition[1].BoundaryType);
                // At least one breakline lies wholly at Z 100.5, which is the building's elevation
                // read in the last test.
                Assert.Contains(Enumerable.Range(0, tin.BreaklinesDefinition.Count),
                    i => tin.BreaklinesDefinition[i].Points.Cast<Point3d>().All(p => p.Z == 100.5));
                // Read needs a result; the 0 is discarded.
                return 0;
            });

            // Every graphic in the handle list is tagged with the site; walls, slopes, gratings.
            var first = Handles(d, d.S.Id);
            // Slope block records are listed too, untagged; they go with their references.
            var ids = first.Select(h => GradingService.Resolve(d.Db, h)).Where(i => !i.IsNull && d.Read(i, o => !(o is BlockTableRecord))).ToList();
            // Every listed graphic, block records aside, carries this site's id as the first part
            // of its tag.
            Assert.All(ids, i => Assert.Equal(d.S.Id, Tag(d, i)?.Item1));
            var roles = ids.Select(i => Tag(d, i)?.Item2).ToList();
            Assert.Contains("wall", roles);
            Assert.Contains("wall-label", roles);
            Assert.Contains("slope-fill", roles);
            Assert.Contains("grating", roles);

            // A renamed site rebuilds the same surface; the old graphics are gone.
            d.S.SurfaceName = "ПП-2";
            GradingService.Build(d.Doc, d.S);
            // The rebuild reuses the existing surface id instead of adding a second surface.
            Assert.Equal(surface, Assert.Single(Surfaces(d)));
            Assert.Equal(("ПП-2", vertices, 2), d.Read(surface, o => (((TinSurface)o).Name, ((TinSurface)o).Vertices.Count, ((TinSurface)o).BoundariesDefinition.Count)));
            // All old handles now resolve to null. The new list has the same length but no common
            // handles, so every graphic was recreated.
            Assert.All(first, h => Assert.True(GradingService.Resolve(d.Db, h).IsNull));
            var second = Handles(d, d.S.Id);
            Assert.Equal(first.Length, second.Length);
            Assert.Empty(first.Intersect(second));

            // Clear keeps the surface, Delete with the surface removes everything of the site.
            GradingService.Delete(d.Doc, d.S, deleteSurface: false);
            Assert.All(second, h => Assert.True(GradingService.Resolve(d.Db, h).IsNull));
            Assert.Single(Surfaces(d));
            GradingService.Delete(d.Doc, d.S, deleteSurface: true);
            Assert.Empty(Surfaces(d));
            Assert.Empty(GradingStore.LoadAll(d.Db));
            // After a full delete, model space holds only the two source lines.
            Assert.Equal(new[] { d.Boundary, d.Building }, d.ModelSpace());
        }

        [Fact]
        public void Build_MissingLinesAreReportedToTheUser()
        {
            using var d = new Drawing();
            // Erasing the building line makes Build fail with the message that the line was
            // deleted from the drawing.
            d.Edit(d.Building, o => o.Erase());
            var e = Assert.Throws<UserException>(() => GradingService.Build(d.Doc, d.S));
            Assert.Contains("удалена из чертежа", e.Message);
            // Without a boundary, the message asks the user to select the boundary feature line.
            d.S.Boundary = null;
            e = Assert.Throws<UserException>(() => GradingService.Build(d.Doc, d.S));
            Assert.Equal("Выберите характерную линию границы участка.", e.Message);
            // An engine error (building outside the boundary) reaches the user too.
            d.S.Boundary = Drawing.Ref(d.Boundary);
            d.S.Buildings.Clear();
            // The boundary is 60 m wide, so a building spanning x 50 to 70 crosses its east side.
            d.S.Buildings.Add(Drawing.Ref(d.Poly(Drawing.Rect(50, 10, 70, 20, 100))));
            e = Assert.Throws<UserException>(() => GradingService.Build(d.Doc, d.S));
            Assert.Contains("выходит за границу участка", e.Message);
            // A failed Build leaves no surface behind.
            Assert.Empty(Surfaces(d));
        }

        [Fact]
        public void RedrawForbidden_DrawsTheRangesAlongTheBoundary()
        {
            using var d = new Drawing();
            d.S.Forbidden.Add(new ForbiddenRange { S0 = 10, S1 = 70 });
            GradingService.RedrawForbidden(d.Doc, d.S);
            // The second call must replace the first strip rather than add another.
            GradingService.RedrawForbidden(d.Doc, d.S);
            // Drawn once, however often it is redrawn: 10 m along the south side to 10 m up the east.
            var strip = Assert.Single(d.ModelSpace("LWPOLYLINE"));
            Assert.Equal((d.S.Id, "forbidden"), Tag(d, strip));
            var pts = d.Read(strip, o => Enumerable.Range(0, ((Polyline)o).NumberOfVertices).Select(((Polyline)o).GetPoint3dAt).ToArray());
            // Stations run from (0, 0) along the 60 m south side, so station 70 lands 70 − 60 = 10
            // up the east side, with the corner at (60, 0) kept as a vertex.
            Assert.Equal(new[] { (10.0, 0.0), (60, 0), (60, 10) }, pts.Select(p => (Math.Round(p.X - Drawing.X0, 6), Math.Round(p.Y - Drawing.Y0, 6))));
            Assert.Contains(strip.Handle.ToString(), Handles(d, d.S.Id));

            d.S.Forbidden.Clear();
            // With no ranges left, the redraw erases the strip and draws nothing.
            GradingService.RedrawForbidden(d.Doc, d.S);
            Assert.Empty(d.ModelSpace("LWPOLYLINE"));
        }

        [Fact]
        public void WallTable_IsInsertedAndRefilledOnRebuild()
        {
            using var d = new Drawing();
            // Without a build there are no walls, so the table cannot be inserted.
            Assert.Throws<UserException>(() => GradingService.InsertWallTable(d.Doc, d.S, Point3d.Origin));
            GradingService.Build(d.Doc, d.S);
            GradingService.InsertWallTable(d.Doc, d.S, new Point3d(1, 2, 0));
            var table = Assert.Single(d.ModelSpace("ACAD_TABLE"));
            string Cell(int r, int c) => d.Read(table, o => ((Table)o).Cells[r, c].TextString);
            int walls = d.S.Result.Walls;
            // Two rows come before the walls, so row 2 holds the first wall.
            Assert.Equal(walls + 2, d.Read(table, o => ((Table)o).Rows.Count));
            // The thickness column shows 0.3 as "0,30", with two decimals and a comma separator.
            Assert.Equal(("ПС-1", "Насыпь", "0,30"), (Cell(2, 0), Cell(2, 1), Cell(2, 5)));

            d.S.WallThickness = 0.5;
            // Rebuilding refills the table that is already in the drawing: 0.5 becomes "0,50" in
            // the same cell.
            GradingService.Build(d.Doc, d.S);
            Assert.Equal("0,50", Cell(2, 5));
            // The table is the site's own and survives clearing the graphics.
            GradingService.Delete(d.Doc, d.S, deleteSurface: false);
            Assert.Single(d.ModelSpace("ACAD_TABLE"));
        }

        [Fact]
        public void CivilLines_ReadArcsAndClosed3dPolylines()
        {
            using var d = new Drawing();
            using var tr = d.Db.TransactionManager.StartTransaction();
            // A 10 × 10 square whose top edge is a half circle bulging up (bulge 1), at elevation 5.
            var pl = new Polyline { Elevation = 5 };
            pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(10, 10), 1, 0, 0);
            pl.AddVertexAt(3, new Point2d(0, 10), 0, 0, 0);
            pl.Closed = true;
            // closed reports the polyline's Closed flag.
            var pts = CivilLines.Points(pl, tr, out bool closed);
            Assert.True(closed);
            // The arc of length 5π gets 16 chords; the inner points lie on the circle.
            var arc = pts.Skip(3).Take(15).ToList();
            // 19 points = the three straight vertices (0,0), (10,0) and (10,10), then the 15 inner
            // arc points, then (0,10); the closing segment adds no repeated point.
            Assert.Equal(19, pts.Count);
            // Each inner point is 5 from (5, 10) to six decimals, lies above y = 10 on the upward
            // bulge, and takes the polyline elevation 5 as its Z.
            Assert.All(arc, p => Assert.Equal(5, new Point2d(p.X, p.Y).GetDistanceTo(new Point2d(5, 10)), 6));
            Assert.All(arc, p => Assert.True(p.Y > 10 && p.Z == 5));

            // The vector is the site offset; the second building point comes back as (36, 14),
            // free of X0 and Y0.
            var line = CivilLines.ToLine(tr.GetObject(d.Building, OpenMode.ForRead), tr, new Vector3d(Drawing.X0, Drawing.Y0, 0), "Здание");
            Assert.True(line.Closed);
            // The closed rectangle gives 4 points, without repeating the first one.
            Assert.Equal(4, line.Count);
            Assert.Equal((36.0, 14.0, 100.5), (Math.Round(line.P[1].X, 6), Math.Round(line.P[1].Y, 6), line.Z[1]));
        }
    }
}
