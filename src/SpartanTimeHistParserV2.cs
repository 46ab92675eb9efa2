/*
 * Parses a version-2 time-history section with the same steps as the version-1 parser: the
 * file-or-block header check, CRC-checked blocks and continuation filtering. The difference is
 * timing. Each block carries a period code, and GetSecondsFromPeriodEnum turns it into seconds.
 * Entries are spaced by that period, and timestamps after a block's first entry are snapped to a
 * multiple of it. Each entry is decoded with the mapping built from the first block plus the
 * current block's own enabled-metric flags.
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
    [FileVersion(Version = SpartanFileBlockVersion.V2)]
    public class SpartanTimeHistParserV2 : SpartanRecordParser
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
            if (fileHeader.name != null && fileHeader.name.StartsWith("TIMEHIST") && fileHeader.tag == 730000007)
            {
                // The stream now sits after the file header, so the loop's first read is the block
                // header that follows it.
                hasHeader = true;
            }
            // OLD FORMAT SENDS BLOCK HEADER BUT NO FILE HEADER
            else if (VerifyBlockHeader(blockHeader, dosRecord, BlockTagSpartan.TimeHistory))
            {
                hasHeader = true;
                // Note that header is missing
                dosRecord.Notes.Add(
                    String.Format(Resources.GIDS_ERROR_BAD_HEADER,
                    BlockTagSpartan.TimeHistory.GetLocalizedDisplayString() + " File Header",
                    ((BlockTagSpartan)(blockHeader.starttag - TagStart)).GetLocalizedDisplayString() + " Block Header"));
                // reset the stream back to the beginning of the block
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            }

            // only want to proceed if either header exists.
            if (hasHeader)
            {
                // INSTANTIATE N-TIMEHISTORY COLLECTION
                dosRecord.TimeHistory = new List<TimeHistoryEntry_t>();

                // Kept across blocks so that a continuation run spanning a block boundary still
                // collapses to one entry.
                var continuationMask = false;
                // blockStart is fixed, but manifestEntry.length may be changed by PanicInTheParser
                // through its ref parameter.
                while (source.Position < blockStart + manifestEntry.length)
                {
                    blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                    if (VerifyBlockHeader(blockHeader, dosRecord, BlockTagSpartan.TimeHistory) &&
                        blockHeader.length >= 0 && blockHeader.length <= source.Length - source.Position)
                    {
                        // The length test above keeps this buffer within the bytes remaining in
                        // the source.
                        var data = new byte[blockHeader.length];
                        source.Read(data, 0, blockHeader.length);
                        var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
                        // Requires a CRC-16 seeded with 0 over the payload to match the footer,
                        // plus the time-history start and end tags.
                        if (Crc.Crc16(0, data) == blockFooter.crc &&
                            blockHeader.starttag == 730000007 &&
                            blockFooter.endtag == -729999993)
                        {
                            var memStream = new MemoryStream(data);

                            var thBlock = memStream.ReadStruct<TimeHistoryBlockOverhead_t>();
                            uint recordCount = 0;
                            // A working copy, so it can be aligned below while thBlock keeps the
                            // raw block time.
                            uint timestamp = thBlock.blockTimeStamp;

                            // This only happens the first time. It defines the basis for displaying the data
                            if (dosRecord.MetricMetaMapping == null)
                            {
                                // Built once from the first accepted block; later blocks reuse it
                                // and pass their own flags to Deserialize_v2 instead.
                                dosRecord.MetricMetaMapping =
                                    TimeHistoryEntry_t.MapMetricData(thBlock.metricEnabledFlags,
                                        0,
                                        0,
                                        0,
                                        false, SpartanFileBlockVersion.V2);
                            }

                            // Postfix increment makes recordCount - 1 the zero-based entry index;
                            // a payload shorter than numRecords entries ends the loop early.
                            while (memStream.Position < memStream.Length && (recordCount++) < thBlock.numRecords)
                            {
                                // Recomputed for each entry, although thBlock.period does not
                                // change within the block.
                                var period = GetSecondsFromPeriodEnum(thBlock.period);
                                // With blockTimeStamp 1007 and period 5, the first entry gets 1007
                                // and timestamp is then aligned to 1005, so the next entries get
                                // 1010 and 1015.
                                var th = TimeHistoryEntry_t.Deserialize_v2(timestamp + (period * (recordCount - 1)), memStream, record.MetricMetaMapping, thBlock.metricEnabledFlags);
                                // Both values are overwritten for every entry, so the last block
                                // parsed decides them.
                                dosRecord.TimeHistoryMetricFlags = (thBlock.metricEnabledFlags & ~TimeHistoryMetricFlags.CurrentRecordingStatus);
                                dosRecord.ThPeriod = period;
                                // GetSecondsFromPeriodEnum never returns 0, so this modulo cannot
                                // divide by zero. Alignment comes after the first entry's time is
                                // computed, so only that entry can fall off the period grid.
                                if (timestamp % period != 0)
                                {
                                    timestamp -= timestamp % period;
                                }
                                // Keeps only the first entry of consecutive entries flagged as a
                                // continuation; a normal entry ends the run.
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
                                // Assigned outright, so a later good block replaces an earlier
                                // ParseError.
                                retval = ParseResult.Success;
                            }
                        }
                        else
                        {
                            // This is a one shot failure, we didn't CRC somewhere internal
                            // but it might be able to limp along
                            retval = ParseResult.ParseError;
                            // The stream is already past this block's footer, so the next pass
                            // reads the following block header.
                            dosRecord.Notes.Add(String.Format(Resources.GIDS_ERROR_IN_SECTION,
                                BlockTagSpartan.TimeHistory.GetLocalizedDisplayString()));
                        }
                    }
                    else
                    {
                        // This is more of a halting error, if we're this lost
                        // there probably isn't any more block data in this stream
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

        /// <summary>
        /// Maps the stored period code to 5, 15, 30 or 60 seconds. The one-second code and any
        /// value outside the enum give 1, so the result is never zero.
        /// </summary>
        private uint GetSecondsFromPeriodEnum(short periodEnum)
        {
            var retval = 1u;

            switch ((DosTimeHistPeriod_t)periodEnum)
            {
                case DosTimeHistPeriod_t.TIMEHIST_PERIOD_5_SECS:
                    retval = 5;
                    break;
                case DosTimeHistPeriod_t.TIMEHIST_PERIOD_15_SECS:
                    retval = 15;
                    break;
                case DosTimeHistPeriod_t.TIMEHIST_PERIOD_30_SECS:
                    retval = 30;
                    break;
                case DosTimeHistPeriod_t.TIMEHIST_PERIOD_60_SECS:
                    retval = 60;
                    break;
                // Safety Belt    
                case DosTimeHistPeriod_t.TIMEHIST_PERIOD_1_SEC:
                default:
                    break;

            }

            return retval;
        }

    }
}
