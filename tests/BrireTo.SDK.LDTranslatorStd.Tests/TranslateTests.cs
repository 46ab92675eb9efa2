/*
 * Translates files that carry an overall version 8 section, with or without notes, and checks both
 * the fields read into the record and how broken blocks inside the overall section affect the
 * reply. The first test compares each translated field with the fixture values. The second breaks
 * chosen blocks through OverallV8's tag arguments. It shows that a partly broken section still
 * gives a record with parse errors, that breaking the longer list gives no record, and that a
 * block of an older version is skipped without upsetting the blocks after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Services;
using Xunit;

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    public class TranslateTests
    {
        [Fact]
        public void TranslatesManifestOverallV8AndNotes()
        {
            string path = SpartanFile.Write(new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.OverallData] = SpartanFile.OverallV8(),
                [SpartanFileBlock.Notes] = SpartanFile.Notes("First note", "Second note")
            });

            SpartanRecord rec = SpartanFile.Translate(path, out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            // With no errors, the message ends in Success and names the file run.ld7.
            Assert.Equal("Translate file: [run.ld7]: Success.", reply.Message);
            Assert.Equal("Spartan 730", rec.Model);
            Assert.Equal("0012345", rec.SerialNumber);
            Assert.Equal("2.10", rec.FwVersion);
            Assert.Equal(MeterType.Spartan730, rec.MeterType);
            Assert.Equal("North wall, bay 4", rec.DeviceDesc);
            Assert.Equal(8, rec.OverallDataVer);
            Assert.Equal(30, rec.SysSettings.autoOffMinutes);
            Assert.Equal(PropOnOff_t.ON, rec.SysSettings.adminLock);
            Assert.Equal(85f, rec.MeasSettings.Dos1CriterionLevel);
            Assert.Equal(SpartanConstants.OshaHcCriterionLevel, rec.MeasSettings.Dos2CriterionLevel);
            // OverallData, PreCal and PostCal are compared whole with the fixture's own values.
            Assert.Equal(SpartanFile.OverallData, rec.OverallData);
            Assert.Equal(87f, rec.ObaData.oba[47].level);
            Assert.Equal(42u, rec.ExcdData.duration);
            Assert.Equal(70f, rec.LnData.l90);
            Assert.Equal(88.5f, rec.DailyNoise.dose);
            Assert.Equal(129f, rec.ProfileData[59]);
            Assert.Equal(SpartanFile.PreCal, rec.PreCal);
            Assert.Equal(SpartanFile.PostCal, rec.PostCal);
            Assert.Equal(140f, rec.NFOverload);
            Assert.Equal(new[] { 20f, 21f, 22f }, rec.NFUnderNoiseFloor);
            Assert.Equal(new[] { 30f, 31f, 32f }, rec.NFUnderRangeLimitsRms);
            Assert.Equal(new[] { 40f, 41f, 42f }, rec.NFUnderRangeLimitsPeak);
            Assert.Equal(10f - 6.94f, rec.NoiseFloorOctave[0]);
            Assert.Equal(57f, rec.UnderRangeLimitsThirdOctave[35]);
            // Notes keep their order, and Note joins them with a newline after each one, the last
            // included.
            Assert.Equal(new[] { "First note", "Second note" }, rec.Notes);
            Assert.Equal("First note" + Environment.NewLine + "Second note" + Environment.NewLine, rec.Note);
        }

        [Fact]
        public void OverallV8NeedsElevenGoodBlocks()
        {
            string threeBad = SpartanFile.Write(new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.OverallData] = SpartanFile.OverallV8(BlockTagSpartan.LnData, BlockTagSpartan.DailyData, BlockTagSpartan.Profile)
            });
            SpartanRecord rec = SpartanFile.Translate(threeBad, out ServiceReply reply);
            // With three broken blocks the section is still usable, and the reply is ParseError
            // with the partial-success message.
            Assert.Equal(ServiceResponse.ParseError, reply.Response);
            Assert.Equal("Translate file: [run.ld7]: Success with parse errors.", reply.Message);
            Assert.Equal("Spartan 730", rec.Model);
            // Blocks that were not broken, such as Excd, are still read, while the broken Ln block
            // leaves l90 at zero and the broken Profile block leaves ProfileData null.
            Assert.Equal(3u, rec.ExcdData.count);
            Assert.Equal(0f, rec.LnData.l90);
            Assert.Null(rec.ProfileData);

            string threeGood = SpartanFile.Write(new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.OverallData] = SpartanFile.OverallV8(BlockTagSpartan.SystemSettings, BlockTagSpartan.MeasurementSettings,
                    BlockTagSpartan.ObaData, BlockTagSpartan.Excd, BlockTagSpartan.LnData, BlockTagSpartan.DailyData, BlockTagSpartan.Profile,
                    BlockTagSpartan.PreCal, BlockTagSpartan.PostCal, BlockTagSpartan.RangeData)
            });
            // With the ten listed blocks broken, no record is returned and the reply is fatal.
            Assert.Null(SpartanFile.Translate(threeGood, out reply));
            Assert.Equal(ServiceResponse.FatalParseError, reply.Response);

            // An Ln block of an older version is stepped over whole; the blocks after it still count.
            byte[] oldLn = SpartanFile.OverallV8();
            byte[] lnTag = BitConverter.GetBytes(SpartanFile.TagStart + (int)BlockTagSpartan.LnData);
            // Scans byte by byte for the first offset where the four bytes of the Ln tag appear.
            int lnStart = Enumerable.Range(0, oldLn.Length).First(i => oldLn.Skip(i).Take(sizeof(int)).SequenceEqual(lnTag));
            // The int right after the tag is set to 0, which makes that block an older version.
            BitConverter.GetBytes(0).CopyTo(oldLn, lnStart + sizeof(int));
            rec = SpartanFile.Translate(SpartanFile.Write(new Dictionary<SpartanFileBlock, byte[]> { [SpartanFileBlock.OverallData] = oldLn }), out reply);
            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            // The Ln values stay at zero, yet DailyNoise and PostCal are still read and the reply
            // is ParseSuccess.
            Assert.Equal(0f, rec.LnData.l90);
            Assert.Equal(88.5f, rec.DailyNoise.dose);
            Assert.Equal(SpartanFile.PostCal, rec.PostCal);
        }
    }
}
