/*
 * Draws a coordinate table from lines and single-line texts inside the caller's transaction and
 * returns the created entity ids plus preview rows. The layout grows downward from basePt: a title
 * band and a header band sit above basePt.Y, and each point gets one row below it. Optional Z and
 * length columns, and perimeter and area lines under the table, depend on the flags and arguments.
 * When the user setting enables groups, table and info entities are each gathered into a named
 * group.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace OBRENIX
{
    internal static class PptdTableBuilder
    {
        public static PptdTableResult DrawUnifiedTable(
            Database db,
            Transaction tr,
            BlockTableRecord btr,
            string cmd,
            Point3d basePt,
            List<PptdPointData> rows,
            bool showZ,
            bool showLen,
            double textH,
            double perimeter = 0.0,
            double? area = null)
        {
            List<ObjectId> tableIds = new List<ObjectId>();
            List<ObjectId> infoIds = new List<ObjectId>();

            // All sizes scale with textH. With textH 2.5: rows 5.5, title 6, header 5.25; widths
            // 15, 27.5, 27.5, then 25 each for Z and length, so a full table is 95 wide.
            double rowH = 2.2 * textH;
            double rowTitleH = 2.4 * textH;
            double rowSubH = 2.1 * textH;
            double topY = basePt.Y + rowTitleH + rowSubH;
            double left = basePt.X;

            var widths = new List<double> { 6.0 * textH, 11.0 * textH, 11.0 * textH };
            if (showZ) widths.Add(10.0 * textH);
            if (showLen) widths.Add(10.0 * textH);

            var headers = new List<string> { "STT", "X (m)", "Y (m)" };
            if (showZ) headers.Add("Z (m)");
            if (showLen) headers.Add("Chiều dài (m)");

            var colX = new List<double> { left };
            foreach (double w in widths) colX.Add(colX[colX.Count - 1] + w);
            double right = left + widths.Sum();

            // headerY equals basePt.Y, the line between header and first row; bodyTopY is the
            // bottom edge of the last row.
            double headerY = topY - rowTitleH - rowSubH;
            double bodyTopY = headerY - rows.Count * rowH;

            tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(left, topY, 0), new Point3d(right, topY, 0), 7));
            tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(left, topY - rowTitleH, 0), new Point3d(right, topY - rowTitleH, 0), 7));
            tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(left, headerY, 0), new Point3d(right, headerY, 0), 7));
            tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(left, bodyTopY, 0), new Point3d(right, bodyTopY, 0), 7));

            tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(left, topY, 0), new Point3d(left, bodyTopY, 0), 7));
            tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(right, topY, 0), new Point3d(right, bodyTopY, 0), 7));

            // Inner dividers start under the title line so the title band stays one merged cell;
            // the first and last colX entries are the outer edges drawn above.
            for (int i = 1; i < colX.Count - 1; i++)
                tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(colX[i], topY - rowTitleH, 0), new Point3d(colX[i], bodyTopY, 0), 7));

            tableIds.Add(AcadUtil.AddText(db, tr, btr, "BẢNG TỌA ĐỘ & CẠNH", new Point3d((left + right) / 2.0, topY - rowTitleH / 2.0, 0), textH, 0.0, 4));

            for (int i = 0; i < headers.Count; i++)
            {
                tableIds.Add(AcadUtil.AddText(
                    db, tr, btr, headers[i],
                    new Point3d((colX[i] + colX[i + 1]) / 2.0, headerY + rowSubH / 2.0, 0),
                    textH, 0.0,
                    aci: (i == headers.Count - 1 && showLen) ? (short)2 : (short)4));
            }

            for (int r = 0; r < rows.Count; r++)
            {
                double yTop = headerY - r * rowH;
                double yBot = yTop - rowH;
                double ytxt = (yTop + yBot) / 2.0;

                // With a length column, row dividers stop at its left edge (colX[4] with Z,
                // colX[3] without), leaving that column open between rows.
                double xRowR = right;
                if (showLen)
                    xRowR = showZ ? colX[4] : colX[3];

                tableIds.Add(AcadUtil.AddLine(db, tr, btr, new Point3d(left, yBot, 0), new Point3d(xRowR, yBot, 0), 7));

                string xCell = rows[r].X ?? "";
                string yCell = rows[r].Y ?? "";
                // Displayed X and Y go through PPTDCoordinateSwap.Apply by reference and may be
                // changed there; the returned preview rows keep the values from rows.
                PPTDCoordinateSwap.Apply(ref xCell, ref yCell);
                var cells = new List<string> { rows[r].Stt, xCell, yCell };
                if (showZ) cells.Add(rows[r].Z ?? "");
                if (showLen) cells.Add(rows[r].Length ?? "");

                for (int c = 0; c < cells.Count; c++)
                {
                    // Colors: STT in ACI 1, the length column in 2, other cells in 4.
                    short aci = (c == 0) ? (short)1 : (showLen && c == cells.Count - 1 ? (short)2 : (short)4);

                    double yy = ytxt;
                    // Length text is raised 1.2*textH from the row middle; with a 2.2*textH row
                    // that puts it 0.1*textH above the row's top edge, on the boundary with the
                    // previous row.
                    if (showLen && c == cells.Count - 1)
                        yy = ytxt + 1.2 * textH;

                    tableIds.Add(AcadUtil.AddText(
                        db, tr, btr, cells[c],
                        new Point3d((colX[c] + colX[c + 1]) / 2.0, yy, 0),
                        textH, 0.0,
                        aci));
                }
            }

            double infoY = bodyTopY - 2.2 * textH;
            // Perimeter prints only when positive, while area prints whenever supplied, zero
            // included; the area line moves down 1.4*textH only after a perimeter line.
            if (perimeter > 0.0)
            {
                infoIds.Add(AcadUtil.AddText(db, tr, btr, "Chu vi (m): " + AcadUtil.Rtos(perimeter, PPTDFormat.DistPrec), new Point3d((left + right) / 2.0, infoY, 0), textH, 0.0, 6));
                infoY -= 1.4 * textH;
            }
            if (area.HasValue)
            {
                infoIds.Add(AcadUtil.AddText(db, tr, btr, "Diện tích (m2): " + AcadUtil.Rtos(area.Value, PPTDFormat.DistPrec), new Point3d((left + right) / 2.0, infoY, 0), textH, 0.0, 6));
            }

            // Without the group setting or with an empty list the group id stays ObjectId.Null.
            // The id lists are copied, and each preview row uses Stt for both STT and Name.
            return new PptdTableResult
            {
                GroupId = (PPTDUserConfig.CreateGroup && tableIds.Count > 0) ? AcadUtil.CreateGroup(db, tr, "PPTD_TABLE", tableIds) : ObjectId.Null,
                InfoGroupId = (PPTDUserConfig.CreateGroup && infoIds.Count > 0) ? AcadUtil.CreateGroup(db, tr, "PPTD_INFO", infoIds) : ObjectId.Null,
                TableEntityIds = new List<ObjectId>(tableIds),
                InfoEntityIds = new List<ObjectId>(infoIds),
                Rows = rows.Select(x => new PPTDPreviewRow
                {
                    RowId = x.RowId,
                    STT = x.Stt,
                    Name = x.Stt,
                    X = x.X,
                    Y = x.Y,
                    Z = x.Z,
                    Length = x.Length
                }).ToList()
            };
        }
    }
}
