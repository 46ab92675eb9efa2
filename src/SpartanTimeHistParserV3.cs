/*
 * Reads version 3 time history blocks from a Spartan data file into the record's list of entries.
 * It first checks for a file info header at the manifest offset, falling back to a bare block
 * header with a warning note, and then walks CRC-checked blocks. Each payload begins with an
 * overhead struct giving the start timestamp, period, record count and enabled metric flags. From
 * these it derives a fixed record size and a metric mapping, then deserializes each record with a
 * timestamp computed from its index. Runs of consecutive non-stable entries are collapsed to their
 * first entry, even across block boundaries.
 */
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Exceptions;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Translate;
using BrireTo.SDK.LDCommonStd.Units;
using BrireTo.SDK.LDCommonStd.X20;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.LDTranslatorStd.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrireTo.SDK.LDTranslatorStd
{
    [FileVersion(Version = SpartanFileBlockVersion.V3)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    public class SpartanTimeHistParserV3 : SpartanRecordParser
    {
        /// <summary>
        /// Passed to the metric mapping so the mapping is built for the V3 layout.
        /// </summary>
        private SpartanFileBlockVersion _fileVersion = SpartanFileBlockVersion.V3;

        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Starts as NoResult, so it stays NoResult when the record has the wrong type, the
            // section is empty, no valid header is found, or no block is decoded.
            ParseResult parseResult = ParseResult.NoResult;

            if (record is SpartanRecord dataRec)
            {
                if (manifestEntry.length > 0)
                {
                    bool foundValidFileHeader = false;

                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    long startPos = source.Position;

                    // Both structs are read from the same offset so the section can be checked
                    // first for a file info header and, failing that, for a bare block header.
                    BlockHeaderSpartan_t blockHeaderStruct = source.ReadStruct<BlockHeaderSpartan_t>();
                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    FileInfoHeaderSpartan_t fileInfoHeaderStruct = source.ReadStruct<FileInfoHeaderSpartan_t>();

                    if (fileInfoHeaderStruct.name != null && fileInfoHeaderStruct.name.StartsWith("TIMEHIST") &&
                        fileInfoHeaderStruct.tag == 730000007)
                    {
                        foundValidFileHeader = true;
                    }
                    else if (VerifyBlockHeader(blockHeaderStruct, dataRec, BlockTagSpartan.TimeHistory))
                    {
                        foundValidFileHeader = true;
                        dataRec.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER,
                            BlockTagSpartan.TimeHistory.GetLocalizedDisplayString() + " File Header",
                            ((BlockTagSpartan)(blockHeaderStruct.starttag - TagStart))
                            .GetLocalizedDisplayString() + " Block Header"));
                        // Rewinds so the loop below reads this block header again as its first
                        // block; in the file info header case the stream is left just past that
                        // header.
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }

                    if (foundValidFileHeader)
                    {
                        // On 730-type meters the period stored in each block is replaced by the
                        // record's own period setting.
                        bool utilizePeriodEnum = dataRec.Model.GetMeterTypeFromModel().Is730();

                        // Create a list to store time history entries
                        dataRec.TimeHistory = new List<TimeHistoryEntry_t>();

                        dataRec.UsesTimeHistoryPeriodEnum = utilizePeriodEnum;
                        // Cleared here and set from each decoded block, so it stays null when no
                        // block passes its checks.
                        dataRec.ThPeriod = null;

                        // Declared outside the block loop, so a run of non-stable entries that
                        // spans two blocks still keeps only its first entry.
                        bool foundNonStabEntry = false;
                        while ((source.Position < (startPos + manifestEntry.length)) && (source.Position < source.Length))
                        {
                            blockHeaderStruct = source.ReadStruct<BlockHeaderSpartan_t>();

                            if (VerifyBlockHeader(blockHeaderStruct, dataRec, BlockTagSpartan.TimeHistory) &&
                                (blockHeaderStruct.length >= 0) &&
                                (blockHeaderStruct.length <= (source.Length - source.Position)))
                            {

                                byte[] buffer = new byte[blockHeaderStruct.length];
                                source.Read(buffer, 0, blockHeaderStruct.length);

                                BlockFooterSpartan_t blockFooterStruct = source.ReadStruct<BlockFooterSpartan_t>();

                                ushort crc = Crc.Crc16(0, buffer);

                                if ((crc == blockFooterStruct.crc) && (blockHeaderStruct.starttag == 730000007) &&
                                    (blockFooterStruct.endtag == -729999993))
                                {
                                    //
                                    // Time History data is stored differently than other elements. We don't want to load
                                    // it all into memory so we'll read since a specific time history block as we
                                    // translate it.
                                    //
                                    MemoryStream thMemBlock = new MemoryStream(buffer);
                                    // The overhead struct at the start of each payload supplies
                                    // the timestamp, period, record count and metric flags used
                                    // below; the records follow it in the same memory stream.
                                    TimeHistoryBlockOverhead_t thBlockHeader = thMemBlock.ReadStruct<TimeHistoryBlockOverhead_t>();

                                    uint numRec = 0;
                                    uint startTime = thBlockHeader.blockTimeStamp;

                                    //
                                    // Calculate record size
                                    // Set size to include relative time as the first UInt16
                                    //
                                    int recordSize = 2;

                                    // Count the number of metrics are included as UInt16, List regular average metrics
                                    for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get() && i > 0; i <<= 1) 
                                    {
                                        // Each pass tests one single-bit value from 1 up to the
                                        // highest defined flag and adds 2 bytes per enabled flag;
                                        // the i > 0 test ends the loop if the shift overflows to
                                        // zero. For example, three plain metrics enabled give 2 +
                                        // 3 × 2 = 8 bytes per record.
                                        TimeHistoryMetricFlags flag = (TimeHistoryMetricFlags)i;
                                        if (thBlockHeader.metricEnabledFlags.HasFlag(flag))
                                        {
                                            recordSize += 2;
                                        }
                                    }

                                    // If we are required to convert the ThOctave metric, calculate the size of the converted metric
                                    if (thBlockHeader.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ThOctave))
                                    {
                                        recordSize -= 2; // remove 1 x 16bit metric (actual)
                                        recordSize += (2 * SpartanConstants.Num821OctaveBins); // add one 16bit value per bin
                                    }

                                    // If we are required to convert the ThThirdOct metric, calculate the size of the converted metric
                                    if (thBlockHeader.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ThThirdOct))
                                    {
                                        recordSize -= 2; // remove 1 x 16bit metric (actual)
                                        recordSize += (2 * SpartanConstants.Num821ThirdBins); // add one 16bit value per bin
                                    }

                                    // The stored flags drop the bits in 0x2100, while the full
                                    // flag set is still used for the mapping and for deserializing
                                    // each entry.
                                    dataRec.TimeHistoryMetricFlags = thBlockHeader.metricEnabledFlags &
                                                                     ~(TimeHistoryMetricFlags)0x2100;

                                    if (utilizePeriodEnum)
                                    {
                                        thBlockHeader.period = (short)dataRec.GetTimeHistoryPeriod();
                                    }

                                    // A period of 0 is treated as 1 second so that neither the
                                    // timestamp step nor the modulo below ever uses zero.
                                    uint thSeconds = (uint)((thBlockHeader.period != 0) ? thBlockHeader.period : 1);
                                    dataRec.ThPeriod = thSeconds;

                                    // Built only once, from the first decoded block's flags and
                                    // the sign of its period; later blocks reuse that mapping even
                                    // if their flags differ.
                                    if (dataRec.MetricMetaMapping == null)
                                    {
                                        dataRec.MetricMetaMapping =
                                            TimeHistoryEntry_t.MapMetricData(thBlockHeader.metricEnabledFlags,
                                                TimeHistoryMetricFlags_B2.None, TimeHistoryMetricFlags_B3.None,
                                                TimeHistoryMetricFlags_B4.None, thBlockHeader.period < 0, _fileVersion);
                                    }

                                    // numRec is post-incremented in the test, so it counts from 1
                                    // inside the body, and the loop ends after numRecords entries
                                    // or when the payload runs out. With a start of 1000 and a
                                    // period of 60, the records get timestamps 1000, 1060, 1120
                                    // and so on.
                                    while ((thMemBlock.Position < thMemBlock.Length) && (numRec++ < thBlockHeader.numRecords))
                                    {
                                        TimeHistoryEntry_t thEntry = TimeHistoryEntry_t.Deserialize_v3(startTime + (thSeconds * (numRec - 1)),
                                            thMemBlock, dataRec.MetricMetaMapping, thBlockHeader.metricEnabledFlags, recordSize);
                                        // After the first record, the start time is aligned down
                                        // to a multiple of the period: with a start of 1005 and a
                                        // period of 10, the first record gets 1005 and the second
                                        // 1000 + 10 × 1 = 1010.
                                        if ((startTime % thSeconds) != 0)
                                        {
                                            startTime -= (startTime % thSeconds);
                                        }

                                        // Only the first of several consecutive non-stable entries
                                        // is kept; a stable entry is always kept and ends the run.
                                        // For the sequence stable, non-stable, non-stable, stable,
                                        // three entries are stored.
                                        if (thEntry.Flags.HasFlag(TimeHistoryFlags.NonStab))
                                        {
                                            if (!foundNonStabEntry)
                                            {
                                                foundNonStabEntry = true;
                                                dataRec.TimeHistory.Add(thEntry);
                                            }
                                        }
                                        else
                                        {
                                            foundNonStabEntry = false;
                                            dataRec.TimeHistory.Add(thEntry);
                                        }
                                    }

                                    // The result is set per block, so the value returned reflects
                                    // whichever block last set it, success or error.
                                    if ((thMemBlock.Length > 0) && (thMemBlock.Position <= thMemBlock.Length))
                                    {
                                        parseResult = ParseResult.Success;
                                    }

                                }
                                else
                                {
                                    // Error in data integrity
                                    parseResult = ParseResult.ParseError;
                                    // A CRC or tag mismatch also leaves a localized note naming
                                    // the time history section, and the loop continues from just
                                    // past the footer.
                                    dataRec.Notes.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION,
                                        BlockTagSpartan.TimeHistory.GetLocalizedDisplayString()));
                                }
                            }
                            else
                            {
                                // Recovery is handed to PanicInTheParser, which receives
                                // manifestEntry by reference. When it returns false the loop
                                // stops; otherwise reading resumes at the entry's start offset as
                                // it stands after that call.
                                parseResult = ParseResult.ParseError;

                                // Error in block header
                                if (!PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
                                {
                                    break;
                                }

                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            }
                        }
                    }
                }
            }

            return parseResult;
        }
    }
}
