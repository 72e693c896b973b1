/*
 * Classifies an AutoCAD text style's encoding by substring matching on its name, font file and big
 * font file. DetectEncoding reads the style table in a transaction and returns the first kind that
 * matches, testing VNI, then TCVN3, then SHX, then Unicode, and falling back to Unknown.
 * IsUnicodeStyle, NormalizeSelectedStyle and GetStyleWarningMessage all build on DetectEncoding.
 * GetUnicodeTextStyles instead scans every style with its own combined test, and its list falls
 * back to "Standard" when no style qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace OBRENIX
{
    /// <summary>
    /// Unknown is returned for a null database, a blank name, a style that is not in the table, or
    /// a style that matches no marker.
    /// </summary>
    internal enum TextStyleEncodingKind
    {
        Unknown,
        Vni,
        Tcvn3,
        Shx,
        Unicode
    }

    internal static class TextStyleHelper
    {
        public static TextStyleEncodingKind DetectEncoding(
            Database db,
            string styleName)
        {
            // Returns before starting a transaction, so a blank name never reaches the table
            // lookup.
            if (db == null || string.IsNullOrWhiteSpace(styleName))
                return TextStyleEncodingKind.Unknown;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TextStyleTable tst =
                    (TextStyleTable)tr.GetObject(
                        db.TextStyleTableId,
                        OpenMode.ForRead);

                if (!tst.Has(styleName))
                    return TextStyleEncodingKind.Unknown;

                TextStyleTableRecord rec =
                    (TextStyleTableRecord)tr.GetObject(
                        tst[styleName],
                        OpenMode.ForRead);

                // Joining the three fields and uppercasing them lets one Contains check search all
                // of them at once, and a null file name concatenates as empty. Example: name
                // "Note" with FileName "vntime.ttf" gives "NOTE|VNTIME.TTF|", which hits VNTIME
                // and returns Tcvn3 before the ".TTF" Unicode test is reached.
                string raw =
                    (rec.Name + "|" +
                     rec.FileName + "|" +
                     rec.BigFontFileName)
                    .ToUpperInvariant();

                // VNI is tested first, so a style whose name contains VNI is reported as Vni even
                // if its font file is a .ttf.
                if (raw.Contains("VNI"))
                    return TextStyleEncodingKind.Vni;

                if (raw.Contains(".VN") ||
                    raw.Contains("VNTIME") ||
                    raw.Contains("VNARIAL") ||
                    raw.Contains("TCVN"))
                {
                    return TextStyleEncodingKind.Tcvn3;
                }

                // Only the two file fields are checked here, and only by suffix, so a style name
                // that merely contains ".SHX" does not make the style Shx.
                if ((rec.FileName ?? "")
                    .ToUpperInvariant()
                    .EndsWith(".SHX") ||
                    (rec.BigFontFileName ?? "")
                    .ToUpperInvariant()
                    .EndsWith(".SHX"))
                {
                    return TextStyleEncodingKind.Shx;
                }

                // This is reached only when no legacy marker matched, so the ARIAL inside
                // "VNARIAL" has already been caught as Tcvn3.
                if (
                    raw.Contains("ARIAL") ||
                    raw.Contains("TAHOMA") ||
                    raw.Contains("TIMES") ||
                    raw.Contains("CALIBRI") ||
                    raw.Contains("SEGOE") ||
                    raw.Contains("VERDANA") ||
                    raw.Contains("CAMBRIA") ||
                    raw.Contains(".TTF") ||
                    raw.Contains(".OTF")
                )
                {
                    return TextStyleEncodingKind.Unicode;
                }

                return TextStyleEncodingKind.Unknown;
            }
        }

        public static bool IsUnicodeStyle(
            Database db,
            string styleName)
        {
            return DetectEncoding(db, styleName) ==
                   TextStyleEncodingKind.Unicode;
        }

        /// <summary>
        /// Unlike DetectEncoding, a style qualifies only when it has a Unicode marker and no legacy
        /// marker, and ".SHX" counts anywhere in the joined text, including the name. The returned
        /// list always has at least one entry.
        /// </summary>
        public static List<string> GetUnicodeTextStyles(
            Database db)
        {
            List<string> result =
                new List<string>();

            if (db == null)
                return result;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TextStyleTable tst =
                    (TextStyleTable)tr.GetObject(
                        db.TextStyleTableId,
                        OpenMode.ForRead);

                foreach (ObjectId id in tst)
                {
                    TextStyleTableRecord rec =
                        (TextStyleTableRecord)tr.GetObject(
                            id,
                            OpenMode.ForRead);

                    if (rec == null)
                        continue;

                    if (string.IsNullOrWhiteSpace(rec.Name))
                        continue;

                    string raw =
                        (rec.Name + "|" +
                         rec.FileName + "|" +
                         rec.BigFontFileName)
                        .ToUpperInvariant();

                    bool looksUnicode =
                        raw.Contains("ARIAL") ||
                        raw.Contains("TAHOMA") ||
                        raw.Contains("TIMES") ||
                        raw.Contains("CALIBRI") ||
                        raw.Contains("SEGOE") ||
                        raw.Contains("VERDANA") ||
                        raw.Contains("CAMBRIA") ||
                        raw.Contains(".TTF") ||
                        raw.Contains(".OTF");

                    bool looksLegacy =
                        raw.Contains("VNI") ||
                        raw.Contains(".VN") ||
                        raw.Contains("VNTIME") ||
                        raw.Contains("VNARIAL") ||
                        raw.Contains("TCVN") ||
                        raw.Contains(".SHX");

                    if (looksUnicode &&
                        !looksLegacy)
                    {
                        result.Add(rec.Name);
                    }
                }

                tr.Commit();
            }

            // "Standard" is added without checking that it exists or that it is Unicode.
            if (!result.Any())
            {
                result.Add("Standard");
            }

            // Duplicates are removed case-insensitively, keeping the first spelling, and the
            // result is sorted with the default string comparer.
            return result
                .Distinct(
                    StringComparer.OrdinalIgnoreCase)
                .OrderBy(
                    x => x)
                .ToList();
        }

        /// <summary>
        /// A selected style that DetectEncoding classifies as Unicode is returned unchanged.
        /// Otherwise a "Standard" entry in the Unicode list is preferred, then the list's first
        /// entry. Example: "VNI-Times" is Vni, and with the list ["Arial", "Notes"] the result is
        /// "Arial".
        /// </summary>
        public static string NormalizeSelectedStyle(
            Database db,
            string selectedStyle)
        {
            if (!string.IsNullOrWhiteSpace(selectedStyle) &&
                IsUnicodeStyle(db, selectedStyle))
            {
                return selectedStyle;
            }

            List<string> unicodeStyles =
                GetUnicodeTextStyles(db);

            return unicodeStyles.FirstOrDefault(
                       x => x.Equals(
                           "Standard",
                           StringComparison.OrdinalIgnoreCase))
                   ??
                   unicodeStyles.FirstOrDefault()
                   ??
                   "Standard";
        }

        /// <summary>
        /// Each non-Unicode kind gets a Vietnamese warning naming the style; Unicode falls through
        /// to default and returns an empty string, meaning there is nothing to warn about. A null
        /// or blank name yields the Unknown message.
        /// </summary>
        public static string GetStyleWarningMessage(
            Database db,
            string styleName)
        {
            TextStyleEncodingKind kind =
                DetectEncoding(db, styleName);

            switch (kind)
            {
                case TextStyleEncodingKind.Vni:
                    return
                        "TextStyle \"" +
                        styleName +
                        "\" đang dùng font VNI, không phù hợp Unicode.";

                case TextStyleEncodingKind.Tcvn3:
                    return
                        "TextStyle \"" +
                        styleName +
                        "\" đang dùng font TCVN3/.Vn, không phù hợp Unicode.";

                case TextStyleEncodingKind.Shx:
                    return
                        "TextStyle \"" +
                        styleName +
                        "\" đang dùng SHX, không phù hợp Unicode đầy đủ.";

                case TextStyleEncodingKind.Unknown:
                    return
                        "TextStyle \"" +
                        styleName +
                        "\" không xác định rõ bảng mã, có thể lỗi font.";

                default:
                    return "";
            }
        }
    }
}
