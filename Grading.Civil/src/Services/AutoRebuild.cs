/*
 * Watches every open drawing for object edits and rebuilds the affected grading surfaces later,
 * from the application's Idle event. Init subscribes to drawings already open and to new ones.
 * When a document is destroyed, Init's handler unsubscribes it and drops its Dirty set and its
 * Registry cache. OnModified adds surface ids to the Dirty set of their database, and OnIdle takes
 * a snapshot of the active document's set and builds each surface in it. While _busy or
 * GradingService.Building is set, object edits are not queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Grading.Civil.Model;

namespace Grading.Civil.Services
{
    // Фоновое перестроение проектной поверхности при изменении её линий (граница и корпуса),
    // чтобы поверхность не устаревала без ручного «Обновить». Изменённые поверхности
    // отмечаются по ObjectModified и перестраиваются на простое, когда нет активной команды.
    internal static class AutoRebuild
    {
        /// <summary>
        /// Set only for the length of OnIdle's build loop; both handlers check it, so edits made
        /// during a rebuild are ignored and OnIdle does not start a second loop.
        /// </summary>
        static bool _busy;

        // событие для палитры: перестроено — перечитать отчёт/контуры
        public static event Action<GradingSettings>? Rebuilt;

        /// <summary>
        /// Lets other code raise the same notification that OnIdle raises after each successful
        /// build.
        /// </summary>
        public static void RaiseRebuilt(GradingSettings s) => Rebuilt?.Invoke(s);

        /// <summary>
        /// Attach uses the result of Add, so each database gets at most one ObjectModified
        /// subscription.
        /// </summary>
        static readonly HashSet<Database> Attached = new HashSet<Database>();

        // поверхности, у которых линия(и) изменились и ждут перестроения при простое — на документ.
        static readonly Dictionary<Database, HashSet<string>> Dirty =
            new Dictionary<Database, HashSet<string>>();

        public static void Init()
        {
            foreach (Document d in Application.DocumentManager) Attach(d.Database);
            Application.DocumentManager.DocumentCreated += (s, e) => Attach(e.Document.Database);
            Application.DocumentManager.DocumentToBeDestroyed += (s, e) =>
            {
                var db = e.Document.Database;
                db.ObjectModified -= OnModified;
                Attached.Remove(db);
                Dirty.Remove(db);
                Registry.Forget(db);
            };
            Application.Idle += OnIdle;
        }

        static void Attach(Database db)
        {
            if (!Attached.Add(db)) return;
            db.ObjectModified += OnModified;
        }

        // Реагируем только на объекты, привязанные к поверхности с автоперестроением.
        static void OnModified(object? sender, ObjectEventArgs e)
        {
            if (GradingService.Building || _busy) return;
            var db = (Database)sender!;
            List<GradingSettings> list;
            // If loading the settings throws, the edit is ignored so the exception does not escape
            // the database event.
            try { list = Registry.Get(db); } catch (Exception) { return; }
            if (list.Count == 0) return;
            // A handle is compared as a string; an edited object with handle "2A3" marks every
            // eligible surface whose Boundary or any Building has Handle "2A3".
            var h = e.DBObject.Handle.ToString();
            foreach (var s in list)
            {
                // Skips surfaces with auto-rebuild switched off and surfaces that have never been
                // built (Result is null).
                if (!s.AutoRebuild || s.Result == null) continue;
                if (s.Boundary?.Handle != h && !s.Buildings.Any(b => b.Handle == h)) continue;
                // Uses a HashSet, so repeated edits to the same line leave a single pending
                // rebuild.
                if (!Dirty.TryGetValue(db, out var set)) Dirty[db] = set = new HashSet<string>();
                set.Add(s.Id);
            }
        }

        static void OnIdle(object? sender, EventArgs e)
        {
            if (_busy || Dirty.Count == 0) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Only the active document is processed; marks on other drawings wait until that
            // drawing becomes active.
            if (doc == null || !Dirty.TryGetValue(doc.Database, out var dirty) || dirty.Count == 0) return;
            // Waits while a command is running, so a rebuild never starts in the middle of an
            // edit.
            if (!string.IsNullOrEmpty(doc.CommandInProgress)) return;
            var ids = dirty.ToList();
            // Clears the set before building, so a surface whose build fails is not retried unless
            // its lines change again.
            dirty.Clear();
            _busy = true;
            try
            {
                foreach (var id in ids)
                {
                    // Looks the settings up again by Id; a surface deleted after it was marked
                    // gives null and is skipped.
                    var s = Registry.Get(doc.Database).FirstOrDefault(x => x.Id == id);
                    if (s == null) continue;
                    // Catches errors per surface, so one failed build does not stop the rest of
                    // the batch.
                    try
                    {
                        doc.Editor.WriteMessage("\nЛинии площадки «" + s.Name + "» изменены — перестроение...");
                        GradingService.Build(doc, s);
                        Rebuilt?.Invoke(s);
                    }
                    catch (UserException ex)
                    {
                        doc.Editor.WriteMessage("\n" + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        doc.Editor.WriteMessage("\nПроектная поверхность — ошибка перестроения: " + ex.Message);
                    }
                }
                // Reprints the command prompt after the messages written above.
                doc.Editor.WriteMessage("\nКоманда: ");
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
