/*
 * Fills the record's TimeHistory list from a version-1 time-history section. The section may open
 * with a "TIMEHIST" file info header or, in the older layout, directly with a time-history block
 * header. The bytes at the start offset are read both ways to tell which. Blocks are then read
 * until the manifest length is used up. Each block is CRC-checked and split into entries through a
 * metric mapping fixed by the first block, and a run of continuation entries is cut down to its
 * first entry. A corrupt block is noted and skipped, while an unreadable header hands recovery to
 * PanicInTheParser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    [FileVersion(Version = SpartanFileBlockVersion.V1)]
    public class SpartanTimeHistParserV1 : SpartanRecordParser
    {
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var retval = ParseResult.NoResult;
            // VALIDATE PARAMS
            var dosRecord = record as SpartanRecord;
            if (dosRecord == null || manifestEntry.length <= 0)
                return retval;

            var hasHeader = false;

            // SEEK TO START OF BLOCK
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

            // GET INITIAL BLOCK POSITION - used for verifying block size later
            var blockStart = source.Position;

            // READ BLOCK HEADER
            var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

            // RESET STREAM
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

            // READ FILE HEADER
            var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

            // NEW FORMAT SENDS FILE HEADER
            if (fileHeader.name.StartsWith("TIMEHIST") && fileHeader.tag == 730000007)
            {
                // The stream now sits just after the file header, so the first loop pass reads the
                // block header that follows it.
                hasHeader = true;
            }
            // OLD FORMAT SENDS BLOCK HEADER BUT NO FILE HEADER
            else if (VerifyBlockHeader(blockHeader, dosRecord, BlockTagSpartan.TimeHistory))
            {
                hasHeader = true;
                // Note that header is missing
                dosRecord.Notes.Add(
                    string.Format(Resources.GIDS_ERROR_BAD_HEADER,
                        BlockTagSpartan.TimeHistory.GetLocalizedDisplayString() + " File Header",
                        ((BlockTagSpartan)(blockHeader.starttag - TagStart))
                        .GetLocalizedDisplayString() +
                        " Block Header"));
                // Rewinds so the loop rereads the block header that was just verified.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            }

            // only want to proceed if either header exists.
            if (hasHeader)
            {
                // INSTANTIATE N-TIMEHISTORY COLLECTION
                dosRecord.TimeHistory = new List<TimeHistoryEntry_t>();

                // Declared outside the block loop, so a continuation run that spans two blocks
                // still counts as one run.
                var continuationMask = false;
                // blockStart stays at the original offset, while manifestEntry.length can change
                // when PanicInTheParser updates manifestEntry by reference.
                while (source.Position < blockStart + manifestEntry.length)
                {
                    blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                    // The length test keeps the buffer below within the bytes left in the source
                    // stream.
                    if (VerifyBlockHeader(blockHeader, dosRecord, BlockTagSpartan.TimeHistory) &&
                        blockHeader.length >= 0 && blockHeader.length <= source.Length - source.Position)
                    {
                        var data = new byte[blockHeader.length];
                        source.Read(data, 0, blockHeader.length);
                        var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
                        // A block is accepted only if a CRC-16 seeded with 0 over the payload
                        // equals the footer CRC and both start and end tags hold the time-history
                        // values.
                        if (Crc.Crc16(0, data) == blockFooter.crc && blockHeader.starttag == 730000007 && blockFooter.endtag == -729999993)
                        {
                            var memStream = new MemoryStream(data);

                            var thBlock = memStream.ReadStruct<TimeHistoryBlockOverhead_t>();

                            var recordCount = 0;

                            // This only happens the first time. It defines the basis for displaying the data
                            if (dosRecord.MetricMetaMapping == null)
                            {
                                dosRecord.MetricMetaMapping =
                                    TimeHistoryEntry_t.MapMetricData(thBlock.metricEnabledFlags,
                                        0,
                                        0,
                                        0,
                                        false, SpartanFileBlockVersion.V1);
                            }

                            // Clears the CurrentRecordingStatus bit; this is rewritten for every
                            // good block, so the last one decides it.
                            dosRecord.TimeHistoryMetricFlags = (thBlock.metricEnabledFlags & ~TimeHistoryMetricFlags.CurrentRecordingStatus);

                            // recordCount is incremented after the comparison, so inside the loop
                            // recordCount - 1 is the zero-based index. Parsing also stops early if
                            // the payload runs out before numRecords entries.
                            while (memStream.Position < memStream.Length && (recordCount++) < thBlock.numRecords)
                            {
                                // Entries are one second apart: with blockTimeStamp 1000 and three
                                // records the timestamps are 1000, 1001 and 1002.
                                var th = TimeHistoryEntry_t.Deserialize_v1(thBlock.blockTimeStamp + (uint)(recordCount - 1), memStream, dosRecord.MetricMetaMapping);
                                // Only the first entry of a consecutive continuation run is kept;
                                // for flags normal, cont, cont, normal, cont the kept entries are
                                // the first, second, fourth and fifth.
                                if (th.Flags.HasFlag(TimeHistoryFlags.ContinuationOfShotValidFlag))
                                {
                                    if (!continuationMask)
                                    {
                                        continuationMask = true;
                                        dosRecord.TimeHistory.Add(th);
                                    }
                                }
                                else
                                {
                                    continuationMask = false;
                                    dosRecord.TimeHistory.Add(th);
                                }
                            }

                            if (memStream.Length > 0 && memStream.Position <= memStream.Length)
                            {
                                // Success is assigned outright, so the result follows the last
                                // block processed rather than any earlier failure.
                                retval = ParseResult.Success;
                            }
                        }
                        else
                        {
                            // The stream is already past this block's footer, so the loop moves
                            // straight on to the next block header.
                            retval = ParseResult.ParseError;
                            dosRecord.Notes.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION,
                                BlockTagSpartan.TimeHistory.GetLocalizedDisplayString()));
                        }
                    }
                    else
                    {
                        // Without a valid header the block length is unknown; if PanicInTheParser
                        // finds no new start, parsing ends here.
                        retval = ParseResult.ParseError;
                        // if you are able to locate the next block, great, else - quit
                        if (PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
                            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        else
                            break;
                    }
                }
            }

            return retval;
        }
    }
}
