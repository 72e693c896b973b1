/*
 * Tests of the trial countdown kept in the current user's registry, of key activation refusing bad
 * input, and of reading a text style's font encoding. The trial test saves both registry values,
 * deletes them so a fresh trial starts, back-dates the start, and restores everything in finally,
 * so the machine's license state survives a failing assert.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using Xunit;

namespace OBRENIX.Tests
{
    public class LicenseAndStyleTests
    {
        /// <summary>
        /// The key under the current user where the license keeps its trial values. The test reads
        /// and writes the real registry here.
        /// </summary>
        private const string RegRoot = @"Software\OBRENIX\PPTD\LicenseV1";

        [Fact]
        public void TrialHasSevenDaysAndIsOverAfterEight()
        {
            object start, maxSeen;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegRoot))
            {
                start = k.GetValue("TrialStartUtc");
                maxSeen = k.GetValue("MaxSeenUtc");
                // Passing false makes a missing value no error, so the test also runs on a machine
                // that has never started a trial.
                k.DeleteValue("TrialStartUtc", false);
                k.DeleteValue("MaxSeenUtc", false);
            }
            try
            {
                // With both values gone, loading is expected to start a new trial today, leaving
                // seven days.
                PPTDLicense.TouchOnLoad();
                Assert.Equal(7, PPTDLicense.DaysLeft());
                Assert.Equal(PPTDLicense.LicenseType.Trial, PPTDLicense.GetLicenseType());

                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegRoot))
                    k.SetValue("TrialStartUtc", DateTime.UtcNow.Date.AddDays(-8).ToString("o"));
                Assert.Equal(0, PPTDLicense.DaysLeft());
                Assert.Equal(PPTDLicense.LicenseType.None, PPTDLicense.GetLicenseType());
            }
            finally
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegRoot))
                {
                    // Each value is put back if it existed before and deleted otherwise, leaving
                    // the registry as the test found it.
                    if (start != null) k.SetValue("TrialStartUtc", start); else k.DeleteValue("TrialStartUtc", false);
                    if (maxSeen != null) k.SetValue("MaxSeenUtc", maxSeen); else k.DeleteValue("MaxSeenUtc", false);
                }
            }
        }

        [Fact]
        public void ActivationRefusesEmptyAndWrongKeys()
        {
            // A key of only spaces counts as empty, and the reply means "You have not entered a
            // key." A key that is not valid gets "Wrong key." instead, and it must not leave a
            // permanent license behind.
            Assert.False(PPTDLicense.TryActivate("  ", out string empty));
            Assert.Equal("Bạn chưa nhập key.", empty);
            Assert.False(PPTDLicense.TryActivate("Y1|20991231|0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF", out string wrong));
            Assert.Equal("Sai key.", wrong);
            Assert.NotEqual(PPTDLicense.LicenseType.Permanent, PPTDLicense.GetLicenseType());
        }

        /// <summary>
        /// Each row gives a style name, its font file, its big font file and the expected encoding
        /// kind, which is compared by its enum name.
        /// </summary>
        [Theory]
        [InlineData("VNI-Times", "vni-times.ttf", "", "Vni")]
        [InlineData("Chu", ".VnTime.ttf", "", "Tcvn3")]
        [InlineData("Romans", "romans.shx", "", "Shx")]
        [InlineData("Bigfont", "txt", "gbcbig.shx", "Shx")]
        [InlineData("Ghi chu", "tahoma.ttf", "", "Unicode")]
        [InlineData("Other", "mystery.fnt", "", "Unknown")]
        public void DetectEncodingReadsTheDrawingsTextStyle(string name, string file, string bigFont, string expected)
        {
            // A fresh drawing already holds "Standard", so no row may use that name: adding a
            // duplicate name throws.
            Database db = Cad.NewDrawing().Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
                var rec = new TextStyleTableRecord { Name = name, FileName = file, BigFontFileName = bigFont };
                st.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                tr.Commit();
            }
            Assert.Equal(expected, TextStyleHelper.DetectEncoding(db, name).ToString());
            // A style name that the drawing lacks gives Unknown instead of throwing.
            Assert.Equal(TextStyleEncodingKind.Unknown, TextStyleHelper.DetectEncoding(db, "NoSuchStyle"));
        }
    }
}
