/*
 * Rebuilds a coordinate table from loose TEXT and MTEXT entities picked in the drawing and exports
 * it to Excel, using only where each text sits. Header texts set the header row's height and the X
 * position of each column. Perimeter and area labels, if present, set a lower bound for the data.
 * Station-like texts in the STT column seed one row each, and every other text joins the nearest
 * row within a tolerance and the nearest column. Length values are then assigned one row down, and
 * the footer numbers are read from beside their labels.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace OBRENIX
{
    internal static class TextTableExport
    {
        // =====================================================
        // 1) CLEAN TEXT
        // =====================================================
        private static string Unformat(string s)
        {
            // Null becomes an empty string so that callers can use string methods and comparisons
            // on the result without checks.
            if (s == null) return "";

            // Paragraph breaks, newlines and tabs become spaces before the code strip, because the
            // strip below would otherwise delete \P and join words from adjacent lines.
            s = s
                .Replace("\\P", " ")
                .Replace("\n", " ")
                .Replace("\t", " ");

            // Removes MText format codes: those that take a parameter up to a semicolon (for
            // example "\fArial|b0;12.5" gives "12.5") and any remaining backslash-letter switch.
            s = Regex.Replace(s, @"\\[ACcFfHQTWp][^;]*;|\\[A-Za-z]", "");
            // Braces only group formatting in MText, so removing them leaves just the visible
            // text.
            s = s.Replace("{", "");
            s = s.Replace("}", "");

            // Collapses the spaces left by the replacements so that equality checks such as the
            // "STT" header match work.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s;
        }

        /// <summary>
        /// One selected text: its 2D insertion point in drawing units and its unformatted content.
        /// </summary>
        private sealed class TextItem
        {
            public Point2d Pt;
            public string Val;
        }

        private static bool TryParseDoubleInvariant(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Comma becomes dot, so "12,5" parses as 12.5 regardless of the current culture.
            s = s.Trim().Replace(",", ".");
            return double.TryParse(s, System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture,
                                   out v);
        }
        /// <summary>
        /// One table row under construction; Y comes from its station seed and the other fields
        /// keep raw cell text, not parsed numbers.
        /// </summary>
        private sealed class DataRow
        {
            public double Y;
            public string STT;
            public string X;
            public string YVal;
            public string Z;
            public string Length;
        }
        private static bool TryParseLastNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            s = s.Replace(",", ".");

            // Takes the last number in the text, so a label with a value such as "P = 125,40 m"
            // yields 125.40 after the comma swap.
            var m = Regex.Matches(s, @"-?\d+(\.\d+)?");
            if (m.Count == 0) return false;

            return double.TryParse(
                m[m.Count - 1].Value,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        // =====================================================
        // 2) DETECTION
        // =====================================================
        private static bool IsHeader(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            // The comparison is case-insensitive through upper-casing; "STT" must match the whole
            // text, while the other headers only need to appear inside it.
            return s == "STT"
                || s.Contains("X (M)")
                || s.Contains("Y (M)")
                || s.Contains("Z (M)")
                || s.Contains("CHIỀU DÀI")
                || s.Contains("KHOẢNG CÁCH");
        }

        private static bool IsTitle(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            return s.Contains("BẢNG TỌA ĐỘ") || s.Contains("BANG TOA DO");
        }

        private static bool IsPerimeter(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            return s.Contains("CHU VI");
        }

        private static bool IsArea(string s)
        {
            s = (s ?? "").Trim().ToUpperInvariant();
            return s.Contains("DIỆN TÍCH") || s.Contains("DIEN TICH");
        }

        private static bool IsLikelyStation(string s)
        {
            s = (s ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Accepts letters followed by optional digits ("M12") or digits only ("7"); "M1a" and
            // "1.5" are rejected.
            if (Regex.IsMatch(s, @"^[A-Za-z]+\d*$")) return true;
            if (Regex.IsMatch(s, @"^\d+$")) return true;
            return false;
        }

        // tìm số nằm ngay hàng (ưu tiên X sau label)
        private static TextItem FindNearestValueOnSameRow(
            List<TextItem> items,
            TextItem labelItem,
            double sameRowTol = 2.5)
        {
            // Candidates must lie within the vertical tolerance and strictly to the right of the
            // label; the one closest in X wins, and null is returned when nothing qualifies.
            if (items == null || labelItem == null) return null;

            return items
                .Where(x => x != labelItem && Math.Abs(x.Pt.Y - labelItem.Pt.Y) <= sameRowTol && x.Pt.X > labelItem.Pt.X)
                .OrderBy(x => (x.Pt.X - labelItem.Pt.X)) // gần label nhất
                .FirstOrDefault();
        }

        private static double? ExtractFooterValue(List<TextItem> items, TextItem labelItem)
        {
            if (labelItem == null) return null;

            // 1) dò text cạnh label
            var val = FindNearestValueOnSameRow(items, labelItem, sameRowTol: 2.5);
            double v;
            // The value beside the label takes priority; the label's own text is used only if no
            // neighbour parses.
            if (val != null && TryParseLastNumber(val.Val, out v))
                return v;

            // 2) fallback: parse nếu label cũng chứa số
            double v2;
            if (TryParseLastNumber(labelItem.Val, out v2))
                return v2;

            return null;
        }

        private static bool IsNumericText(string s)
        {
            double v;
            return TryParseDoubleInvariant(s, out v);
        }

        // =====================================================
        // 3) MAIN EXPORT
        // =====================================================
        public static void ExportSelectedTextToExcel(Editor ed, Database db)
        {
            ed.WriteMessage("\n➡ Quét chọn bảng cần xuất sang Excel:");

            // DXF group code 0 is the entity type, so the selection only ever contains TEXT or
            // MTEXT.
            PromptSelectionResult res = ed.GetSelection(
                new SelectionFilter(new[] { new TypedValue(0, "TEXT,MTEXT") })
            );

            if (res.Status != PromptStatus.OK)
            {
                MessageBox.Show("⚠ Không tìm thấy bảng.");
                return;
            }

            // Read text entities
            var items = new List<TextItem>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // First pass: if any selected entity carries a non-blank session role, the second
                // pass keeps only entities whose role is TABLE or INFO and drops all others.
                bool preferTableInfo = false;
                foreach (SelectedObject selectedObject in res.Value)
                {
                    if (selectedObject == null) continue;
                    var entity = tr.GetObject(selectedObject.ObjectId, OpenMode.ForRead, false) as Entity;
                    if (entity == null) continue;

                    string role = AcadUtil.GetEntitySessionRole(tr, selectedObject.ObjectId);
                    if (!string.IsNullOrWhiteSpace(role))
                    {
                        preferTableInfo = true;
                        break;
                    }
                }

                foreach (SelectedObject selectedObject in res.Value)
                {
                    if (selectedObject == null) continue;
                    var ent = tr.GetObject(selectedObject.ObjectId, OpenMode.ForRead, false) as Entity;
                    if (ent == null) continue;

                    string role = AcadUtil.GetEntitySessionRole(tr, selectedObject.ObjectId);
                    if (preferTableInfo &&
                        !string.Equals(role, "TABLE", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(role, "INFO", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    DBText dbText = ent as DBText;
                    if (dbText != null)
                    {
                        // Left-justified DBText reports its alignment point as the origin, so
                        // Position is used in that case.
                        Point3d pt = dbText.AlignmentPoint.IsEqualTo(Point3d.Origin)
                            ? dbText.Position
                            : dbText.AlignmentPoint;

                        items.Add(new TextItem
                        {
                            Pt = new Point2d(pt.X, pt.Y),
                            Val = Unformat(dbText.TextString)
                        });
                        continue;
                    }

                    MText mText = ent as MText;
                    if (mText != null)
                    {
                        Point3d pt = mText.Location;
                        items.Add(new TextItem
                        {
                            Pt = new Point2d(pt.X, pt.Y),
                            Val = Unformat(mText.Contents)
                        });
                    }
                }

                // The transaction only reads entities; committing ends it without changing
                // anything.
                tr.Commit();
            }

            if (items.Count == 0)
            {
                MessageBox.Show("⚠ Không tìm thấy bảng.");
                return;
            }

            // Find header row
            var headers = items
                .Where(x => IsHeader(x.Val))
                .OrderBy(x => x.Pt.X)
                .ToList();

            // At least three header texts are needed before a header row is assumed.
            if (headers.Count < 3)
            {
                MessageBox.Show("⚠ Không nhận diện được hàng tiêu đề cột của bảng.");
                return;
            }

            // The header row's Y is the mean of all header texts, and data must lie at least 0.10
            // below it.
            double headerY = headers.Average(x => x.Pt.Y);

            var hSTT = headers.FirstOrDefault(x => x.Val.Trim().Equals("STT", StringComparison.OrdinalIgnoreCase));
            var hX = headers.FirstOrDefault(x => x.Val.ToUpperInvariant().Contains("X (M)"));
            var hY = headers.FirstOrDefault(x => x.Val.ToUpperInvariant().Contains("Y (M)"));
            var hZ = headers.FirstOrDefault(x => x.Val.ToUpperInvariant().Contains("Z (M)"));
            var hLen = headers.FirstOrDefault(x =>
                x.Val.ToUpperInvariant().Contains("CHIỀU DÀI") ||
                x.Val.ToUpperInvariant().Contains("KHOẢNG CÁCH"));

            // STT, X and Y are required; Z and length are optional and become NaN when missing.
            if (hSTT == null || hX == null || hY == null)
            {
                MessageBox.Show("⚠ Không đủ cột STT, X, Y để xuất.");
                return;
            }

            double xSTT = hSTT.Pt.X;
            double xX = hX.Pt.X;
            double xY = hY.Pt.X;
            double xZ = hZ?.Pt.X ?? double.NaN;
            double xLen = hLen?.Pt.X ?? double.NaN;

            // mốc dưới bảng: chu vi / diện tích
            var perimeterItem = items.FirstOrDefault(x => IsPerimeter(x.Val));
            var areaItem = items.FirstOrDefault(x => IsArea(x.Val));

            // Uses the higher of the perimeter and area labels; for example, labels at Y=40 and
            // Y=35 give 40, so data must lie above 40.10. With neither label, MinValue disables
            // the lower bound.
            double footerTopY = new[]
                {
                    perimeterItem != null ? perimeterItem.Pt.Y : double.MinValue,
                    areaItem != null ? areaItem.Pt.Y : double.MinValue
                }
                .Where(v => v > double.MinValue)
                .DefaultIfEmpty(double.MinValue)
                .Max();

            // dữ liệu ở dưới header và trên dòng footer
            var dataItems = items
                .Where(x =>
                    !IsTitle(x.Val) &&
                    !IsHeader(x.Val) &&
                    !IsPerimeter(x.Val) &&
                    !IsArea(x.Val) &&
                    x.Pt.Y < (headerY - 0.10) &&
                    (footerTopY == double.MinValue || x.Pt.Y > (footerTopY + 0.10)))
                .ToList();

            // Seeds are station-like texts closer to the STT column than to the X column, ordered
            // top to bottom because drawing Y grows upward.
            var stationSeeds = dataItems
                .Where(x => Math.Abs(x.Pt.X - xSTT) < Math.Abs(x.Pt.X - xX) &&
                            IsLikelyStation(x.Val))
                .OrderByDescending(x => x.Pt.Y)
                .ToList();

            if (stationSeeds.Count == 0)
            {
                MessageBox.Show("⚠ Không nhận diện được các dòng dữ liệu.");
                return;
            }

            var rows = stationSeeds.Select(x => new DataRow
            {
                Y = x.Pt.Y,
                STT = x.Val
            }).ToList();

            // Vertical tolerance, in drawing units, for attaching a text to a seed row.
            double rowTol = 3.0;

            foreach (var t in dataItems.Where(t =>
            {
                // Texts within 1.5 of the length column are skipped here and handled by the length
                // pass below.
                if (!double.IsNaN(xLen) && Math.Abs(t.Pt.X - xLen) < 1.5) return false;
                return true;
            }).ToList())
            {
                var row = rows
                    .OrderBy(r => Math.Abs(r.Y - t.Pt.Y))
                    .FirstOrDefault();

                // Texts more than 3 units from the nearest row, such as stray notes, are dropped.
                if (row == null || Math.Abs(row.Y - t.Pt.Y) > rowTol) continue;

                double dSTT = Math.Abs(t.Pt.X - xSTT);
                double dX = Math.Abs(t.Pt.X - xX);
                double dY = Math.Abs(t.Pt.X - xY);
                double dZ = double.IsNaN(xZ) ? double.MaxValue : Math.Abs(t.Pt.X - xZ);

                // Ties resolve in the order STT, X, Y, Z. With STT at 0, X at 20 and Y at 40, a
                // text at 38 has dY=2 and fills YVal.
                double best = Math.Min(dSTT, Math.Min(dX, Math.Min(dY, dZ)));

                // A field is set only while empty, so the first matching text wins; STT already
                // holds the seed, so STT-column texts never replace it.
                if (best == dSTT)
                {
                    if (string.IsNullOrWhiteSpace(row.STT)) row.STT = t.Val;
                }
                else if (best == dX)
                {
                    if (string.IsNullOrWhiteSpace(row.X)) row.X = t.Val;
                }
                else if (best == dY)
                {
                    if (string.IsNullOrWhiteSpace(row.YVal)) row.YVal = t.Val;
                }
                else if (best == dZ)
                {
                    if (string.IsNullOrWhiteSpace(row.Z)) row.Z = t.Val;
                }
            }

            // Rows stay ordered top to bottom, and the length pass relies on this to match list
            // indexes.
            rows = rows
                .Where(r =>
                    !string.IsNullOrWhiteSpace(r.STT) ||
                    !string.IsNullOrWhiteSpace(r.X) ||
                    !string.IsNullOrWhiteSpace(r.YVal) ||
                    !string.IsNullOrWhiteSpace(r.Z))
                .OrderByDescending(r => r.Y)
                .ToList();

            if (!double.IsNaN(xLen))
            {
                // A length text must be numeric and closer to the length column than to the Y, STT
                // and Z columns; the X column is not part of this comparison.
                var lenTexts = dataItems
                    .Where(t => Math.Abs(t.Pt.X - xLen) < Math.Min(Math.Min(Math.Abs(t.Pt.X - xY), Math.Abs(t.Pt.X - xSTT)), double.IsNaN(xZ) ? double.MaxValue : Math.Abs(t.Pt.X - xZ)) &&
                                IsNumericText(t.Val))
                    .OrderByDescending(t => t.Pt.Y)
                    .ToList();

                // Gán lệch một dòng: dòng i+1 nhận chiều dài thứ i
                for (int i = 0; i < lenTexts.Count; i++)
                {
                    // Length i goes to row i+1, so the first row never gets a length. With 4 rows
                    // and 3 lengths, rows 1 to 3 are filled, and any lengths beyond the last row
                    // are discarded.
                    int next = i + 1;
                    if (next >= rows.Count) break;
                    rows[next].Length = lenTexts[i].Val;
                }
            }

            // Export
            bool hasZ =
                rows.Any(r => !string.IsNullOrWhiteSpace(r.Z)) ||
                hZ != null;

            // Z is exported if any row has a Z value or a Z header exists; the length column is
            // exported only when a length header was found.
            bool includeLength = !double.IsNaN(xLen);

            // Null fields become empty strings so that every exported cell has text.
            var exportRows = rows.Select(r => new PPTDPreviewRow
            {
                STT = r.STT ?? "",
                X = r.X ?? "",
                Y = r.YVal ?? "",
                Z = r.Z ?? "",
                Length = r.Length ?? ""
            }).ToList();

            // Footer values are searched for in all items, not in dataItems, because the numbers
            // sit on the footer row that dataItems excludes.
            double? perimeterFromFile = perimeterItem != null ? ExtractFooterValue(items, perimeterItem) : null;
            double? areaFromFile = areaItem != null ? ExtractFooterValue(items, areaItem) : null;

            var ex = ExcelUtil.Open(true);
            ex.ExportPptdFormatted(exportRows, hasZ, includeLength, perimeterFromFile, areaFromFile);

            // MessageBox.Show blocks, so the Excel handle is released only after the user
            // dismisses the message.
            MessageBox.Show("✅ Đã xuất bảng thành công!");
            ex.CloseRelease();
        }
    }
}
