/*
 * Checks the sections other than overall data: session log, sound recordings and measurement
 * history, each written next to a v8 overall section. It covers how a bad CRC or a bad block
 * header is handled. The same fixed arrays drive both the bytes written and the expected values,
 * so each assertion compares the record against its own input.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Services;
using Xunit;

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    public class SectionTests
    {
        private const uint T = SpartanFile.StartTime;

        /// <summary>
        /// Three entries, a minute and an hour apart; the tests expect them back in this order.
        /// </summary>
        private static readonly SessionLogEntry_t[] LogEntries =
        {
            new SessionLogEntry_t { timeStamp = T, eventCode = 1 },
            new SessionLogEntry_t { timeStamp = T + 60, eventCode = 4 },
            new SessionLogEntry_t { timeStamp = T + 3600, eventCode = 2 }
        };

        private static readonly MeasAnyDataSpartan_t[] Intervals =
        {
            new MeasAnyDataSpartan_t { startTime = T, stopTime = T + 900, leq = 82.5f, lmax = 95f, lpeak = 120f },
            new MeasAnyDataSpartan_t { startTime = T + 900, stopTime = T + 1800, leq = 84f, lmax = 97.5f, lpeak = 125.5f }
        };

        /// <summary>
        /// All entries sit in one SessionLog block, so badCrc spoils the CRC of the whole log.
        /// </summary>
        private static byte[] SessionLog(bool badCrc = false)
        {
            return SpartanFile.Section("SLOG", BlockTagSpartan.SessionLog, 1,
                SpartanFile.Block(BlockTagSpartan.SessionLog, 1, SpartanFile.Concat(LogEntries.Select(SpartanFile.Bytes)), badCrc));
        }

        /// <summary>
        /// Byte i is (i·7 + length) mod 256, so recordings of different lengths differ; for length
        /// 37 the first bytes are 37, 44, 51.
        /// </summary>
        private static byte[] Recording(int length, bool badHeader = false)
        {
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + length)).ToArray();
            // With badHeader the block is tagged Note while its file header says SoundRecord,
            // which the translator is expected to reject.
            byte[] block = SpartanFile.Block(badHeader ? BlockTagSpartan.Note : BlockTagSpartan.SoundRecord, 1, data);
            // Each recording is its own file header plus block, so several can be concatenated
            // into one section.
            return SpartanFile.Concat(SpartanFile.FileHeader("SREC", BlockTagSpartan.SoundRecord, 1, block.Length), block);
        }

        private static byte[] MeasHistory(int badInterval = -1)
        {
            // Each interval is a MeasAnyData block wrapped in a MeasurementHistory block, so a bad
            // CRC hits just that interval.
            return SpartanFile.Section("Meas", BlockTagSpartan.MeasurementHistory, 2, Intervals.Select((interval, i) =>
                SpartanFile.Block(BlockTagSpartan.MeasurementHistory, 2, SpartanFile.Block(BlockTagSpartan.MeasAnyData, 1, interval, i == badInterval))).ToArray());
        }

        private static SpartanRecord Translate(SpartanFileBlock section, byte[] bytes, out ServiceReply reply)
        {
            var sections = new Dictionary<SpartanFileBlock, byte[]> { [SpartanFileBlock.OverallData] = SpartanFile.OverallV8(), [section] = bytes };
            return SpartanFile.Translate(SpartanFile.Write(sections), out reply);
        }

        [Fact]
        public void ReadsSessionLog()
        {
            SpartanRecord rec = Translate(SpartanFileBlock.SessionLog, SessionLog(), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal(LogEntries, rec.SessionLog);
        }

        [Fact]
        public void ReadsSessionLogWhoseCrcIsWrong()
        {
            // A bad CRC on the log is tolerated: the reply stays ParseSuccess and the first three
            // entries match, and the test looks only at those three.
            SpartanRecord rec = Translate(SpartanFileBlock.SessionLog, SessionLog(badCrc: true), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal(LogEntries, rec.SessionLog.Take(3));
        }

        [Fact]
        public void ReadsSoundRecordings()
        {
            // This file has no overall section, and the sound records still translate.
            string path = SpartanFile.Write(new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.SoundRecord] = SpartanFile.Concat(Recording(100), Recording(37))
            });
            SpartanRecord translated = SpartanFile.Translate(path, out ServiceReply reply);
            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal(new long[] { 100, 37 }, translated.SoundRecords.Select(sound => sound.Data.Length));

            var translator = new SpartanTranslator();
            var rec = new SpartanRecord(10);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // ValidateManifest runs before the parser call, which is handed
                // translator.FileManifest; both read the same open stream.
                Assert.True(translator.ValidateManifest(stream, rec));
                Assert.Equal(ParseResult.Success, SpartanRecordParser.Translate(stream, rec, translator.FileManifest, SpartanFileBlock.SoundRecord));
                var data = new MemoryStream();
                // Data is a stream here; copying it out gives back the exact bytes written for the
                // 37-byte recording.
                rec.SoundRecords[1].Data.CopyTo(data);
                Assert.Equal(Enumerable.Range(0, 37).Select(i => (byte)(i * 7 + 37)), data.ToArray());
            }
        }

        [Fact]
        public void LeavesNullForRecordingWithBadHeader()
        {
            // A recording with a bad header leaves a null in its slot, so later recordings keep
            // their indices, and the reply is ParseError.
            SpartanRecord rec = Translate(SpartanFileBlock.SoundRecord, SpartanFile.Concat(Recording(100, badHeader: true), Recording(37)), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseError, reply.Response);
            Assert.Null(rec.SoundRecords[0]);
            Assert.Equal(37, rec.SoundRecords[1].Data.Length);
        }

        [Fact]
        public void ReadsMeasurementHistory()
        {
            SpartanRecord rec = Translate(SpartanFileBlock.MeasurementHistory, MeasHistory(), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal(new[] { T, T + 900 }, rec.Intervals.Select(interval => interval.StartTime));
            Assert.Equal(T + 1800, rec.Intervals[1].StopTime);
            Assert.Equal(new[] { 82.5f, 84f }, rec.Intervals.Select(interval => interval.Leq));
            Assert.Equal(97.5f, rec.Intervals[1].Lmax);
            Assert.Equal(125.5f, rec.Intervals[1].Lpeak);
        }

        [Fact]
        public void DropsIntervalWithBadCrc()
        {
            // The interval at index 0 is dropped entirely, leaving only the second one, and the
            // reply is ParseError.
            SpartanRecord rec = Translate(SpartanFileBlock.MeasurementHistory, MeasHistory(badInterval: 0), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseError, reply.Response);
            Assert.Equal(84f, Assert.Single(rec.Intervals).Leq);
        }
    }
}
