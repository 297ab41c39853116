using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Grading.Civil.Model;
using Grading.Civil.Storage;

namespace Grading.Civil.Services
{
    // Все проектные поверхности чертежа: данные живут в постоянной памяти документа,
    // здесь — их кэш.
    internal static class Registry
    {
        // Кэш в словаре: загружается один раз на чертёж и живёт до DocumentToBeDestroyed.
        static readonly Dictionary<Database, List<GradingSettings>> Map =
            new Dictionary<Database, List<GradingSettings>>();

        public static List<GradingSettings> Get(Database db)
        {
            // The first call per database reads the drawing. Later calls return the same list
            // instance, so every caller sees the same changes.
            if (!Map.TryGetValue(db, out var s))
                Map[db] = s = GradingStore.LoadAll(db);
            return s;
        }

        // Документ закрылся — запись больше не нужна.
        public static void Forget(Database db) => Map.Remove(db);
    }
}
