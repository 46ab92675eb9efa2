/*
 * Translates a Spartan-format stream into a SpartanRecord by finding each requested block and
 * handing it to a parser chosen by section and version. The static constructor builds that lookup
 * once by reflecting over this assembly for ISpartanRecordParser types marked with
 * FileVersionAttribute and FileSectionAttribute. Translate walks the manifest's section fields and
 * calls TranslateSection for each selected one. TranslateSection checks the header at the manifest
 * offset and falls back to PanicInTheParser's byte scan when the tag is not there. After parsing,
 * Translate fills derived fields, the post-calibration values and the meta record, then turns
 * dated marker lines in the note into time-history markers.
 */
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Utilities;
using BrireTo.SDK.LDStrings;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.LDTranslatorStd.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// Base for the block parsers. Registered instances live in the static dictionary and are
    /// shared across every Translate call, with one instance serving all versions listed on its
    /// type.
    /// </summary>
    public abstract class SpartanRecordParser : ISpartanRecordParser
    {
        /// <summary>
        /// A block's start tag is its BlockTagSpartan value plus TagStart, and its end tag is the
        /// value plus TagEnd. For a tag value of 2 these give 730000002 and -729999998.
        /// </summary>
        protected const int TagStart = 730000000;
        protected const int TagEnd = -730000000;
        /// <summary>
        /// PanicInTheParser compares this with its computed search tag. When the searched block's
        /// tag works out to this value, any hit is accepted whatever name precedes it.
        /// </summary>
        private const int IncrementalEndTag = 730000007;

        /// <summary>
        /// Maps a section, then a version, to the parser instance registered for it. It is filled
        /// by the static constructor and only read afterwards.
        /// </summary>
        private static Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, ISpartanRecordParser>> s_parsers;

        /// <summary>
        /// TranslateSection calls this after reading the header. It passes the stream positioned
        /// past those bytes, the version taken from the header and the manifest entry, whose
        /// startOffset the byte search may have moved. A NoResult return is turned into ParseError
        /// by the caller.
        /// </summary>
        public abstract ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifest,
                                 BrireTo.SDK.LDCommonStd.Interface.ISpartanRecord record);

        /// <summary>
        /// Holds the marshaled struct sizes set by the static constructor. TranslateSection reads
        /// the larger of the two header sizes to check a tag.
        /// </summary>
        public static int FileHeaderSize { get; set; }
        public static int BlockHeaderSize { get; set; }
        public static int BlockFooterSize { get; set; }

        /// <summary>
        /// A type is registered only if it has at least one FileVersionAttribute, and it then also
        /// needs a FileSectionAttribute. If a second parser claims the same section and version,
        /// Dictionary.Add throws and the type initializer fails.
        /// </summary>
        static SpartanRecordParser()
        {
            s_parsers = new Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, ISpartanRecordParser>>();

            Type parserInterfaceType = typeof(ISpartanRecordParser);
            var types = Assembly.GetExecutingAssembly().GetTypes().Where(t => parserInterfaceType.IsAssignableFrom(t));
            foreach (var type in types)
            {
                var fileVersionAttributes   = type.GetCustomAttributes<FileVersionAttribute>();
                FileSectionAttribute sectionAttribute = type.GetCustomAttribute<FileSectionAttribute>();
                if (fileVersionAttributes != null && fileVersionAttributes.Any())
                {
                    // The per-section dictionary is created the first time a section is seen, so
                    // several parser types can add versions to the same section.
                    if(s_parsers.ContainsKey(sectionAttribute.Section) == false) s_parsers.Add(sectionAttribute.Section, new Dictionary<SpartanFileBlockVersion, ISpartanRecordParser>());
                    if(s_parsers.TryGetValue(sectionAttribute.Section, out Dictionary<SpartanFileBlockVersion, ISpartanRecordParser> versionParserDictionary))
                    {
                        // One instance is created per type through its public parameterless
                        // constructor and stored under each of its versions.
                        ISpartanRecordParser parser = type.GetConstructor(Type.EmptyTypes)?.Invoke(null) as ISpartanRecordParser;
                        foreach (var versionAttribute in fileVersionAttributes)
                        {
                            versionParserDictionary.Add(versionAttribute.Version, parser);
                        }
                    }
                }

            }

            // Derives the sizes from the marshaled layouts of the three header and footer structs.
            if(FileHeaderSize == 0)
            {
                FileHeaderSize = Marshal.SizeOf<FileInfoHeaderSpartan_t>();
                BlockHeaderSize = Marshal.SizeOf<BlockHeaderSpartan_t>();
                BlockFooterSize = Marshal.SizeOf<BlockFooterSpartan_t>();
            }
        }
        /// <summary>
        /// Both checks always run, so a block with a bad length and a wrong tag gets two notes on
        /// the record.
        /// </summary>
        public virtual bool VerifyBlockHeader(BlockHeaderSpartan_t header, SpartanRecord rec, BlockTagSpartan tagType)
        {
            bool success = true;
            if (header.length <= 0)
            {
                rec.Notes.Add(String.Format(Resources.GIDS_ERROR_BAD_LENGTH, tagType.GetLocalizedDisplayString()));
                success = false;
            }
            // For a tag value of 3 the header must hold 730000003. The note names the tag actually
            // found by subtracting TagStart from the header's start tag.
            if (header.starttag != ((int)tagType + TagStart))
            {
                rec.Notes.Add(String.Format(Resources.GIDS_ERROR_BAD_HEADER, tagType.GetLocalizedDisplayString(), ((BlockTagSpartan)(header.starttag - TagStart)).GetLocalizedDisplayString()));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Converts a manifest tag to the equivalent block header tag
        /// </summary>
        /// <param name="manifestTag"></param>
        /// <returns></returns>
        public static BlockTagSpartan ManifestTagToBlockTag(SpartanFileBlock manifestTag)
        {
            // A section not listed below, including a combination of flags, maps to MeterSettings,
            // the same tag as OverallData.
            BlockTagSpartan retVal = BlockTagSpartan.MeterSettings;
            switch (manifestTag)
            {
                case SpartanFileBlock.OverallData:
                    retVal = BlockTagSpartan.MeterSettings; break;
                case SpartanFileBlock.SessionLog:
                    retVal = BlockTagSpartan.SessionLog; break;
                case SpartanFileBlock.Notes:
                    retVal = BlockTagSpartan.Note; break;
                case SpartanFileBlock.TimeHistory:
                    retVal = BlockTagSpartan.TimeHistory; break;
                case SpartanFileBlock.SoundRecord:
                    retVal = BlockTagSpartan.SoundRecord; break;
                case SpartanFileBlock.MeasurementHistory:
                    retVal = BlockTagSpartan.MeasurementHistory; break;
            }

            return retVal;
        }

        public static string ManifestTagToBlockName(SpartanFileBlock manifestTag)
        {
            // OverallData maps to an empty name, and so does any unlisted section.
            // PanicInTheParser takes the empty name as the cue to accept names ending in LD7.
            string name = string.Empty;
            switch (manifestTag)
            {
                case SpartanFileBlock.OverallData:
                    name = ""; break;
                case SpartanFileBlock.SessionLog:
                    name = "SLOG"; break;
                case SpartanFileBlock.Notes:
                    name = "NOTE"; break;
                case SpartanFileBlock.TimeHistory:
                    name = "TIMEHIST"; break;
                case SpartanFileBlock.SoundRecord:
                    name = "SREC"; break;
                case SpartanFileBlock.MeasurementHistory:
                    name = "Meas"; break;
            }

            return name;
        }

        /// <summary>
        /// Manually search for the requested block without use of the manifest
        /// </summary>
        /// <param name="offset">initial offset of the block or file</param>
        /// <param name="needle">the type of block to search for</param>
        /// <param name="source"></param>
        /// <param name="manifestEntry"></param>
        /// <returns></returns>
        protected static unsafe bool PanicInTheParser(int offset, SpartanFileBlock needle, Stream source, ref ManifestEntrySpartan_t manifestEntry)
        {
            // Scans the stream in 1024-byte chunks from offset, looking for the block's start tag
            // as a 4-byte integer. A hit counts only when the zero-terminated name in the
            // MaxDosFilenameLen bytes before it matches. On success startOffset moves to the start
            // of that name field; on failure the entry is left as it was.
            const int BUFLEN = 1024;
            byte[] buf = new byte[BUFLEN];
            // This is the same value a block header carries; for example, a BlockTagSpartan value
            // of 4 gives 730000004.
            int tag = (int)ManifestTagToBlockTag(needle) + TagStart;
            string name = ManifestTagToBlockName(needle);

            source.Seek(offset, SeekOrigin.Begin);

            bool found = false;
            while (found == false && source.Position < source.Length)
            {
                long currentPosition = source.Position;
                int nbytes = source.Read(buf, 0, buf.Length);

                fixed (byte* data = buf)
                {
                    // Scanning starts at MaxDosFilenameLen so a full name field always lies before
                    // a candidate tag. It stops where fewer than four bytes remain, leaving the
                    // last three positions to the next, overlapping chunk.
                    for (int i = SpartanConstants.MaxDosFilenameLen; i <= nbytes - sizeof(int) && !found; ++i)
                    {
                        //The DOS file name length should be checked before the tag or the start offset will be off
                        if (*(int*)(data + i) == tag)
                        {
                            // The name is read up to the first zero byte or MaxDosFilenameLen
                            // bytes, whichever comes first.
                            int nameStart = i - SpartanConstants.MaxDosFilenameLen;
                            int nameLen = 0;
                            while (nameLen < SpartanConstants.MaxDosFilenameLen && data[nameStart + nameLen] != 0)
                            {
                                ++nameLen;
                            }
                            string foundName = new string((sbyte*)(data + nameStart), 0, nameLen);
                            if(foundName.Length > SpartanConstants.MaxDosFilenameLen)
                            {
                                foundName = foundName.Substring(0, SpartanConstants.MaxDosFilenameLen);
                            }

                            // Matching against the block name is exact and case-sensitive. Only
                            // the summary, whose name is empty, accepts instead any name that ends
                            // in LD7 in any letter case.
                            if (foundName == name || (foundName.ToUpper().EndsWith("LD7") && name == ""))
                            {
                                // With the chunk read at stream position P and the tag found at
                                // index i, the entry points at P + i - MaxDosFilenameLen, the
                                // first byte of the name field.
                                manifestEntry.startOffset = (int)currentPosition + i - SpartanConstants.MaxDosFilenameLen;
                                found = true;
                            }

                            //this is for finding an incremental end tag
                            if (found == false && tag == IncrementalEndTag)
                            {
                                // Here the offset points at the tag itself, not at the name before
                                // it.
                                manifestEntry.startOffset = (int)(currentPosition + i);
                                found = true;
                            }
                        }
                    }
                }

                // The next chunk starts far enough back that a name and tag lying across the
                // edge of this one fit in it.
                if (!found && source.Position < source.Length)
                    source.Seek(-(SpartanConstants.MaxDosFilenameLen + sizeof(int) - 1), SeekOrigin.Current);
            }

            return found;
        }

        /// <summary>
        /// Returns NoResult for a record that is not a SpartanRecord. It also returns NoResult when
        /// no selected section produced a result, in which case the post-processing below is
        /// skipped.
        /// </summary>
        public static ParseResult Translate(Stream source, BrireTo.SDK.LDCommonStd.Interface.ISpartanRecord record, BrireTo.SDK.LDCommonStd.Core.ManifestBlockSpartan_t manifest, SpartanFileBlock blockSelection)
        {
            // Holds the start offset of the last block parsed successfully. The byte search for
            // the next section begins one byte after it, or at byte 1 before any success.
            int current = 0;
            ParseResult result = ParseResult.NoResult;
            bool isLegacySummaryParsed = false;
            if (record is SpartanRecord rec)
            {
                // Every manifest field tagged with FileSectionAttribute is a candidate section;
                // fields without the attribute are ignored.
                var toParse = manifest.GetType().GetFields()
                    .Select(field => (section: field.GetCustomAttribute<FileSectionAttribute>(), field: field))
                    .Where(t => t.section != null);

                foreach (var section in toParse)
                {
                    // blockSelection is a set of flags, so one call can translate several
                    // sections.
                    if (blockSelection.HasFlag(section.section.Section))
                    {
                        if(s_parsers.TryGetValue(section.section.Section, out var parsers))
                        {

                            ManifestEntrySpartan_t entry;
                            object sectionEntry = section.field.GetValue(manifest);
                            if (sectionEntry is ManifestEntrySpartan_t manifestEntry)
                            {
                                entry = manifestEntry;
                                // An entry of zero or negative length means the block is absent;
                                // it is skipped without changing the result.
                                if (entry.length > 0)
                                {
                                    // After a success, current takes the entry's start offset,
                                    // which TranslateSection may have moved to where the byte
                                    // search found the block.
                                    ParseResult sectionResult = TranslateSection(current + 1, source, rec, section, parsers, ref entry);
                                    if (sectionResult == ParseResult.Success) current = entry.startOffset;
                                    //Get the "worst" result from the parsing
                                    if (sectionResult > result) result = sectionResult;

                                    // A summary that parsed, even with errors, is enough to run
                                    // the post-processing below when another section did worse.
                                    if (section.section.Section == SpartanFileBlock.OverallData &&
                                      (sectionResult == ParseResult.Success || sectionResult == ParseResult.ParseError))
                                    {
                                        isLegacySummaryParsed = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A selected section with no registered parser counts as a parse error
                            // and is noted on the record.
                            result = ParseResult.ParseError;
                            rec.Notes.Add(Resources.GIDS_COULD_NOT_PARSE);
                        }
                    }
                }

                // Post-processing runs when the worst result is Success or ParseError, or when the
                // summary parsed despite a worse result elsewhere.
                if ((result == ParseResult.Success || result == ParseResult.ParseError) || isLegacySummaryParsed)
                {
                    rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);

                    //For DOS 1 and 2 read modes, event type is actually Records Above Criterion
                    MeasSettingsSpartan_t settings = rec.MeasSettings;
                    // A DOS configuration select of 1 forces that dosimeter's criterion level to
                    // the OSHA HC constant. Other select values keep the level read from the file.
                    if (settings.Dos1ConfigSelect == 1) settings.Dos1CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
                    if (settings.Dos2ConfigSelect == 1) settings.Dos2CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
                    if (settings.Dos3ConfigSelect == 1) settings.Dos3CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
                    if (settings.Dos4ConfigSelect == 1) settings.Dos4CriterionLevel = SpartanConstants.OshaHcCriterionLevel;
                    rec.MeasSettings = settings;

                    // A meta record from the stream replaces the record's own and marks the file
                    // as having had one. When none is returned, the record's existing meta record
                    // stays in use.
                    var metarec = SpartanMetaRecord.ReadFromStream(source);
                    if (metarec != null)
                    {
                        rec.MetaRec = metarec;
                        rec.SetFileHadMetaRecordProp(true);
                    }

                    // A post-calibration date of 0 means the blocks gave none. One is then taken
                    // first from the meta record, and otherwise from the calibration history.
                    if(rec.PostCal.date == 0)
                    {
                        if((metarec != null) && (metarec.PostCal != null) && metarec.PostCal.CalibrationDate > 0)
                        {
                            // Sensitivity is the negated decibel value of the calibration scale,
                            // -20 * log10(scale): a scale of 10 gives -20, 1 gives 0 and 0.1 gives
                            // 20.
                            rec.PostCal = new PrePostCalSpartan_v2_t
                            {
                                date = metarec.PostCal.CalibrationDate,
                                cal_level = metarec.PostCal.CalibrationLevel,
                                sensitivity = -(float)(20D * Math.Log10(metarec.PostCal.CalibrationScale)),
                                deviation = metarec.PostCal.Deviation
                            };
                        }
                        else
                        {
                            try
                            {
                                string model = rec.Model?.ToString();
                                // Only history entries with the same serial number and model text,
                                // calibrated after the summary's stop time, qualify. LastOrDefault
                                // takes the last of them in the history's own order, and no match
                                // leaves PostCal as it was.
                                var cals = CalHistoryAccessor.CalHistory.Where(d => d.SerialNumber == rec.SerialNumber &&
                                                                                    d.MeterModel == model &&
                                                                                    d.CalibrationDate > rec.OverallData.stopTime);
                                var cal = cals.LastOrDefault();
                                if (cal != null)
                                {
                                    //We aren't interested in the the adjusted levels
                                    rec.PostCal = new PrePostCalSpartan_v2_t
                                    {
                                        date = cal.CalibrationDate,
                                        cal_level = cal.CalibrationLevel,
                                        sensitivity = -(float)(20.0 * Math.Log10(cal.CalibrationScale)),
                                        deviation = cal.Deviation
                                    };

                                    // A record that came from the file is flagged as such. When the
                                    // file had none, the record's own one, holding its notes, is used.
                                    if (metarec == null) { metarec = rec.MetaRec; } else { rec.SetFileHadMetaRecordProp(true); }
                                    // The chosen history entry is also stored on the meta record,
                                    // so it travels with what is written back.
                                    metarec.PostCal = cal;

                                    metarec.FileName = rec.FilePath;
                                    // The updated meta record is written back to the source
                                    // stream when it is writable.
                                    if (source != null && source.CanWrite)
                                        metarec.WriteToStream(source);

                                    rec.MetaRec = metarec;
                                }
                            }
                            catch (Exception e)
                            {
                                // Any failure while reading the history or writing the meta record
                                // is printed and swallowed, so translation still completes.
                                // PostCal may already have been set by the time such a failure
                                // happens.
                                System.Console.WriteLine("Unable to get calibration history");
                                System.Console.WriteLine(e.Message + e.StackTrace);
                            }
                        }
                    }
                    
                    // Markers are extracted only after the meta record is settled, because they
                    // are added to its markers block.
                    ExtractNotesAndMarkers(rec);
                    rec.MetaRec.FileName = rec.FilePath;
                    // Any outcome other than Success is reported as ParseError. So a run where the
                    // summary parsed but another section gave a worse result, such as
                    // BadFileHeader, still returns ParseError.
                    if (result != ParseResult.Success) result = ParseResult.ParseError;
                }
            }

            return result;
        }

        /// <summary>
        /// Loops until a result is set. Each pass looks for the section's tag at startOffset; when
        /// it is absent, the byte search from start may move startOffset and the loop checks again.
        /// A failed search ends the section with BadFileHeader.
        /// </summary>
        public static ParseResult TranslateSection(int start, Stream source, BrireTo.SDK.LDCommonStd.Interface.ISpartanRecord record, (FileSectionAttribute section, FieldInfo field) section, Dictionary<SpartanFileBlockVersion, ISpartanRecordParser> sectionParsers, ref ManifestEntrySpartan_t manifestEntry)
        {
            ParseResult result = ParseResult.NoResult;
            if (record is SpartanRecord rec)
            {
                while (result == ParseResult.NoResult)
                {
                    // An offset that is negative, or at or past the end of the stream, ends the
                    // section with ParseError.
                    if (manifestEntry.startOffset >= 0 && manifestEntry.startOffset < source.Length)
                    {
                        bool foundFileheader = false;
                        SpartanFileBlockVersion version = SpartanFileBlockVersion.V0;

                        //See if the file/block header exists at the indicated offset
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        // Enough bytes for either header are read, so the same buffer can be
                        // checked against both layouts.
                        int blockHeaderLen = Math.Max(FileHeaderSize, BlockHeaderSize);
                        byte[] data = new byte[blockHeaderLen];
                        source.Read(data, 0, data.Length);

                        //Interpret it as the appropriate structures
                        //Latest file info header is the same as block header so cast it to both
                        FileInfoHeaderSpartan_t fileInfoHeader = LDConvert.ByteArrayToStruct<FileInfoHeaderSpartan_t>(data, 0);
                        BlockHeaderSpartan_t blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(data, 0);

                        //Check tag
                        if((int)ManifestTagToBlockTag(section.section.Section) == (fileInfoHeader.tag - TagStart))
                        {
                            foundFileheader = true;
                            version = (SpartanFileBlockVersion)fileInfoHeader.ver;
                        }
                        else if((int)ManifestTagToBlockTag(section.section.Section) == (blockHeader.starttag - TagStart))
                        {
                            foundFileheader = true;
                            version = (SpartanFileBlockVersion)blockHeader.ver;
                        }
                        
                        //Found the file/block header, now find the parser that can handle its version
                        if (foundFileheader)
                        {
                            if (sectionParsers.TryGetValue(version, out var parser))
                            {
                                // The summary's version is taken from the file header layout, even
                                // when the match came from the block header layout.
                                if(section.section.Section == SpartanFileBlock.OverallData)
                                    rec.OverallDataVer = fileInfoHeader.ver;
                                result = parser.Parse(source, version, manifestEntry, rec);
                                // A parser that reports NoResult is treated as ParseError so the
                                // loop ends.
                                if (result == ParseResult.NoResult) result = ParseResult.ParseError;
                            }
                            else if (sectionParsers.Count > 0)
                            {
                                // A header version with no registered parser is a parse error for
                                // this section and is noted on the record.
                                result = ParseResult.ParseError;
                                rec.Notes.Add(Resources.GIDS_COULD_NOT_PARSE);
                            }
                        }
                        else
                        {
                            //Panic - use old search method
                            if (PanicInTheParser(start, section.section.Section, source, ref manifestEntry) == false)
                            {
                                result = ParseResult.BadFileHeader;
                            }

                        }
                    }
                    else
                    {
                        result = ParseResult.ParseError;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Header and footer are checked first; the CRC over the body is computed only when they
        /// pass.
        /// </summary>
        public virtual bool ValidateBlock(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, IEnumerable<byte> body, BlockTagSpartan tag, int version)
        {
            return ValidateHeaderFooter(header, footer, tag, version) && ValidateCrc(footer, body);
        }

        public virtual bool ValidateHeaderFooter(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, BlockTagSpartan tag, int version)
        {
            // For a tag value of 2 the header needs 730000002 and the footer -729999998. The
            // header version must also equal version, and the length must be positive.
            return  header.starttag == ((int)tag + TagStart) &&
                    footer.endtag   == ((int)tag + TagEnd) &&
                    header.ver      == version &&
                    header.length   > 0;
        }

        public virtual bool ValidateCrc(BlockFooterSpartan_t footer, IEnumerable<byte> body)
        {
            // The footer's crc must equal a CRC-16 over the body computed from a starting value of
            // 0.
            return footer.crc == Crc.Crc16(0, body);
        }

        protected int GetIncrement<T>(T block)
        {
            // Gives the bytes one whole block of type T takes: its marshaled body plus one block
            // header and one footer.
            return Marshal.SizeOf(block) + Marshal.SizeOf<BlockHeaderSpartan_t>() + Marshal.SizeOf<BlockFooterSpartan_t>();
        }

        /// <summary>
        /// When the record has no time history, the note is left untouched. Otherwise marker lines
        /// are removed from the note, and those dated inside the time history's span become
        /// TimeHistory markers on the meta record. The seconds fill-in at the end runs in every
        /// case.
        /// </summary>
        private static void ExtractNotesAndMarkers(SpartanRecord rec)
        {
            if (rec.TimeHistory.Count > 0)
            {
                string strippedNote = string.Empty;

                string[] noteItems = SplitSummaryNote(rec.Note, rec.MeterType);

                foreach (var item in noteItems)
                {
                    // A line containing "] " followed by the marker character is a marker line and
                    // is dropped. Every other line is trimmed and ends with a newline, including
                    // the last.
                    if (!item.Contains(@"] " + LDConstants.X21_MARKER_CHAR))
                    {
                        strippedNote += item.Trim() + Environment.NewLine;
                    }
                }
                rec.Note = strippedNote;

                // Markers are built from every note item, including any copies SplitSummaryNote
                // appended, and are ordered by time.
                var items = from o in ConvertNoteItemsToMarkersTuples(rec, noteItems) orderby o.unixTimeMs select o;
                var markers = items.ToList();

                foreach (var item in markers)
                {
                    int lastIndex = rec.TimeHistory.Count() - 1;
                    // Markers outside the first and last time-history timestamps are not added. An
                    // undated marker has time 0, so it falls outside unless the history starts at
                    // 0.
                    if (item.unixTimeMs >= rec.TimeHistory[0].TimestampMs && item.unixTimeMs <= rec.TimeHistory[lastIndex].TimestampMs)
                    {
                        // The seconds value is the milliseconds divided by 1000, truncated.
                        MarkerInfo markerItem = new MarkerInfo(content: item.markerContent,
                                                               bodyEventIndex: -1,
                                                               spectrumSampleIndex: -1,
                                                               unixTimeStamp: (uint)(item.unixTimeMs / 1000),
                                                               unixTimeStampMs: item.unixTimeMs,
                                                               worksheet: NoLocalize.TimeHistory);
                        // A marker already present with the same worksheet and millisecond is
                        // merged instead of duplicated. Differing content is appended after a
                        // comma, and equal content is left as it is.
                        var found = rec.MetaRec.MarkersBlock.Markers.FindIndex(0, rec.MetaRec.MarkersBlock.Markers.Count, x => x.Worksheet == markerItem.Worksheet && x.UnixTimeStampMs == markerItem.UnixTimeStampMs);
                        if (found >= 0)
                        {
                            if (rec.MetaRec.MarkersBlock.Markers[found].Content != markerItem.Content)
                            {
                                rec.MetaRec.MarkersBlock.Markers[found].Content = rec.MetaRec.MarkersBlock.Markers[found].Content + ", " + markerItem.Content;
                            }
                        }
                        else
                        {
                            rec.MetaRec.MarkersBlock.Markers.Add(markerItem);
                        }
                    }
                }
            }

            // Update the UnixTimeStamp of all the new markers
            foreach (var item in rec.MetaRec.MarkersBlock.Markers)
            {
                // Markers with no seconds value get one from their milliseconds; for example,
                // 90500 ms gives 90.
                if (item.UnixTimeStamp == 0)
                {
                    item.UnixTimeStamp = (uint)(item.UnixTimeStampMs / 1000);
                }
            }
        }

        /// <summary>
        /// Removes carriage returns and splits the note on line feeds, dropping empty lines. For
        /// 730 meters, each line starting with bracketed text that DateTime.TryParse accepts gets a
        /// copy with "^" inserted. The copies are appended after all original lines, so such lines
        /// appear twice in the result.
        /// </summary>
        public static string[] SplitSummaryNote(string summaryNote, MeterType model)
        {
            List<string> noteItems = new List<string>();

            var noteString = summaryNote.Replace("\r", "");
            var items = noteString.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            noteItems = items.ToList();

            //In OnBoard 5.0.Xand above, the [timestamp]^content format for 730 series meters in Spartan Dll.
            //Technically this can be 11.0.X and greater but boards of 730 aren't upgraded to OB11 if they are 5.0.X board.
            //We need to keep ^ to store marker content for views.
            if (model.Is730())
            {
                //Insert '^' after the space following the ']'
                //For TS100
                //3rd [2019-08-19 13:21:47.483]  View, Moonlight
                //4th [2019-08-19 13:25:33.388]^View, Moonlight
                //'^' is needed to identify expedited markers
                string markerFinalString = string.Empty;
                foreach (var item in items)
                {
                    var firstBracket = item.IndexOf("[");
                    var secondBracket = item.IndexOf("]");
                    // Only a bracket at position 0 qualifies, and the text between the brackets
                    // must parse as a date or time under the current culture.
                    if (firstBracket == 0 && secondBracket > -1 && DateTime.TryParse(item.Substring(1, secondBracket - 1), out _))
                    {
                        // For "[12:00:00] View" the closing bracket is at index 9, so "^" goes in
                        // at 11, giving "[12:00:00] ^View".
                        markerFinalString = item.Insert(secondBracket + 2, "^");
                        noteItems.Add(markerFinalString);
                    }
                }
            }

            return noteItems.ToArray();
        }

        /// <summary>
        /// Only items whose content, after the first "] ", starts with the marker character become
        /// markers, and that character is dropped from the content. An item without "] " is checked
        /// as a whole and gets time 0.
        /// </summary>
        private static List<(ulong unixTimeMs, string markerContent)> ConvertNoteItemsToMarkersTuples(ILDRecord rec, string[] noteItems)
        {
            string[] items = new string[2];
            string[] splitSeparator = new string[] { "] " };
            List<(ulong unixTimeMs, string markerContent)> markers = new List<(ulong unixTimeMs, string markerContent)>();
            // Millisecond timestamps are expected only when a SpartanRecord reports TMS enabled.
            bool isTmsEnabled = rec is SpartanRecord ? rec.TmsEnabled : false;
            for (int i = 0; i < noteItems.Length; ++i)
            {
                // Text before the first "] " is the timestamp, with "[" removed and "/" turned
                // into "-" to fit the yyyy-MM-dd pattern. Only the next part becomes the content,
                // so text after a further "] " is not kept.
                var splitItems = noteItems[i].Split(splitSeparator, StringSplitOptions.RemoveEmptyEntries);
                if (splitItems.Length >= 2)
                {
                    items[0] = splitItems[0].Replace("[", "").Replace("/", "-").Trim();
                    items[1] = splitItems[1].Trim();
                }
                else
                {
                    items[0] = "";
                    items[1] = splitItems[0];
                }

                if (items[1].StartsWith(LDConstants.X21_MARKER_CHAR))
                {
                    ulong unixDateTimeMs = 0;
                    if (!string.IsNullOrEmpty(items[0]))
                        unixDateTimeMs = ConvertDateTimeStringToLong(items[0], isTmsEnabled);

                    markers.Add((unixDateTimeMs, items[1].Substring(1)));
                }
            }
            return markers;
        }

        private static ulong ConvertDateTimeStringToLong(string dateTimeStr, bool tmsEnabled)
        {
            ulong unixDateTimeMs = 0;
            // Brackets are removed and the text is normalised to the chosen format before an exact
            // invariant-culture parse.
            dateTimeStr = dateTimeStr.Replace("[", "").Replace("]", "");

            if (!string.IsNullOrEmpty(dateTimeStr))
            {
                // The single "H" accepts one- or two-digit hours.
                string dateTimeFormat = tmsEnabled ? "yyyy-MM-dd H:mm:ss.fff" : "yyyy-MM-dd H:mm:ss";

                if (tmsEnabled)
                {
                    int lastIndex = dateTimeStr.LastIndexOf(":");
                    // With TMS on, a value whose last colon is followed by two characters or fewer
                    // has no fraction, so ".000" is added. "13:21:47" becomes "13:21:47.000",
                    // while "13:21:47.483" is left alone.
                    if (dateTimeStr.Length - lastIndex <= 3)
                    {
                        dateTimeStr = dateTimeStr + ".000";
                    }
                }
                else
                {
                    // With TMS off, any fraction is cut at the last dot, so "13:21:47.483" becomes
                    // "13:21:47".
                    int index = dateTimeStr.LastIndexOf(".");
                    if (index > 0)
                    {
                        dateTimeStr = dateTimeStr.Substring(0, index);
                    }
                }
                dateTimeStr = dateTimeStr.Trim();
                // Text that does not match the format gives 0, as an undated marker does. The
                // parsed time has no kind, so ToLocalTime treats it as UTC, and the Unix
                // milliseconds are those of that UTC instant.
                if (DateTime.TryParseExact(dateTimeStr, dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dateTime))
                    unixDateTimeMs = (ulong)new DateTimeOffset(dateTime.ToLocalTime()).ToUnixTimeMilliseconds();
            }
            return unixDateTimeMs;
        }
    }
}
