/*
 * Reads the notes section of a Spartan data file into a record. Starting at the manifest entry's
 * offset, it checks a file info header and then walks length-prefixed blocks. Each block is framed
 * by a header and a CRC-checked footer. Each payload is decoded as UTF-8 text and appended both to
 * the record's note list and to the general metadata note.
 */
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Exceptions;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Services;
using BrireTo.SDK.LDCommonStd.Translate;
using BrireTo.SDK.LDCommonStd.X20;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.LDTranslatorStd.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// The attributes pair this parser with version V1 of the Notes section.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.V1)]
    [FileSection(Section = SpartanFileBlock.Notes)]
    public class SpartanNoteParserV1 : SpartanRecordParser
    {
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Starts as Success, so the method returns Success with nothing added in three cases:
            // the record is of another type, the manifest entry is empty, or the file info header
            // fails its name and tag test.
            ParseResult parseResult = ParseResult.Success;

            if (record is SpartanRecord dataRec)
            {
                if (manifestEntry.length > 0)
                {
                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    int startPos = (int)source.Position;

                    FileInfoHeaderSpartan_t fileInfoHeaderStruct = source.ReadStruct<FileInfoHeaderSpartan_t>();

                    // Only a header whose name starts with NOTE and whose tag matches is parsed;
                    // otherwise the section is skipped without error.
                    if (fileInfoHeaderStruct.name.StartsWith("NOTE") && (fileInfoHeaderStruct.tag == 730000010))
                    {
                        // Stops at the end of the section given by the manifest length or at the
                        // end of the stream, whichever comes first; each pass consumes one header,
                        // one payload and one footer.
                        while ((source.Position < (startPos + manifestEntry.length)) && (source.Position < source.Length))
                        {
                            BlockHeaderSpartan_t blockHeaderStruct = source.ReadStruct<BlockHeaderSpartan_t>();

                            // The length checks keep the buffer size non-negative and no larger
                            // than what remains in the stream after the header.
                            if (VerifyBlockHeader(blockHeaderStruct, dataRec, BlockTagSpartan.Note) &&
                                (blockHeaderStruct.length >= 0) &&
                                (blockHeaderStruct.length <= (source.Length - source.Position)))
                            {

                                byte[] buffer = new byte[blockHeaderStruct.length];
                                source.Read(buffer, 0, blockHeaderStruct.length);

                                BlockFooterSpartan_t blockFooterStruct = source.ReadStruct<BlockFooterSpartan_t>();

                                // The CRC is computed over the payload only, seeded with 0, and
                                // must match the footer value along with both framing tags.
                                ushort crc = Crc.Crc16(0, buffer);

                                if ((crc == blockFooterStruct.crc) && (blockHeaderStruct.starttag == 730000010) &&
                                    (blockFooterStruct.endtag == -729999990))
                                {
                                    string notes = UTF8Encoding.UTF8.GetString(buffer);
                                    // Embedded NUL characters become spaces, and the two-character
                                    // text sequences backslash-r and backslash-n become real
                                    // carriage return and line feed characters.
                                    notes = notes.Replace('\0', ' ').Replace(@"\r", "\r").Replace(@"\n", "\n");

                                    dataRec.Notes.Add(notes);

                                    // Each note is also added to the general metadata note
                                    // followed by a newline; the first note starts that text
                                    // rather than appending to a null value.
                                    if (dataRec.MetaRec.GeneralBlock.GeneralInfo.Note != null)
                                    {
                                        dataRec.MetaRec.GeneralBlock.GeneralInfo.Note +=
                                            notes + System.Environment.NewLine;
                                    }
                                    else
                                    {
                                        dataRec.MetaRec.GeneralBlock.GeneralInfo.Note =
                                            notes + System.Environment.NewLine;
                                    }
                                }
                                else
                                {
                                    // Error in data integrity
                                    parseResult = ParseResult.ParseError;
                                }
                            }
                            else
                            {
                                // A rejected header marks the parse as failed, but the loop goes
                                // on reading the next header from the current position, so later
                                // valid blocks are still collected.
                                parseResult = ParseResult.ParseError;
                            }
                        }
                    }
                }
            }

            return parseResult;
        }
    }
}
