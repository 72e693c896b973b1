using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBRENIX.Tests
{
    // A new drawing in the AutoCAD stand-in, with the user's typed answers, and what it holds afterwards.
    internal static class Cad
    {
        public static Document NewDrawing(params string[] typed)
        {
            Document doc = Application.DocumentManager.Add(null);
            doc.Editor.Output = new StringWriter();
            Type(doc, typed);
            return doc;
        }

        public static void Type(Document doc, params string[] typed)
        {
            // Each call replaces the reader, so answers left unread from an earlier call are
            // dropped. The trailing newline ends the last answer, and an empty string becomes an
            // empty line.
            doc.Editor.Input = new StringReader(string.Join("\n", typed) + "\n");
        }

        public static string Printed(Document doc) => doc.Editor.Output.ToString();

        public static List<Entity> Entities(Document doc)
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // The result holds only entities that are not erased, in the order they were
                // appended to model space.
                return ms.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Where(e => !e.IsErased).ToList();
            }
        }

        /// <summary>
        /// The role is the entity's third XData value read as a string. An entity without XData
        /// gives null, and so does a third value that is not a string.
        /// </summary>
        public static string Role(Entity e) => e.XData?.AsArray()[2].Value as string;

        // The texts of the entities in that role, in drawing order.
        public static List<string> Texts(Document doc, string role)
            => Entities(doc).OfType<DBText>().Where(t => Role(t) == role).Select(t => t.TextString).ToList();

        public static ObjectId Add(Document doc, Entity e)
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // The entity goes into model space first, and only then is it registered with the
                // transaction.
                ObjectId id = ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }

        public static ObjectId AddPolyline(Document doc, bool closed, params double[] xy)
        {
            var pl = new Polyline { Closed = closed };
            // xy holds x,y pairs. Integer division drops an odd trailing value, so 0,0,30,0,30
            // gives two vertices. Bulge and widths are zero, so every segment is straight.
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return Add(doc, pl);
        }
    }
}
