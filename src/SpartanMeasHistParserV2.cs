/*
 * Reads the measurement-history section of a Spartan binary file into SpartanInterval objects on a
 * SpartanRecord. Parse seeks to the manifest offset, checks the section's file tag, and then walks
 * records until the manifest length is used up. Each record is a header, a run of tagged
 * sub-blocks and a footer. MeasAnyData sub-blocks go through ParseMeasHistAnyData, which checks
 * their header, CRC and end tag and hands back the updated record struct. A record becomes an
 * interval only when its last checked state is good and its footer carries the measurement-history
 * end tag.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// These attributes bind this parser to the MeasurementHistory section at block version V2.
    /// </summary>
    [FileSectionAttribute(Section = SpartanFileBlock.MeasurementHistory), FileVersionAttribute(Version = SpartanFileBlockVersion.V2)]
    public class SpartanMeasHistParserV2 : SpartanRecordParser
    {
        /// <summary>
        /// Parses measurement history blocks in a binary file and adds their data to the given SpartanRecord.
        /// </summary>
        /// <param name="source">Open binary file containing the block.</param>
        /// <param name="blockVersion">Block version.</param>
        /// <param name="manifestEntry">Manifest entry for this record.</param>
        /// <param name="record">Record to add data to.</param>
        /// <returns>ParseResult.CriticalError if there was a file parsing error, ParseResult.PartialError if some of the records failed to parse, ParseResult.NoResult if there was no matching block for this parser in the file, ParseResult.Success if it finished parsing successfully.</returns>
        public override ParseResult Parse(System.IO.Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            // goodRecord carries over between records and sub-blocks. After the loop it holds the
            // state of the last record, which decides between Success and CriticalError.
            bool goodRecord = false;
            int badRecs = 0;
            
            // A zero-length manifest entry, or a record that is not a SpartanRecord, leaves the
            // result at NoResult without touching the stream.
            if (record is SpartanRecord rec && manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, System.IO.SeekOrigin.Begin);
                long measHistEndOffset = manifestEntry.startOffset + (long) manifestEntry.length;
                FileInfoHeaderSpartan_t fileInfo = source.ReadStruct<FileInfoHeaderSpartan_t>();
                int measHistFileTag = TagStart + (int) BlockTagSpartan.MeasurementHistory;
                int measHistEndTag = (int) BlockTagSpartan.MeasurementHistory + TagEnd;

                // A section whose first tag is not TagStart plus MeasurementHistory also yields
                // NoResult.
                if (fileInfo.tag == measHistFileTag)
                {
                    result = ParseResult.NoResult;

                    // The list is created only when missing, so intervals from this section are
                    // appended to any that rec already holds.
                    if (rec.Intervals == null)
                    {
                        rec.Intervals = new List<SpartanInterval>();
                    }

                    while (source.Position < measHistEndOffset)
                    {
                        long readStart = source.Position;
                        // This read is only a probe. If the position did not move, nothing was
                        // read and the loop ends. Otherwise the position is restored so the record
                        // can be read piece by piece below.
                        source.ReadStruct<MeasHistSpartan_t>();

                        long readEnd = source.Position;
                        if (readStart == readEnd) // end of file.
                        {
                            break;
                        }
                        source.Position = readStart;

                        MeasHistSpartan_t measRec = new MeasHistSpartan_t();
                        measRec.measRecordHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                        // A header that fails verification is not counted in badRecs. The outer
                        // loop continues from just after that header.
                        goodRecord = VerifyBlockHeader(measRec.measRecordHeader, rec, BlockTagSpartan.MeasurementHistory);

                        if (goodRecord)
                        {
                            long recordBegin = source.Position;
                            long recordEnd = recordBegin + measRec.measRecordHeader.length;

                            // Sub-blocks are read up to the length given in the record header,
                            // capped by the section end so that a large length cannot run past the
                            // manifest entry.
                            while (source.Position < Math.Min(recordEnd, measHistEndOffset))
                            {
                                readStart = source.Position;
                                BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                                if (readStart == source.Position)
                                {
                                    break;
                                }

                                // The tag is recovered by subtracting TagStart from the start tag,
                                // the inverse of how measHistFileTag is built. For tags other than
                                // MeasAnyData, nothing past their header is read.
                                BlockTagSpartan tag = (BlockTagSpartan) (blockHeader.starttag - TagStart);
                                switch (tag)
                                {
                                    case BlockTagSpartan.MeasAnyData:
                                        measRec.measAnyDataHeader = blockHeader;
                                        measRec.measAnyData = source.ReadStruct<MeasAnyDataSpartan_t>();
                                        (goodRecord, measRec) = ParseMeasHistAnyData(source, rec, measRec);
                                        break;
                                    default:
                                        break;
                                }

                                // goodRecord keeps its previous value when the sub-block is not
                                // MeasAnyData, so this counts failing passes of the inner loop
                                // rather than failing records.
                                if (!goodRecord)
                                {
                                    badRecs++;
                                }
                            }

                            // The footer is read wherever the inner loop stopped. It is also read
                            // when an inner read made no progress.
                            measRec.measRecordFooter = source.ReadStruct<BlockFooterSpartan_t>();
                            if (goodRecord && measRec.measRecordFooter.endtag == measHistEndTag)
                            {
                                SpartanInterval interval = new SpartanInterval();
                                interval.AssignPropertiesFromStruct(rec, measRec);
                                rec.Intervals.Add(interval);
                            }
                        }
                    }

                    // If any sub-block failed, the result is PartialError. If none failed, the
                    // result follows the last record: a record with a good header gives Success.
                    // If the last header failed verification, or no record was read at all, the
                    // result is CriticalError.
                    result = badRecs > 0 ? ParseResult.PartialError : goodRecord ? ParseResult.Success : ParseResult.CriticalError;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks one MeasAnyData sub-block whose header and payload the caller has already read.
        /// Returns the pass flag together with measRec, whose footer field this method fills in.
        /// </summary>
        private (bool, MeasHistSpartan_t) ParseMeasHistAnyData(System.IO.Stream source, SpartanRecord rec, MeasHistSpartan_t measRec)
        {
            bool goodRecord = false;

            if (VerifyBlockHeader(measRec.measAnyDataHeader, rec, BlockTagSpartan.MeasAnyData))
            {
                // The CRC16, seeded with 0, covers the first header.length bytes of the payload
                // struct after StructToByteArray converts it back to bytes, rather than the raw
                // bytes taken from the stream.
                byte[] measAnyDataBytes = LDConvert.StructToByteArray(measRec.measAnyData, 0);
                ushort measCrc = Crc.Crc16(0, measAnyDataBytes, 0, measRec.measAnyDataHeader.length);
                // The footer is read only when the header passes. On failure the stream stays just
                // after the payload.
                measRec.measAnyDataFooter = source.ReadStruct<BlockFooterSpartan_t>();
                goodRecord = measCrc == measRec.measAnyDataFooter.crc && measRec.measAnyDataFooter.endtag == (int) BlockTagSpartan.MeasAnyData + TagEnd;
            }

            return (goodRecord, measRec);
        }
    }
}
