/*
 * Builds Spartan files in memory that hold a time history section, translates them, and checks the
 * entries, period and metric flags that result. Block lays out one time history block as its
 * overhead struct followed by raw 16-bit record values. Translate wraps blocks in a TIMEHIST
 * section of a chosen version, optionally next to an overall section. Times turns each entry's
 * millisecond stamp into whole seconds after the start time. The tests cover section versions 1 to
 * 3, blocks with bad CRCs, continuation and non-stable records, the period a 730's overall data
 * imposes, and time-stamped notes that become markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Services;
using BrireTo.SDK.LDStrings;
using BrireTo.SDK.LDStrings.Properties;
using Xunit;

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    public class TimeHistoryTests
    {
        /// <summary>
        /// This is the start time of the generated files; block stamps below are written as offsets
        /// from it, so expected times read as seconds after the start.
        /// </summary>
        private const uint T = SpartanFile.StartTime;
        /// <summary>
        /// Status flags are cast to ushort so they can sit in a record as its recording-status
        /// value.
        /// </summary>
        private const ushort Cont = (ushort)TimeHistoryFlags.ContinuationOfShotValidFlag;
        private const ushort NonStab = (ushort)TimeHistoryFlags.NonStab;

        /// <summary>
        /// A time history block: its overhead, then each record's 16-bit values in the order given.
        /// </summary>
        internal static byte[] Block(uint timeStamp, TimeHistoryMetricFlags flags, short period, ushort[][] records, bool badCrc = false)
        {
            // numRecords is taken from the array length, so the overhead always agrees with the
            // number of records passed in.
            var overhead = new TimeHistoryBlockOverhead_t
            {
                blockTimeStamp = timeStamp, metricEnabledFlags = flags, numRecords = (uint)records.Length, period = period
            };
            // BitConverter turns each ushort into two bytes in the machine's byte order, and the
            // bytes are appended in record order after the overhead bytes with no gap between
            // records.
            byte[] body = SpartanFile.Concat(new[] { SpartanFile.Bytes(overhead) }
                .Concat(records.SelectMany(record => record).Select(BitConverter.GetBytes)));
            // badCrc is passed through so a test can corrupt just this block while the other
            // blocks in the section stay intact.
            return SpartanFile.Block(BlockTagSpartan.TimeHistory, 1, body, badCrc);
        }

        /// <summary>
        /// The time history section is always present; the overall section is added only when a
        /// test needs meter-specific behaviour, such as the 730 period in the version 3 test.
        /// </summary>
        private static SpartanRecord Translate(int version, out ServiceReply reply, byte[] overall, params byte[][] blocks)
        {
            var sections = new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.TimeHistory] = SpartanFile.Section("TIMEHIST", BlockTagSpartan.TimeHistory, version, blocks)
            };
            if (overall != null)
            {
                sections[SpartanFileBlock.OverallData] = overall;
            }
            return SpartanFile.Translate(SpartanFile.Write(sections), out reply);
        }

        private static ulong[] Times(SpartanRecord rec)
        {
            // Integer division drops the milliseconds, so an entry 7500 ms past the start gives 7;
            // the unsigned subtraction expects entries stamped at or after T.
            return rec.TimeHistory.Select(entry => entry.TimestampMs / 1000 - T).ToArray();
        }

        [Fact]
        public void ReadsVersion1SkippingBadBlockAndContinuations()
        {
            // Version 1 records: Leq, Lmax, then the recording status.
            TimeHistoryMetricFlags flags = TimeHistoryMetricFlags.Leq | TimeHistoryMetricFlags.Lmax;
            // The first block's three records start at T, the middle block is written with a bad
            // CRC, and the last block starts six seconds later.
            SpartanRecord rec = Translate(1, out ServiceReply reply, null,
                Block(T, flags, 0, new[] { new ushort[] { 8550, 9000, 0 }, new ushort[] { 8600, 9100, Cont }, new ushort[] { 8700, 9200, Cont } }),
                Block(T + 3, flags, 0, new[] { new ushort[] { 1, 2, 0 } }, badCrc: true),
                Block(T + 6, flags, 0, new[] { new ushort[] { 8800, 9300, 0 } }));

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            // Four records sit in good blocks but only three entries are expected: the first
            // record at 0, its first continuation one second later, and the last block at 6. The
            // second continuation, which would fall at 2, and the corrupt block at 3 are both
            // absent.
            Assert.Equal(new ulong[] { 0, 1, 6 }, Times(rec));
            // Raw values are hundredths of a decibel, so 8550 and 9000 become 85.5 and 90; the
            // status column does not appear among the values.
            Assert.Equal(new[] { 85.5f, 90f }, rec.TimeHistory[0].Values);
            Assert.Equal(new[] { 88f, 93f }, rec.TimeHistory[2].Values);
            // The continuation that is kept carries its status into the entry's Flags.
            Assert.Equal(TimeHistoryFlags.ContinuationOfShotValidFlag, rec.TimeHistory[1].Flags);
            Assert.Equal(flags, rec.TimeHistoryMetricFlags);
            // Only the two measured metrics get meta entries, in the order Leq then Lmax.
            Assert.Equal(new[] { TimeHistoryMetricFlags.Leq, TimeHistoryMetricFlags.Lmax }, rec.MetricMetaMapping.Select(meta => meta.Metric));
            // A bad CRC in one block still gives ParseSuccess here; the error shows up only as a
            // note naming the Time History section.
            Assert.Contains(string.Format(Resources.GIDS_ERROR_IN_SECTION, "Time History"), rec.Notes);
        }

        [Fact]
        public void ReadsVersion2AtTheBlockPeriod()
        {
            // Version 2 records, in bit order: Leq, Lpeak, the recording status.
            TimeHistoryMetricFlags flags = TimeHistoryMetricFlags.Leq | TimeHistoryMetricFlags.CurrentRecordingStatus | TimeHistoryMetricFlags.Lpeak;
            // There is one block, stamped seven seconds after the start, with a 15-second period
            // and four records; the middle two are continuations.
            SpartanRecord rec = Translate(2, out ServiceReply reply, null,
                Block(T + 7, flags, (short)DosTimeHistPeriod_t.TIMEHIST_PERIOD_15_SECS, new[]
                {
                    new ushort[] { 8000, 12000, 0 }, new ushort[] { 8100, 12100, Cont }, new ushort[] { 8200, 12200, Cont }, new ushort[] { 8300, 12300, 0 }
                }));

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            // The first entry keeps the block stamp of 7, and later records fall on 15-second
            // boundaries at 15, 30 and 45. The second continuation at 30 is not kept, which leaves
            // 7, 15 and 45.
            Assert.Equal(new ulong[] { 7, 15, 45 }, Times(rec));
            // Entry 2 is the fourth record, so its raw 8300 and 12300 scale to 83 and 123.
            Assert.Equal(new[] { 83f, 123f }, rec.TimeHistory[2].Values);
            Assert.Equal(15u, rec.ThPeriod);
            // CurrentRecordingStatus is enabled in the block but is not reported among the
            // record's metric flags; only the measured metrics are.
            Assert.Equal(TimeHistoryMetricFlags.Leq | TimeHistoryMetricFlags.Lpeak, rec.TimeHistoryMetricFlags);
        }

        [Fact]
        public void ReadsVersion3WithOctaveBandsAndThePeriodOfA730()
        {
            // Version 3 records: relative time, Leq, the recording status, then twelve octave bands.
            TimeHistoryMetricFlags flags = TimeHistoryMetricFlags.Leq | TimeHistoryMetricFlags.CurrentRecordingStatus | TimeHistoryMetricFlags.ThOctave;
            // Builds one record: a zero relative time, the given Leq and status, then band values
            // 5000, 5100 and so on, rising by 100 per band.
            ushort[] Record(ushort leq, ushort status)
            {
                return new ushort[] { 0, leq, status }.Concat(Enumerable.Range(0, SpartanConstants.Num821OctaveBins).Select(i => (ushort)(5000 + i * 100))).ToArray();
            }
            // The blocks are kept in a variable so the same pair can be translated twice, once
            // without overall data and once with it.
            byte[][] blocks =
            {
                Block(T + 7, flags, 60, new[] { Record(7000, NonStab), Record(7100, NonStab), Record(7200, 0) }),
                Block(T + 600, flags, 60, new[] { Record(1, 0) }, badCrc: true)
            };

            SpartanRecord rec = Translate(3, out ServiceReply reply, null, blocks);

            // Unlike in the version 1 test, the bad CRC in the second block makes the reply
            // ParseError here.
            Assert.Equal(ServiceResponse.ParseError, reply.Response);
            // With a 60-second period the records fall at 7, 60 and 120. The non-stable record at
            // 60 is left out, and the corrupt block at 600 adds nothing.
            Assert.Equal(new ulong[] { 7, 120 }, Times(rec));
            Assert.Equal(60u, rec.ThPeriod);
            Assert.Equal(1 + SpartanConstants.Num821OctaveBins, rec.MetricMetaMapping.Count);
            // Values[0] is Leq, so the third record's 7200 gives 72.
            Assert.Equal(72f, rec.TimeHistory[1].Values[0]);
            // The octave bands follow Leq, so this index holds the last band: 5000 plus 11 times
            // 100, which is 6100 and reads as 61.
            Assert.Equal(61f, rec.TimeHistory[1].Values[SpartanConstants.Num821OctaveBins]);
            // The first record's NonStab status is kept as its entry flag.
            Assert.Equal(TimeHistoryFlags.NonStab, rec.TimeHistory[0].Flags);
            Assert.Equal(TimeHistoryMetricFlags.Leq | TimeHistoryMetricFlags.ThOctave, rec.TimeHistoryMetricFlags);

            // With a 730's overall data, the block's 60-second period is replaced by one second.
            // Records then fall at 7, 8 and 9, and the non-stable one at 8 is dropped.
            SpartanRecord meter730 = Translate(3, out reply, SpartanFile.OverallV8(), blocks);
            Assert.Equal(new ulong[] { 7, 9 }, Times(meter730));
            Assert.Equal(1u, meter730.ThPeriod);
        }

        [Fact]
        public void TurnsTimeStampedMarkerNotesIntoMarkers()
        {
            // There are five notes: two caret notes with the same stamp, one stamped later than
            // the history, one whose bracketed tag is not a time, and one with no brackets. The
            // time history holds four one-second records from T, so it spans T to T+3.
            var sections = new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.Notes] = SpartanFile.Notes("[2024-03-05 10:00:02] ^Car pass", "[2024-03-05 10:00:02] ^Horn",
                    "[2024-03-05 12:00:00] ^Too late", "[Site A] ^Undated", "Plain remark"),
                [SpartanFileBlock.TimeHistory] = SpartanFile.Section("TIMEHIST", BlockTagSpartan.TimeHistory, 1,
                    Block(T, TimeHistoryMetricFlags.Leq, 0, Enumerable.Range(0, 4).Select(i => new ushort[] { 8000, 0 }).ToArray()))
            };

            SpartanRecord rec = SpartanFile.Translate(SpartanFile.Write(sections), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            // Only the two notes stamped two seconds after the start fall inside the history; they
            // become a single marker, and the later note and the undated one produce none.
            MarkerInfo marker = Assert.Single(rec.MetaRec.MarkersBlock.Markers);
            // The merged texts are joined with a comma and a space in note order, with the caret
            // removed.
            Assert.Equal("Car pass, Horn", marker.Content);
            Assert.Equal((T + 2) * 1000UL, marker.UnixTimeStampMs);
            Assert.Equal(T + 2, marker.UnixTimeStamp);
            Assert.Equal(NoLocalize.TimeHistory, marker.Worksheet);
            // All caret notes, matched or not, are left out of Note; the plain remark stays,
            // followed by a newline.
            Assert.Equal("Plain remark" + Environment.NewLine, rec.Note);
        }

        [Fact]
        public void SplitSummaryNoteAddsMarkerFormOnA730Only()
        {
            // The note mixes a \r\n and a \n line ending and ends with a newline.
            const string note = "[2024-03-05 10:00:02] View\r\nPlain\n";

            // On a 730 both lines are kept, the trailing newline yields no empty line, and a caret
            // copy of the time-stamped line is appended at the end.
            Assert.Equal(new[] { "[2024-03-05 10:00:02] View", "Plain", "[2024-03-05 10:00:02] ^View" },
                SpartanRecordParser.SplitSummaryNote(note, "Spartan 730".GetMeterTypeFromModel()));
            // On an 821 the same note splits into its two lines and no marker form is added.
            Assert.Equal(new[] { "[2024-03-05 10:00:02] View", "Plain" },
                SpartanRecordParser.SplitSummaryNote(note, "Spartan 821".GetMeterTypeFromModel()));
        }
    }
}
