/*
 * Each test opens a new drawing with its typed answers queued, runs a command or a PPTD_Impl call,
 * and checks what was drawn. It checks the texts by XData role (TABLE for table cells, INFO for
 * the footer, DRAW for labels on the figure), the circles marking points, and the rows held in
 * PPTDPreviewStore. Tests that flip a PPTDUserConfig switch set it back in finally, because the
 * switch is static and shared with every other test. The PXB tests pass when the export fails
 * inside ExcelUtil.Open, since that shows the table was read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace OBRENIX.Tests
{
    // PPTD1-PPTD4, PPTDUPDATE, PXB on a drawn table, and the palette's calls into PPTD_Impl.
    public class TableCommandTests
    {
        /// <summary>
        /// The expected TABLE texts for the rectangle: the title, four headers, then STT, X, Y and
        /// length for each row. The first row has no length. Each later row carries the length of
        /// the side from the previous point, so 30, 40, 30. The closing row repeats point 1 with
        /// the side back to the start, 40.
        /// </summary>
        private static readonly string[] RectangleTable =
        {
            "BẢNG TỌA ĐỘ & CẠNH", "STT", "X (m)", "Y (m)", "Chiều dài (m)",
            "1", "0.00", "0.00", "",
            "2", "30.00", "0.00", "30.00",
            "3", "30.00", "40.00", "40.00",
            "4", "0.00", "40.00", "30.00",
            "1", "0.00", "0.00", "40.00"
        };

        /// <summary>
        /// xUnit makes a new test class instance for each test, so every test gets its own command
        /// object.
        /// </summary>
        private readonly PPTDCommands _commands = new PPTDCommands();

        // The rectangle 0,0 30,0 30,40 0,40 (closed), its PPTD2 table at 50,0.
        private Document Rectangle(out ObjectId plId)
        {
            // 15,0 lies on the first side, from 0,0 to 30,0, and picks the polyline. 50,0 then
            // places the table.
            Document doc = Cad.NewDrawing("15,0", "50,0");
            plId = Cad.AddPolyline(doc, true, 0, 0, 30, 0, 30, 40, 0, 40);
            _commands.PPTD2();
            return doc;
        }

        [Fact]
        public void Pptd2DrawsTheClosedPolylinesTable()
        {
            Document doc = Rectangle(out _);

            Assert.Equal(RectangleTable, Cad.Texts(doc, "TABLE"));
            // The perimeter is 30+40+30+40 = 140, and the area is 30×40 = 1200.
            Assert.Equal(new[] { "Chu vi (m): 140.00", "Diện tích (m2): 1200.00" }, Cad.Texts(doc, "INFO"));
            // The figure's labels alternate a point number with the side that ends there, and they
            // close with 40.00 for the side back to point 1. Each of the four vertices also gets
            // one circle.
            Assert.Equal(new[] { "1", "2", "30.00", "3", "40.00", "4", "30.00", "40.00" }, Cad.Texts(doc, "DRAW"));
            Assert.Equal(4, Cad.Entities(doc).OfType<Circle>().Count());
            // The store's rows carry the same STT column, every fourth cell after the five title
            // and header texts: 1, 2, 3, 4, 1.
            Assert.Equal(RectangleTable.Skip(5).Where((c, i) => i % 4 == 0), PPTDPreviewStore.GetRows().Select(r => r.STT));
        }

        [Fact]
        public void Pptd2OnAnOpenPolylineHasNoClosingRowNorFooter()
        {
            Document doc = Cad.NewDrawing("5,0", "50,0");
            Cad.AddPolyline(doc, false, 0, 0, 30, 0, 30, 40);
            _commands.PPTD2();

            // Take(17) is the title, the headers and three point rows, so an open polyline gets no
            // closing row. It also gets no perimeter or area footer.
            Assert.Equal(RectangleTable.Take(17), Cad.Texts(doc, "TABLE"));
            Assert.Empty(Cad.Texts(doc, "INFO"));
        }

        [Fact]
        public void SwapXYSwapsTheTablesXAndYColumns()
        {
            PPTDUserConfig.SwapXY = true;
            try
            {
                Document doc = Rectangle(out _);
                // Skip(13).Take(4) is the third row, the point 30,40. With SwapXY on, its X cell
                // shows 40.00 and its Y cell 30.00.
                Assert.Equal(new[] { "3", "40.00", "30.00", "40.00" }, Cad.Texts(doc, "TABLE").Skip(13).Take(4));
            }
            finally { PPTDUserConfig.SwapXY = false; }
        }

        [Fact]
        public void PickingSomethingElseThanAPolylineDrawsNothing()
        {
            Document doc = Cad.NewDrawing("0,0", "50,0");
            Cad.Add(doc, new Circle(new Point3d(0, 0, 0), Vector3d.ZAxis, 5));
            _commands.PPTD2();
            Cad.Type(doc, "0,0", "50,0");
            _commands.PPTD3();

            // Both PPTD2 and PPTD3 picked the circle and refused it. Only the circle is left, and
            // the messages mean "is not a Polyline" and "is not a 3D Polyline".
            Assert.Single(Cad.Entities(doc));
            Assert.Contains("không phải Polyline.", Cad.Printed(doc));
            Assert.Contains("không phải Polyline 3D.", Cad.Printed(doc));
        }

        [Fact]
        public void PxbReadsTheTablePptd2DrawsAndGoesOnToExcel()
        {
            Document doc = Rectangle(out _);
            // A window from 45,-30 to 120,20 around the table drawn at 50,0, then an empty answer
            // to end the selection.
            Cad.Type(doc, "W 45,-30 120,20", "");

            Exception ex = Record.Exception(() => _commands.PXB());

            Assert.NotNull(ex);
            // The test passes only if PXB throws on its way through OBRENIX.ExcelUtil.Open, which
            // shows the table was read and the export reached.
            Assert.Contains("OBRENIX.ExcelUtil.Open", ex.StackTrace);
        }

        [Fact]
        public void PxbReadsMTextCellsThatCarryFormatCodes()
        {
            Document doc = Cad.NewDrawing("W -5,-10 30,5", "");
            // The cells carry MText format codes (height, color, braces) around the plain texts.
            // They are laid out as three columns 10 apart and two rows 5 apart, so i = 4 goes to
            // 10,-5.
            string[] cells = { @"{\H2.5;STT}", @"\C4;X (m)", "Y (m)", @"{\H2.5;1}", @"\C4;10.00", "20.00" };
            for (int i = 0; i < cells.Length; i++)
                Cad.Add(doc, new MText { Location = new Point3d(i % 3 * 10, i / 3 * -5, 0), Contents = cells[i] });

            Exception ex = Record.Exception(() => _commands.PXB());

            Assert.Contains("OBRENIX.ExcelUtil.Open", ex.StackTrace);
        }

        [Fact]
        public void Pptd1DrawsAClosedPolylineThroughThePickedPoints()
        {
            // Three points, an empty answer to stop picking, then Y and 30,0 for the prompts that
            // follow.
            Document doc = Cad.NewDrawing("0,0", "10,0", "10,10", "", "Y", "30,0");
            _commands.PPTD1();

            Polyline pl = Cad.Entities(doc).OfType<Polyline>().Single();
            Assert.True(pl.Closed);
            Assert.Equal(3, pl.NumberOfVertices);
            // The sides are 10 and 10, and the closing side from 10,10 back to 0,0 is √200 =
            // 14.14. The perimeter is 34.14, and the right triangle's area is 10×10/2 = 50.
            Assert.Equal(new[] { "1", "2", "10.00", "3", "10.00", "14.14" }, Cad.Texts(doc, "DRAW"));
            Assert.Equal(new[] { "1", "2", "3", "1" }, PPTDPreviewStore.GetRows().Select(r => r.STT));
            Assert.Equal(new[] { "Chu vi (m): 34.14", "Diện tích (m2): 50.00" }, Cad.Texts(doc, "INFO"));
        }

        [Fact]
        public void Pptd1WithOnePointDrawsNothing()
        {
            // A single point is refused, and the message means "At least 2 points are needed".
            Document doc = Cad.NewDrawing("0,0", "");
            _commands.PPTD1();

            Assert.Empty(Cad.Entities(doc));
            Assert.Contains("Cần ít nhất 2 điểm", Cad.Printed(doc));
        }

        /// <summary>
        /// A 3D polyline through heights 5, 6 and 7.5, run through PPTD3. The typed answers pick it
        /// and then place the table.
        /// </summary>
        private Document Polyline3d(params string[] typed)
        {
            Document doc = Cad.NewDrawing(typed);
            var pl = new Polyline3d();
            foreach (Point3d p in new[] { new Point3d(0, 0, 5), new Point3d(10, 0, 6), new Point3d(10, 10, 7.5) })
                pl.AppendVertex(new PolylineVertex3d(p));
            Cad.Add(doc, pl);
            _commands.PPTD3();
            return doc;
        }

        [Fact]
        public void Pptd3AddsTheZColumn()
        {
            Document doc = Polyline3d("5,0", "30,0");

            // Lengths are taken in plan: from 0,0,5 to 10,0,6 the 3D length would be √101 ≈ 10.05,
            // but the table shows 10.00. The polyline is open, so there is no closing row.
            Assert.Equal(new[]
            {
                "BẢNG TỌA ĐỘ & CẠNH", "STT", "X (m)", "Y (m)", "Z (m)", "Chiều dài (m)",
                "1", "0.00", "0.00", "5.00", "",
                "2", "10.00", "0.00", "6.00", "10.00",
                "3", "10.00", "10.00", "7.50", "10.00"
            }, Cad.Texts(doc, "TABLE"));
        }

        [Fact]
        public void Pptd3WithShowZOffHasNoZColumn()
        {
            PPTDUserConfig.ShowZ = false;
            try
            {
                Document doc = Polyline3d("5,0", "30,0");
                // With ShowZ off, the Z header is gone and no cell shows a height such as 7.50.
                Assert.Equal(new[] { "STT", "X (m)", "Y (m)", "Chiều dài (m)" }, Cad.Texts(doc, "TABLE").Skip(1).Take(4));
                Assert.DoesNotContain("7.50", Cad.Texts(doc, "TABLE"));
            }
            finally { PPTDUserConfig.ShowZ = true; }
        }

        [Fact]
        public void Pptd4MarksAndNamesPointsWithoutLengths()
        {
            // Two points are picked, an empty answer stops picking, and 0,-20 places the table.
            Document doc = Cad.NewDrawing("5,5", "20,5", "", "0,-20");
            _commands.PPTD4();

            // Circles sit exactly at the picked points. The labels and the table rows carry only
            // numbers and coordinates, with no length column.
            Assert.Equal(new[] { new Point3d(5, 5, 0), new Point3d(20, 5, 0) }, Cad.Entities(doc).OfType<Circle>().Select(c => c.Center));
            Assert.Equal(new[] { "1", "2" }, Cad.Texts(doc, "DRAW"));
            Assert.Equal(new[] { "BẢNG TỌA ĐỘ & CẠNH", "STT", "X (m)", "Y (m)", "1", "5.00", "5.00", "2", "20.00", "5.00" }, Cad.Texts(doc, "TABLE"));
        }

        [Fact]
        public void Pptd4WithNoPickDrawsNothing()
        {
            // An empty answer at the first pick ends the command before anything is drawn.
            Document doc = Cad.NewDrawing("");
            _commands.PPTD4();

            Assert.Empty(Cad.Entities(doc));
        }

        [Fact]
        public void PptdUpdateRedrawsTheTableAfterTheSourceChanged()
        {
            Document doc = Rectangle(out ObjectId plId);
            int count = Cad.Entities(doc).Count;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(plId, OpenMode.ForWrite);
                // Removing and re-adding at index 1 moves vertex 2 from 30,0 to 40,0.
                pl.RemoveVertexAt(1);
                pl.AddVertexAt(1, new Point2d(40, 0), 0, 0, 0);
                tr.Commit();
            }

            _commands.PPTDUPDATE();

            List<string> table = Cad.Texts(doc, "TABLE");
            // Row 2 now measures 0,0 to 40,0 = 40. Row 3 measures 40,0 to 30,40 = √(100+1600) =
            // 41.23.
            Assert.Equal(new[] { "2", "40.00", "0.00", "40.00" }, table.Skip(9).Take(4));
            Assert.Equal(new[] { "3", "30.00", "40.00", "41.23" }, table.Skip(13).Take(4));
            // An equal entity count shows that the update replaced the old table and labels
            // instead of adding a second set.
            Assert.Equal(count, Cad.Entities(doc).Count);
        }

        [Fact]
        public void PptdUpdateWithoutASessionDrawsNothing()
        {
            Document doc = Cad.NewDrawing();
            // This starts a PPTD1 session that has nothing drawn. The update then prints a message
            // meaning "There is no PPTD table yet".
            PPTDPreviewStore.BeginSession("PPTD1");
            _commands.PPTDUPDATE();

            Assert.Empty(Cad.Entities(doc));
            Assert.Contains("Chưa có bảng PPTD nào", Cad.Printed(doc));
        }

        [Fact]
        public void ARenamedRowKeepsItsNameThroughAnUpdate()
        {
            Document doc = Rectangle(out _);
            // Rows are addressed by key: R1 is the first row and R_CLOSE the closing row.
            PPTD_Impl.RenameRow(doc, "R1", "M1");
            PPTD_Impl.RenameRow(doc, "R_CLOSE", "X");
            _commands.PPTDUPDATE();

            // The index filter keeps every fourth text from the sixth on, which is the STT column.
            // The closing row is expected to show M1, following the first row, so its own rename
            // to X is not expected to survive the update.
            Assert.Equal(new[] { "M1", "2", "3", "4", "M1" }, Cad.Texts(doc, "TABLE").Where((t, i) => i >= 5 && (i - 5) % 4 == 0));
            Assert.Contains("M1", Cad.Texts(doc, "DRAW"));
        }

        [Fact]
        public void GroupToggleGroupsThenUngroupsTheSessionKeepingItsEntities()
        {
            Document doc = Rectangle(out _);
            List<ObjectId> before = Cad.Entities(doc).Select(e => e.ObjectId).ToList();
            try
            {
                PPTDUserConfig.CreateGroup = true;
                PPTD_Impl.UpdateGroupOnly(doc);
                // Three groups are expected, together holding every entity but one.
                Assert.Equal(3, Groups(doc).Count);
                Assert.Equal(before.Count - 1, Groups(doc).Sum(g => g.GetAllEntityIds().Length));

                PPTDUserConfig.CreateGroup = false;
                PPTD_Impl.UpdateGroupOnly(doc);
                // Turning the switch off removes every group. The entities stay, with the same ids
                // in the same order.
                Assert.Empty(Groups(doc));
                Assert.Equal(before, Cad.Entities(doc).Select(e => e.ObjectId));
            }
            finally { PPTDUserConfig.CreateGroup = false; }
        }

        private static List<Group> Groups(Document doc)
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return ((DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead)).Select(e => (Group)tr.GetObject(e.Value, OpenMode.ForRead)).ToList();
        }

        [Fact]
        public void InsertingAPointThenDeletingItsRowGivesTheTableBack()
        {
            Document doc = Rectangle(out _);
            // 15,0 is the middle of side 1–2. The empty answer stops picking.
            Cad.Type(doc, "15,0", "");
            PPTD_Impl.InsertPointByPickLoop(doc);

            List<PPTDPreviewRow> rows = PPTDPreviewStore.GetRows();
            // The new point becomes row 2, and the rows after it are renumbered. The first side
            // splits into 15 + 15, and the table's length column matches the store.
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "1" }, rows.Select(r => r.STT));
            Assert.Equal(new[] { "", "15.00", "15.00", "40.00" }, rows.Take(4).Select(r => r.Length));
            Assert.Equal(rows.Select(r => r.Length), Cad.Texts(doc, "TABLE").Where((t, i) => i >= 5 && (i - 5) % 4 == 3));

            // Deleting the inserted row together with the closing row is expected to give back
            // exactly the original table.
            PPTD_Impl.DeleteRows(doc, new List<string> { "R2", "R_CLOSE" });
            Assert.Equal(RectangleTable, Cad.Texts(doc, "TABLE"));
        }

        [Fact]
        public void ChoosingAnEntityMakesItsSessionCurrent()
        {
            Document doc = Rectangle(out _);
            // A second, open polyline picked at 205,0, with its table at 250,0. Its two rows then
            // become the current session.
            Cad.AddPolyline(doc, false, 200, 0, 210, 0);
            Cad.Type(doc, "205,0", "250,0");
            _commands.PPTD2();
            Assert.Equal(2, PPTDPreviewStore.GetRows().Count);

            // A text that belongs to no table. Picking it leaves the current session as it was and
            // prints a message meaning "does not belong to any PPTD table".
            Cad.Add(doc, new DBText { Position = new Point3d(0, 100, 0), TextString = "foreign" });
            Cad.Type(doc, "0,100");
            PPTD_Impl.SelectSessionFromEntity(doc);
            Assert.Equal(2, PPTDPreviewStore.GetRows().Count);
            Assert.Contains("không thuộc bảng PPTD nào", Cad.Printed(doc));

            int count = Cad.Entities(doc).Count;
            // A point inside the first table at 50,0. Choosing it brings back the rectangle's
            // rows, and the unchanged count shows that choosing draws nothing.
            Cad.Type(doc, "78.5,4.95");
            PPTD_Impl.SelectSessionFromEntity(doc);
            Assert.Equal(RectangleTable.Skip(5).Where((c, i) => i % 4 == 0), PPTDPreviewStore.GetRows().Select(r => r.STT));
            Assert.Equal(5, PPTDPreviewStore.PPTDDrawLinkStore.GetByCommand("PPTD2").Count);
            Assert.Equal(count, Cad.Entities(doc).Count);
        }
    }
}
