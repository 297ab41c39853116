/*
 * Tests loading the plug-in and what triggers rebuilds in a test drawing: the palette's compiled
 * pages, the load message, rebuilding all sites, and automatic rebuilding after edits, driven by
 * raising Idle. Watch records the sites that AutoRebuild reports as rebuilt, and Move makes a
 * committed edit to a line. The tests run one at a time because the licence and the console are
 * shared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Grading.Civil;
using Grading.Civil.Model;
using Grading.Civil.Services;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Grading.Tests
{
    public class StartTests
    {
        // Sites rebuilt, by name, as AutoRebuild reports them.
        static List<string> Watch()
        {
            var rebuilt = new List<string>();
            // The event is static, so only sites rebuilt after this call reach the returned list.
            AutoRebuild.Rebuilt += s => rebuilt.Add(s.Name);
            return rebuilt;
        }

        // Moves the first vertex of a 3D polyline by 1 cm and commits.
        static void Move(Drawing d, ObjectId line)
        {
            // The first child of a Polyline3d is its first vertex; it is moved inside its own
            // committed transaction, as an edit does.
            var v = d.Read(line, o => ((Polyline3d)o).Cast<ObjectId>().First());
            d.Edit(v, o => ((PolylineVertex3d)o).Position += new Vector3d(0.01, 0, 0));
        }

        // MainPalette and ApplyTheme ask for /Grading.Civil;component/UI/…: the pages must be compiled under those names.
        [Fact]
        public void Palette_PageAndThemesAreCompiledWhereTheirUrisPoint()
        {
            var asm = typeof(GradingService).Assembly;
            // Compiled pages sit in the assembly's g.resources as BAML entries keyed by their
            // lower-case path.
            using var reader = new ResourceReader(asm.GetManifestResourceStream("Grading.Civil.g.resources"));
            var names = reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToList();
            Assert.Subset(new HashSet<string>(names), new HashSet<string> { "ui/mainpalette.baml", "ui/themes/dark.baml", "ui/themes/light.baml" });
        }

        [Fact]
        public void Load_ReportsVersionAndWatchesEdits()
        {
            using var d = new Drawing();
            // Load caches its output for the whole process, so this check holds even if an earlier
            // test loaded the plug-in.
            Assert.Contains("Проектная поверхность участка 1.0.0 загружена. Команда: PPU, вкладка CivilKit", Drawing.Load());
            // The site is built first; only edits to the lines of a built site lead to a rebuild
            // at Idle.
            GradingService.Build(d.Doc, d.S);
            Move(d, d.Building);
            Application.RaiseIdle();
            Assert.Contains("Линии площадки «Площадка 1» изменены — перестроение...", d.Out.ToString());
        }

        [Fact]
        public void RebuildAll_RebuildsSitesWithBoundaryAndReportsBrokenOnes()
        {
            using var d = new Drawing();
            var broken = d.Poly(Drawing.Rect(40, 5, 45, 10, 100));
            // The broken site is placed first, so its failure must not stop the valid site after
            // it from being rebuilt.
            Registry.Get(d.Db).Insert(0, new GradingSettings { Name = "Битая", Boundary = Drawing.Ref(d.Boundary), Buildings = { Drawing.Ref(broken) }, Resolution = 0.5 });
            var none = d.Site("Без границы", null, d.Building);
            // The building line is erased after the site is registered, so the site refers to an
            // erased object.
            d.Edit(broken, o => o.Erase());
            var rebuilt = Watch();

            new Commands().RebuildAll();
            Assert.Equal(new[] { "Площадка 1" }, rebuilt);
            Assert.NotNull(d.S.Result);
            Assert.Null(none.Result);
            Assert.Contains("«Битая»: Линия здания", d.Out.ToString());
        }

        [Fact]
        public void AutoRebuild_RebuildsChangedBuiltSitesOnceAtIdle()
        {
            using var d = new Drawing();
            Drawing.Load();
            var other = d.Poly(Drawing.Rect(5, 5, 10, 10, 100));
            // Both sites share the edited building line, but one is never built and the other has
            // automatic rebuild turned off, so neither may be rebuilt.
            var never = d.Site("Не строилась", d.Boundary, d.Building);
            var off = d.Site("Без автоперестроения", d.Boundary, d.Building);
            off.AutoRebuild = false;
            GradingService.Build(d.Doc, d.S);
            GradingService.Build(d.Doc, off);
            var rebuilt = Watch();

            // An unrelated line changes nothing.
            Move(d, other);
            Application.RaiseIdle();
            Assert.Empty(rebuilt);

            // Not inside a running command: the mark waits for a later Idle.
            Move(d, d.Building);
            d.Doc.CommandInProgress = "MOVE";
            Application.RaiseIdle();
            Assert.Empty(rebuilt);
            d.Doc.CommandInProgress = "";
            // Two Idle events after the command ends still give one rebuild, so the pending mark
            // is cleared once it is handled.
            Application.RaiseIdle();
            Application.RaiseIdle();
            Assert.Equal(new[] { "Площадка 1" }, rebuilt);
            Assert.Null(never.Result);
        }
    }
}
