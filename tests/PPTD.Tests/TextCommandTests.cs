/*
 * Tests the PNCD and PNSCD commands on drawings built in memory through the Cad helper, with each
 * drawing given the inputs its command will read. PNCD is checked by adding one amount to every
 * number text. PNSCD is checked by interpolating values along a polyline route between two known
 * texts. Each test then compares the resulting entities and printed messages.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace OBRENIX.Tests
{
    // PNCD and PNSCD on elevation texts.
    public class TextCommandTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own commands
        /// object.
        /// </summary>
        private readonly PPTDCommands _commands = new PPTDCommands();

        private static void AddText(Document doc, double x, double y, string text)
            => Cad.Add(doc, new DBText { Position = new Point3d(x, y, 0), Height = 1.5, TextString = text });

        [Fact]
        public void PncdChangesOnlyTheNumberTexts()
        {
            Document doc = Cad.NewDrawing("W -1,-1 30,1", "", "-1.25");
            AddText(doc, 0, 0, "12.50");
            AddText(doc, 10, 0, "7");
            AddText(doc, 20, 0, "abc");
            // The expected values add -1.25 to each number and keep two decimals: 12.50 becomes
            // 11.25 and 7 becomes 5.75, while "abc" stays as it is.
            _commands.PNCD();

            Assert.Equal(new[] { "11.25", "5.75", "abc" }, Cad.Entities(doc).OfType<DBText>().Select(t => t.TextString));
            Assert.Contains("Đã nâng/hạ 2 TEXT.", Cad.Printed(doc));
        }

        [Fact]
        public void PncdChangesAnMTextNumberWrittenWithAComma()
        {
            Document doc = Cad.NewDrawing("0,0", "", "2");
            Cad.Add(doc, new MText { Location = new Point3d(0, 0, 0), Contents = "3,5" });
            _commands.PNCD();

            // The comma is read as a decimal point, so 3,5 plus 2 gives 5.50.
            Assert.Equal("5.50", Cad.Entities(doc).OfType<MText>().Single().Contents);
        }

        [Fact]
        public void PnscdInterpolatesBetweenTheKnownTexts()
        {
            Document doc = Cad.NewDrawing("50,0", "0,2", "100,2", "", "25,3", "75,-3", "");
            Cad.AddPolyline(doc, false, 0, 0, 100, 0);
            AddText(doc, 0, 2, "10.00");
            AddText(doc, 100, 2, "20.00");
            _commands.PNSCD();

            // Skips the polyline and the two known texts, leaving only the added entities.
            var added = Cad.Entities(doc).Skip(3).ToList();
            // The known values are 10 at station 0 and 20 at station 100, so stations 25 and 75
            // interpolate to 12.50 and 17.50.
            Assert.Equal(new[] { "12.50", "17.50" }, added.OfType<DBText>().Select(t => t.TextString));
            Assert.Equal(new[] { new Point3d(25, 3, 0), new Point3d(75, -3, 0) }, added.OfType<DBText>().Select(t => t.Position));
            Assert.Equal(new[] { new Point3d(25, 0, 0), new Point3d(75, 0, 0) }, added.OfType<Line>().Select(l => l.StartPoint));
            Assert.Equal(new[] { new Point3d(25, 3, 0), new Point3d(75, -3, 0) }, added.OfType<Line>().Select(l => l.EndPoint));
        }

        [Fact]
        public void PnscdFollowsTheRouteAndSkipsStationsOutsideTheKnownOnes()
        {
            // The route is 200 long. The known texts project to station 10 (value 0) and station
            // 200 (value 190). The point (5,1) lies before station 10 and is skipped, while
            // (103,50) projects to station 150 and gets 140.
            Document doc = Cad.NewDrawing("50,0", "10,2", "102,100", "", "5,1", "103,50", "");
            Cad.AddPolyline(doc, false, 0, 0, 100, 0, 100, 100);
            AddText(doc, 10, 2, "0");
            AddText(doc, 102, 100, "190");
            _commands.PNSCD();

            DBText t = Cad.Entities(doc).OfType<DBText>().Skip(2).Single();
            Assert.Equal("140.00", t.TextString);
            // The text sits on the segment that runs straight up.
            Assert.Equal(270.0, t.Rotation * 180.0 / Math.PI, 6);
        }

        [Fact]
        public void PnscdKeepsTheTextUprightOnARouteRunningDownLeft()
        {
            Document doc = Cad.NewDrawing("50,50", "102,100", "2,0", "", "60,50", "");
            Cad.AddPolyline(doc, false, 100, 100, 0, 0);
            AddText(doc, 102, 100, "10");
            AddText(doc, 2, 0, "20");
            _commands.PNSCD();

            DBText t = Cad.Entities(doc).OfType<DBText>().Skip(2).Single();
            // The route runs at 225 degrees, and the expected 45 is that angle turned by 180
            // degrees.
            Assert.Equal(45.0, t.Rotation * 180.0 / Math.PI % 360.0, 6);
        }

        [Fact]
        public void PnscdWithOneKnownTextAddsNothing()
        {
            Document doc = Cad.NewDrawing("50,0", "0,2", "");
            Cad.AddPolyline(doc, false, 0, 0, 100, 0);
            AddText(doc, 0, 2, "10.00");
            _commands.PNSCD();

            // Only the polyline and the single known text remain.
            Assert.Equal(2, Cad.Entities(doc).Count);
            Assert.Contains("Cần ít nhất 2 TEXT", Cad.Printed(doc));
        }
    }
}
