/*
 * Builds overall sections in the older layouts 1 to 7 and translates each one in a file holding
 * only that section. The tests check that fields a layout lacks keep their defaults. Layout picks
 * blocks and struct versions by layout number and can put a bad CRC on any block by its position.
 * The last test uses this to show which broken blocks make translation fatal, partial or still
 * successful.
 */
using System.Collections.Generic;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.Services;
using Xunit;

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    public class OverallLayoutTests
    {
        /// <summary>
        /// An overall section in layout v1 to v7; the block at badBlock gets a wrong CRC.
        /// </summary>
        private static byte[] Layout(int version, int badBlock = -1)
        {
            var blocks = new List<byte[]>();
            // The block index is the count of blocks added so far, so badBlock counts positions in
            // the order the calls below run, not block tags.
            void Add<T>(BlockTagSpartan tag, int blockVersion, T body) where T : struct
            {
                blocks.Add(SpartanFile.Block(tag, blockVersion, body, blocks.Count == badBlock));
            }

            // Layout 1 has no device info block, so the test expects the translator's defaults for
            // model, serial and firmware.
            if (version >= 2)
            {
                Add(BlockTagSpartan.DeviceInfo, 1, new DeviceInfoSpartanV1_t
                {
                    Model = SpartanFile.Text("Spartan 821"), SerialNumber = SpartanFile.Text("0054321"), FWVersion = SpartanFile.Text("1.07")
                });
            }
            // Only layouts 6 and 7 use the system settings struct with the admin field, at block
            // version 3.
            if (version >= 6)
            {
                Add(BlockTagSpartan.SystemSettings, 3, new SysSettingsSpartan_t { autoOffMinutes = 30 });
            }
            else
            {
                Add(BlockTagSpartan.SystemSettings, 2, new SysSettingsSpartanNoAdmin_t { autoOffMinutes = 30 });
            }
            // Layout 3 and later add the fourth dose criterion; earlier layouts leave
            // Dos4CriterionLevel at 0.
            if (version >= 3)
            {
                Add(BlockTagSpartan.MeasurementSettings, 2, new MeasSettingsSpartanV2_t { Dos1CriterionLevel = 85f, Dos4CriterionLevel = 83f });
            }
            else
            {
                Add(BlockTagSpartan.MeasurementSettings, 1, new MeasSettingsSpartanV1_t { Dos1CriterionLevel = 85f });
            }
            Add(BlockTagSpartan.OverallData, 1, new OverallDataSpartanv1_t
            {
                startTime = SpartanFile.StartTime, stopTime = SpartanFile.StartTime + 3600, leq = 85.5f, lmax = 101.25f
            });
            // The old OBA struct holds NumOba bins, and the test expects the record's bin at index
            // NumOba to stay default.
            Add(BlockTagSpartan.ObaData, 1, new ObaDataSpartan_t { oba = SpartanFile.Bins(SpartanConstants.NumOba) });
            if (version >= 5)
            {
                Add(BlockTagSpartan.Excd, 1, new ExcdDataSpartan_t { count = 3, duration = 42 });
            }
            // Layout 7 uses the v2 calibration struct, which carries a deviation; layouts 4 to 6
            // use v1, which has none.
            if (version == 7)
            {
                Add(BlockTagSpartan.PreCal, 2, SpartanFile.PreCal);
                Add(BlockTagSpartan.PostCal, 2, SpartanFile.PostCal);
            }
            else if (version >= 4)
            {
                Add(BlockTagSpartan.PreCal, 1, new PrePostCalSpartan_v1_t { date = SpartanFile.PreCal.date, sensitivity = -26.5f });
                Add(BlockTagSpartan.PostCal, 1, new PrePostCalSpartan_v1_t { date = SpartanFile.PostCal.date, sensitivity = -26.25f });
            }
            // The section header is tagged MeterSettings and carries the layout number as its
            // version.
            return SpartanFile.Section("RUN0001.LD7", BlockTagSpartan.MeterSettings, version, blocks.ToArray());
        }

        private static SpartanRecord Translate(byte[] overall, out ServiceReply reply, bool fiveEntries = false)
        {
            var sections = new Dictionary<SpartanFileBlock, byte[]> { [SpartanFileBlock.OverallData] = overall };
            return SpartanFile.Translate(SpartanFile.Write(SpartanFile.Build(sections, fiveEntries)), out reply);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        [InlineData(7)]
        public void TranslatesEachOlderLayout(int version)
        {
            SpartanRecord rec = Translate(Layout(version), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal(version, rec.OverallDataVer);
            Assert.Equal(version == 1 ? "Spartan 730" : "Spartan 821", rec.Model);
            Assert.Equal(version == 1 ? "0000000" : "0054321", rec.SerialNumber);
            Assert.Equal(version == 1 ? "0.001" : "1.07", rec.FwVersion);
            Assert.Equal(30, rec.SysSettings.autoOffMinutes);
            Assert.Equal(85f, rec.MeasSettings.Dos1CriterionLevel);
            Assert.Equal(version >= 3 ? 83f : 0f, rec.MeasSettings.Dos4CriterionLevel);
            // Dos1Enable is expected ON only from layout 6; before that it stays OFF.
            Assert.Equal(version >= 6 ? PropOnOff_t.ON : PropOnOff_t.OFF, rec.MeasSettings.Dos1Enable);
            Assert.Equal(SpartanFile.StartTime + 3600, rec.OverallData.stopTime);
            Assert.Equal(85.5f, rec.OverallData.leq);
            Assert.Equal(50f, rec.ObaData.oba[SpartanConstants.NumOba - 1].level);
            Assert.Equal(default(DetectorTs_t), rec.ObaData.oba[SpartanConstants.NumOba]);
            Assert.Equal(version >= 5 ? 42u : 0u, rec.ExcdData.duration);
            Assert.Equal(version >= 4 ? -26.5f : 0f, rec.PreCal.sensitivity);
            Assert.Equal(version >= 4 ? -26.25f : 0f, rec.PostCal.sensitivity);
            // Layout 7 reads a deviation of 0.3 from its block; for layouts 4 to 6 the expected
            // 0.25 is the post sensitivity −26.25 minus the pre sensitivity −26.5.
            Assert.Equal(version == 7 ? 0.3f : version >= 4 ? 0.25f : 0f, rec.PostCal.deviation);
        }

        [Fact]
        public void TranslatesFileWithFiveEntryManifest()
        {
            // Layout 4 written behind a five-entry version 1 manifest still translates.
            SpartanRecord rec = Translate(Layout(4), out ServiceReply reply, fiveEntries: true);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal("0054321", rec.SerialNumber);
            Assert.Equal(-26.25f, rec.PostCal.sensitivity);
        }

        [Fact]
        public void BadBlocksFailEachLayoutByItsRule()
        {
            foreach (int version in new[] { 6, 7 })
            {
                // In layouts 6 and 7 position 2 is measurement settings; the reply is ParseError,
                // but the record still holds the overall data.
                SpartanRecord rec = Translate(Layout(version, badBlock: 2), out ServiceReply partial);
                Assert.Equal(ServiceResponse.ParseError, partial.Response);
                Assert.Equal(85.5f, rec.OverallData.leq);
            }

            // Layout 4 has no exceedance block, so position 6 is the post calibration, and a bad
            // CRC there still leaves ParseSuccess.
            Translate(Layout(4, badBlock: 6), out ServiceReply oneOfSeven);
            Assert.Equal(ServiceResponse.ParseSuccess, oneOfSeven.Response);

            foreach (int version in new[] { 1, 2, 3, 5 })
            {
                // Position 0 is device info in layouts 2, 3 and 5, and position 3 is the OBA block
                // in layout 1, which has no device info; either gives FatalParseError and no
                // record.
                Assert.Null(Translate(Layout(version, badBlock: version == 1 ? 3 : 0), out ServiceReply critical));
                Assert.Equal(ServiceResponse.FatalParseError, critical.Response);
            }
        }
    }
}
