/*
 * Registers AutoCAD commands that each pass a gate check and then hand the active document to an
 * implementation routine. It also provides a drawing jig that previews interpolated elevations
 * along a polyline. Every command method calls EnsureLicensed first and does nothing further when
 * it returns false. ZPreviewJig takes a polyline and station/elevation pairs sorted by station. On
 * each cursor move it projects the cursor onto the curve, interpolates an elevation there and
 * draws the value with a tick back to the curve, exposing the last sample through its properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using WinForms = System.Windows.Forms;

namespace OBRENIX
{
    public class PPTDCommands : IExtensionApplication
    {
        public void Initialize()
        {
        }

        public void Terminate()
        {
        }

        [CommandMethod("PXB")]
        public void PXB()
        {
            if (!EnsureLicensed()) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            TextTableExport.ExportSelectedTextToExcel(doc.Editor, doc.Database);
        }

        [CommandMethod("PPTD1")]
        public void PPTD1() { if (!EnsureLicensed()) return; PPTD_Impl.PointsMode(Application.DocumentManager.MdiActiveDocument); }

        [CommandMethod("PPTD2")]
        public void PPTD2() { if (!EnsureLicensed()) return; PPTD_Impl.PlineMode(Application.DocumentManager.MdiActiveDocument); }

        [CommandMethod("PPTD3")]
        public void PPTD3() { if (!EnsureLicensed()) return; PPTD_Impl.PlineZMode(Application.DocumentManager.MdiActiveDocument); }

        [CommandMethod("PPTD4")]
        public void PPTD4() { if (!EnsureLicensed()) return; PPTD_Impl.TDMode(Application.DocumentManager.MdiActiveDocument); }

        [CommandMethod("PNCD")]
        public void PNCD() { if (!EnsureLicensed()) return; PPTD_Impl.PNCD(Application.DocumentManager.MdiActiveDocument); }

        [CommandMethod("PNSCD")]
        public void PNSCD() { if (!EnsureLicensed()) return; PPTD_Impl.PNSCD(Application.DocumentManager.MdiActiveDocument); }

        [CommandMethod("PPTDUPDATE")]
        public void PPTDUPDATE() { if (!EnsureLicensed()) return; PPTD_Impl.UpdateCurrentSession(Application.DocumentManager.MdiActiveDocument); }

        /// <summary>
        /// Returns true for a permanent license or while days remain; otherwise it shows a message
        /// box and returns false so the calling command stops. TouchOnLoad runs on every call,
        /// before the type and day checks.
        /// </summary>
        private bool EnsureLicensed()
        {
            PPTDLicense.TouchOnLoad();
            var t = PPTDLicense.GetLicenseType();
            if (t == PPTDLicense.LicenseType.Permanent) return true;
            if (PPTDLicense.DaysLeft() > 0) return true;
            WinForms.MessageBox.Show("PPTD đã hết hạn sử dụng. Vui lòng kích hoạt license.", "PPTD");
            return false;
        }
    }

    internal sealed class ZPreviewJig : DrawJig
    {
        private readonly Polyline _pl;
        private readonly List<(double S, double Z)> _known;
        private readonly double _textH;
        private readonly short _aci;

        /// <summary>
        /// Previous raw cursor point, compared in Sampler so an unmoved cursor returns NoChange and
        /// skips all recomputation.
        /// </summary>
        private Point3d _pick;

        /// <summary>
        /// Latest sample: PtOn is the projected point on the polyline, TextPos the cursor flattened
        /// to Z=0, RotDeg the text angle in degrees; HasValue is false when the station lay outside
        /// the known range.
        /// </summary>
        public Point3d PtOn { get; private set; }
        public Point3d TextPos { get; private set; }
        public double RotDeg { get; private set; }
        public string Text { get; private set; }
        public bool HasValue { get; private set; }

        private readonly DBText _txt = new DBText();
        private readonly Line _tick = new Line();

        /// <summary>
        /// knownSorted must be in ascending station order for TryInterp's binary search.
        /// Center/middle alignment makes the text position come from AlignmentPoint, which
        /// WorldDraw sets to TextPos.
        /// </summary>
        public ZPreviewJig(Polyline plClone, List<(double s, double z)> knownSorted, double textH, short aci)
        {
            _pl = plClone;
            _known = knownSorted;
            _textH = textH;
            _aci = aci;

            _txt.Height = _textH;
            _txt.Color = Color.FromColorIndex(ColorMethod.ByAci, _aci);
            _txt.HorizontalMode = TextHorizontalMode.TextCenter;
            _txt.VerticalMode = TextVerticalMode.TextVerticalMid;

            _tick.Color = Color.FromColorIndex(ColorMethod.ByAci, _aci);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opt = new JigPromptPointOptions("\nChọn điểm trên tuyến (Enter để thoát): ")
            {
                UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted
            };

            var res = prompts.AcquirePoint(opt);
            // Cancel (Esc) and None (Enter, allowed by NullResponseAccepted) both end the jig with
            // Cancel status.
            if (res.Status == PromptStatus.Cancel || res.Status == PromptStatus.None)
                return SamplerStatus.Cancel;

            Point3d p = res.Value;
            if (p.IsEqualTo(_pick)) return SamplerStatus.NoChange;

            _pick = p;
            TextPos = new Point3d(_pick.X, _pick.Y, 0);

            // Projection uses the cursor at Z=0 with extend false, so picks past the ends snap to
            // the nearest end; s is the distance from the polyline start, the station used for
            // interpolation.
            PtOn = _pl.GetClosestPointTo(new Point3d(_pick.X, _pick.Y, 0), false);
            double s = _pl.GetDistAtPoint(PtOn);

            // Outside the known stations nothing is drawn, but OK is still returned so sampling
            // continues.
            if (!TryInterp(_known, s, out double z))
            {
                HasValue = false;
                Text = "";
                return SamplerStatus.OK;
            }

            HasValue = true;
            Text = z.ToString("0.00", CultureInfo.InvariantCulture);

            double par = _pl.GetParameterAtPoint(PtOn);
            Vector3d d1 = _pl.GetFirstDerivative(par);
            // A zero-length derivative falls back to the X axis so GetNormal never works on a zero
            // vector.
            if (d1.Length < 1e-9) d1 = Vector3d.XAxis;
            d1 = d1.GetNormal();

            double ang = Math.Atan2(d1.Y, d1.X) * 180.0 / Math.PI;
            if (ang < 0.0) ang += 360.0;
            // Angles in [90, 270) are turned by 180 so text never reads upside down; a tangent at
            // 135 degrees gives 315, while one at 45 stays 45.
            if (ang >= 90.0 && ang < 270.0) ang += 180.0;
            RotDeg = ang;

            _tick.StartPoint = PtOn;
            _tick.EndPoint = TextPos;

            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            if (!HasValue) return true;

            _txt.TextString = Text;
            _txt.Position = TextPos;
            _txt.Rotation = RotDeg * Math.PI / 180.0;
            _txt.AlignmentPoint = TextPos;

            draw.Geometry.Draw(_tick);
            draw.Geometry.Draw(_txt);
            return true;
        }

        /// <summary>
        /// Linear interpolation of Z at station sta, returning false with h = 0 for fewer than two
        /// points or a station outside the first and last. The search keeps ks[lo].s &lt;= sta and
        /// stops when lo and hi are adjacent; a station equal to the last ends with t = 1. Example:
        /// points (0, 10) and (100, 20) with sta 25 give t = 0.25 and h = 12.5.
        /// </summary>
        private static bool TryInterp(List<(double s, double z)> ks, double sta, out double h)
        {
            h = 0;
            if (ks == null || ks.Count < 2) return false;
            if (sta < ks[0].s || sta > ks[ks.Count - 1].s) return false;

            int lo = 0, hi = ks.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (sta >= ks[mid].s) lo = mid;
                else hi = mid;
            }

            var a = ks[lo];
            var b = ks[hi];

            double ds = b.s - a.s;
            // Two points at the same station would divide by zero, so t falls back to 0 and the
            // lower point's Z is used.
            double t = Math.Abs(ds) < 1e-12 ? 0.0 : (sta - a.s) / ds;
            h = a.z + (b.z - a.z) * t;
            return true;
        }
    }
}
