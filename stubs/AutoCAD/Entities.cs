// Stand-in for AutoCAD (not Autodesk's code): the entities this project draws and reads, with only the members it
// calls. Polyline geometry is computed for real on straight segments; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public abstract class Entity : DBObject
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Layer { get; set; }
        public bool Visible { get; set; } = true;

        // The stand-in's own: the points that place the entity (picks, windows, MOVE and the listing use them).
        internal abstract IEnumerable<Point3d> Points { get; }
        internal abstract void MoveBy(Vector3d v);
        internal virtual double DistanceTo(Point3d p) => Points.Min(q => Flat(q).DistanceTo(Flat(p)));
        internal virtual string Describe() => string.Join(" ", Points.Select(Format));
        internal virtual void OnAppended() { }

        internal static Point3d Flat(Point3d p) => new Point3d(p.X, p.Y, 0);
        internal static string Format(Point3d p) => string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", p.X, p.Y, p.Z);

        internal static double SegmentDistance(Point3d a, Point3d b, Point3d p) => Flat(ClosestOnSegment(a, b, p, out _)).DistanceTo(Flat(p));

        internal static Point3d ClosestOnSegment(Point3d a, Point3d b, Point3d p, out double t)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            t = len2 < 1e-24 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            return a + (b - a) * t;
        }
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public ObjectId TextStyleId { get; set; }

        /// <summary>
        /// Does nothing here, unlike AutoCAD, which recomputes Position from AlignmentPoint for
        /// text that is not left-baseline aligned; Points reads AlignmentPoint for such text.
        /// </summary>
        public void AdjustAlignment(Database db) { }

        private bool Aligned => !(HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase);
        internal override IEnumerable<Point3d> Points { get { yield return Aligned ? AlignmentPoint : Position; } }
        internal override void MoveBy(Vector3d v) { Position += v; AlignmentPoint += v; }
        internal override string Describe() => "\"" + TextString + "\" " + base.Describe();
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }

        internal override IEnumerable<Point3d> Points { get { yield return Location; } }
        internal override void MoveBy(Vector3d v) { Location += v; }
        internal override string Describe() => "\"" + Contents + "\" " + base.Describe();
    }

    public class Line : Entity
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        internal override IEnumerable<Point3d> Points => new[] { StartPoint, EndPoint };
        internal override void MoveBy(Vector3d v) { StartPoint += v; EndPoint += v; }
        internal override double DistanceTo(Point3d p) => SegmentDistance(StartPoint, EndPoint, p);
    }

    public class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; }
        public double Radius { get; set; }

        internal override IEnumerable<Point3d> Points { get { yield return Center; } }
        internal override void MoveBy(Vector3d v) { Center += v; }
        internal override double DistanceTo(Point3d p) => Math.Abs(Flat(Center).DistanceTo(Flat(p)) - Radius);
        internal override string Describe() => base.Describe() + " r=" + Radius.ToString("0.###", CultureInfo.InvariantCulture);
    }

    // Straight segments between vertices (bulges are kept but not curved).
    public abstract class Curve : Entity
    {
        internal abstract List<Point3d> Vertices { get; }
        public bool Closed { get; set; }

        internal override IEnumerable<Point3d> Points => Vertices;
        internal override string Describe() => base.Describe() + (Closed ? " closed" : "");

        private List<Tuple<Point3d, Point3d>> Segments()
        {
            List<Point3d> v = Vertices;
            var segs = new List<Tuple<Point3d, Point3d>>();
            for (int i = 0; i + 1 < v.Count; i++) segs.Add(Tuple.Create(v[i], v[i + 1]));
            if (Closed && v.Count > 2) segs.Add(Tuple.Create(v[v.Count - 1], v[0]));
            if (segs.Count == 0 && v.Count == 1) segs.Add(Tuple.Create(v[0], v[0]));
            return segs;
        }

        internal override double DistanceTo(Point3d p) => Segments().Min(s => SegmentDistance(s.Item1, s.Item2, p));

        public double Length => Segments().Sum(s => s.Item1.DistanceTo(s.Item2));

        public double Area
        {
            get
            {
                List<Point3d> v = Vertices;
                double a = 0;
                for (int i = 0; i < v.Count; i++)
                {
                    Point3d p = v[i], q = v[(i + 1) % v.Count];
                    a += p.X * q.Y - q.X * p.Y;
                }
                return Math.Abs(a) / 2.0;
            }
        }

        /// <summary>
        /// The extend flag is ignored and the nearest point is chosen by XY distance, whereas
        /// AutoCAD measures in 3D and extends the curve when asked.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend) => Closest(point, out _);

        /// <summary>
        /// Gives the parameter of the nearest point even for a point off the curve, where AutoCAD
        /// throws.
        /// </summary>
        public double GetParameterAtPoint(Point3d point)
        {
            Closest(point, out double param);
            return param;
        }

        public double GetDistAtPoint(Point3d point)
        {
            double param = GetParameterAtPoint(point);
            List<Tuple<Point3d, Point3d>> segs = Segments();
            int i = Math.Min((int)Math.Floor(param), segs.Count - 1);
            return segs.Take(i).Sum(s => s.Item1.DistanceTo(s.Item2)) + (param - i) * segs[i].Item1.DistanceTo(segs[i].Item2);
        }

        public Vector3d GetFirstDerivative(double param)
        {
            List<Tuple<Point3d, Point3d>> segs = Segments();
            int i = Math.Max(0, Math.Min((int)Math.Floor(param), segs.Count - 1));
            return segs[i].Item2 - segs[i].Item1;
        }

        private Point3d Closest(Point3d point, out double param)
        {
            List<Tuple<Point3d, Point3d>> segs = Segments();
            Point3d best = segs[0].Item1;
            double bestDist = double.MaxValue;
            param = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                Point3d c = ClosestOnSegment(segs[i].Item1, segs[i].Item2, point, out double t);
                double d = Flat(c).DistanceTo(Flat(point));
                if (d < bestDist - 1e-12) { bestDist = d; best = c; param = i + t; }
            }
            return best;
        }
    }

    public class Polyline : Curve
    {
        private List<Point2d> _vertices = new List<Point2d>();

        public double Elevation { get; set; }
        public int NumberOfVertices => _vertices.Count;

        /// <summary>
        /// Only the point is stored: bulge and both widths are dropped, unlike AutoCAD, so every
        /// segment stays straight.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, pt);
        public void RemoveVertexAt(int index) => _vertices.RemoveAt(index);
        public Point2d GetPoint2dAt(int index) => _vertices[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(_vertices[index].X, _vertices[index].Y, Elevation);

        internal override List<Point3d> Vertices => Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt).ToList();
        internal override void MoveBy(Vector3d v)
        {
            _vertices = _vertices.Select(p => new Point2d(p.X + v.X, p.Y + v.Y)).ToList();
            Elevation += v.Z;
        }

        public override object Clone()
        {
            Polyline copy = (Polyline)base.Clone();
            copy._vertices = new List<Point2d>(_vertices);
            return copy;
        }
    }

    public class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }

        internal override IEnumerable<Point3d> Points { get { yield return Position; } }
        internal override void MoveBy(Vector3d v) { Position += v; }
    }

    // Its vertices are objects of the drawing, as AutoCAD keeps them: enumerate their ids, append new ones.
    public class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        private readonly List<PolylineVertex3d> _vertices = new List<PolylineVertex3d>();

        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            _vertices.Add(vertex);
            // AutoCAD needs the polyline in a database before AppendVertex; here vertices appended
            // earlier are held and added to the database by OnAppended.
            if (!ObjectId.IsNull) { Database.Add(vertex); vertex.OwnerId = ObjectId; }
            return vertex.ObjectId;
        }

        internal override void OnAppended()
        {
            foreach (PolylineVertex3d v in _vertices) { Database.Add(v); v.OwnerId = ObjectId; }
        }

        internal override List<Point3d> Vertices => _vertices.Where(v => !v.IsErased).Select(v => v.Position).ToList();
        internal override void MoveBy(Vector3d v) { foreach (PolylineVertex3d vx in _vertices) vx.MoveBy(v); }

        public IEnumerator<ObjectId> GetEnumerator() => _vertices.Where(v => !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
