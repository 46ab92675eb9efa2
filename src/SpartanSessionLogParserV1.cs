using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// Parses the session log block: file header, block header, payload, footer, then deserializes
    /// entries until the payload is used up.
    /// </summary>
    [FileSection(Section = SpartanFileBlock.SessionLog)]
    [FileVersion(Version = SpartanFileBlockVersion.V1)]
    public class SpartanSessionLogParserV1 : SpartanRecordParser
    {
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry,         ISpartanRecord record)
        {
            var retval = ParseResult.Success;

            // VALIDATE PARAMS
            var dosRecord = record as SpartanRecord;
            // A non-record or empty manifest entry is skipped and still reported as Success,
            // unlike the other parsers which return NoResult.
            if (dosRecord == null || manifestEntry.length <= 0)
                return retval;

            // SEEK TO START OF THE BLOCK
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

            // VERIFY FILE IS THE CORRECT TYPE
            var fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
            // The start tag checked later must equal this file tag, not a separate block value.
            const int SPID_SLOGFILE_V0 = 730000009;
            const int SPID_BLOCK_END = -729999991;
            if (!fileInfoHeader.name.StartsWith("SLOG") || fileInfoHeader.tag != SPID_SLOGFILE_V0)
            {
                retval = ParseResult.BadFileHeader;
                return retval;
            }

            // BEGIN PARSING DATA - INSTANTIATE SESSION LOG COLLECTION
            dosRecord.SessionLog = new List<SessionLogEntry_t>();

            // VERIFY BLOCK HEADER
            var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
            if (!VerifyBlockHeader(blockHeader, dosRecord, BlockTagSpartan.SessionLog))
            {
                retval = ParseResult.ParseError;
                return retval;
            }

            // determine the length of the data we need to read, based on the manifest entry and the limits.
            var totalLength = manifestEntry.length - FileHeaderSize - BlockFooterSize - BlockHeaderSize;
            // A negative size or one running past the stream end stops parsing before the
            // allocation.
            if (totalLength < 0 || totalLength > source.Length - source.Position)
            {
                retval = ParseResult.ParseError;
                return retval;
            }

            // READ ENTIRE BLOCK INTO MEMORY
            var data = new byte[totalLength];
            // The return count of Read is not checked, so a short read leaves trailing zero bytes
            // in the payload.
            source.Read(data, 0, data.Length);

            // READ BLOCK FOOTER
            var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

            // VERIFY CRC
            var crc = Crc.Crc16(0, data);

            // Checked after the footer read, so the stream is already past the block when this
            // returns.
            if (blockHeader.starttag != SPID_SLOGFILE_V0)
            {
                retval = ParseResult.ParseError;
                return retval;
            }

            // REWIND 
            if (crc != blockFooter.crc || blockHeader.starttag != SPID_SLOGFILE_V0 || blockFooter.endtag != SPID_BLOCK_END)
            {
                // rewind back before we searched for file header
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // read in the entire block and ignore the CRCs as they match neither.
                data = new byte[totalLength + BlockFooterSize];
                // Skips the two headers again from the block start; the retry buffer also takes in
                // the footer bytes as payload.
                source.Seek(FileHeaderSize + BlockHeaderSize, SeekOrigin.Current);
                source.Read(data, 0, data.Length);
            }

            using (var stream = new MemoryStream(data))
            {
                // Entries are read back to back until the buffer is used up; each Deserialize call
                // has to advance the stream or this never ends.
                while (stream.Position < stream.Length)
                {
                    dosRecord.SessionLog.Add(SessionLogEntry_t.Deserialize(stream));
                }
            }

            return retval;
        }

    }
}
