/*
 * Drives an Excel instance over COM to build one worksheet, either as a raw text grid or as a
 * formatted coordinate table. Open must be called first: it starts Excel and sets App, Book and
 * Sheet, and both writers do nothing while App or Sheet is null. CloseRelease ends the sequence by
 * closing hidden instances, releasing the three COM references and clearing them, so the object
 * cannot write again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace OBRENIX
{
    /// <summary>
    /// Wrapper cho Excel qua COM Interop.
    /// </summary>
    internal sealed class ExcelUtil
    {
        public Excel.Application App { get; private set; }
        public Excel.Workbook Book { get; private set; }
        public Excel.Worksheet Sheet { get; private set; }

        /// <summary>
        /// Starts Excel from its CLSID, adds a default workbook and keeps its active sheet.
        /// Visibility is set only after setup; a visible instance is left running by CloseRelease.
        /// </summary>
        public static ExcelUtil Open(bool visible)
        {
            var u = new ExcelUtil();
            // CLSID_Excel.Application = {00024500-0000-0000-C000-000000000046}
            var t = Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046"));
            u.App = (Excel.Application)Activator.CreateInstance(t);
            u.Book = u.App.Workbooks.Add(Type.Missing);
            u.Sheet = (Excel.Worksheet)u.Book.ActiveSheet;
            u.App.Visible = visible;
            return u;
        }

        /// <summary>
        /// Silently returns when not opened or when data is null or empty. The grid width is the
        /// longest row, and shorter rows are padded with empty cells.
        /// </summary>
        public void PutCell(IList<IList<string>> data)
        {
            if (App == null || Sheet == null || data == null || data.Count == 0) return;
            dynamic ws = Sheet;
            int rows = data.Count;
            int cols = data.Max(r => r.Count);

            object[,] arr = new object[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    arr[i, j] = "'" + (j < data[i].Count ? (data[i][j] ?? "") : "");

            // The target spans A1 to the last cell, so 3 rows with a longest row of 4 gives A1:D3.
            // The array is written in one Value2 assignment rather than one COM call per cell.
            dynamic start = ws.Range["A1"];
            dynamic end = ws.Cells[rows, cols];
            dynamic target = ws.Range[start, end];
            target.Value2 = arr;

            Marshal.ReleaseComObject(target);
            Marshal.ReleaseComObject(end);
            Marshal.ReleaseComObject(start);
        }

        /// <summary>Đổi cột X/Y khi export PPTD (chỉ Excel).</summary>
        public void ExportPptdFormatted(List<PPTDPreviewRow> rows, bool hasZ, bool hasLength, double? perimeter, double? area)
        {
            if (App == null || Sheet == null) return;
            dynamic ws = Sheet;

            // The layout puts the title in row 1, headers in row 2 and data from row 3. With Z and
            // length both present this gives 5 columns: STT, X, Y, Z, then length.
            int totalCols = 3 + (hasZ ? 1 : 0) + (hasLength ? 1 : 0);

            dynamic titleRange = ws.Range[ws.Cells[1, 1], ws.Cells[1, totalCols]];
            titleRange.Merge();
            titleRange.Value2 = "BẢNG TỌA ĐỘ & CẠNH";
            titleRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
            titleRange.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
            titleRange.Font.Bold = true;
            titleRange.Font.Size = 16;
            titleRange.Font.Color = ColorTranslator.ToOle(Color.DeepSkyBlue);
            titleRange.RowHeight = 24;

            var headers = new List<string>();
            headers.Add("STT");
            headers.Add("X (m)");
            headers.Add("Y (m)");
            if (hasZ) headers.Add("Z (m)");
            if (hasLength) headers.Add("Khoảng cách (m)");

            for (int i = 0; i < headers.Count; i++)
                ws.Cells[2, i + 1] = headers[i];

            dynamic headerRange = ws.Range[ws.Cells[2, 1], ws.Cells[2, totalCols]];
            headerRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
            headerRange.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
            headerRange.Font.Bold = true;
            headerRange.Font.Size = 12;
            headerRange.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
            headerRange.Borders.Weight = Excel.XlBorderWeight.xlThin;

            for (int c = 1; c <= totalCols; c++)
            {
                dynamic cell = ws.Cells[2, c];
                cell.Font.Color = ColorTranslator.ToOle(Color.DarkBlue);
                Marshal.ReleaseComObject(cell);
            }

            int start = 3;
            for (int i = 0; i < rows.Count; i++)
            {
                int r = start + i;
                int col = 1;
                string xs = rows[i].X ?? "";
                string ys = rows[i].Y ?? "";
                // Both strings are passed by reference, so they may be rewritten before being
                // written to the cells.
                PPTDCoordinateSwap.Apply(ref xs, ref ys); // Đổi X/Y khi export Excel

                ws.Cells[r, col++] = rows[i].STT ?? "";
                ws.Cells[r, col++] = xs;
                ws.Cells[r, col++] = ys;
                if (hasZ) ws.Cells[r, col++] = rows[i].Z ?? "";
                if (hasLength) ws.Cells[r, col++] = rows[i].Length ?? "";
            }

            // With no rows, end becomes 2, the header row, so the body formatting is skipped and
            // the totals start on row 3.
            int end = start + rows.Count - 1;
            if (rows.Count > 0)
            {
                dynamic bodyRange = ws.Range[ws.Cells[start, 1], ws.Cells[end, totalCols]];
                bodyRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                bodyRange.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
                bodyRange.Font.Size = 12;
                bodyRange.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                bodyRange.Borders.Weight = Excel.XlBorderWeight.xlThin;

                for (int r = start; r <= end; r++)
                {
                    // Font colours run per cell: STT in red, coordinate columns 2 through 3 (or 4
                    // with Z) in blue, and length always in the last column in purple.
                    dynamic cellSTT = ws.Cells[r, 1];
                    cellSTT.Font.Color = ColorTranslator.ToOle(Color.Red);
                    Marshal.ReleaseComObject(cellSTT);

                    int maxCoordCol = hasZ ? 4 : 3;
                    for (int c = 2; c <= maxCoordCol; c++)
                    {
                        dynamic cell = ws.Cells[r, c];
                        cell.Font.Color = ColorTranslator.ToOle(Color.DeepSkyBlue);
                        Marshal.ReleaseComObject(cell);
                    }

                    if (hasLength)
                    {
                        dynamic cell = ws.Cells[r, totalCols];
                        cell.Font.Color = ColorTranslator.ToOle(Color.Purple);
                        Marshal.ReleaseComObject(cell);
                    }
                }

                Marshal.ReleaseComObject(bodyRange);
            }

            // The totals go directly below the data. With 4 rows (rows 3–6), perimeter lands on
            // row 7 and area on row 8, or on row 7 if perimeter is skipped. Perimeter needs both a
            // value and the length column.
            int row = end + 1;
            if (perimeter.HasValue && hasLength)
            {
                dynamic perimeterRange = ws.Range[ws.Cells[row, 1], ws.Cells[row, totalCols]];
                perimeterRange.Merge();
                perimeterRange.Value2 = $"Chu vi (m): {perimeter.Value:0.00}";
                perimeterRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                perimeterRange.Font.Size = 14;
                perimeterRange.Font.Color = ColorTranslator.ToOle(Color.Red);
                Marshal.ReleaseComObject(perimeterRange);
                row++;
            }
            if (area.HasValue)
            {
                dynamic areaRange = ws.Range[ws.Cells[row, 1], ws.Cells[row, totalCols]];
                areaRange.Merge();
                areaRange.Value2 = $"Diện tích (m2): {area.Value:0.00}";
                areaRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                areaRange.Font.Size = 14;
                areaRange.Font.Color = ColorTranslator.ToOle(Color.Red);
                Marshal.ReleaseComObject(areaRange);
            }

            // The font and widths are applied last so they also cover the title, header and total
            // rows written above.
            ws.Cells.Font.Name = "Times New Roman";
            ws.Columns[1].ColumnWidth = 10;
            ws.Columns[2].ColumnWidth = 14;
            ws.Columns[3].ColumnWidth = 14;
            if (hasZ) ws.Columns[4].ColumnWidth = 12;
            if (hasLength) ws.Columns[totalCols].ColumnWidth = 16;

            Marshal.ReleaseComObject(headerRange);
            Marshal.ReleaseComObject(titleRange);
        }

        public void CloseRelease()
        {
            try
            {
                // Closes without saving and quits only when Excel is hidden; a visible instance
                // stays open for the user.
                if (App != null && Book != null && !App.Visible) { ((dynamic)Book).Close(false); ((dynamic)App).Quit(); }
                if (Sheet != null) Marshal.ReleaseComObject(Sheet);
                if (Book != null) Marshal.ReleaseComObject(Book);
                if (App != null) Marshal.ReleaseComObject(App);
            }
            catch { }
            Sheet = null; Book = null; App = null;
            // Collecting and waiting for finalizers lets any remaining runtime callable wrappers
            // release their COM references, so the Excel process can exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
