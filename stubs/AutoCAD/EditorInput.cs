// Stand-in for AutoCAD (not Autodesk's code): the Editor plays AutoCAD's command line. It reads the user's answers a
// line at a time (typed input queued by SendStringToExecute first, then Input: standard input, or a test's own text)
// and echoes each prompt with its answer. A point is "x,y" or "x,y,z"; an empty line is Enter; "*Cancel*" is Esc;
// an entity pick is a point (the nearest entity); a selection is picks and "W x1,y1 x2,y2" windows until Enter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Cancel = -5002, None = 5000, Error = -5001, Keyword = -5005, OK = 5100 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = null) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default(Point3d)) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default(ObjectId)) : base(status) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0) : base(status) { Value = value; }
        public double Value { get; }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(List<ObjectId> ids) { _ids = ids; }
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        internal TypedValue[] Values { get; }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
    }

    public sealed class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
    }

    public sealed class KeywordCollection : IEnumerable<string>
    {
        private readonly List<string> _keywords = new List<string>();
        public void Add(string keyword) => _keywords.Add(keyword);
        public string Default { get; set; }
        public IEnumerator<string> GetEnumerator() => _keywords.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
    }

    [Flags]
    public enum UserInputControls { Accept3dCoordinates = 0x80, NullResponseAccepted = 0x08 }

    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public sealed class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
    }

    public sealed class JigPrompts
    {
        private readonly Editor _ed;
        internal JigPrompts(Editor ed) { _ed = ed; }
        internal PromptStatus LastStatus { get; private set; } = PromptStatus.Cancel;

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            // UserInputControls are ignored and Enter is always accepted as None, whereas AutoCAD
            // accepts Enter only when NullResponseAccepted is set.
            PromptPointResult r = _ed.GetPoint(new PromptPointOptions(options.Message) { AllowNone = true });
            LastStatus = r.Status;
            return r;
        }
    }

    public abstract class Jig
    {
        internal abstract SamplerStatus RunSampler(JigPrompts prompts);
        internal abstract bool RunWorldDraw(GraphicsInterface.WorldDraw draw);
    }

    public abstract class DrawJig : Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        internal override SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
        internal override bool RunWorldDraw(GraphicsInterface.WorldDraw draw) => WorldDraw(draw);
    }

    public sealed class Editor
    {
        private readonly Document _doc;
        private readonly Queue<string> _queued = new Queue<string>();
        internal Editor(Document doc) { _doc = doc; }

        // Where the user's answers come from and where the command line prints.
        public TextReader Input { get; set; } = Console.In;
        public TextWriter Output { get; set; } = Console.Out;

        internal void Enqueue(string typed)
        {
            foreach (string line in typed.TrimEnd().Split(' ', '\n')) _queued.Enqueue(line);
        }

        internal string ReadLine() => _queued.Count > 0 ? _queued.Dequeue() : Input.ReadLine();

        // Prints the prompt, reads the answer and echoes it; null is Esc (or the end of input).
        internal string Ask(string prompt)
        {
            Output.Write(prompt);
            string answer = ReadLine();
            Output.WriteLine(answer ?? "*Cancel*");
            return answer == null || answer.Trim() == "*Cancel*" ? null : answer.Trim();
        }

        internal static bool TryParsePoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            string[] parts = (s ?? "").Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            double[] v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public void WriteMessage(string message, params object[] parameter)
            => Output.Write(parameter.Length > 0 ? string.Format(message, parameter) : message);

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message);
                if (a == null) return new PromptPointResult(PromptStatus.Cancel);
                if (a.Length == 0) return new PromptPointResult(PromptStatus.None);
                if (TryParsePoint(a, out Point3d p)) return new PromptPointResult(PromptStatus.OK, p);
                Output.WriteLine("Point or option keyword required.");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message);
                if (a == null) return new PromptEntityResult(PromptStatus.Cancel);
                if (a.Length == 0) return new PromptEntityResult(PromptStatus.None);
                if (!TryParsePoint(a, out Point3d p)) { Output.WriteLine("Point or option keyword required."); continue; }
                Entity hit = Nearest(_doc.Database.ModelSpaceEntities(), p);
                if (hit == null) { Output.WriteLine("Nothing selected."); return new PromptEntityResult(PromptStatus.Error); }
                return new PromptEntityResult(PromptStatus.OK, hit.ObjectId);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(null);

        public PromptSelectionResult GetSelection(SelectionFilter filter)
        {
            // Only filter entries with type code 0 count here, as comma-separated entity names
            // matched exactly; AutoCAD's filter also honours wildcards and every other code, all
            // of which are ignored here.
            string[] names = filter?.Values.Where(v => v.TypeCode == 0).SelectMany(v => v.Value.ToString().ToUpperInvariant().Split(',')).ToArray();
            List<Entity> candidates = _doc.Database.ModelSpaceEntities().Where(e => names == null || names.Contains(DxfName(e))).ToList();
            List<ObjectId> picked = new List<ObjectId>();
            while (true)
            {
                string a = Ask("\nSelect objects: ");
                if (a == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (a.Length == 0) break;
                string[] w = a.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 3 && w[0].Equals("W", StringComparison.OrdinalIgnoreCase)
                    && TryParsePoint(w[1], out Point3d c1) && TryParsePoint(w[2], out Point3d c2))
                {
                    double x0 = Math.Min(c1.X, c2.X), x1 = Math.Max(c1.X, c2.X), y0 = Math.Min(c1.Y, c2.Y), y1 = Math.Max(c1.Y, c2.Y);
                    picked.AddRange(candidates.Where(e => e.Points.All(q => q.X >= x0 && q.X <= x1 && q.Y >= y0 && q.Y <= y1)).Select(e => e.ObjectId));
                }
                else if (TryParsePoint(a, out Point3d p))
                {
                    Entity hit = Nearest(candidates, p);
                    if (hit != null) picked.Add(hit.ObjectId);
                }
                else Output.WriteLine("*Invalid selection*");
                picked = picked.Distinct().ToList();
                Output.WriteLine(picked.Count + " found");
            }
            return picked.Count > 0
                ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(picked))
                : new PromptSelectionResult(PromptStatus.Error, null);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message);
                if (a == null) return new PromptResult(PromptStatus.Cancel);
                // Keywords.Default is never used: Enter gives None when AllowNone is set and
                // otherwise re-prompts, whereas AutoCAD returns the default keyword on Enter.
                if (a.Length == 0 && options.AllowNone) return new PromptResult(PromptStatus.None);
                string k = options.Keywords.FirstOrDefault(x => a.Length > 0 && x.StartsWith(a, StringComparison.OrdinalIgnoreCase));
                if (k != null) return new PromptResult(PromptStatus.OK, k);
                Output.WriteLine("Invalid option keyword.");
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string a = Ask(options.Message);
                if (a == null) return new PromptDoubleResult(PromptStatus.Cancel);
                if (a.Length == 0) return new PromptDoubleResult(PromptStatus.None);
                if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return new PromptDoubleResult(PromptStatus.OK, v);
                Output.WriteLine("Requires numeric value.");
            }
        }

        // Runs the jig's Sampler on the next typed point, then its WorldDraw (which draws nothing here).
        public PromptResult Drag(Jig jig)
        {
            JigPrompts prompts = new JigPrompts(this);
            // The SamplerStatus the jig returns is ignored, and the result carries only the status
            // of the point read; in AutoCAD a Cancel from the sampler cancels the drag.
            jig.RunSampler(prompts);
            jig.RunWorldDraw(new GraphicsInterface.WorldDraw());
            return new PromptResult(prompts.LastStatus);
        }

        /// <summary>
        /// Both do nothing here: no pickfirst selection is set and nothing is regenerated, as
        /// AutoCAD would do.
        /// </summary>
        public void SetImpliedSelection(ObjectId[] ids) { }
        public void Regen() { }

        /// <summary>
        /// Other types fall back to the class name in upper case, so PolylineVertex3d gives
        /// POLYLINEVERTEX3D where AutoCAD's DXF name is VERTEX.
        /// </summary>
        internal static string DxfName(Entity e)
        {
            if (e is DBText) return "TEXT";
            if (e is MText) return "MTEXT";
            if (e is Polyline) return "LWPOLYLINE";
            if (e is Polyline3d) return "POLYLINE";
            return e.GetType().Name.ToUpperInvariant();
        }

        private static Entity Nearest(IEnumerable<Entity> entities, Point3d p)
            => entities.OrderBy(e => e.DistanceTo(p)).FirstOrDefault();
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable { }

    public sealed class WorldGeometry
    {
        public bool Draw(Drawable value) => true;
    }

    public sealed class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}
