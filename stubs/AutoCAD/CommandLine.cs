// Stand-in for AutoCAD (not Autodesk's code): its command line. It loads the plug-in's DLL as NETLOAD does, calls
// Initialize, registers every [CommandMethod] (also with the "_." and "._" prefixes), then reads the user's input a
// line at a time: a command name, then the answers to its prompts. Its own input commands are PLINE, 3DPOLY, TEXT and
// MOVE. At the end of input it lists every entity not erased, and the groups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class CommandLine
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono acad.exe PLUGIN.dll < input");
                return 2;
            }
            Document doc = Application.DocumentManager.Add(null);
            Dictionary<string, Action> commands = BuiltIns(doc);
            NetLoad(Assembly.LoadFrom(args[0]), commands, doc.Editor);

            Editor ed = doc.Editor;
            string line;
            while ((line = ed.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                ed.Output.WriteLine("\nCommand: " + line);
                if (!commands.TryGetValue(line.ToUpperInvariant(), out Action command))
                {
                    ed.Output.WriteLine("Unknown command \"" + line + "\".");
                    continue;
                }
                try { command(); }
                catch (System.Exception ex) { ed.Output.WriteLine("\n" + Describe(ex)); }
            }
            List(doc);
            return 0;
        }

        private static string Describe(System.Exception ex)
        {
            if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            string text = "Error: " + ex.GetType().FullName + ": " + ex.Message;
            for (System.Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                text += "\n ---> " + inner.GetType().FullName + ": " + inner.Message;
            return text;
        }

        internal static void NetLoad(Assembly plugin, Dictionary<string, Action> commands, Editor ed)
        {
            Type[] types;
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            foreach (Type type in types.Where(t => t.GetInterface(typeof(IExtensionApplication).FullName) != null && !t.IsAbstract))
            {
                try { ((IExtensionApplication)Activator.CreateInstance(type)).Initialize(); }
                catch (System.Exception ex) { ed.Output.WriteLine(Describe(ex)); }
            }

            var instances = new Dictionary<Type, object>();
            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                {
                    CommandMethodAttribute attr = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (attr == null) continue;
                    Action run = () =>
                    {
                        object target = null;
                        if (!method.IsStatic && !instances.TryGetValue(type, out target))
                            instances[type] = target = Activator.CreateInstance(type);
                        method.Invoke(target, null);
                    };
                    string name = attr.GlobalName.ToUpperInvariant();
                    foreach (string prefix in new[] { "", "_", "_.", "._" }) commands[prefix + name] = run;
                }
            }
        }

        private static Dictionary<string, Action> BuiltIns(Document doc)
        {
            Editor ed = doc.Editor;
            return new Dictionary<string, Action>
            {
                { "PLINE", () =>
                    {
                        // Only points and Close are read here. AutoCAD's PLINE also offers Arc,
                        // Halfwidth, Length, Undo and Width, none of which this command accepts.
                        List<Point3d> pts = AskPoints(ed, out bool closed);
                        if (pts.Count < 2) return;
                        Polyline pl = new Polyline { Closed = closed, Elevation = pts[0].Z };
                        for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                        Append(doc, pl);
                    } },
                { "3DPOLY", () =>
                    {
                        List<Point3d> pts = AskPoints(ed, out bool closed);
                        if (pts.Count < 2) return;
                        Polyline3d pl = new Polyline3d { Closed = closed };
                        foreach (Point3d p in pts) pl.AppendVertex(new PolylineVertex3d(p));
                        Append(doc, pl);
                    } },
                { "TEXT", () =>
                    {
                        // Unlike AutoCAD's TEXT, no justification option or rotation angle is
                        // asked for here, and no rotation is set.
                        PromptPointResult at = ed.GetPoint("\nSpecify start point of text: ");
                        if (at.Status != PromptStatus.OK) return;
                        PromptDoubleResult h = ed.GetDouble("\nSpecify height <2.5000>: ");
                        if (h.Status == PromptStatus.Cancel) return;
                        string text = ed.Ask("\nEnter text: ");
                        if (string.IsNullOrEmpty(text)) return;
                        Append(doc, new DBText { Position = at.Value, Height = h.Status == PromptStatus.OK ? h.Value : 2.5, TextString = text });
                    } },
                { "MOVE", () =>
                    {
                        PromptSelectionResult sel = ed.GetSelection();
                        if (sel.Status != PromptStatus.OK) return;
                        PromptPointResult from = ed.GetPoint("\nSpecify base point: ");
                        if (from.Status != PromptStatus.OK) return;
                        // Enter at the second point cancels the move here. AutoCAD instead uses
                        // the first point as the displacement.
                        PromptPointResult to = ed.GetPoint("\nSpecify second point: ");
                        if (to.Status != PromptStatus.OK) return;
                        foreach (SelectedObject so in sel.Value) ((Entity)doc.Database.Get(so.ObjectId)).MoveBy(to.Value - from.Value);
                    } },
            };
        }

        private static List<Point3d> AskPoints(Editor ed, out bool closed)
        {
            closed = false;
            var pts = new List<Point3d>();
            while (true)
            {
                string a = ed.Ask(pts.Count == 0 ? "\nSpecify start point: " : "\nSpecify next point or [Close]: ");
                if (string.IsNullOrEmpty(a)) return pts;
                if (pts.Count > 1 && a.Equals("C", StringComparison.OrdinalIgnoreCase)) { closed = true; return pts; }
                if (Editor.TryParsePoint(a, out Point3d p)) pts.Add(p);
                else ed.Output.WriteLine("Invalid point.");
            }
        }

        private static void Append(Document doc, Entity e)
        {
            Database db = doc.Database;
            ((BlockTableRecord)db.Get(db.CurrentSpaceId)).AppendEntity(e);
        }

        private static void List(Document doc)
        {
            Database db = doc.Database;
            List<Entity> entities = db.ModelSpaceEntities().ToList();
            Print(doc, "\n--- Drawing: " + entities.Count + " entities ---");
            foreach (Entity e in entities)
            {
                string xdata = e.XData == null ? "" : " xdata=" + string.Join("|", e.XData.AsArray().Select(v => v.Value));
                Print(doc, e.Handle + " " + e.GetType().Name + " layer=" + e.Layer + " colour=" + e.Color.ColorIndex
                    + " " + e.Describe() + (e.Visible ? "" : " hidden") + xdata);
            }
            foreach (DBDictionaryEntry g in (DBDictionary)db.Get(db.GroupDictionaryId))
                Print(doc, "Group " + g.Key + ": " + ((Group)db.Get(g.Value)).GetAllEntityIds().Length + " entities");
        }

        private static void Print(Document doc, string text) => doc.Editor.Output.WriteLine(text);
    }
}
