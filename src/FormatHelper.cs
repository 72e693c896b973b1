/*
 * Provides AutoCAD helpers for a drawing command: it silences prompts, creates layers and text
 * styles, adds text, lines, circles and length labels, tags entities with XData session data, and
 * builds or erases groups. It also formats numbers and sequence labels, and defines result holders
 * for the drawn entities and table rows. Methods that take a Transaction work inside the caller's
 * transaction and leave the commit to the caller. EraseEntities, EnsureStyleLayer,
 * SetCurrentTextStyleAndLayer and EraseObjectAndGroupMembers open and commit their own
 * transaction. CmdSilentOn hands back the old system variable values, and CmdSilentOff must later
 * receive them to restore the user's settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace OBRENIX
{
    // =========================================================
    // ACAD UTIL
    // =========================================================
    internal static class AcadUtil
    {
        /// <summary>
        /// Saves the current CMDECHO and EXPERT values through the out parameters, then sets
        /// CMDECHO to 0 and EXPERT to 5 to quiet command echo and prompts; the saved values should
        /// be passed to CmdSilentOff afterwards.
        /// </summary>
        public static void CmdSilentOn(out object oldCmdecho, out object oldExpert)
        {
            oldCmdecho = AcadApp.GetSystemVariable("CMDECHO");
            oldExpert = AcadApp.GetSystemVariable("EXPERT");
            AcadApp.SetSystemVariable("CMDECHO", 0);
            AcadApp.SetSystemVariable("EXPERT", 5);
        }

        // Bảo đảm PICKSTYLE bật group selection (bit 0 phải set = 1).
        public static void EnsureGroupPickStyleOn()
        {
            try
            {
                object cur = AcadApp.GetSystemVariable("PICKSTYLE");
                int v = 0;
                // The system variable may come back as a short, an int or another object, so each
                // case is converted to an int; if parsing fails, v stays 0 and bit 0 is then set.
                if (cur is short s) v = s;
                else if (cur is int i) v = i;
                else if (cur != null) int.TryParse(cur.ToString(), out v);
                // Only bit 0 is changed and the other bits are kept, for example PICKSTYLE 2
                // becomes 3, and nothing is written when the bit is already on.
                if ((v & 1) == 0)
                {
                    v |= 1;
                    AcadApp.SetSystemVariable("PICKSTYLE", v);
                }
            }
            catch { /* bỏ qua nếu SVAR không còn hoặc đã read-only */ }
        }

        // Erase a list of entities.
        public static void EraseEntities(Database db, IEnumerable<ObjectId> ids)
        {
            if (ids == null) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Null, invalid and duplicate ids are dropped first, so the same entity is never
                // opened twice, and every erase is committed together in one transaction.
                foreach (ObjectId id in ids.Where(x => !x.IsNull && x.IsValid).Distinct())
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                    if (ent != null && !ent.IsErased) ent.Erase();
                }
                tr.Commit();
            }
        }
        // Đăng ký REGAPP nếu chưa có.
        public static void EnsureRegApp(Database db, Transaction tr, string appName)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // Returns early when the application name is already registered; the table is upgraded
            // to write only when a new record must be added.
            if (rat.Has(appName)) return;
            rat.UpgradeOpen();
            RegAppTableRecord rec = new RegAppTableRecord();
            rec.Name = appName;
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        public static void SetEntitySessionXData(Database db, Transaction tr, ObjectId id, string sessionKey, string role)
        {
            if (id.IsNull || !id.IsValid || string.IsNullOrWhiteSpace(sessionKey)) return;
            // The application name has to be registered in the RegApp table before XData under it
            // can be attached.
            EnsureRegApp(db, tr, "LORVIRO");
            Entity ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
            if (ent == null) return;
            // Writes the layout [1001 app name, 1000 session key, 1000 role]; the two getters
            // below depend on this exact order, and a null role is stored as an empty string.
            ent.XData = new ResultBuffer(
                new TypedValue(1001, "LORVIRO"),
                new TypedValue(1000, sessionKey),
                new TypedValue(1000, role ?? ""));
        }

        // Đọc Session key từ XData.
        public static string GetEntitySessionKey(Transaction tr, ObjectId id)
        {
            if (id.IsNull || !id.IsValid) return null;
            Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (ent == null || ent.XData == null) return null;
            TypedValue[] arr = ent.XData.AsArray();
            // Reads the key at index 1, and only when the first XData item is the LORVIRO
            // application name; if another application's XData comes first in the array, the
            // result is null.
            if (arr == null || arr.Length < 2) return null;
            string app0 = arr[0].Value as string;
            if (app0 == null || !string.Equals(app0, "LORVIRO", StringComparison.OrdinalIgnoreCase))
                return null;
            return arr[1].Value as string;
        }

        // Đọc role từ XData.
        public static string GetEntitySessionRole(Transaction tr, ObjectId id)
        {
            if (id.IsNull || !id.IsValid) return null;
            Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (ent == null || ent.XData == null) return null;
            TypedValue[] arr = ent.XData.AsArray();
            // Needs at least three items because the role sits at index 2, after the app name and
            // the session key.
            if (arr == null || arr.Length < 3) return null;
            string app0 = arr[0].Value as string;
            if (app0 == null || !string.Equals(app0, "LORVIRO", StringComparison.OrdinalIgnoreCase))
                return null;
            return arr[2].Value as string;
        }

        // Lấy danh sách ObjectId entity thuộc 1 Group (best-effort).
        public static IEnumerable<ObjectId> GetGroupEntityIds(Database db, Transaction tr, ObjectId groupId)
        {
            List<ObjectId> ids = new List<ObjectId>();
            // Returns an empty list, never null, when the id is null, invalid or does not open as
            // a Group.
            if (groupId.IsNull || !groupId.IsValid) return ids;
            Group g = tr.GetObject(groupId, OpenMode.ForRead, false) as Group;
            if (g == null) return ids;
            foreach (ObjectId id in g.GetAllEntityIds())
            {
                if (!id.IsNull && id.IsValid) ids.Add(id);
            }
            return ids;
        }

        public static void CmdSilentOff(object oldCmdecho, object oldExpert)
        {
            // Each restore runs in its own try block, so a failure on CMDECHO still lets EXPERT be
            // restored; a null saved value is skipped.
            try { if (oldCmdecho != null) AcadApp.SetSystemVariable("CMDECHO", oldCmdecho); } catch { }
            try { if (oldExpert != null) AcadApp.SetSystemVariable("EXPERT", oldExpert); } catch { }
        }

        public static void EnsureStyleLayer(Database db, string styleName = "Standard")
        {
            // The style name is normalized before the lookup; if neither that style nor Standard
            // exists, the method throws before any layer is created.
            styleName = TextStyleHelper.NormalizeSelectedStyle(db, styleName);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                // Không bắt buộc tên đặc biệt – fallback Standard.
                if (!st.Has(styleName) && !st.Has("Standard"))
                    throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput, "Không tìm thấy TextStyle Unicode phù hợp.");

                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Creates the ghichu layer with ACI color 4 only when it is missing, so an
                // existing layer keeps its current color.
                if (!lt.Has("ghichu"))
                {
                    lt.UpgradeOpen();
                    LayerTableRecord ltr = new LayerTableRecord();
                    ltr.Name  = "ghichu";
                    ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 4);
                    lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true);
                }
                // DIM_TEXT uses ACI color 2, which matches the color AddDPL_ReturnTextId gives its
                // length labels placed on this layer.
                if (!lt.Has("DIM_TEXT"))
                {
                    lt.UpgradeOpen();
                    LayerTableRecord ltr = new LayerTableRecord();
                    ltr.Name  = "DIM_TEXT";
                    ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
                    lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true);
                }
                tr.Commit();
            }
        }

        public static void SetCurrentTextStyleAndLayer(Database db, string styleName = "Standard")
        {
            styleName = TextStyleHelper.NormalizeSelectedStyle(db, styleName);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The current layer and text style are changed only when the records exist; when
                // the requested style is missing, the code falls back to Standard and otherwise
                // leaves the current style as it is.
                if (lt.Has("ghichu")) db.Clayer = lt["ghichu"];

                TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                if (st.Has(styleName)) db.Textstyle = st[styleName];
                else if (st.Has("Standard")) db.Textstyle = st["Standard"];
                tr.Commit();
            }
        }

        public static ObjectId GetTextStyleId(Database db, Transaction tr, string styleName = "Standard")
        {
            styleName = TextStyleHelper.NormalizeSelectedStyle(db, styleName);
            TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // Lookup order is the normalized requested style, then Standard, then the database's
            // current text style, so a usable id is always returned.
            if (!string.IsNullOrWhiteSpace(styleName) && st.Has(styleName)) return st[styleName];
            if (st.Has("Standard")) return st["Standard"];
            return db.Textstyle;
        }

        public static int GetLUPREC()
        {
            try
            {
                object lp = AcadApp.GetSystemVariable("LUPREC");
                if (lp is short) return (short)lp;
                if (lp is int)   return (int)lp;
                int tmp; if (lp != null && int.TryParse(lp.ToString(), out tmp)) return tmp;
            }
            catch { }
            // Returns 3 when LUPREC cannot be read or converted.
            return 3;
        }

        public static string Rtos(double v, int prec)
        {
            // Số liệu PPTD phải có đủ số chữ số thập phân,
            // KHÔNG được bỏ số 0 cuối cùng (vd 1.10 phải hiển thị đủ "1.10").
            return v.ToString("0." + new string('0', Math.Max(0, prec)), CultureInfo.InvariantCulture);
        }

        public static bool AskYesNo(Editor ed, string prompt)
        {
            PromptKeywordOptions pko = new PromptKeywordOptions(prompt);
            pko.Keywords.Add("Y");
            pko.Keywords.Add("N");
            pko.Keywords.Default = "N";
            pko.AllowNone = true;
            PromptResult pr = ed.GetKeywords(pko);
            // Any status other than OK or None, such as a cancel, counts as No; only a keyword
            // equal to "Y", compared case-insensitively, returns true.
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return false;
            string keyword = pr.StringResult ?? pko.Keywords.Default ?? "N";
            return keyword.ToUpperInvariant() == "Y";
        }

        public static ObjectId AddText(Database db, Transaction tr, BlockTableRecord btr,
            string text, Point3d pos, double height, double rotationDeg, short aci,
            string layer = null, TextHorizontalMode h = TextHorizontalMode.TextCenter,
            TextVerticalMode v = TextVerticalMode.TextVerticalMid, string styleName = null)
        {
            DBText e = new DBText
            {
                TextString = text ?? "",
                Height = height,
                Rotation = rotationDeg * Math.PI / 180.0,
                Position = pos
            };
            e.Color = Color.FromColorIndex(ColorMethod.ByAci, aci);
            // TextStyle theo preset người dùng.
            e.TextStyleId = GetTextStyleId(db, tr, styleName ?? PPTDUserConfig.TextStyleName);
            if (!string.IsNullOrEmpty(layer)) e.Layer = layer;

            // Left/baseline is the default DBText alignment and is placed by Position alone; any
            // other alignment needs AlignmentPoint, and AdjustAlignment then recomputes Position
            // from it.
            if (!(h == TextHorizontalMode.TextLeft && v == TextVerticalMode.TextBase))
            {
                e.HorizontalMode = h;
                e.VerticalMode = v;
                e.AlignmentPoint = pos;
                try { e.AdjustAlignment(db); } catch { }
            }

            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return e.ObjectId;
        }

        public static ObjectId AddLine(Database db, Transaction tr, BlockTableRecord btr,
            Point3d a, Point3d b, short aci, string layer = null)
        {
            Line ln = new Line(a, b);
            ln.Color = Color.FromColorIndex(ColorMethod.ByAci, aci);
            if (!string.IsNullOrEmpty(layer)) ln.Layer = layer;
            btr.AppendEntity(ln);
            tr.AddNewlyCreatedDBObject(ln, true);
            return ln.ObjectId;
        }

        public static ObjectId AddCircle(Database db, Transaction tr, BlockTableRecord btr,
            Point3d c, double r, short aci)
        {
            Circle ci = new Circle(c, Vector3d.ZAxis, r);
            ci.Color = Color.FromColorIndex(ColorMethod.ByAci, aci);
            btr.AppendEntity(ci);
            tr.AddNewlyCreatedDBObject(ci, true);
            return ci.ObjectId;
        }

        public static ObjectId AddDPL_ReturnTextId(Database db, Transaction tr, BlockTableRecord btr,
            Point3d pt1, Point3d pt2, int prec, double textHeight)
        {
            double len = pt1.DistanceTo(pt2);
            // Góc nghiêng thực của đoạn
            double angle = Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);

            // Chuẩn hóa góc đọc chữ: tránh bị ngược khi đoạn đi về hướng trái
            double deg = angle * 180.0 / Math.PI;
            // Example: from (0,0) to (-3,-4) the angle is -126.87°, which becomes 233.13°; that
            // lies in [90,270), so the text is turned by 180° to 53.13° and does not read upside
            // down.
            if (deg < 0.0) deg += 360.0;
            double readAngle = (deg >= 90.0 && deg < 270.0) ? angle + Math.PI : angle;

            // The label always lies at Z = 0, whatever the Z values of the two points are.
            Point3d mid = new Point3d((pt1.X + pt2.X) / 2.0, (pt1.Y + pt2.Y) / 2.0, 0);

            // Đưa chữ lên trên đoạn thẳng vuông góc + kèm padding dọc.
            double pad = textHeight * 1.2;
            // Moves the text off the midpoint along the normal of the reading angle, by 1.2 times
            // the text height; continuing the example with height 2.5, pad = 3, the midpoint
            // (-1.5,-2) becomes about (-3.9,-0.2), and the text shows "5.000" when prec is 3.
            Point3d ctrPos = new Point3d(
                mid.X + Math.Cos(readAngle + Math.PI / 2.0) * pad,
                mid.Y + Math.Sin(readAngle + Math.PI / 2.0) * pad,
                0.0);

            DBText dt = new DBText
            {
                TextString = Rtos(len, prec),
                Position = ctrPos,
                Height = textHeight,
                Rotation = readAngle,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = ctrPos
            };
            dt.Layer = "DIM_TEXT";
            dt.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
            // ép đúng font như STT/Tọa độ để in đẹp, không lúc được lúc không
            dt.TextStyleId = GetTextStyleId(db, tr, PPTDUserConfig.TextStyleName);

            try { dt.AdjustAlignment(db); } catch { }

            btr.AppendEntity(dt);
            tr.AddNewlyCreatedDBObject(dt, true);
            return dt.ObjectId;
        }
        public static void EraseObjectAndGroupMembers(Database db, ObjectId groupId)
        {
            if (groupId.IsNull || !groupId.IsValid) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The group's member entities are erased first, then the group object itself, all
                // in one committed transaction; a non-Group id only commits an empty transaction.
                Group g = tr.GetObject(groupId, OpenMode.ForWrite, false) as Group;

                if (g != null)
                {
                    ObjectId[] ids = g.GetAllEntityIds();

                    foreach (ObjectId id in ids)
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;

                        if (ent != null && !ent.IsErased)
                            ent.Erase();
                    }

                    g.Erase();
                }

                tr.Commit();
            }
        }

        // Tạo Group (tên trùng thì thêm số) chứa các entity, trả về ObjectId của Group.
        public static ObjectId CreateGroup(Database db, Transaction tr, string name, List<ObjectId> ids)
        {
            DBDictionary gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
            string key = name;
            // Finds a free dictionary key by adding a suffix, for example when "A" is taken it
            // tries "A_1", then "A_2" and so on.
            for (int n = 1; gd.Contains(key); n++) key = name + "_" + n;

            // The second constructor argument makes the group selectable; entities are appended
            // only after the group is added to the database, and null, invalid or duplicate ids
            // are skipped.
            Group g = new Group(name, true);
            ObjectId groupId = gd.SetAt(key, g);
            tr.AddNewlyCreatedDBObject(g, true);
            foreach (ObjectId id in ids.Where(x => !x.IsNull && x.IsValid).Distinct())
                g.Append(id);
            return groupId;
        }

    }

    // =========================================================
    // PPTD FORMAT
    // =========================================================
    internal static class PPTDFormat
    {
        /// <summary>
        /// Coordinates and distances share the single configured decimal count, clamped so that it
        /// is never negative.
        /// </summary>
        public static int CoordPrec { get { return Math.Max(0, PPTDUserConfig.DecimalPlaces); } }
        public static int DistPrec { get { return Math.Max(0, PPTDUserConfig.DecimalPlaces); } }

        public static string STTText(int index)
        {
            // The index counts from 1 relative to StartNumber, for example StartNumber 10 with
            // index 3 gives 12, which is then wrapped with Prefix and Suffix.
            int n = PPTDUserConfig.StartNumber + index - 1;
            return PPTDUserConfig.Prefix + n.ToString() + PPTDUserConfig.Suffix;
        }
    }




    // =========================================================
    // PPTD GROUP RESULTS
    // =========================================================
    internal sealed class PptdDrawResult
    {
        /// <summary>
        /// Holds the group created for a drawing run and the ids of its entities; GroupId stays
        /// Null until a group is assigned.
        /// </summary>
        public ObjectId GroupId { get; set; } = ObjectId.Null;
        public List<ObjectId> EntityIds { get; set; } = new List<ObjectId>();
    }

    internal sealed class PptdTableResult
    {
        /// <summary>
        /// Holds two separate groups, one for the table entities and one for the info entities,
        /// together with the row data used to build them.
        /// </summary>
        public ObjectId GroupId { get; set; } = ObjectId.Null;
        public ObjectId InfoGroupId { get; set; } = ObjectId.Null;
        public List<ObjectId> TableEntityIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> InfoEntityIds { get; set; } = new List<ObjectId>();
        public List<PPTDPreviewRow> Rows { get; set; } = new List<PPTDPreviewRow>();
    }

    internal sealed class PptdPointData
    {
        /// <summary>
        /// Pairs the point's geometry with its number and the X, Y, Z and length values already
        /// turned into text.
        /// </summary>
        public Point3d Pt { get; set; }
        public string RowId { get; set; }
        public int No { get; set; }
        public string Stt { get; set; }
        public string X { get; set; }
        public string Y { get; set; }
        public string Z { get; set; }
        public string Length { get; set; }
    }

}
