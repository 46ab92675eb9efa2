/*
 * Drives the Spartan translator through failure and recovery paths and checks the reply code,
 * message and notes it returns. OverallAndNotes builds a file with an overall section and a notes
 * section. Patch rewrites the manifest at the front of that file and, by default, recomputes the
 * manifest CRC so that only the intended change is seen. The cases cover a missing file, corrupt
 * or wrong manifests, a file locked by another stream, section offsets that point to the wrong
 * place, translating a single block, a section version with no parser, and blocks with a wrong tag
 * or an empty body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Services;
using BrireTo.SDK.LDStrings.Properties;
using Xunit;

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    public class TranslateReplyTests
    {
        /// <summary>
        /// Manifest entries start after the block header and the file info header, so this is where
        /// the manifest CRC range begins.
        /// </summary>
        private static readonly int EntriesOffset = Marshal.SizeOf<BlockHeaderSpartan_t>() + Marshal.SizeOf<FileInfoHeaderSpartan_t>();

        /// <summary>
        /// The notes argument lets a test swap in a malformed notes section while keeping the valid
        /// overall data.
        /// </summary>
        private static byte[] OverallAndNotes(byte[] notes = null)
        {
            return SpartanFile.Build(new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.OverallData] = SpartanFile.OverallV8(),
                [SpartanFileBlock.Notes] = notes ?? SpartanFile.Notes("Only note")
            });
        }

        /// <summary>
        /// Changes the file's manifest and, unless told otherwise, gives it the CRC of its new entries.
        /// </summary>
        private static byte[] Patch(byte[] file, Func<ManifestBlockSpartan_t, ManifestBlockSpartan_t> change, bool fixCrc = true)
        {
            // The manifest is read from offset 0 of the file, changed, and later written back to
            // the same place.
            ManifestBlockSpartan_t manifest = change(file.ByteArrayToStruct<ManifestBlockSpartan_t>());
            if (fixCrc)
            {
                byte[] bytes = SpartanFile.Bytes(manifest);
                // The CRC-16, seeded with 0, covers six manifest entries from EntriesOffset of the
                // changed manifest, so any offsets altered by change are included.
                manifest.blockFooter.crc = Crc.Crc16(0, bytes, EntriesOffset, 6 * Marshal.SizeOf<ManifestEntrySpartan_t>());
            }
            // Copying in place overwrites only the manifest bytes; the sections after it are left
            // as built.
            SpartanFile.Bytes(manifest).CopyTo(file, 0);
            return file;
        }

        [Fact]
        public void MissingFileGivesFileNotFound()
        {
            // A fresh GUID name in the temp folder makes sure the path does not exist.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ld7");
            var result = new SpartanTranslator().TranslateFileComplete(path);

            Assert.Equal(ServiceResponse.FileNotFound, result.Item1.Response);
            Assert.Equal($"Error: Input file [{path}] does not exist", result.Item1.Message);
            // Even on failure, the second item holds a record list that is empty rather than null.
            Assert.Empty(result.Item2.RecordList);
        }

        [Fact]
        public void BadManifestGivesFatalParseError()
        {
            // These are four broken manifests: a flipped CRC bit left unrepaired, a wrong start
            // tag, an unsupported version 3 with a valid CRC, and twenty zero bytes in place of a
            // file.
            byte[][] files =
            {
                Patch(OverallAndNotes(), m => { m.blockFooter.crc ^= 1; return m; }, fixCrc: false),
                Patch(OverallAndNotes(), m => { m.blockHeader.starttag = 730000010; return m; }),
                Patch(OverallAndNotes(), m => { m.blockHeader.ver = 3; return m; }),
                new byte[20]
            };
            foreach (byte[] file in files)
            {
                // Each one gives no record at all and the fatal reply, with the message for errors
                // in critical sections.
                Assert.Null(SpartanFile.Translate(SpartanFile.Write(file), out ServiceReply reply));
                Assert.Equal(ServiceResponse.FatalParseError, reply.Response);
                Assert.Equal("Translate file: [run.ld7]: Fail - error(s) in critical section(s).", reply.Message);
            }
        }

        [Fact]
        public void FileHeldExclusivelyGivesOpenFailure()
        {
            string path = SpartanFile.Write(OverallAndNotes());
            // Holding the file open with FileShare.None makes the translator's own open fail for
            // as long as the using block lasts.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Null(SpartanFile.Translate(path, out ServiceReply reply));
                Assert.Equal(ServiceResponse.OpenFailure, reply.Response);
                Assert.Equal($"Error: Unable to open file: [{path}]. File may be in use by another process.", reply.Message);
            }
        }

        [Fact]
        public void FallbackSearchFindsMisplacedSections()
        {
            // The overall start moves 3 bytes forward and the notes start 5 bytes back, both with
            // a repaired CRC, so only the offsets are wrong.
            byte[] shifted = Patch(OverallAndNotes(), m =>
            {
                m.overallManifestEntry.startOffset += 3;
                m.notesManifestEntry.startOffset -= 5;
                return m;
            });
            SpartanRecord rec = SpartanFile.Translate(SpartanFile.Write(shifted), out ServiceReply reply);
            // Both sections are still found and read, giving ParseSuccess with the model and note
            // intact.
            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal("Spartan 730", rec.Model);
            Assert.Equal(new[] { "Only note" }, rec.Notes);

            // The search starts one byte into the overall section and reads 1024-byte chunks, so
            // the notes tag lies 4 bytes into its third chunk.
            byte[] overall = SpartanFile.OverallV8();
            // Zero-padding the overall data to 2040 bytes fixes where the notes tag falls among
            // the 1024-byte search chunks; the notes offset is then moved 5 bytes back so the
            // search has to find it.
            byte[] onEdge = Patch(SpartanFile.Build(new Dictionary<SpartanFileBlock, byte[]>
            {
                [SpartanFileBlock.OverallData] = SpartanFile.Concat(overall, new byte[2040 - overall.Length]),
                [SpartanFileBlock.Notes] = SpartanFile.Notes("First", "Second")
            }), m => { m.notesManifestEntry.startOffset -= 5; return m; });
            rec = SpartanFile.Translate(SpartanFile.Write(onEdge), out reply);
            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            Assert.Equal(new[] { "First", "Second" }, rec.Notes);

            // The time history entry becomes a copy of the notes entry with only its tag changed,
            // so it points at the notes data rather than a time history.
            byte[] missing = Patch(OverallAndNotes(), m =>
            {
                m.timeHistManifestEntry = m.notesManifestEntry;
                m.timeHistManifestEntry.tag = (int)SpartanFileBlock.TimeHistory;
                return m;
            });
            rec = SpartanFile.Translate(SpartanFile.Write(missing), out reply);
            // That data cannot be read as time history, so the reply is ParseError, yet the
            // overall data is still translated.
            Assert.Equal(ServiceResponse.ParseError, reply.Response);
            Assert.Equal("Spartan 730", rec.Model);
        }

        [Fact]
        public void TranslatesOnlySelectedBlock()
        {
            // Passing SpartanFileBlock.Notes limits translation to the notes section.
            SpartanRecord rec = SpartanFile.Translate(SpartanFile.Write(OverallAndNotes()), out ServiceReply reply, SpartanFileBlock.Notes);

            Assert.Equal(ServiceResponse.ParseSuccess, reply.Response);
            // Model stays null because the overall section is not translated.
            Assert.Null(rec.Model);
            Assert.Equal(new[] { "Only note" }, rec.Notes);
        }

        [Fact]
        public void SectionVersionWithoutParserGivesParseError()
        {
            // This is a notes section declared as version 5 that holds one valid one-byte note
            // block.
            byte[] notesV5 = SpartanFile.Section("NOTE", BlockTagSpartan.Note, 5, SpartanFile.Block(BlockTagSpartan.Note, 1, new byte[] { 65 }));
            SpartanRecord rec = SpartanFile.Translate(SpartanFile.Write(OverallAndNotes(notesV5)), out ServiceReply reply);

            Assert.Equal(ServiceResponse.ParseError, reply.Response);
            // The failure shows up as the could-not-parse note on the record, which is still
            // returned.
            Assert.Contains(Resources.GIDS_COULD_NOT_PARSE, rec.Notes);
        }

        [Fact]
        public void BadBlockHeadersAddNotes()
        {
            // Maps each bad block tag to its expected note: a Measurement History block inside the
            // notes section gives the bad-header note naming both, and a Note block with no body
            // gives the bad-length note.
            var expected = new Dictionary<BlockTagSpartan, string>
            {
                [BlockTagSpartan.MeasurementHistory] = string.Format(Resources.GIDS_ERROR_BAD_HEADER, "Note", "Measurement History"),
                [BlockTagSpartan.Note] = string.Format(Resources.GIDS_ERROR_BAD_LENGTH, "Note")
            };
            foreach (var badBlock in expected)
            {
                // The Note case gets an empty body so it fails the length check; the other case
                // gets two bytes so that only its tag is wrong.
                byte[] body = badBlock.Key == BlockTagSpartan.Note ? new byte[0] : new byte[] { 65, 66 };
                byte[] notes = SpartanFile.Section("NOTE", BlockTagSpartan.Note, 1, SpartanFile.Block(badBlock.Key, 1, body));
                SpartanRecord rec = SpartanFile.Translate(SpartanFile.Write(OverallAndNotes(notes)), out ServiceReply reply);

                Assert.Equal(ServiceResponse.ParseError, reply.Response);
                Assert.Contains(badBlock.Value, rec.Notes);
            }
        }
    }
}
