/*
 * Stores each grading surface's settings as XML in an Xrecord, inside a dictionary under the
 * drawing's named objects dictionary, with the surface Id as the key. A companion Xrecord under Id
 * + "_ENT" holds a list of handle strings. LoadAll opens its own transaction. Save, Delete,
 * LoadHandles and SaveHandles run inside the caller's transaction, and their writes persist only
 * if the caller commits. Tag writes the surface id and role into a source entity's XData under the
 * RegApp name, and GetTag reads them back. EnsureRegApp registers that name, which must exist
 * before XData can use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Grading.Civil.Model;
using Exception = System.Exception;

namespace Grading.Civil.Storage
{
    // Постоянная память проектной поверхности.
    // В словарь NOD «PRILAREL_GRADING» пишется Xrecord с XML-сериализацией параметров.
    // Один словарь — много поверхностей; Id поверхности — ключ записи.
    internal static class GradingStore
    {
        /// <summary>
        /// Both the dictionary key and the XData application name.
        /// </summary>
        public const string DictName = "PRILAREL_GRADING";
        public const string RegApp = "PRILAREL_GRADING";
        /// <summary>
        /// Marks handle-list records in the same dictionary; LoadAll skips keys with this suffix.
        /// </summary>
        const string EntSuffix = "_ENT";

        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GradingSettings));
        /// <summary>
        /// Save splits the XML into pieces of this size: 500 characters become three values of 240,
        /// 240 and 20.
        /// </summary>
        const int Chunk = 240; // ResultBuffer-строки (Unicode) до 255 символов

        // Все сохранённые проектные поверхности документа (пустой список, если их нет).
        public static List<GradingSettings> LoadAll(Database db)
        {
            var list = new List<GradingSettings>();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Passes false, so reading a drawing with no surfaces yields an empty list and
                // does not create the dictionary.
                var dict = GetDict(db, tr, false);
                if (dict != null)
                    foreach (DBDictionaryEntry e in dict)
                    {
                        if (e.Key.EndsWith(EntSuffix, StringComparison.Ordinal)) continue; // сопутствующие записи
                        var rec = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                        // A record that is not an Xrecord, or whose XML fails to parse, gives null
                        // and is skipped instead of failing the whole load.
                        var s = Deserialize(rec?.Data);
                        if (s != null) list.Add(s);
                    }
                tr.Commit();
            }
            return list;
        }

        // Сохранить (или обновить) настройки одной поверхности.
        public static void Save(Database db, Transaction tr, GradingSettings s)
        {
            // The dictionary is created on the first save, so the null-forgiving use below holds.
            var dict = GetDict(db, tr, createIfMissing: true);

            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb)) Serializer.Serialize(sw, s);
            var xml = sb.ToString();

            var rb = new ResultBuffer();
            // Text values are written in order; Deserialize rebuilds the XML by joining them in
            // the same order.
            for (int i = 0; i < xml.Length; i += Chunk)
                rb.Add(new TypedValue((int)DxfCode.Text,
                    xml.Substring(i, Math.Min(Chunk, xml.Length - i))));

            // Overwrites any existing record for this Id, so Save serves both insert and update.
            SetXrecord(dict!, tr, s.Id, rb);
        }

        // Удалить поверхность.
        public static void Delete(Database db, Transaction tr, string id)
        {
            var dict = GetDict(db, tr, false);
            if (dict == null) return;
            // Erases both the settings record and its handle list; a key that is absent is
            // skipped.
            foreach (var key in new[] { id, id + EntSuffix })
                if (dict.Contains(key))
                    tr.GetObject(dict.GetAt(key), OpenMode.ForWrite).Erase();
        }

        // Хэндлы объектов проекта поверхности в документе.
        public static List<string> LoadHandles(Database db, Transaction tr, string id)
        {
            var list = new List<string>();
            var dict = GetDict(db, tr, false);
            // If the dictionary or the record is missing, the result is an empty list.
            if (dict == null || !dict.Contains(id + EntSuffix)) return list;
            var rec = (Xrecord)tr.GetObject(dict.GetAt(id + EntSuffix), OpenMode.ForRead);
            if (rec.Data != null)
                foreach (TypedValue tv in rec.Data)
                    if (tv.Value is string h) list.Add(h);
            return list;
        }

        // Список хэндлов объектов проекта поверхности.
        public static void SaveHandles(Database db, Transaction tr, string id,
            IEnumerable<string> handles)
        {
            var dict = GetDict(db, tr, createIfMissing: true);
            var rb = new ResultBuffer();
            foreach (var h in handles) rb.Add(new TypedValue((int)DxfCode.Text, h));
            // Replaces the whole previous list for this surface.
            SetXrecord(dict!, tr, id + EntSuffix, rb);
        }

        public static void EnsureRegApp(Database db, Transaction tr)
        {
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // Opens the table for write only when the name still has to be added.
            if (rat.Has(RegApp)) return;
            rat.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = RegApp };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        // Привязка объекта-источника к поверхности.
        public static void Tag(Entity e, string id, string role)
        {
            // Sets three values: the application name, the surface id and the role. The name must
            // already be registered through EnsureRegApp, and the entity must be open for write.
            e.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, id),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, role));
        }

        // Привязка объекта к поверхности и роли ("boundary" / "building").
        // null — объект не проектной поверхности.
        public static (string id, string role)? GetTag(DBObject o)
        {
            using (var rb = o.GetXDataForApplication(RegApp))
            {
                if (rb == null) return null;
                var a = rb.AsArray();
                // Index 0 holds the application name; XData with fewer than three values gives
                // null.
                return a.Length > 2 ? ((string)a[1].Value, (string)a[2].Value) : null;
            }
        }

        static GradingSettings? Deserialize(ResultBuffer? rb)
        {
            if (rb == null) return null;
            var sb = new StringBuilder();
            // Non-string values are ignored while the chunks are joined.
            foreach (TypedValue tv in rb)
                if (tv.Value is string s) sb.Append(s);
            try
            {
                // Prohibits DTDs and sets no resolver, so the stored XML cannot pull in external
                // resources.
                using (var sr = new StringReader(sb.ToString()))
                using (var xr = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    return (GradingSettings?)Serializer.Deserialize(xr);
            }
            catch (Exception) { return null; }
        }

        static DBDictionary? GetDict(Database db, Transaction tr, bool createIfMissing)
        {
            // Opens the named objects dictionary for read and upgrades it only when the dictionary
            // has to be created.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(DictName))
                return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
            if (!createIfMissing) return null;
            nod.UpgradeOpen();
            var dict = new DBDictionary();
            nod.SetAt(DictName, dict);
            tr.AddNewlyCreatedDBObject(dict, true);
            return dict;
        }

        static void SetXrecord(DBDictionary dict, Transaction tr, string key, ResultBuffer rb)
        {
            if (dict.Contains(key))
            {
                var rec = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
                rec.Data = rb;
            }
            else
            {
                // Upgrades only when a new key is added; updating an existing record just opens
                // that record for write.
                dict.UpgradeOpen();
                var rec = new Xrecord { Data = rb };
                dict.SetAt(key, rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }
    }
}
