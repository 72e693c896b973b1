/*
 * Swaps the X and Y text values in place when PPTDUserConfig.SwapXY is set, and otherwise leaves
 * both untouched.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OBRENIX
{
    internal static class PPTDCoordinateSwap
    {
        public static void Apply(ref string x, ref string y)
        {
            if (!PPTDUserConfig.SwapXY) return;
            string t = x; x = y; y = t;
        }
    }
}
