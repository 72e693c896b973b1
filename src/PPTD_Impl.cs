/*
 * Builds and maintains coordinate-and-segment tables for point sets in AutoCAD, plus two helpers
 * that edit elevation texts. Each table command creates a PPTDSession and collects points, either
 * picked or read from a chosen Polyline or Polyline3d. It asks once for a table base point and
 * then hands off to DrawSession. DrawSession reads the source and rebuilds rows with BuildRows. It
 * then erases the session's previous marks, labels and table, redraws them, tags every new entity
 * with the session key in XData, and caches rows and links by that key. Insert, delete, rename and
 * UpdateCurrentSession act only on the current session once it has a table base point, and they
 * redraw it through DrawSession. PNCD and PNSCD work directly on TEXT/MTEXT and do not touch
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using PPTDDrawLink = OBRENIX.PPTDPreviewStore.PPTDDrawLink;
using PPTDDrawLinkStore = OBRENIX.PPTDPreviewStore.PPTDDrawLinkStore;

namespace OBRENIX
{
    // =========================================================
    // PPTD - LẬP BẢNG TỌA ĐỘ & CẠNH, CẬP NHẬT THEO SESSION
    // =========================================================
    internal static class PPTD_Impl
    {
        /// <summary>
        /// Row id of the extra closing-segment row that BuildRows adds for closed sources. This row
        /// has no mark of its own, takes its STT from row R1, and cannot be renamed or deleted.
        /// </summary>
        private const string CloseRowId = "R_CLOSE";

        // Dòng và liên kết đã vẽ của từng session (để chọn lại session mà không vẽ lại).
        private static readonly Dictionary<string, List<PPTDPreviewRow>> _sessionRows = new Dictionary<string, List<PPTDPreviewRow>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both caches are keyed by session key, case-insensitively. They are filled only by
        /// DrawSession and live only as long as this process. MakeCurrent indexes them directly, so
        /// a session absent here cannot be made current.
        /// </summary>
        private static readonly Dictionary<string, List<PPTDDrawLink>> _sessionLinks = new Dictionary<string, List<PPTDDrawLink>>(StringComparer.OrdinalIgnoreCase);

        // ===== PPTD1: pick từng điểm → polyline + bảng =====
        public static void PointsMode(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // For PPTD1 the plugin creates the source polyline itself, whereas PPTD2 and PPTD3
            // point at an entity the user already had.
            PPTDSession session = new PPTDSession { Command = "PPTD1", SourceKind = "Points", SourcePolylineOwnedByPlugin = true };
            PPTDPreviewStore.BeginSession(session.Command, session);

            // After each pick, rows are rebuilt for all points so far (open, no closing row) only
            // to take the last one. That row's length is the plan distance from the previous pick,
            // and it is pushed to the preview.
            List<Point3d> pts = PickPoints(ed, list => PPTDPreviewStore.AddRow(ToPreviewRow(BuildRows(session, list, false, out _, out _).Last())));
            if (pts == null) return;
            if (pts.Count < 2)
            {
                ed.WriteMessage("\nCần ít nhất 2 điểm để lập bảng.");
                return;
            }

            // Closing is offered only with three or more points, which matches BuildRows: it adds
            // a closing row only then.
            bool closed = pts.Count > 2 && AcadUtil.AskYesNo(ed, "\nKhép kín polyline? [Y/N] <N>: ");
            // Cancelling the table point leaves no polyline in the drawing, because nothing has
            // been written to the database yet.
            if (!AskTablePoint(ed, session)) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                Polyline pl = ToPolyline(pts, closed);
                session.SourcePolylineId = btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // The SOURCE tag ties the new polyline to the session key, so
                // SelectSessionFromEntity can find the session from it.
                AcadUtil.SetEntitySessionXData(db, tr, session.SourcePolylineId, session.SessionKey, "SOURCE");
                tr.Commit();
            }

            // DrawSession reads the vertices back from the polyline just written, so the table
            // reflects what is in the database.
            DrawSession(doc, session);
        }

        // ===== PPTD2: pick Polyline =====
        public static void PlineMode(Document doc)
        {
            SourceMode(doc, "PPTD2", typeof(Polyline), "\nChọn Polyline: ", "\nĐối tượng chọn không phải Polyline.");
        }

        // ===== PPTD3: pick Polyline 3D (có cột Z) =====
        public static void PlineZMode(Document doc)
        {
            SourceMode(doc, "PPTD3", typeof(Polyline3d), "\nChọn Polyline 3D: ", "\nĐối tượng chọn không phải Polyline 3D.");
        }

        // ===== PPTD4: pick điểm → đánh dấu, ghi tên ngay, bảng STT/X/Y =====
        public static void TDMode(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // PPTD4 has no source entity. Its points are the centres of the circles it draws, and
            // ReadSource reads them back from DrawEntityIds later.
            PPTDSession session = new PPTDSession { Command = "PPTD4", SourceKind = "Points" };
            PPTDPreviewStore.BeginSession(session.Command, session);
            AcadUtil.EnsureStyleLayer(db, PPTDUserConfig.TextStyleName);
            AcadUtil.SetCurrentTextStyleAndLayer(db, PPTDUserConfig.TextStyleName);

            // Each pick is drawn at once (circle and name) in its own transaction and recorded in
            // DrawEntityIds. These interim marks can then be erased if the command ends without a
            // table, or replaced by DrawSession otherwise.
            List<Point3d> pts = PickPoints(ed, list =>
            {
                PptdPointData row = BuildRows(session, list, false, out _, out _).Last();
                PPTDDrawLink link = new PPTDDrawLink { Command = session.Command, RowKey = row.RowId };
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    DrawMark(db, tr, btr, row, link);
                    Tag(db, tr, session, new[] { link.CircleId, link.NameTextId }, "DRAW");
                    tr.Commit();
                }
                session.DrawEntityIds.Add(link.CircleId);
                session.DrawEntityIds.Add(link.NameTextId);
                PPTDPreviewStore.AddRow(ToPreviewRow(row));
            });

            // Esc during picking gives null, and Enter with no picks gives an empty list. Either
            // case, or cancelling the table point, erases the marks already drawn.
            if (pts != null && pts.Count == 0) ed.WriteMessage("\nChưa chọn điểm nào.");
            if (pts == null || pts.Count == 0 || !AskTablePoint(ed, session))
            {
                AcadUtil.EraseEntities(db, session.DrawEntityIds);
                return;
            }

            // The picked points are passed explicitly. WriteSource does nothing for PPTD4, and
            // DrawSession erases the interim marks and draws the final ones with the table.
            DrawSession(doc, session, pts);
        }

        // ===== PNCD: nâng / hạ đồng loạt TEXT số =====
        public static void PNCD(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            ed.WriteMessage("\nChọn các TEXT/MTEXT cần nâng/hạ:");
            // DXF group 0 filters by entity type, and the comma-separated value matches both TEXT
            // and MTEXT.
            PromptSelectionResult psr = ed.GetSelection(new SelectionFilter(new[] { new TypedValue(0, "TEXT,MTEXT") }));
            if (psr.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nKhông có TEXT nào được chọn.");
                return;
            }

            PromptDoubleResult pdr = ed.GetDouble(new PromptDoubleOptions("\nNhập giá trị nâng/hạ (số âm để hạ): "));
            if (pdr.Status != PromptStatus.OK) return;

            int changed = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject so in psr.Value)
                {
                    Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForWrite, false) as Entity;
                    double v;
                    // Only texts whose whole content parses as a number are changed; others,
                    // including MTEXT with formatting codes, are skipped and not counted. Example:
                    // "12,50" with +0.3 becomes 12.8, written with CoordPrec decimals.
                    if (ent == null || !TryParseNumber(TextOf(ent), out v)) continue;

                    string s = AcadUtil.Rtos(v + pdr.Value, PPTDFormat.CoordPrec);
                    if (ent is DBText t) t.TextString = s;
                    else ((MText)ent).Contents = s;
                    changed++;
                }
                tr.Commit();
            }

            ed.WriteMessage("\nĐã nâng/hạ " + changed + " TEXT.");
        }

        // ===== PNSCD: nội suy cao độ trên Polyline giữa các TEXT cao độ đã biết =====
        public static void PNSCD(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityResult per = ed.GetEntity("\nChọn tuyến Polyline: ");
            if (per.Status != PromptStatus.OK) return;

            Polyline route;
            // Each known pair is (distance along the route, elevation).
            List<(double s, double z)> known = new List<(double s, double z)>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                route = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                if (route == null)
                {
                    ed.WriteMessage("\nĐối tượng chọn không phải Polyline.");
                    return;
                }

                ed.WriteMessage("\nChọn các TEXT cao độ đã biết:");
                PromptSelectionResult psr = ed.GetSelection(new SelectionFilter(new[] { new TypedValue(0, "TEXT,MTEXT") }));
                if (psr.Status == PromptStatus.OK)
                {
                    foreach (SelectedObject so in psr.Value)
                    {
                        Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead, false) as Entity;
                        double z;
                        if (ent == null || !TryParseNumber(TextOf(ent), out z)) continue;

                        DBText t = ent as DBText;
                        // An alignment point at the origin is treated as unset, and the text's
                        // Position is used instead. MTEXT always uses its Location.
                        Point3d at = t == null ? ((MText)ent).Location
                            : (t.AlignmentPoint.IsEqualTo(Point3d.Origin) ? t.Position : t.AlignmentPoint);
                        // The text location is dropped to Z 0 and projected onto the route without
                        // extension, and its station is the route distance at that projection. A
                        // text beyond an end therefore maps to that end's station.
                        Point3d on = route.GetClosestPointTo(new Point3d(at.X, at.Y, 0), false);
                        known.Add((route.GetDistAtPoint(on), z));
                    }
                }

                // A clone is taken so the jig can use the route after the transaction ends. The
                // clone is never added to the database.
                route = (Polyline)route.Clone();
                tr.Commit();
            }

            // Interpolation needs at least two stations to work between.
            if (known.Count < 2)
            {
                ed.WriteMessage("\nCần ít nhất 2 TEXT cao độ đã biết trên tuyến.");
                return;
            }

            const short aci = 2;
            double textH = PPTDUserConfig.TextHeight;
            // Known points are handed to the jig sorted by station. Labels and leaders use colour
            // 2 and the configured text height.
            ZPreviewJig jig = new ZPreviewJig(route, known.OrderBy(k => k.s).ToList(), textH, aci);
            // Each accepted drag adds one elevation text and a line from the route point to the
            // text. The loop ends on any status other than OK, such as Esc.
            while (ed.Drag(jig).Status == PromptStatus.OK)
            {
                // When the jig reports no value, nothing is added and dragging resumes.
                if (!jig.HasValue) continue;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    AcadUtil.AddText(db, tr, btr, jig.Text, jig.TextPos, textH, jig.RotDeg, aci);
                    AcadUtil.AddLine(db, tr, btr, jig.PtOn, jig.TextPos, aci);
                    tr.Commit();
                }
            }
        }

        // ===== PPTDUPDATE: đọc lại nguồn của session hiện tại và vẽ lại =====
        public static void UpdateCurrentSession(Document doc)
        {
            // Redraw returns false only when no current session has a table base point.
            if (!Redraw(doc))
                doc.Editor.WriteMessage("\nChưa có bảng PPTD nào để cập nhật. Hãy chạy PPTD1 - PPTD4 trước.");
        }

        public static void UpdateCurrentSessionSilent(Document doc)
        {
            Redraw(doc);
        }

        // Bật/tắt Group cho session hiện tại, không vẽ lại.
        public static void UpdateGroupOnly(Document doc)
        {
            PPTDSession session = DrawnSession();
            if (session != null) SyncGroups(doc.Database, session);
        }

        // ===== Nút Thêm: pick điểm → chèn vào đoạn gần nhất của nguồn (PPTD4: điểm mới) =====
        public static void InsertPointByPickLoop(Document doc)
        {
            PPTDSession session = DrawnSession();
            if (session == null)
            {
                doc.Editor.WriteMessage("\nChưa có bảng PPTD nào để thêm điểm.");
                return;
            }

            bool closed;
            // These are the current source points, with the closed flag taken from the source
            // entity.
            List<Point3d> pts = ReadSource(doc.Database, session, out closed);
            if (pts == null) return;

            // The empty callback means picks made here show no live preview.
            List<Point3d> picked = PickPoints(doc.Editor, list => { });
            if (picked == null || picked.Count == 0) return;

            // order[j] holds the old index of the point now at position j, or -1 for an inserted
            // point; KeepNames relies on this.
            List<int> order = Enumerable.Range(0, pts.Count).ToList();
            foreach (Point3d p in picked)
            {
                // PPTD4 appends each picked point, while other modes insert it after the start
                // vertex of the nearest segment. Example: with A(0,0), B(10,0), C(10,10), a pick
                // at (5,1) projects to parameter 0.5 on AB, so at = 1 and the point goes between A
                // and B. On a closed path, the closing segment gives at = count, which appends the
                // point.
                int at = pts.Count;
                if (session.Command != "PPTD4")
                {
                    // The temporary path is rebuilt for each pick so earlier insertions count, and
                    // it is disposed because it never joins the database.
                    using (Polyline path = ToPolyline(pts, closed))
                        at = (int)Math.Floor(path.GetParameterAtPoint(path.GetClosestPointTo(p, false))) + 1;
                }
                pts.Insert(at, p);
                order.Insert(at, -1);
            }

            KeepNames(session, order);
            DrawSession(doc, session, pts);
        }

        // ===== Nút Chọn: chọn đối tượng trên bản vẽ → session của nó thành session hiện tại =====
        public static void SelectSessionFromEntity(Document doc)
        {
            Editor ed = doc.Editor;
            PromptEntityResult per = ed.GetEntity("\nChọn đối tượng thuộc bảng PPTD: ");
            if (per.Status != PromptStatus.OK) return;

            string key;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The key is read from the session XData written by Tag, or by PointsMode for its
                // source polyline.
                key = AcadUtil.GetEntitySessionKey(tr, per.ObjectId);
                tr.Commit();
            }

            PPTDSession session = PPTDSessionRegistry.Get(key);
            // A session the registry knows but that was not drawn in this process has no cached
            // rows, so it is refused rather than made current.
            if (session == null || !_sessionRows.ContainsKey(session.SessionKey))
            {
                ed.WriteMessage("\nĐối tượng không thuộc bảng PPTD nào.");
                return;
            }

            MakeCurrent(session);
        }

        // ===== Nút Xoá: bỏ điểm của các dòng đã chọn (không bao giờ bỏ dòng khép kín) =====
        public static void DeleteRows(Document doc, List<string> rowIds)
        {
            PPTDSession session = DrawnSession();
            if (session == null || rowIds == null) return;

            bool closed;
            List<Point3d> pts = ReadSource(doc.Database, session, out closed);
            if (pts == null) return;

            HashSet<int> removed = new HashSet<int>();
            foreach (string id in rowIds)
            {
                int n;
                // Only ids of the form R<n> are honoured, each mapping to index n-1 (R3 is the
                // third point). The closing row id fails the number parse, so it never removes a
                // point, and indices past the end simply match nothing below.
                if (id != null && id.StartsWith("R", StringComparison.OrdinalIgnoreCase) && int.TryParse(id.Substring(1), out n))
                    removed.Add(n - 1);
            }

            List<int> order = Enumerable.Range(0, pts.Count).Where(i => !removed.Contains(i)).ToList();
            // PPTD4 may keep a single point; the other modes need two points for a segment.
            if (order.Count < (session.Command == "PPTD4" ? 1 : 2))
            {
                doc.Editor.WriteMessage("\nBảng cần ít nhất 2 điểm, không xoá được.");
                return;
            }

            // Names are remapped before redrawing so custom names stay on their points. For
            // example, deleting R1 moves R2's name to the new R1.
            KeepNames(session, order);
            DrawSession(doc, session, order.Select(i => pts[i]).ToList());
        }

        // ===== Đổi tên STT của 1 dòng (dòng khép kín theo tên dòng đầu) =====
        public static void RenameRow(Document doc, string rowId, string text)
        {
            PPTDSession session = DrawnSession();
            // The closing row has no name of its own, because BuildRows copies R1's onto it.
            if (session == null || string.Equals(rowId, CloseRowId, StringComparison.OrdinalIgnoreCase)) return;

            string old;
            // An unchanged name skips the redraw, and a null text is stored as an empty string.
            if (session.CustomNames.TryGetValue(rowId, out old) && old == (text ?? "")) return;
            session.CustomNames[rowId] = text ?? "";
            DrawSession(doc, session);
        }

        // =========================================================
        // PHẦN DÙNG CHUNG
        // =========================================================
        private static PPTDSession DrawnSession()
        {
            // Only a session that has been placed (one with a table base point) counts as drawn,
            // so a session still in its picking stage is ignored by the editing commands.
            PPTDSession session = PPTDPreviewStore.CurrentSession;
            return (session != null && session.TableBasePoint.HasValue) ? session : null;
        }

        private static bool Redraw(Document doc)
        {
            PPTDSession session = DrawnSession();
            if (session == null) return false;
            DrawSession(doc, session);
            return true;
        }

        private static void SourceMode(Document doc, string cmd, Type kind, string prompt, string wrongKind)
        {
            Editor ed = doc.Editor;
            PromptEntityResult per = ed.GetEntity(prompt);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // IsInstanceOfType also accepts derived types. On a wrong type the transaction is
                // disposed without a commit.
                if (!kind.IsInstanceOfType(tr.GetObject(per.ObjectId, OpenMode.ForRead)))
                {
                    ed.WriteMessage(wrongKind);
                    return;
                }
                tr.Commit();
            }

            // The user's own entity becomes the source, and later inserts or deletes rewrite its
            // vertices through WriteSource.
            PPTDSession session = new PPTDSession { Command = cmd, SourceKind = kind.Name, SourcePolylineId = per.ObjectId };
            if (!AskTablePoint(ed, session)) return;
            DrawSession(doc, session);
        }

        // Pick điểm đến khi Enter; null khi huỷ.
        private static List<Point3d> PickPoints(Editor ed, Action<List<Point3d>> onPick)
        {
            List<Point3d> pts = new List<Point3d>();
            while (true)
            {
                // AllowNone lets Enter end picking instead of being rejected.
                PromptPointOptions ppo = new PromptPointOptions("\nChọn điểm thứ " + (pts.Count + 1) + " (Enter để kết thúc): ") { AllowNone = true };
                PromptPointResult ppr = ed.GetPoint(ppo);
                // Enter returns the points so far, possibly none, while Esc or any other status
                // returns null. This lets callers tell a cancel from an empty pick.
                if (ppr.Status == PromptStatus.None) return pts;
                if (ppr.Status != PromptStatus.OK) return null;
                pts.Add(ppr.Value);
                // The callback receives the whole growing list after every pick.
                onPick(pts);
            }
        }

        private static bool AskTablePoint(Editor ed, PPTDSession session)
        {
            // A session keeps its first table point, so the table stays in place on every redraw.
            if (session.TableBasePoint.HasValue) return true;
            PromptPointResult ppr = ed.GetPoint("\nChọn điểm đặt bảng: ");
            if (ppr.Status != PromptStatus.OK) return false;
            session.TableBasePoint = ppr.Value;
            return true;
        }

        /// <summary>
        /// Builds a flat polyline of straight segments in memory, dropping Z and setting no widths
        /// or bulges. Callers either append it to the database or dispose it.
        /// </summary>
        private static Polyline ToPolyline(List<Point3d> pts, bool closed)
        {
            Polyline pl = new Polyline();
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }

        private static Point3d Flat(Point3d p)
        {
            return new Point3d(p.X, p.Y, 0);
        }

        // Điểm của nguồn: đỉnh Polyline / Polyline 3D, PPTD4: tâm các vòng tròn đã vẽ.
        private static List<Point3d> ReadSource(Database db, PPTDSession session, out bool closed)
        {
            // closed stays false for PPTD4 and when the source is missing.
            closed = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                if (session.Command == "PPTD4")
                {
                    // For PPTD4 the points are the centres of live circles in DrawEntityIds, in
                    // the order they were drawn. Name and length texts drop out at the Circle
                    // filter.
                    return session.DrawEntityIds.Where(id => id.IsValid && !id.IsErased)
                        .Select(id => tr.GetObject(id, OpenMode.ForRead) as Circle)
                        .Where(c => c != null).Select(c => c.Center).ToList();
                }

                ObjectId srcId = session.SourcePolylineId;
                // A null return tells DrawSession that the source entity is gone.
                if (srcId.IsNull || !srcId.IsValid || srcId.IsErased) return null;

                // A lightweight polyline is tried first. Anything else is cast to Polyline3d, the
                // only other kind SourceMode accepts.
                Polyline pl = tr.GetObject(srcId, OpenMode.ForRead) as Polyline;
                if (pl != null)
                {
                    closed = pl.Closed;
                    return Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint3dAt).ToList();
                }

                Polyline3d pl3 = (Polyline3d)tr.GetObject(srcId, OpenMode.ForRead);
                closed = pl3.Closed;
                // Enumerating a Polyline3d yields its vertex ids, which are opened here to read
                // their positions.
                return pl3.Cast<ObjectId>().Select(id => ((PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead)).Position).ToList();
            }
        }

        // Ghi lại đỉnh cho nguồn (PPTD4 không có nguồn: điểm được vẽ lại).
        private static void WriteSource(Database db, PPTDSession session, List<Point3d> pts)
        {
            if (session.Command == "PPTD4") return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity src = (Entity)tr.GetObject(session.SourcePolylineId, OpenMode.ForWrite);
                Polyline pl = src as Polyline;
                if (pl != null)
                {
                    // New vertices are added after the old ones, and the old ones are removed from
                    // the highest index down. This way each RemoveVertexAt(i) still hits an old
                    // vertex and the polyline never has zero vertices. New vertices get zero
                    // bulge, and Closed is left as it was.
                    int old = pl.NumberOfVertices;
                    for (int i = 0; i < pts.Count; i++)
                        pl.AddVertexAt(old + i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                    for (int i = old - 1; i >= 0; i--)
                        pl.RemoveVertexAt(i);
                }
                else
                {
                    Polyline3d pl3 = (Polyline3d)src;
                    List<ObjectId> oldIds = pl3.Cast<ObjectId>().ToList();
                    foreach (Point3d p in pts)
                    {
                        // The new vertices are appended and registered with the transaction before
                        // the old ones are erased.
                        PolylineVertex3d v = new PolylineVertex3d(p);
                        pl3.AppendVertex(v);
                        tr.AddNewlyCreatedDBObject(v, true);
                    }
                    foreach (ObjectId id in oldIds)
                        tr.GetObject(id, OpenMode.ForWrite).Erase();
                }
                tr.Commit();
            }
        }

        // Tên tự đặt đi theo điểm khi thêm/xoá điểm (order: chỉ số cũ của từng điểm mới, -1 = điểm thêm).
        private static void KeepNames(PPTDSession session, List<int> order)
        {
            // Example: order [1, 2, -1] with names R2 = "B" and R3 = "C" gives R1 = "B" and R2 =
            // "C", while the new point R3 keeps the default STT.
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < order.Count; j++)
            {
                string name;
                if (order[j] >= 0 && session.CustomNames.TryGetValue("R" + (order[j] + 1), out name))
                    names["R" + (j + 1)] = name;
            }
            // Names of removed points are dropped, because only mapped entries are copied.
            session.CustomNames = names;
        }

        private static List<PptdPointData> BuildRows(PPTDSession session, List<Point3d> pts, bool closed, out double perimeter, out double? area)
        {
            // Z appears only for PPTD3, and segment lengths appear for every mode except PPTD4.
            bool withZ = session.Command == "PPTD3";
            bool withLength = session.Command != "PPTD4";
            List<PptdPointData> rows = new List<PptdPointData>();
            perimeter = 0.0;
            area = null;

            // Each row's length is measured from the previous point, so the first row has none.
            for (int i = 0; i < pts.Count; i++)
                rows.Add(MakeRow(session, "R" + (i + 1), i + 1, pts[i], (withLength && i > 0) ? pts[i - 1] : (Point3d?)null, withZ));

            // The closing row repeats point 1 and uses the last point as previous, so its length
            // is the closing segment. It copies R1's STT, so a renamed R1 shows on both rows.
            if (closed && pts.Count > 2)
            {
                PptdPointData close = MakeRow(session, CloseRowId, 1, pts[0], pts[pts.Count - 1], withZ);
                close.Stt = rows[0].Stt;
                rows.Add(close);

                // Chu vi, diện tích trên mặt bằng.
                using (Polyline plan = ToPolyline(pts, true))
                {
                    // Perimeter and area come from a flat polyline, so Z is ignored. For open or
                    // two-point sources, perimeter stays 0 and area stays null.
                    perimeter = plan.Length;
                    area = plan.Area;
                }
            }
            return rows;
        }

        /// <summary>
        /// STT is the custom name for rowId if one exists, otherwise PPTDFormat.STTText(no). Length
        /// is the plan distance from prev, or an empty string when prev is null, which DrawSession
        /// reads as "no segment".
        /// </summary>
        private static PptdPointData MakeRow(PPTDSession session, string rowId, int no, Point3d pt, Point3d? prev, bool withZ)
        {
            string name;
            return new PptdPointData
            {
                Pt = pt,
                RowId = rowId,
                No = no,
                Stt = session.CustomNames.TryGetValue(rowId, out name) ? name : PPTDFormat.STTText(no),
                X = AcadUtil.Rtos(pt.X, PPTDFormat.CoordPrec),
                Y = AcadUtil.Rtos(pt.Y, PPTDFormat.CoordPrec),
                Z = withZ ? AcadUtil.Rtos(pt.Z, PPTDFormat.CoordPrec) : null,
                Length = prev.HasValue ? AcadUtil.Rtos(Flat(prev.Value).DistanceTo(Flat(pt)), PPTDFormat.DistPrec) : ""
            };
        }

        private static PPTDPreviewRow ToPreviewRow(PptdPointData r)
        {
            // The preview shows the STT in both its STT and Name columns.
            return new PPTDPreviewRow { RowId = r.RowId, STT = r.Stt, Name = r.Stt, X = r.X, Y = r.Y, Z = r.Z, Length = r.Length };
        }

        // Vòng tròn + tên STT của 1 điểm.
        private static void DrawMark(Database db, Transaction tr, BlockTableRecord btr, PptdPointData row, PPTDDrawLink link)
        {
            // Example: with text height 2.5, the circle has radius 1.25 and the name sits at (x +
            // 2.5, y + 2.5, 0), both in colour 1.
            double h = PPTDUserConfig.TextHeight;
            link.CircleId = AcadUtil.AddCircle(db, tr, btr, row.Pt, 0.5 * h, 1);
            link.NameTextId = AcadUtil.AddText(db, tr, btr, row.Stt, new Point3d(row.Pt.X + h, row.Pt.Y + h, 0), h, 0.0, 1);
        }

        /// <summary>
        /// Every id gets the session key and a role in XData, so any drawn entity can be traced
        /// back to its session.
        /// </summary>
        private static void Tag(Database db, Transaction tr, PPTDSession session, IEnumerable<ObjectId> ids, string role)
        {
            foreach (ObjectId id in ids)
                AcadUtil.SetEntitySessionXData(db, tr, id, session.SessionKey, role);
        }

        // Xoá nhãn, bảng cũ của session rồi vẽ lại tại TableBasePoint (pts: điểm mới cho nguồn, null: đọc lại nguồn).
        private static void DrawSession(Document doc, PPTDSession session, List<Point3d> pts = null)
        {
            Database db = doc.Database;
            bool closed;
            // The source is read first even when new points are given. A missing source aborts
            // before anything is erased, and closed always comes from the source entity.
            List<Point3d> source = ReadSource(db, session, out closed);
            if (source == null)
            {
                doc.Editor.WriteMessage("\nKhông tìm thấy đối tượng nguồn của bảng.");
                return;
            }
            // When new points are given, the source is rewritten to match them, so a later plain
            // redraw reads the same points.
            if (pts == null) pts = source;
            else WriteSource(db, session, pts);

            object oldCmdecho, oldExpert;
            // CmdSilentOn saves two settings, and CmdSilentOff restores them in finally even when
            // drawing throws.
            AcadUtil.CmdSilentOn(out oldCmdecho, out oldExpert);
            try
            {
                // Old groups with their members, then any remaining tracked entities, are erased
                // before the new output is drawn.
                foreach (ObjectId groupId in new[] { session.DrawGroupId, session.TableGroupId, session.InfoGroupId }.Where(g => !g.IsNull && !g.IsErased))
                    AcadUtil.EraseObjectAndGroupMembers(db, groupId);
                AcadUtil.EraseEntities(db, session.DrawEntityIds.Concat(session.TableEntityIds).Concat(session.InfoEntityIds).ToList());

                AcadUtil.EnsureStyleLayer(db, PPTDUserConfig.TextStyleName);
                AcadUtil.SetCurrentTextStyleAndLayer(db, PPTDUserConfig.TextStyleName);

                double perimeter;
                double? area;
                List<PptdPointData> rows = BuildRows(session, pts, closed, out perimeter, out area);
                List<PPTDDrawLink> links = new List<PPTDDrawLink>();
                PptdDrawResult marks = new PptdDrawResult();
                PptdTableResult table;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        PPTDDrawLink link = new PPTDDrawLink { Command = session.Command, RowKey = rows[i].RowId };
                        // The closing row gets no circle or name because its point is R1's. It
                        // contributes only its length label.
                        if (rows[i].RowId != CloseRowId) DrawMark(db, tr, btr, rows[i], link);
                        // rows[i - 1] always exists here, because row 0 never has a length.
                        if (!string.IsNullOrEmpty(rows[i].Length))
                            link.LengthTextId = AcadUtil.AddDPL_ReturnTextId(db, tr, btr, Flat(rows[i - 1].Pt), Flat(rows[i].Pt), PPTDFormat.DistPrec, PPTDUserConfig.TextHeight);
                        links.Add(link);
                        // Null ids (no circle or name for the closing row, no length text for the
                        // first row or PPTD4) are left out of the DRAW set.
                        marks.EntityIds.AddRange(new[] { link.CircleId, link.NameTextId, link.LengthTextId }.Where(id => !id.IsNull));
                    }

                    // The Z and length columns depend on both the command and the user settings.
                    table = PptdTableBuilder.DrawUnifiedTable(db, tr, btr, session.Command, session.TableBasePoint.Value, rows,
                        session.Command == "PPTD3" && PPTDUserConfig.ShowZ,
                        session.Command != "PPTD4" && PPTDUserConfig.ShowLength,
                        PPTDUserConfig.TextHeight, perimeter, area);

                    Tag(db, tr, session, marks.EntityIds, "DRAW");
                    Tag(db, tr, session, table.TableEntityIds, "TABLE");
                    Tag(db, tr, session, table.InfoEntityIds, "INFO");
                    tr.Commit();
                }

                // The session records the new ids so that the next redraw erases exactly these
                // entities.
                session.DrawEntityIds = marks.EntityIds;
                session.DrawGroupId = marks.GroupId;
                session.TableEntityIds = table.TableEntityIds;
                session.TableGroupId = table.GroupId;
                session.InfoEntityIds = table.InfoEntityIds;
                session.InfoGroupId = table.InfoGroupId;
                // Groups are then created or removed according to the current setting.
                SyncGroups(db, session);

                // Rows and links are cached under the session key before MakeCurrent, which reads
                // them from these caches.
                PPTDSessionRegistry.Save(session);
                _sessionRows[session.SessionKey] = table.Rows;
                _sessionLinks[session.SessionKey] = links;
                MakeCurrent(session);
            }
            finally
            {
                AcadUtil.CmdSilentOff(oldCmdecho, oldExpert);
            }
        }

        // Group theo PPTDUserConfig.CreateGroup: bật → tạo Group còn thiếu; tắt → bỏ Group, giữ entity.
        private static void SyncGroups(Database db, PPTDSession session)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only missing or erased groups are created, so repeated calls do not add
                // duplicate groups. The INFO group is made only when there are info entities.
                if (PPTDUserConfig.CreateGroup)
                {
                    if (session.DrawGroupId.IsNull || session.DrawGroupId.IsErased)
                        session.DrawGroupId = AcadUtil.CreateGroup(db, tr, "PPTD_DRAW", session.DrawEntityIds);
                    if (session.TableGroupId.IsNull || session.TableGroupId.IsErased)
                        session.TableGroupId = AcadUtil.CreateGroup(db, tr, "PPTD_TABLE", session.TableEntityIds);
                    if (session.InfoEntityIds.Count > 0 && (session.InfoGroupId.IsNull || session.InfoGroupId.IsErased))
                        session.InfoGroupId = AcadUtil.CreateGroup(db, tr, "PPTD_INFO", session.InfoEntityIds);
                }
                else
                {
                    // Erasing a group object leaves its member entities in the drawing.
                    foreach (ObjectId groupId in new[] { session.DrawGroupId, session.TableGroupId, session.InfoGroupId }.Where(g => !g.IsNull && !g.IsErased))
                        tr.GetObject(groupId, OpenMode.ForWrite).Erase();
                    session.DrawGroupId = session.TableGroupId = session.InfoGroupId = ObjectId.Null;
                }
                tr.Commit();
            }
            // Group selection is switched on only when groups are in use.
            if (PPTDUserConfig.CreateGroup) AcadUtil.EnsureGroupPickStyleOn();
        }

        private static void MakeCurrent(PPTDSession session)
        {
            // The link store for this command is cleared and refilled, then the preview rows are
            // replaced, so the panel shows exactly this session.
            PPTDDrawLinkStore.Clear(session.Command);
            foreach (PPTDDrawLink link in _sessionLinks[session.SessionKey])
                PPTDDrawLinkStore.Add(link);
            PPTDPreviewStore.ReplaceAll(session.Command, _sessionRows[session.SessionKey], session);
        }

        private static string TextOf(Entity ent)
        {
            // Returns null for anything other than DBText or MText, and TryParseNumber then
            // rejects it.
            DBText t = ent as DBText;
            if (t != null) return t.TextString;
            MText m = ent as MText;
            return m != null ? m.Contents : null;
        }

        // Số trong TEXT, dấu ',' đọc như '.' (như PXB).
        private static bool TryParseNumber(string s, out double v)
        {
            // A null string becomes empty and fails to parse. Example: " 12,5 " becomes "12.5" =
            // 12.5, while "1.234,5" becomes "1.234.5" and fails.
            return double.TryParse((s ?? "").Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
