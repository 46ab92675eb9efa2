/*
 * Reads back-to-back sound-record sections from the manifest offset for as long as each file info
 * header's name starts with "SREC" and its tag is 730000008. For each section, the block header is
 * verified and the payload range is wrapped in a SubStream for a new SpartanSoundRecord. The block
 * footer's end tag then decides whether that record is kept. A section with a bad header adds a
 * null entry and asks PanicInTheParser to relocate the stream.
 */
using System;
using System.IO;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    [FileSection(Section = SpartanFileBlock.SoundRecord)]
    [FileVersion(Version = SpartanFileBlockVersion.V1)]
    public class SpartanSoundRecordParserV1 : SpartanRecordParser
    {
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // NoResult is returned unchanged when the bytes at the start offset are not an "SREC"
            // file header.
            var retval = ParseResult.NoResult;

            // VALIDATE PARAMS
            var dosRecord = record as SpartanRecord;
            if (dosRecord == null || manifestEntry.length <= 0)
                return retval;

            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

            // Each next file header is read from wherever the previous section left the stream, so
            // sections are expected to follow one another directly.
            for (var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>(); fileHeader.name.StartsWith("SREC") && fileHeader.tag == 730000008; fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>())
            {
                #region Sound Record Block Parser

                var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                if (VerifyBlockHeader(blockHeader, dosRecord, BlockTagSpartan.SoundRecord))
                {
                    var sectionStart = source.Position;
                    long dataLength = blockHeader.length;
                    var subStream = new SubStream(source, sectionStart, dataLength);

                    // Jumps over the payload to the footer; no CRC is computed for sound data
                    // here.
                    source.Seek(sectionStart + dataLength, SeekOrigin.Begin);
                    var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                    if (blockFooter.endtag == -729999992)
                    {
                        dosRecord.SoundRecords.Add(
                            new SpartanSoundRecord(subStream));
                        // Success only replaces NoResult, so once a section fails the result stays
                        // ParseError even when later sections pass.
                        if (retval == ParseResult.NoResult)
                            retval = ParseResult.Success;
                    }
                    else
                    {
                        retval = ParseResult.ParseError;
                    }
                }
                else //bad header
                {
                    // The null keeps one SoundRecords slot for every section read, good or bad.
                    dosRecord.SoundRecords.Add(null);
                    if (PanicInTheParser((int)source.Position, SpartanFileBlock.SoundRecord, source, ref manifestEntry))
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    retval = ParseResult.ParseError;
                }

                #endregion
            }

            return retval;
        }
    }
}
