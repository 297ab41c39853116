/*
 * Loads the grading plugin into AutoCAD and exposes its commands. On load it prints the assembly
 * version to the active editor. Unless the host is accoreconsole, it then starts automatic
 * rebuilding and registers a ribbon button with an icon drawn in code. Each startup step has its
 * own try/catch, so a failure is reported and the next step still runs. PPU opens the palette;
 * PPU_REBUILD builds every stored settings item that has a boundary, then raises the rebuilt
 * notification for it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using CivilKit.Shared.Ribbon;
using Grading.Civil.Model;
using Grading.Civil.Services;
using Grading.Civil.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Grading.Civil
{
    /// <summary>Reports the load, starts automatic rebuilding and registers the ribbon button.</summary>
    public sealed class PluginApp : IExtensionApplication
    {
        public void Initialize()
        {
            // With no open document the editor is null, and every WriteMessage below uses ?. so
            // messages are then skipped rather than throwing.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                var v = typeof(PluginApp).Assembly.GetName().Version;
                ed?.WriteMessage($"\nПроектная поверхность участка {v.ToString(3)} загружена. Команда: PPU, вкладка CivilKit");
            }
            catch (Exception) { /* message only */ }
            // Automatic rebuilding and the ribbon are not set up inside accoreconsole.
            if (IsConsole()) return;
            // A failure here is only reported and does not stop ribbon registration below.
            try { AutoRebuild.Init(); }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nПроектная поверхность: автоматическое перестроение недоступно — {ex.Message}");
            }
            // RegisterRibbon is not inlined, so a type-load failure in the ribbon library surfaces
            // at this call and is caught here rather than when Initialize is compiled.
            try { RegisterRibbon(); }
            catch (Exception ex) { ed?.WriteMessage($"\nCivilKit: кнопки на ленте недоступны — {ex.Message}"); }
        }

        /// <summary>Adds the palette button to the CivilKit ribbon section.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterRibbon()
            => CivilKitRibbon.Register(CivilKitRibbon.Sections.Grading,
                new[] { new CivilKitRibbon.ButtonSpec
                {
                    // Command must equal the PPU command name declared in Commands for the button
                    // to open the palette.
                    Id = "CIVILKIT_PPU", Text = "Проектная поверхность",
                    Command = "PPU", ToolTipTitle = GradingService.Title,
                    ToolTip = "Проектная поверхность между зданиями и границей участка: уклоны в заданных пределах, водоотвод от зданий, откосы и подпорные стенки по границе.",
                    ToolTipExpanded = "Выберите характерные линии зданий (проектные отметки) и границы участка (отметки участка). Откосы — с бергштрихами в блоках, стенки — с ведомостью, дождеприёмные решётки в низких точках. При изменении линий поверхность перестраивается сама.",
                    Image16 = Icon(16), Image32 = Icon(32), Large = true
                } });

        /// <summary>A code-drawn icon: a tan terrain ramp and the dark building mass it slopes down to.</summary>
        private static System.Windows.Media.ImageSource Icon(double s)
        {
            var g = new System.Windows.Media.DrawingGroup();
            // A transparent s×s square fixes the drawing bounds, so the shapes keep their place
            // instead of the image shrinking to their extent.
            g.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Transparent, null,
                new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, s, s))));
            var ramp = new System.Windows.Media.StreamGeometry();
            using (var c = ramp.Open())
            {
                // For s = 16 the ramp runs (0,14.72), (3.2,9.92), (12.8,9.92), (16,14.72); the
                // figure is filled and closed, so the last edge returns to the start.
                c.BeginFigure(new System.Windows.Point(0, s * .92), true, true);
                c.LineTo(new System.Windows.Point(s * .20, s * .62), true, false);
                c.LineTo(new System.Windows.Point(s * .80, s * .62), true, false);
                c.LineTo(new System.Windows.Point(s, s * .92), true, false);
            }
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC9, 0xA3, 0x6A)),
                null, ramp));
            // Added after the ramp so it paints on top; its bottom edge at 0.62·s meets the ramp's
            // flat top.
            g.Children.Add(new System.Windows.Media.GeometryDrawing(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x3F, 0x47)),
                null, new System.Windows.Media.RectangleGeometry(
                    new System.Windows.Rect(s * .35, s * .22, s * .30, s * .40))));
            var src = new System.Windows.Media.DrawingImage(g);
            // Freezing makes the image immutable and usable from threads other than the one that
            // created it.
            src.Freeze();
            return src;
        }

        // True when the host process is accoreconsole.
        internal static bool IsConsole()
        {
            try
            {
                // Any failure reading the process name yields false, so the full setup runs.
                return System.Diagnostics.Process.GetCurrentProcess().ProcessName
                    .StartsWith("accoreconsole", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        public void Terminate() { }
    }

    public sealed class Commands
    {
        [CommandMethod("CIVILKIT_GRADING", "PPU", CommandFlags.Modal)]
        public void Palette()
        {
            PaletteHost.Show();
        }

        /// <summary>Rebuilds the surface of every settings item in the drawing that has a boundary.</summary>
        [CommandMethod("CIVILKIT_GRADING", "PPU_REBUILD", CommandFlags.Modal)]
        public void RebuildAll()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Items with a null boundary are skipped, and ToList copies the filtered items before
            // any build runs.
            foreach (var s in Registry.Get(doc.Database).Where(x => x.Boundary != null).ToList())
            {
                try
                {
                    GradingService.Build(doc, s);
                    // Raised only after Build returns without throwing.
                    AutoRebuild.RaiseRebuilt(s);
                }
                catch (UserException ex)
                {
                    // Only UserException is caught; the item's name prefixes the message and the
                    // remaining items still rebuild.
                    doc.Editor.WriteMessage($"\n«{s.Name}»: {ex.Message}");
                }
            }
        }
    }
}
