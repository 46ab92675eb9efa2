/*
 * Builds data files byte by byte from the project's marshalled structs, so the tests control every
 * header, CRC and manifest offset, then runs the translator over them. Blocks are header, body and
 * CRC footer, and sections are a file header followed by blocks. Build puts a manifest in front of
 * the sections, Write saves the bytes in a fresh temp directory, and Translate returns the first
 * record. The assembly attribute turns off test parallelization, which matters because tests share
 * the static calibration history list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrireTo.SDK.LDTranslatorStd.Tests
{
    /// <summary>
    /// Writes data files from the project's own structs, and translates them.
    /// </summary>
    internal static class SpartanFile
    {
        /// <summary>
        /// A block's start tag is TagStart plus its tag and its end tag is the tag minus TagStart;
        /// for tag 11 these are 730000011 and −729999989.
        /// </summary>
        public const int TagStart = 730000000;
        public const uint StartTime = 1709632800; // 2024-03-05 10:00:00 UTC

        /// <summary>
        /// Sets the order of both the manifest entries and the section bodies; for the older
        /// manifest Build keeps only the first five, dropping MeasurementHistory.
        /// </summary>
        private static readonly SpartanFileBlock[] ManifestOrder =
        {
            SpartanFileBlock.OverallData, SpartanFileBlock.SessionLog, SpartanFileBlock.Notes,
            SpartanFileBlock.TimeHistory, SpartanFileBlock.SoundRecord, SpartanFileBlock.MeasurementHistory
        };

        public static byte[] Bytes<T>(T value) where T : struct
        {
            return LDConvert.StructToByteArray(value, 0);
        }

        public static byte[] Concat(IEnumerable<byte[]> parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }

        public static byte[] Concat(params byte[][] parts)
        {
            // The cast makes the call bind to the IEnumerable overload; without it, the byte[][]
            // would match this params overload again and recurse.
            return Concat((IEnumerable<byte[]>)parts);
        }

        public static byte[] Block(BlockTagSpartan tag, int version, byte[] body, bool badCrc = false)
        {
            // The CRC covers only the body, starting from 0; XOR with the nonzero mask 0x5A5A
            // always changes it, which is how a bad CRC is made.
            ushort crc = Crc.Crc16(0, body);
            return Concat(
                Bytes(new BlockHeaderSpartan_t { starttag = TagStart + (int)tag, ver = version, length = body.Length }),
                body,
                Bytes(new BlockFooterSpartan_t { crc = (ushort)(badCrc ? crc ^ 0x5A5A : crc), endtag = (int)tag - TagStart }));
        }

        public static byte[] Block<T>(BlockTagSpartan tag, int version, T body, bool badCrc = false) where T : struct
        {
            return Block(tag, version, Bytes(body), badCrc);
        }

        public static byte[] FileHeader(string name, BlockTagSpartan tag, int version, int length)
        {
            return Bytes(new FileInfoHeaderSpartan_t { name = name, tag = TagStart + (int)tag, ver = version, length = length });
        }

        public static byte[] Section(string name, BlockTagSpartan tag, int version, params byte[][] blocks)
        {
            byte[] body = Concat(blocks);
            // The file header's length is the size of the blocks after it, not counting the header
            // itself.
            return Concat(FileHeader(name, tag, version, body.Length), body);
        }

        /// <summary>
        /// A manifest (six entries, or the older five) followed by the sections in manifest order.
        /// </summary>
        public static byte[] Build(IDictionary<SpartanFileBlock, byte[]> sections, bool fiveEntries = false)
        {
            // The older manifest has five entries and uses the V1 manifest struct.
            int count = fiveEntries ? 5 : 6;
            // The first section starts right after the manifest, at the marshalled size of the
            // manifest struct, so the manifest bytes written below must add up to exactly that
            // size.
            int offset = fiveEntries ? Marshal.SizeOf<ManifestBlockSpartanV1_t>() : Marshal.SizeOf<ManifestBlockSpartan_t>();
            var entries = new List<byte[]>();
            var body = new List<byte[]>();
            foreach (SpartanFileBlock section in ManifestOrder.Take(count))
            {
                // A section absent from the dictionary keeps a default entry, which holds its
                // place in the fixed order.
                var entry = new ManifestEntrySpartan_t();
                if (sections.TryGetValue(section, out byte[] bytes))
                {
                    entry = new ManifestEntrySpartan_t
                    {
                        tag = (int)section,
                        number = 1,
                        startOffset = offset,
                        length = bytes.Length
                    };
                    // Offsets accumulate, so each section starts where the one before ended;
                    // sections of 100 and 40 bytes start at offset and at offset + 100.
                    offset += bytes.Length;
                    body.Add(bytes);
                }
                entries.Add(Bytes(entry));
            }
            byte[] entryBytes = Concat(entries);
            // Five entries means manifest version 1; six means SpartanConstants.ManifestVersion.
            int version = fiveEntries ? 1 : SpartanConstants.ManifestVersion;
            // The header length counts the file header and the entries but not itself or the
            // footer, and the footer CRC covers only the entry bytes.
            return Concat(
                Bytes(new BlockHeaderSpartan_t { starttag = TagStart + 11, ver = version, length = Marshal.SizeOf<FileInfoHeaderSpartan_t>() + entryBytes.Length }),
                FileHeader(SpartanConstants.ManifestString, BlockTagSpartan.Manifest, version, entryBytes.Length),
                entryBytes,
                Bytes(new BlockFooterSpartan_t { crc = Crc.Crc16(0, entryBytes), endtag = 11 - TagStart }),
                Concat(body));
        }

        public static string Write(byte[] bytes, string name = "run.ld7")
        {
            // A fresh GUID directory per file lets every test reuse one file name and put a .meta
            // file beside it without clashing.
            string dir = Path.Combine(Path.GetTempPath(), "ldtranslator-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static string Write(IDictionary<SpartanFileBlock, byte[]> sections)
        {
            return Write(Build(sections));
        }

        /// <summary>
        /// Translates the whole file; the record is null when the reply holds none.
        /// </summary>
        public static SpartanRecord Translate(string path, out ServiceReply reply, SpartanFileBlock blocks = SpartanFileBlock.AnyBlock)
        {
            var result = new SpartanTranslator().TranslateFileComplete(path, blocks);
            reply = result.Item1;
            // Null when the reply has no record or when its first record is not a SpartanRecord.
            return result.Item2.RecordList.FirstOrDefault()?.Record as SpartanRecord;
        }

        public static DeviceString_t Text(string text)
        {
            // Pads with '\0' up to SpartanConstants.DeviceStringLen characters.
            return new DeviceString_t { value = text.PadRight(SpartanConstants.DeviceStringLen, '\0').ToCharArray() };
        }

        public static DetectorTs_t[] Bins(int count)
        {
            // Bin i has level 40 + i and time StartTime + i, so tests can tell bins apart by
            // index; bin 10, for example, has level 50.
            return Enumerable.Range(0, count).Select(i => new DetectorTs_t { level = 40f + i, timeStamp = StartTime + (uint)i }).ToArray();
        }

        public static byte[] Notes(params string[] notes)
        {
            // Each note becomes its own UTF-8 Note block inside one Note section.
            return Section("NOTE", BlockTagSpartan.Note, 1,
                notes.Select(note => Block(BlockTagSpartan.Note, 1, System.Text.Encoding.UTF8.GetBytes(note))).ToArray());
        }

        /// <summary>
        /// OverallV8 writes these statics and the tests compare against them, for example StartTime
        /// + 3600 as the stop time.
        /// </summary>
        public static readonly DeviceInfoSpartan_t DeviceInfo = new DeviceInfoSpartan_t
        {
            Model = Text("Spartan 730"), SerialNumber = Text("0012345"), FWVersion = Text("2.10")
        };

        public static readonly MeasSettingsSpartan_t MeasSettings = new MeasSettingsSpartan_t
        {
            Dos1Enable = PropOnOff_t.ON, Dos1ConfigSelect = 0, Dos1CriterionLevel = 85f,
            Dos2ConfigSelect = 1, Dos2CriterionLevel = 80f, Dos3CriterionLevel = 84f, Dos4CriterionLevel = 83f,
            timeHistPeriod = DosTimeHistPeriod_t.TIMEHIST_PERIOD_1_SEC
        };

        public static readonly OverallDataSpartan_t OverallData = new OverallDataSpartan_t
        {
            startTime = StartTime, stopTime = StartTime + 3600, leq = 85.5f, lmax = 101.25f, lmin = 60.5f, lpeak = 130f
        };

        public static readonly PrePostCalSpartan_v2_t PreCal = new PrePostCalSpartan_v2_t { date = StartTime - 60, cal_level = 114f, sensitivity = -26.5f };
        /// <summary>
        /// Post calibration falls 60 s after the stop time and carries a deviation, which only the
        /// v2 struct has.
        /// </summary>
        public static readonly PrePostCalSpartan_v2_t PostCal = new PrePostCalSpartan_v2_t { date = StartTime + 3660, cal_level = 114f, sensitivity = -26.25f, deviation = 0.3f };

        /// <summary>
        /// The range block: overload, noise floor, range limits and 821 attributes.
        /// </summary>
        public static byte[] RangeData()
        {
            // Each attribute is a ushort length, a ushort type and then its floats; the length
            // counts the four header bytes plus four per float, so type 2 with three values gives
            // 16.
            var range = new List<byte[]>();
            void Attribute(ushort type, IEnumerable<float> values)
            {
                float[] all = values.ToArray();
                range.Add(BitConverter.GetBytes((ushort)(4 + 4 * all.Length)));
                range.Add(BitConverter.GetBytes(type));
                range.AddRange(all.Select(BitConverter.GetBytes));
            }
            Attribute(1, new[] { 140f });
            Attribute(2, new[] { 20f, 21f, 22f });
            Attribute(3, new[] { 30f, 31f, 32f, 40f, 41f, 42f });
            // Type 4 holds one value for each of the NumObaAllBins bins.
            Attribute(4, Enumerable.Range(0, SpartanConstants.NumObaAllBins).Select(i => 10f + i));
            return Concat(range);
        }

        /// <summary>
        /// An overall section in the v8 layout with all thirteen block kinds; the listed blocks
        /// get a wrong CRC.
        /// </summary>
        public static byte[] OverallV8(params BlockTagSpartan[] badCrc)
        {
            // Bad decides per tag, so any set of the thirteen blocks can be spoiled in one call.
            bool Bad(BlockTagSpartan tag) => badCrc.Contains(tag);
            // Version 8 layout; each block uses its current version constant from
            // SpartanConstants.
            return Section("RUN0001.LD7", BlockTagSpartan.MeterSettings, 8,
                Block(BlockTagSpartan.DeviceInfo, SpartanConstants.DeviceInfoVersion, DeviceInfo, Bad(BlockTagSpartan.DeviceInfo)),
                Block(BlockTagSpartan.SystemSettings, SpartanConstants.SystemSettingsVersion,
                    new SysSettingsSpartan_t { language = 2, autoOffMinutes = 30, adminLock = PropOnOff_t.ON }, Bad(BlockTagSpartan.SystemSettings)),
                Block(BlockTagSpartan.MeasurementSettings, SpartanConstants.MeasSettingsVersion, MeasSettings, Bad(BlockTagSpartan.MeasurementSettings)),
                Block(BlockTagSpartan.OverallData, SpartanConstants.OverallDataVersion, OverallData, Bad(BlockTagSpartan.OverallData)),
                Block(BlockTagSpartan.ObaData, SpartanConstants.ObaDataVersion,
                    new ObaData48Bins_t { oba = Bins(SpartanConstants.NumObaAllBins) }, Bad(BlockTagSpartan.ObaData)),
                Block(BlockTagSpartan.Excd, SpartanConstants.ExcdDataVersion, new ExcdDataSpartan_t { count = 3, duration = 42 }, Bad(BlockTagSpartan.Excd)),
                Block(BlockTagSpartan.LnData, SpartanConstants.LnDataVersion, new LnDataSpartan_t { l10 = 88f, l50 = 80f, l90 = 70f }, Bad(BlockTagSpartan.LnData)),
                Block(BlockTagSpartan.DailyData, SpartanConstants.DailyDataVersion, new DailyNoise_t { lepd = 84.5f, dose = 88.5f }, Bad(BlockTagSpartan.DailyData)),
                Block(BlockTagSpartan.Profile, SpartanConstants.ProfileDataVersion,
                    Concat(Enumerable.Range(0, SpartanConstants.ProfileGraphPoints).Select(i => BitConverter.GetBytes(70f + i))), Bad(BlockTagSpartan.Profile)),
                Block(BlockTagSpartan.PreCal, SpartanConstants.PrePostCalVersion, PreCal, Bad(BlockTagSpartan.PreCal)),
                Block(BlockTagSpartan.PostCal, SpartanConstants.PrePostCalVersion, PostCal, Bad(BlockTagSpartan.PostCal)),
                Block(BlockTagSpartan.RangeData, SpartanConstants.RangeDataVersion, RangeData(), Bad(BlockTagSpartan.RangeData)),
                Block(BlockTagSpartan.DeviceInformation, SpartanConstants.DeviceDescVersion,
                    System.Text.Encoding.UTF8.GetBytes("North wall, bay 4"), Bad(BlockTagSpartan.DeviceInformation)));
        }
    }
}
