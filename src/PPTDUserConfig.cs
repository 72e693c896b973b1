/*
 * Process-wide drawing options held in static fields. They are reset to these defaults whenever
 * the assembly loads and can be changed at run time by any caller.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OBRENIX
{
    internal static class PPTDUserConfig
    {
        public static string TextStyleName = "Standard";
        public static double TextHeight = 1.5;
        public static string Prefix = "";
        public static string Suffix = "";
        public static int DecimalPlaces = 2;
        public static int StartNumber = 1;
        public static bool CreateGroup = false;
        public static bool ShowSTT = true;
        public static bool ShowX = true;
        public static bool ShowY = true;
        public static bool ShowZ = true;
        public static bool ShowLength = true;
        /// <summary>
        /// Read by PPTDCoordinateSwap.Apply to decide whether X and Y trade places.
        /// </summary>
        public static bool SwapXY = false;
    }
}
