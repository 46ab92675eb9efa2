/*
 * Three parsers read the overall-data section of a Spartan file, one for each block layout V1, V2
 * and V3, selected through their FileSection and FileVersion attributes. Each loads the whole
 * manifest range into memory with its ReadBlock, maps the bytes onto a layout struct, and checks
 * every contained block by start tag, end tag, version, nonzero length and CRC. A block that
 * passes is copied onto the SpartanRecord at once. Parse reports Success only when every block
 * passes, and CriticalError otherwise. V1 checks its blocks through ValidateBlock and
 * GetIncrement, while V2 and V3 keep a running byte offset and compute each CRC inline.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// Handles V1 sections through OverallDataFileSpartanV1_t, which has four checked blocks:
    /// system settings, measurement settings, overall data and OBA data.
    /// </summary>
    [FileSectionAttribute(Section = SpartanFileBlock.OverallData), FileVersionAttribute(Version = SpartanFileBlockVersion.V1)]
    public class SpartanOverallParserV1 : SpartanRecordParser
    {
        /// <summary>
        /// Parses overall data blocks in a binary file and adds their data to the given SpartanRecord.
        /// </summary>
        /// <param name="source">Open binary file containing the block.</param>
        /// <param name="blockVersion">Block version.</param>
        /// <param name="manifestEntry">Manifest entry for this record.</param>
        /// <param name="record">Record to add data to.</param>
        /// <returns>ParseResult.CriticalError if there was a file parsing error, ParseResult.PartialError if some of the records failed to parse, ParseResult.NoResult if there was no matching block for this parser in the file, ParseResult.Success if it finished parsing successfully.</returns>
        public override ParseResult Parse(System.IO.Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;

            // A record of another type returns NoResult. A range that cannot be read returns
            // CriticalError before anything is assigned.
            if (record is SpartanRecord rec)
            {
                byte[] overallDataBytes = ReadBlock(source, manifestEntry);
                if (overallDataBytes == null)
                {
                    return ParseResult.CriticalError;
                }
                int successes = 0;

                // ByteArrayToStruct maps the buffer from offset 0, so the manifest range has to
                // begin with the file info header.
                OverallDataFileSpartanV1_t ovr = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV1_t>(overallDataBytes, 0);
                rec.DataFileName = ovr.fileHeader.name;
                // None of these values comes from the buffer. The device info is a new empty
                // struct, Model, SerialNumber and FwVersion are fixed strings, and MeterType is
                // derived from that fixed Model.
                rec.DeviceInfo = new DeviceInfoSpartan_t();
                rec.Model = "Spartan 730";
                rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);
                rec.SerialNumber = "0000000";
                rec.FwVersion = "0.001";
                // ovrV1Rest begins after the file info header and the first block header, which is
                // the first byte of the system settings payload. Skip and Take are lazy, so no
                // bytes are copied here.
                var ovrV1Rest = overallDataBytes.Skip(Marshal.SizeOf<FileInfoHeaderSpartan_t>(ovr.fileHeader) + Marshal.SizeOf<BlockHeaderSpartan_t>());

                // Each ValidateBlock call receives the header and footer from the mapped struct,
                // the raw payload bytes at the current position, the expected tag and the expected
                // header version. That version is 2 for system settings and 1 for measurement
                // settings and OBA data.
                if (ValidateBlock(ovr.systemSettingsHeader, ovr.systemSettingsFooter, ovrV1Rest.Take(Marshal.SizeOf(ovr.systemSettings)), BlockTagSpartan.SystemSettings, 2))
                {
                    rec.SysSettings = ovr.systemSettings;
                    successes++;
                }

                // For the next Take to start at the measurement settings payload, this skip has to
                // cover the current payload, its footer and the next block header. V2 and V3 add
                // the same three sizes to rest.
                ovrV1Rest = ovrV1Rest.Skip(GetIncrement(ovr.systemSettings));

                if (ValidateBlock(ovr.measurementSettingsHeader, ovr.measurementSettingsFooter, ovrV1Rest.Take(Marshal.SizeOf(ovr.measurementSettings)), BlockTagSpartan.MeasurementSettings, 1))
                {
                    rec.MeasSettings = ovr.measurementSettings;
                    successes++;
                }

                ovrV1Rest = ovrV1Rest.Skip(GetIncrement(ovr.measurementSettings));

                if (ValidateBlock(ovr.overallDataHeader, ovr.overallDataFooter, ovrV1Rest.Take(Marshal.SizeOf(ovr.overallData)), BlockTagSpartan.OverallData, SpartanConstants.OverallDataVersionV1))
                {
                    rec.OverallData = ovr.overallData;
                    successes++;
                }

                ovrV1Rest = ovrV1Rest.Skip(GetIncrement(ovr.overallData));

                if (ValidateBlock(ovr.obaDataHeader, ovr.obaDataFooter, ovrV1Rest.Take(Marshal.SizeOf(ovr.obaData)), BlockTagSpartan.ObaData, 1))
                {
                    ObaData48Bins_t obaData = new ObaData48Bins_t();
                    // Only the first NumOba entries come from the file. The array is sized
                    // NumObaAllBins, so the remaining entries keep default DetectorTs_t values.
                    obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int row = 0; row < SpartanConstants.NumOba; row++)
                    {
                        obaData.oba[row] = ovr.obaData.oba[row];
                    }
                    rec.ObaData = obaData;
                    successes++;
                }

               // All four blocks must pass. Blocks that passed are already stored on rec, so a
               // CriticalError can still leave some of its fields set.
               if (successes == 4)
                {
                    result = ParseResult.Success;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads exactly manifestEntry.length bytes starting at startOffset. Returns null when the
        /// range lies outside the stream or the stream ends early.
        /// </summary>
        private static byte[] ReadBlock(Stream source, ManifestEntrySpartan_t manifestEntry)
        {
            long start = manifestEntry.startOffset;
            long length = manifestEntry.length;
            // Comparing length with source.Length - start avoids adding start and length. Example:
            // in a 100-byte stream, start 90 with length 20 fails because 20 > 10, while start 90
            // with length 10 passes.
            if (start < 0 || length < 0 || length > source.Length - start)
            {
                return null;
            }

            source.Seek(start, SeekOrigin.Begin);
            byte[] buffer = new byte[length];
            int total = 0;
            // Stream.Read may return fewer bytes than requested, so the read repeats at the
            // running total. A return of 0 before the buffer is full means the stream ended, and
            // null is returned.
            while (total < buffer.Length)
            {
                int read = source.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    return null;
                }
                total += read;
            }

            return buffer;
        }
    }

    /// <summary>
    /// Handles V2 sections through OverallDataFileSpartanV2_t. A device info block comes ahead of
    /// system settings, measurement settings, overall data and OBA data, making five checked
    /// blocks.
    /// </summary>
    [FileSectionAttribute(Section = SpartanFileBlock.OverallData), FileVersionAttribute(Version = SpartanFileBlockVersion.V2)]
    public class SpartanOverallParserV2 : SpartanRecordParser
    {
        /// <summary>
        /// Parses overall data blocks in a binary file and adds their data to the given SpartanRecord.
        /// </summary>
        /// <param name="source">Open binary file containing the block.</param>
        /// <param name="blockVersion">Block version.</param>
        /// <param name="manifestEntry">Manifest entry for this record.</param>
        /// <param name="record">Record to add data to.</param>
        /// <returns>ParseResult.CriticalError if there was a file parsing error, ParseResult.PartialError if some of the records failed to parse, ParseResult.NoResult if there was no matching block for this parser in the file, ParseResult.Success if it finished parsing successfully.</returns>
        public override ParseResult Parse(System.IO.Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;

            if (record is SpartanRecord rec)
            {
                byte[] overallDataBytes = ReadBlock(source, manifestEntry);
                if (overallDataBytes == null)
                {
                    return ParseResult.CriticalError;
                }

                OverallDataFileSpartanV2_t ovr = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV2_t>(overallDataBytes, 0);
                // The file name is copied before any block check, so it is set even when Parse
                // later returns CriticalError.
                rec.DataFileName = ovr.fileHeader.name;
                int successes = 0;
                // rest is the byte offset of the current payload within overallDataBytes. It
                // begins after the file info header and the device info header, at the device info
                // payload.
                int rest = Marshal.SizeOf<FileInfoHeaderSpartan_t>(ovr.fileHeader) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.deviceInfoHeader);

                // A block passes only when five conditions hold: its start tag is TagStart plus
                // the block tag, its end tag is the block tag plus TagEnd, the header version
                // matches, the header length is above zero, and a CRC16 seeded with 0 over the
                // payload bytes at rest matches the footer CRC. The CRC length is the struct size,
                // not header.length.
                if (ovr.deviceInfoHeader.starttag == TagStart + (int) BlockTagSpartan.DeviceInfo &&
                    ovr.deviceInfoFooter.endtag == (int) BlockTagSpartan.DeviceInfo + TagEnd &&
                    ovr.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                    ovr.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<DeviceInfoSpartanV1_t>(ovr.deviceInfo)) == ovr.deviceInfoFooter.crc)
                {
                    rec.DeviceInfo = ovr.deviceInfo;
                    // Each fixed-size char field becomes a string with NUL padding trimmed from
                    // both ends. MeterType is then derived from the trimmed model.
                    rec.Model = new string(ovr.deviceInfo.Model.value).Trim('\0');
                    rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);
                    rec.SerialNumber = new string(ovr.deviceInfo.SerialNumber.value).Trim('\0');
                    rec.FwVersion = new string(ovr.deviceInfo.FWVersion.value).Trim('\0');
                    successes++;
                }

                // Moves rest past this payload, its footer and the next block header, whether or
                // not the block passed. Example: with file header F, block header H, device info D
                // and footer T, the system settings payload starts at F + H + D + T + H.
                rest += Marshal.SizeOf<DeviceInfoSpartanV1_t>(ovr.deviceInfo) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.deviceInfoFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.systemSettingsHeader);

                // System settings must carry header version 2 and are sized as
                // SysSettingsSpartanNoAdmin_t.
                if (ovr.systemSettingsHeader.starttag == TagStart + (int) BlockTagSpartan.SystemSettings &&
                    ovr.systemSettingsFooter.endtag == (int) BlockTagSpartan.SystemSettings + TagEnd &&
                    ovr.systemSettingsHeader.ver == 2 &&
                    ovr.systemSettingsHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<SysSettingsSpartanNoAdmin_t>(ovr.systemSettings)) == ovr.systemSettingsFooter.crc)
                {
                    rec.SysSettings = ovr.systemSettings;

                    successes++;
                }

                rest += Marshal.SizeOf<SysSettingsSpartanNoAdmin_t>(ovr.systemSettings) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.systemSettingsFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.measurementSettingsHeader);

                // In this layout, measurement settings are header version 1 and sized as
                // MeasSettingsSpartanV1_t.
                if (ovr.measurementSettingsHeader.starttag == TagStart + (int) BlockTagSpartan.MeasurementSettings &&
                    ovr.measurementSettingsFooter.endtag == (int) BlockTagSpartan.MeasurementSettings + TagEnd &&
                    ovr.measurementSettingsHeader.ver == 1 &&
                    ovr.measurementSettingsHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<MeasSettingsSpartanV1_t>(ovr.measurementSettings)) == ovr.measurementSettingsFooter.crc)
                {
                    rec.MeasSettings = ovr.measurementSettings;
                    successes++;
                }

                rest += Marshal.SizeOf<MeasSettingsSpartanV1_t>(ovr.measurementSettings) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.measurementSettingsFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.overallDataHeader);

                // Overall data must carry OverallDataVersionV1, and its CRC covers the size of
                // OverallDataSpartanv1_t.
                if (ovr.overallDataHeader.starttag == TagStart + (int) BlockTagSpartan.OverallData &&
                    ovr.overallDataFooter.endtag == (int) BlockTagSpartan.OverallData + TagEnd &&
                    ovr.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                    ovr.overallDataHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<OverallDataSpartanv1_t>(ovr.overallData)) == ovr.overallDataFooter.crc)
                {
                    rec.OverallData = ovr.overallData;
                    successes++;
                }

                rest += Marshal.SizeOf<OverallDataSpartanv1_t>(ovr.overallData) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.overallDataFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.obaDataHeader);

                if (ovr.obaDataHeader.starttag == TagStart + (int) BlockTagSpartan.ObaData &&
                    ovr.obaDataFooter.endtag == (int) BlockTagSpartan.ObaData + TagEnd &&
                    ovr.obaDataHeader.ver == 1 &&
                    ovr.obaDataHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<ObaDataSpartan_t>(ovr.obaData)) == ovr.obaDataFooter.crc)
                {
                    // As in V1, only NumOba entries are copied into an array of NumObaAllBins, and
                    // the rest keep default values.
                    ObaData48Bins_t obaData = new ObaData48Bins_t();
                    obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int row = 0; row < SpartanConstants.NumOba; row++)
                    {
                        obaData.oba[row] = ovr.obaData.oba[row];
                    }
                    rec.ObaData = obaData;
                    successes++;
                }

                // All five blocks must pass. Any failure returns CriticalError, but blocks that
                // passed have already been written to rec.
                if (successes == 5)
                {
                    result = ParseResult.Success;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same bounds check and full-read loop as SpartanOverallParserV1.ReadBlock.
        /// Returns null for a range outside the stream or a stream that ends before length bytes.
        /// </summary>
        private static byte[] ReadBlock(Stream source, ManifestEntrySpartan_t manifestEntry)
        {
            long start = manifestEntry.startOffset;
            long length = manifestEntry.length;
            if (start < 0 || length < 0 || length > source.Length - start)
            {
                return null;
            }

            source.Seek(start, SeekOrigin.Begin);
            byte[] buffer = new byte[length];
            int total = 0;
            while (total < buffer.Length)
            {
                int read = source.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    return null;
                }
                total += read;
            }

            return buffer;
        }
    }

    /// <summary>
    /// Handles V3 sections through OverallDataFileSpartanV3_t. It differs from
    /// SpartanOverallParserV2 only in the measurement settings block, which must be header version
    /// 2 and is sized as MeasSettingsSpartanV2_t.
    /// </summary>
    [FileSectionAttribute(Section = SpartanFileBlock.OverallData), FileVersionAttribute(Version = SpartanFileBlockVersion.V3)]
    public class SpartanOverallParserV3 : SpartanRecordParser
    {
        /// <summary>
        /// Returns NoResult for a record that is not a SpartanRecord, CriticalError when the range
        /// cannot be read or any of the five blocks fails, and Success otherwise.
        /// </summary>
        public override ParseResult Parse(System.IO.Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;

            if (record is SpartanRecord rec)
            {
                byte[] overallDataBytes = ReadBlock(source, manifestEntry);
                if (overallDataBytes == null)
                {
                    return ParseResult.CriticalError;
                }

                OverallDataFileSpartanV3_t ovr = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV3_t>(overallDataBytes, 0);
                rec.DataFileName = ovr.fileHeader.name;
                int successes = 0;
                // rest starts at the device info payload: the file info header plus one block
                // header.
                int rest = Marshal.SizeOf<FileInfoHeaderSpartan_t>(ovr.fileHeader) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.deviceInfoHeader);

                if (ovr.deviceInfoHeader.starttag == TagStart + (int)BlockTagSpartan.DeviceInfo &&
                    ovr.deviceInfoFooter.endtag == (int)BlockTagSpartan.DeviceInfo + TagEnd &&
                    ovr.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                    ovr.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<DeviceInfoSpartanV1_t>(ovr.deviceInfo)) == ovr.deviceInfoFooter.crc)
                {
                    rec.DeviceInfo = ovr.deviceInfo;
                    rec.Model = new string(ovr.deviceInfo.Model.value).Trim('\0');
                    rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);
                    rec.SerialNumber = new string(ovr.deviceInfo.SerialNumber.value).Trim('\0');
                    rec.FwVersion = new string(ovr.deviceInfo.FWVersion.value).Trim('\0');
                    successes++;
                }

                // rest advances past each payload, footer and next header regardless of the check
                // result, so a failed block does not shift the offsets of later blocks.
                rest += Marshal.SizeOf<DeviceInfoSpartanV1_t>(ovr.deviceInfo) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.deviceInfoFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.systemSettingsHeader);
                
                if (ovr.systemSettingsHeader.starttag == TagStart + (int)BlockTagSpartan.SystemSettings &&
                    ovr.systemSettingsFooter.endtag == (int)BlockTagSpartan.SystemSettings + TagEnd &&
                    ovr.systemSettingsHeader.ver == 2 &&
                    ovr.systemSettingsHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<SysSettingsSpartanNoAdmin_t>(ovr.systemSettings)) == ovr.systemSettingsFooter.crc)
                {
                    rec.SysSettings = ovr.systemSettings;

                    successes++;
                }

                rest += Marshal.SizeOf<SysSettingsSpartanNoAdmin_t>(ovr.systemSettings) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.systemSettingsFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.measurementSettingsHeader);
                
                // Measurement settings must be header version 2, and the CRC covers the size of
                // MeasSettingsSpartanV2_t.
                if (ovr.measurementSettingsHeader.starttag == TagStart + (int)BlockTagSpartan.MeasurementSettings &&
                    ovr.measurementSettingsFooter.endtag == (int)BlockTagSpartan.MeasurementSettings + TagEnd &&
                    ovr.measurementSettingsHeader.ver == 2 &&
                    ovr.measurementSettingsHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<MeasSettingsSpartanV2_t>(ovr.measurementSettings)) == ovr.measurementSettingsFooter.crc)
                {
                    rec.MeasSettings = ovr.measurementSettings;
                    successes++;
                }

                // The offset of the overall data payload depends on the size of
                // MeasSettingsSpartanV2_t, so a change to that struct moves every later block.
                rest += Marshal.SizeOf<MeasSettingsSpartanV2_t>(ovr.measurementSettings) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.measurementSettingsFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.overallDataHeader);

                if (ovr.overallDataHeader.starttag == TagStart + (int)BlockTagSpartan.OverallData &&
                    ovr.overallDataFooter.endtag == (int)BlockTagSpartan.OverallData + TagEnd &&
                    ovr.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                    ovr.overallDataHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<OverallDataSpartanv1_t>(ovr.overallData)) == ovr.overallDataFooter.crc)
                {
                    rec.OverallData = ovr.overallData;
                    successes++;
                }

                rest += Marshal.SizeOf<OverallDataSpartanv1_t>(ovr.overallData) + Marshal.SizeOf<BlockFooterSpartan_t>(ovr.overallDataFooter) + Marshal.SizeOf<BlockHeaderSpartan_t>(ovr.obaDataHeader);

                if (ovr.obaDataHeader.starttag == TagStart + (int)BlockTagSpartan.ObaData &&
                    ovr.obaDataFooter.endtag == (int)BlockTagSpartan.ObaData + TagEnd &&
                    ovr.obaDataHeader.ver == 1 &&
                    ovr.obaDataHeader.length > 0 &&
                    Crc.Crc16(0, overallDataBytes, rest, Marshal.SizeOf<ObaDataSpartan_t>(ovr.obaData)) == ovr.obaDataFooter.crc)
                {
                    // Only the first NumOba of NumObaAllBins entries are filled from the file.
                    ObaData48Bins_t obaData = new ObaData48Bins_t();
                    obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int row = 0; row < SpartanConstants.NumOba; row++)
                    {
                        obaData.oba[row] = ovr.obaData.oba[row];
                    }
                    rec.ObaData = obaData;
                    successes++;
                }

                // Success requires all five blocks to pass, and any failure gives CriticalError.
                if (successes == 5)
                {
                    result = ParseResult.Success;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }

            return result;
        }

        private static byte[] ReadBlock(Stream source, ManifestEntrySpartan_t manifestEntry)
        {
            long start = manifestEntry.startOffset;
            long length = manifestEntry.length;
            // A negative offset or length, or a range that ends past the stream, returns null
            // before the stream is moved.
            if (start < 0 || length < 0 || length > source.Length - start)
            {
                return null;
            }

            source.Seek(start, SeekOrigin.Begin);
            byte[] buffer = new byte[length];
            int total = 0;
            while (total < buffer.Length)
            {
                // Stream.Read can return a partial count, so reading continues until the buffer is
                // full. A zero return first means the stream ended early, and null is returned.
                int read = source.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    return null;
                }
                total += read;
            }

            return buffer;
        }
    }
}
