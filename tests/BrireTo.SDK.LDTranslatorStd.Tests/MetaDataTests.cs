/*
 * Checks how the sound level meter translator handles metadata. A .meta file beside the data file
 * is read and written into the data file as a meta record. Calibration history entries fill in a
 * missing post calibration, read-only files are translated without being changed, and the meta
 * record can be cleared again. Each test that adds to the static CalHistoryAccessor.CalHistory
 * clears it in a finally block, because every translation in the run shares that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Services;
using Xunit;

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    public class MetaDataTests
    {
        /// <summary>
        /// General info the side file supplies; the tests read these four values back from the
        /// record.
        /// </summary>
        private const string MetaJson = "{\"User\":\"Ann\",\"Location\":\"Plant 2\",\"JobDescription\":\"Press line\",\"Note\":\"Shift A\"}";

        /// <summary>
        /// A file with a v8 overall section; its post calibration is left out when asked.
        /// </summary>
        private static string DataFile(bool withMeta, bool noPostCal = false)
        {
            // A wrong CRC on the PostCal block makes the file's own post calibration unusable,
            // which leaves room for the history to fill it in.
            byte[] overall = noPostCal ? SpartanFile.OverallV8(BlockTagSpartan.PostCal) : SpartanFile.OverallV8();
            string path = SpartanFile.Write(new Dictionary<SpartanFileBlock, byte[]> { [SpartanFileBlock.OverallData] = overall });
            if (withMeta)
            {
                File.WriteAllText(Path.ChangeExtension(path, ".meta"), MetaJson);
            }
            return path;
        }

        /// <summary>
        /// Builds a history entry at calibration level 114 with deviation 0.1; to be used, its
        /// serial and model must match the file's DeviceInfo.
        /// </summary>
        private static CalHistoryEntry Calibration(string serial, string model, uint date, double scale = 0.5)
        {
            return new CalHistoryEntry
            {
                SerialNumber = serial, MeterModel = model, CalibrationDate = date, CalibrationLevel = 114f, CalibrationScale = scale, Deviation = 0.1f
            };
        }

        [Fact]
        public void WritesMetaFileIntoDataFileAndReadsItBack()
        {
            string path = DataFile(withMeta: true);
            SpartanRecord first = SpartanFile.Translate(path, out ServiceReply reply);
            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal("Plant 2", first.MetaRec.GeneralBlock.GeneralInfo.Location);
            // The first pass takes its info from the side file, so the data file had no meta
            // record yet.
            Assert.False(first.FileHadMetaRecord);

            // With the side file gone, the info can only come from the meta record that the first
            // pass wrote into the data file.
            File.Delete(Path.ChangeExtension(path, ".meta"));
            SpartanRecord second = SpartanFile.Translate(path, out reply);
            GeneralInfo info = second.MetaRec.GeneralBlock.GeneralInfo;
            Assert.True(second.FileHadMetaRecord);
            Assert.Equal(new[] { "Ann", "Plant 2", "Press line", "Shift A" }, new[] { info.User, info.Location, info.JobDescription, info.Note });

            string oneBlock = DataFile(withMeta: true);
            byte[] before = File.ReadAllBytes(oneBlock);
            // Translating a single block leaves the data file byte for byte unchanged, so asking
            // for one block does not write the meta record.
            SpartanFile.Translate(oneBlock, out reply, SpartanFileBlock.OverallData);
            Assert.Equal(before, File.ReadAllBytes(oneBlock));
        }

        [Fact]
        public void TranslatesReadOnlyFileWithoutChangingIt()
        {
            string path = DataFile(withMeta: true, noPostCal: true);
            // A matching history entry 7200 s after StartTime, later than the stop time at +3600,
            // supplies the missing post calibration.
            CalHistoryAccessor.CalHistory.Add(Calibration("0012345", "Spartan 730", SpartanFile.StartTime + 7200));
            byte[] before = File.ReadAllBytes(path);
            // On a read-only file the translator reports IsReadOnlyFile, yet the calibration still
            // reaches the record and its meta record while the bytes stay the same.
            File.SetAttributes(path, FileAttributes.ReadOnly);
            try
            {
                SpartanRecord rec = SpartanFile.Translate(path, out ServiceReply reply);

                Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
                Assert.True(rec.MetaRec.IsReadOnlyFile);
                Assert.Equal(SpartanFile.StartTime + 7200, rec.PostCal.date);
                Assert.Equal(SpartanFile.StartTime + 7200, rec.MetaRec.PostCal.CalibrationDate);
                Assert.Equal(before, File.ReadAllBytes(path));
            }
            finally
            {
                // Empties the static history so later tests start without these entries.
                CalHistoryAccessor.CalHistory.Clear();
            }
        }

        [Fact]
        public void TakesMissingPostCalibrationFromHistoryThenFromMetaRecord()
        {
            string path = SpartanFile.Write(new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.OverallData] = SpartanFile.OverallV8(BlockTagSpartan.PostCal),
                [SpartanFileBlock.Notes] = SpartanFile.Notes("[2024-03-05 10:00:01] ^Car pass", "Plain remark", "[2024-03-05 10:00:02] ^Horn", "Shift end"),
                [SpartanFileBlock.TimeHistory] = SpartanFile.Section("TIMEHIST", BlockTagSpartan.TimeHistory, 1,
                    TimeHistoryTests.Block(SpartanFile.StartTime, TimeHistoryMetricFlags.Leq, 0, Enumerable.Range(0, 4).Select(i => new ushort[] { 8000, 0 }).ToArray()))
            });
            // Used after both translations: plain note lines are joined, each followed by
            // Environment.NewLine, while lines with a bracketed time and a caret become markers
            // whose content is the text after the caret, a comma, then the caret text.
            void KeepsNotesAndMarkers(SpartanRecord record)
            {
                Assert.Equal("Plain remark" + Environment.NewLine + "Shift end" + Environment.NewLine, record.Note);
                Assert.Equal(new[] { "Car pass, ^Car pass", "Horn, ^Horn" }, record.MetaRec.MarkersBlock.Markers.Select(marker => marker.Content));
            }
            uint stop = SpartanFile.OverallData.stopTime;
            // Both entries follow the stop time; the later one at stop + 120 is the one expected,
            // not the one at stop + 60.
            CalHistoryAccessor.CalHistory.AddRange(new[]
            {
                Calibration("0012345", "Spartan 730", stop + 60, scale: 0.25),
                Calibration("0012345", "Spartan 730", stop + 120)
            });
            try
            {
                SpartanRecord rec = SpartanFile.Translate(path, out ServiceReply reply);
                Assert.Equal(stop + 120, rec.PostCal.date);
                Assert.Equal(114f, rec.PostCal.cal_level);
                // The expected 6.0206 equals −20·log10(0.5) for the chosen entry's scale of 0.5.
                Assert.Equal(6.0206f, rec.PostCal.sensitivity, 3);
                Assert.Equal(0.1f, rec.PostCal.deviation);
                Assert.Equal(stop + 120, rec.MetaRec.PostCal.CalibrationDate);
                KeepsNotesAndMarkers(rec);
            }
            finally
            {
                CalHistoryAccessor.CalHistory.Clear();
            }

            // With the history cleared, the post calibration and the markers still come back, read
            // from the meta record that the first translation wrote into the data file.
            SpartanRecord again = SpartanFile.Translate(path, out ServiceReply replyAgain);
            Assert.True(again.FileHadMetaRecord);
            Assert.Equal(stop + 120, again.PostCal.date);
            Assert.Equal(6.0206f, again.PostCal.sensitivity, 3);
            KeepsNotesAndMarkers(again);
        }

        [Fact]
        public void IgnoresCalibrationsOfOtherMetersAndEarlierDates()
        {
            // With no side file and a bad post calibration, only history could supply one, and
            // each entry below fails a different check.
            string path = DataFile(withMeta: false, noPostCal: true);
            byte[] before = File.ReadAllBytes(path);
            uint stop = SpartanFile.OverallData.stopTime;
            // The entries are another serial, another model, and the right meter but 60 s before
            // the stop time; none of them may be used.
            CalHistoryAccessor.CalHistory.AddRange(new[]
            {
                Calibration("0099999", "Spartan 730", stop + 60),
                Calibration("0012345", "Spartan 821", stop + 60),
                Calibration("0012345", "Spartan 730", stop - 60)
            });
            try
            {
                SpartanRecord rec = SpartanFile.Translate(path, out ServiceReply reply);

                // A zero date means no post calibration was taken, and the file was not written
                // to.
                Assert.Equal(0u, rec.PostCal.date);
                Assert.Equal(before, File.ReadAllBytes(path));
            }
            finally
            {
                CalHistoryAccessor.CalHistory.Clear();
            }
        }

        [Fact]
        public void ClearsMetaRecordFromDataFile()
        {
            string path = DataFile(withMeta: true);
            byte[] original = File.ReadAllBytes(path);
            SpartanFile.Translate(path, out ServiceReply reply);
            // Translating with a side file present changes the data file by adding the meta
            // record.
            Assert.NotEqual(original, File.ReadAllBytes(path));

            // Clearing returns true and restores the exact original bytes.
            Assert.True(new SpartanTranslator().ClearExistingMetadata(path));
            Assert.Equal(original, File.ReadAllBytes(path));
            File.Delete(Path.ChangeExtension(path, ".meta"));
            Assert.False(SpartanFile.Translate(path, out reply).FileHadMetaRecord);

            // With nothing left to clear, the call returns false and the bytes stay as they were.
            Assert.False(new SpartanTranslator().ClearExistingMetadata(path));
            Assert.Equal(original, File.ReadAllBytes(path));
        }
    }
}
