/*
 * Checks the vibration-meter translator in three ways. It reads the .meta side file into an
 * HvmRecord and its general info. It converts acceleration between m/s² and the record's chosen
 * units, with clamping and overload logging. It computes the whole-body A8 figure. The nested
 * subclass reaches the protected conversion members, and each data file comes from the shared
 * SpartanFile helper in its own temp directory.
 */
using System;
using System.IO;
using BrireTo.SDK.LDCommonStd;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.MetaData;
using Xunit;

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    public class HvmTranslatorTests
    {
        /// <summary>
        /// Stands where the meter-specific translators stand, to reach the protected members.
        /// </summary>
        private class MeterTranslator : HvmTranslator
        {
            /// <summary>
            /// Passes ticks through unchanged; at the default of 0 the tests expect out-of-range
            /// values to be clamped rather than logged as overloads.
            /// </summary>
            public float FromMps2(float value, HvmRecord rec, long ticks = 0)
            {
                return ConvertUnitsFromMps2(value, rec, ticks);
            }

            public float ToMpss(float value, ReferenceLevel reference, HvmUnits units)
            {
                return ConvertToMpss(value, reference, units);
            }

            public float A8(HvmRecord rec, int runTime)
            {
                return GetA8ForWholeBody(rec, runTime);
            }
        }

        /// <summary>
        /// Writes sixteen zero bytes as run1.hvm and, when metaJson is not null, a .meta file with
        /// the same base name beside it, which is where ReadMetaData finds it.
        /// </summary>
        private static string DataFile(string metaJson)
        {
            string path = SpartanFile.Write(new byte[16], "run1.hvm");
            if (metaJson != null)
            {
                File.WriteAllText(Path.ChangeExtension(path, ".meta"), metaJson);
            }
            return path;
        }

        [Fact]
        public void ReadsMetaFileBesideDataFile()
        {
            const string meta = "{\"Model\":\"HVM200\",\"SerialNumber\":\"H1234\",\"FirmwareVersion\":\"1.3\",\"User\":\"Bo\",\"Location\":\"Dock\"," +
                                "\"JobDescription\":\"Forklift\",\"Note\":\"Seat pad\",\"DisplayLimitLine\":true,\"LimitLineValue\":1.15}";
            var rec = new HvmRecord();
            GeneralInfo info = new HvmTranslator().ReadMetaData(rec, DataFile(meta));

            Assert.Equal(new[] { "HVM200", "H1234", "1.3" }, new[] { rec.Model, rec.SerialNumber, rec.FwVersion });
            Assert.Equal(MeterType.Hvm, rec.MeterType);
            Assert.True(rec.DisplayLimitLine);
            Assert.Equal(1.15, rec.LimitLineValue);
            Assert.Equal(new[] { "Bo", "Dock", "Forklift", "Seat pad" }, new[] { info.User, info.Location, info.JobDescription, info.Note });
            Assert.Equal(new[] { "Bo", "Dock", "Forklift", "Seat pad" }, new[] { rec.User, rec.Location, rec.JobDescription, rec.Note });

            var untouched = new HvmRecord();
            // Without a .meta file the call returns null and leaves the record's fields unset.
            Assert.Null(new HvmTranslator().ReadMetaData(untouched, DataFile(null)));
            Assert.Null(untouched.Model);

            // ThrowsAny accepts ArgumentException or any subclass; a meta file holding only the
            // model is expected to fail this way.
            Assert.ThrowsAny<ArgumentException>(() => new HvmTranslator().ReadMetaData(new HvmRecord(), DataFile("{\"Model\":\"HVM200\"}")));
        }

        [Fact]
        public void ConvertsUnits()
        {
            var translator = new MeterTranslator();
            Assert.Equal(1f, translator.FromMps2(9.80665f, new HvmRecord { SelectedUnits = HvmUnits.G }), 5);
            Assert.Equal(1f, translator.FromMps2(0.3048f, new HvmRecord { SelectedUnits = HvmUnits.FPS }), 5);
            // 1 m/s² reads as 120 dB with the default reference and as 100 dB with the
            // ten-picopascal one, 20 dB lower for a reference ten times larger.
            Assert.Equal(120f, translator.FromMps2(1f, new HvmRecord { SelectedUnits = HvmUnits.dB }), 4);
            Assert.Equal(100f, translator.FromMps2(1f, new HvmRecord { SelectedUnits = HvmUnits.dB, dBReference = ReferenceLevel.TenPicoPascal }), 4);
            // Zero acceleration has no finite decibel value, so the expected result is the
            // negative meter maximum.
            Assert.Equal(-translator.MeterMaxFloatValue, translator.FromMps2(0f, new HvmRecord { SelectedUnits = HvmUnits.dB }));

            var rec = new HvmRecord();
            // With ticks left at 0, values beyond the meter maximum clamp to plus or minus
            // MeterMaxFloatValue, and a tiny 5e-10 becomes 0.
            Assert.Equal(translator.MeterMaxFloatValue, translator.FromMps2(1.5e9f, rec));
            Assert.Equal(-translator.MeterMaxFloatValue, translator.FromMps2(-2e9f, rec));
            Assert.Equal(0f, translator.FromMps2(5e-10f, rec));
            long ticks = new DateTime(2024, 3, 5, 10, 0, 0).Ticks;
            // With a nonzero tick count the same out-of-range value comes back unchanged and is
            // logged as an overload at that time; the repeat call checks that one time is kept
            // only once.
            Assert.Equal(2e9f, translator.FromMps2(2e9f, rec, ticks));
            translator.FromMps2(2e9f, rec, ticks);
            Assert.Equal(new DateTime(ticks), Assert.Single(rec.Overloads));

            // ToMpss runs the other way: 1 in FPS gives 0.3048, 1 in G gives 9.80665, 39.3701 in
            // IPS gives 1, and dB values map back through the chosen reference.
            Assert.Equal(0.3048f, translator.ToMpss(1f, ReferenceLevel.OnePicoPascal, HvmUnits.FPS), 5);
            Assert.Equal(9.80665f, translator.ToMpss(1f, ReferenceLevel.OnePicoPascal, HvmUnits.G), 5);
            Assert.Equal(1f, translator.ToMpss(39.3701f, ReferenceLevel.OnePicoPascal, HvmUnits.IPS), 5);
            Assert.Equal(1f, translator.ToMpss(120f, ReferenceLevel.OnePicoPascal, HvmUnits.dB), 4);
            Assert.Equal(1f, translator.ToMpss(100f, ReferenceLevel.TenPicoPascal, HvmUnits.dB), 4);
            Assert.Equal(9.80665f, translator.ToMpss(1f, ReferenceLevel.OnePicoPascal, HvmUnits.MMPS), 5);
            Assert.Equal(5f, translator.ToMpss(5f, ReferenceLevel.OnePicoPascal, HvmUnits.Mpss));
        }

        [Fact]
        public void A8IsLargestWeightedAxisScaledToEightHours()
        {
            var translator = new MeterTranslator();
            // OvAeqSum is 5 while every expected result stays below 1, so the sum does not feed
            // A8.
            var rec = new HvmRecord { OvAeqX = 0.5f, OvAeqY = 0.3f, OvAeqZ = 0.6f, OvAeqSum = 5f };

            // The expected values fit x and y weighted by 1.4 and the largest axis scaled by
            // √(runTime/28800): 1.4 × 0.5 = 0.7 beats 0.6 and 0.42, and 0.7 × √(7200/28800) =
            // 0.35.
            Assert.Equal(0.35f, translator.A8(rec, 7200), 5);
            rec.OvAeqZ = 0.8f;
            // Z at 0.8 now beats the weighted x of 0.7, giving 0.8 × 0.5 = 0.4.
            Assert.Equal(0.4f, translator.A8(rec, 7200), 5);
            rec.SelectedUnits = HvmUnits.G;
            // A full 28800-second run needs no scaling, and G units divide the 0.8 m/s² by
            // 9.80665.
            Assert.Equal(0.8f / 9.80665f, translator.A8(rec, 28800), 5);
        }
    }
}
