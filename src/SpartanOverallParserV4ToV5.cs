/*
 * Reads the overall-data section of a Spartan file, in block version 4 or 5, into a SpartanRecord.
 * Each Parse checks the manifest entry against the stream, reads the entry into a byte buffer and
 * maps the buffer onto a fixed struct. It then walks the blocks in a fixed order and copies a
 * block into the record only when its start tag, end tag, version, positive length and CRC-16 all
 * match. A running byte offset tracks where each block's body sits in the buffer. The two classes
 * differ only in the struct type they map and in the excd block that V5 adds.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// The attributes tag this parser with block version V4 and the OverallData section.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.V4)]
    [FileSection(Section = SpartanFileBlock.OverallData)]
    public class SpartanOverallParserV4 : SpartanRecordParser
    {
        /// <summary>
        /// Returns NoResult when the record is not a SpartanRecord. Returns Success only when all
        /// six blocks pass their checks, and CriticalError otherwise. Blocks that pass stay written
        /// to the record even when the overall result is CriticalError.
        /// </summary>
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Stays NoResult only when the cast below fails. Every other path replaces it or
            // returns early.
            var result = ParseResult.NoResult;
            // The 'as' cast yields null for any other ISpartanRecord type, so such a record is
            // left untouched.
            var rec = record as SpartanRecord;
            if (rec != null)
            {
                var structSize = Marshal.SizeOf(typeof(OverallDataFileSpartanV4_t));
                // The entry must hold at least the whole struct and must lie inside the stream.
                // Otherwise the struct conversion and the fixed-offset CRC checks would run past
                // the data read. The cast to long keeps offset plus length from overflowing.
                if (manifestEntry.length < structSize ||
                    (long) manifestEntry.startOffset + manifestEntry.length > source.Length)
                {
                    return ParseResult.CriticalError;
                }

                // The buffer starts at the entry's own offset, so every block position below is
                // measured from the start of the entry rather than from the start of the stream.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // The buffer is sized from the manifest length, which the check above guarantees
                // is at least the struct size. Any bytes beyond the struct are read but never
                // inspected.
                var buffer = new byte[manifestEntry.length];
                source.Read(buffer, 0, buffer.Length);
                // Every block is read from this one mapped copy, while the CRCs are computed over
                // the raw buffer bytes at the matching offsets.
                var data = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV4_t>(buffer, 0);
                var success = 0;

                // The file name is copied before any block is checked, so it is set even when
                // every block later fails.
                rec.DataFileName = data.fileHeader.name;
                // Position is the buffer offset of a block's body: every earlier struct plus this
                // block's header. For example, a 25-byte file header and a 12-byte block header
                // put the device info body at 37. The CRC covers only that body, not the header or
                // footer.
                var position = Marshal.SizeOf(data.fileHeader) + Marshal.SizeOf(data.deviceInfoHeader);
                // A block whose start tag does not match is skipped without counting as a success.
                // The position is still advanced past it below, because offsets come from the
                // struct layout and not from the tags.
                if (data.deviceInfoHeader.starttag == 730000012) // Device Info
                {
                    // The checks are ANDed and short-circuit, so the CRC is computed only after
                    // the end tag, version and length have matched.
                    if (data.deviceInfoFooter.endtag == -729999988 &&
                        data.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                        data.deviceInfoHeader.length > 0 &&
                        Crc.Crc16(0, buffer, position, Marshal.SizeOf(data.deviceInfo)) == data.deviceInfoFooter.crc)
                    {
                        rec.DeviceInfo = data.deviceInfo;
                        // The fixed char arrays become strings, and NUL characters are trimmed
                        // from both ends. For example, the array "AB\0\0" yields "AB".
                        rec.Model = new string(data.deviceInfo.Model.value).Trim('\0');
                        // The meter type is derived from the trimmed model string, so the model
                        // has to be assigned first.
                        rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);
                        rec.SerialNumber = new string(data.deviceInfo.SerialNumber.value).Trim('\0');
                        rec.FwVersion = new string(data.deviceInfo.FWVersion.value).Trim('\0');
                        success++;
                    }
                }

                // The position moves past this block's body and footer plus the next block's
                // header, landing on the next body. This holds only while the struct lays the
                // blocks out back to back in this order.
                position += Marshal.SizeOf(data.deviceInfo) + Marshal.SizeOf(data.deviceInfoFooter) +
                            Marshal.SizeOf(data.systemSettingsHeader);
                // The system and measurement settings blocks both require version 2 here, written
                // as a literal rather than a named constant.
                if (data.systemSettingsHeader.starttag == 730000001) // System Settings
                {
                    if (data.systemSettingsFooter.endtag == -729999999 &&
                        data.systemSettingsHeader.ver == 2 &&
                        data.systemSettingsHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.systemSettings)) == data.systemSettingsFooter.crc)
                    {
                        rec.SysSettings = data.systemSettings;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.systemSettings) + Marshal.SizeOf(data.systemSettingsFooter) +
                            Marshal.SizeOf(data.measurementSettingsHeader);
                if (data.measurementSettingsHeader.starttag == 730000002)
                {
                    if (data.measurementSettingsFooter.endtag == -729999998 &&
                        data.measurementSettingsHeader.ver == 2 &&
                        data.measurementSettingsHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.measurementSettings)) == data.measurementSettingsFooter.crc)
                    {
                        rec.MeasSettings = data.measurementSettings;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.measurementSettings) + Marshal.SizeOf(data.measurementSettingsFooter) +
                            Marshal.SizeOf(data.overallDataHeader);
                if (data.overallDataHeader.starttag == 730000004)
                {
                    if (data.overallDataFooter.endtag == -729999996 &&
                        data.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                        data.overallDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.overallData)) == data.overallDataFooter.crc)
                    {
                        rec.OverallData = data.overallData;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.overallData) + Marshal.SizeOf(data.overallDataFooter) +
                            Marshal.SizeOf(data.obaDataHeader);
                if (data.obaDataHeader.starttag == 730000006)
                {
                    if (data.obaDataFooter.endtag == -729999994 &&
                        data.obaDataHeader.ver == 1 &&
                        data.obaDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.obaData)) == data.obaDataFooter.crc)
                    {
                        // The stored record uses a wider bin array than the file holds. Only the
                        // first NumOba bins are copied, and any entries up to NumObaAllBins keep
                        // their default value.
                        var obaData = new ObaData48Bins_t();
                        obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                        for (var bin = 0; bin < SpartanConstants.NumOba; bin++)
                        {
                            obaData.oba[bin] = data.obaData.oba[bin];
                        }

                        rec.ObaData = obaData;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.obaData) + Marshal.SizeOf(data.obaDataFooter) +
                            Marshal.SizeOf(data.preCalDataHeader);
                // The pre-calibration block has to be handled before the post-calibration block,
                // because the deviation below reads rec.PreCal.
                if (data.preCalDataHeader.starttag == 730000013)
                {
                    if (data.preCalDataFooter.endtag == -729999987 &&
                        data.preCalDataHeader.ver == 1 &&
                        data.preCalDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.preCalData)) == data.preCalDataFooter.crc)
                    {
                        // Only the date and sensitivity are taken from the file. Deviation is left
                        // unset for the pre-calibration value.
                        rec.PreCal = new PrePostCalSpartan_v2_t()
                        {
                            date = data.preCalData.date,
                            sensitivity = data.preCalData.sensitivity
                        };
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.preCalData) + Marshal.SizeOf(data.preCalDataFooter) +
                            Marshal.SizeOf(data.postCalDataHeader);
                if (data.postCalDataHeader.starttag == 730000014)
                {
                    if (data.postCalDataFooter.endtag == -729999986 &&
                        data.postCalDataHeader.ver == 1 &&
                        data.postCalDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.postCalData)) == data.postCalDataFooter.crc)
                    {
                        var post = new PrePostCalSpartan_v2_t
                        {
                            date = data.postCalData.date,
                            sensitivity = data.postCalData.sensitivity
                        };
                        // Deviation is the post sensitivity minus the pre sensitivity already
                        // stored on the record. For example, 1.05 after and 1.00 before gives
                        // 0.05. The value comes from whatever rec.PreCal holds at this point,
                        // whether or not the pre-calibration block passed in this call.
                        post.deviation = post.sensitivity - rec.PreCal.sensitivity;
                        rec.PostCal = post;
                        success++;
                    }
                }

                // Six blocks can each add at most one, so this test passes only when all six
                // blocks validated.
                if (success >= 6)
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
    }

    /// <summary>
    /// The same walk as the V4 parser, run over the V5 struct, with an excd block inserted between
    /// the OBA block and the pre-calibration block.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.V5)]
    [FileSection(Section = SpartanFileBlock.OverallData)]
    public class SpartanOverallParserV5 : SpartanRecordParser
    {
        /// <summary>
        /// Returns Success only when all eight blocks pass, CriticalError otherwise, and NoResult
        /// when the record is not a SpartanRecord. Blocks that pass are written to the record
        /// either way.
        /// </summary>
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Stays NoResult only when the record cast fails.
            var result = ParseResult.NoResult;
            var rec = record as SpartanRecord;
            if (rec != null)
            {
                var structSize = Marshal.SizeOf(typeof(OverallDataFileSpartanV5_t));
                // The entry must hold at least the whole struct and must lie inside the stream.
                // Otherwise the struct conversion and the fixed-offset CRC checks would run past
                // the data read. The cast to long keeps offset plus length from overflowing.
                if (manifestEntry.length < structSize ||
                    (long) manifestEntry.startOffset + manifestEntry.length > source.Length)
                {
                    return ParseResult.CriticalError;
                }

                // Block offsets below are relative to the buffer, which begins at the entry's
                // start offset.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var buffer = new byte[manifestEntry.length];
                source.Read(buffer, 0, buffer.Length);
                var data = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV5_t>(buffer, 0);
                // Counts validated blocks. Eight checks in this method can each add one.
                var success = 0;

                // The file name is set before any block check, so it remains even on
                // CriticalError.
                rec.DataFileName = data.fileHeader.name;

                // Position is the buffer offset of a block's body: every earlier struct plus this
                // block's header. For example, a 25-byte file header and a 12-byte block header
                // put the device info body at 37. The CRC covers only that body, not the header or
                // footer.
                var position = Marshal.SizeOf(data.fileHeader) + Marshal.SizeOf(data.deviceInfoHeader);
                // The device info block is checked exactly as in V4: start tag, then end tag,
                // version, positive length and CRC over the body only.
                if (data.deviceInfoHeader.starttag == 730000012) // Device Info
                {
                    if (data.deviceInfoFooter.endtag == -729999988 &&
                        data.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                        data.deviceInfoHeader.length > 0 &&
                        Crc.Crc16(0, buffer, position, Marshal.SizeOf(data.deviceInfo)) == data.deviceInfoFooter.crc)
                    {
                        rec.DeviceInfo = data.deviceInfo;
                        rec.Model = new string(data.deviceInfo.Model.value).Trim('\0');
                        rec.MeterType = LDConvert.GetMeterTypeFromModel(rec.Model);
                        rec.SerialNumber = new string(data.deviceInfo.SerialNumber.value).Trim('\0');
                        rec.FwVersion = new string(data.deviceInfo.FWVersion.value).Trim('\0');
                        success++;
                    }
                }

                // The position advances even when the previous block was skipped or failed, so
                // later blocks stay aligned to the struct layout.
                position += Marshal.SizeOf(data.deviceInfo) + Marshal.SizeOf(data.deviceInfoFooter) +
                            Marshal.SizeOf(data.systemSettingsHeader);
                if (data.systemSettingsHeader.starttag == 730000001) // System Settings
                {
                    if (data.systemSettingsFooter.endtag == -729999999 &&
                        data.systemSettingsHeader.ver == 2 &&
                        data.systemSettingsHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.systemSettings)) == data.systemSettingsFooter.crc)
                    {
                        rec.SysSettings = data.systemSettings;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.systemSettings) + Marshal.SizeOf(data.systemSettingsFooter) +
                            Marshal.SizeOf(data.measurementSettingsHeader);
                if (data.measurementSettingsHeader.starttag == 730000002)
                {
                    if (data.measurementSettingsFooter.endtag == -729999998 &&
                        data.measurementSettingsHeader.ver == 2 &&
                        data.measurementSettingsHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.measurementSettings)) == data.measurementSettingsFooter.crc)
                    {
                        rec.MeasSettings = data.measurementSettings;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.measurementSettings) + Marshal.SizeOf(data.measurementSettingsFooter) +
                            Marshal.SizeOf(data.overallDataHeader);
                if (data.overallDataHeader.starttag == 730000004)
                {
                    if (data.overallDataFooter.endtag == -729999996 &&
                        data.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                        data.overallDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.overallData)) == data.overallDataFooter.crc)
                    {
                        rec.OverallData = data.overallData;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.overallData) + Marshal.SizeOf(data.overallDataFooter) +
                            Marshal.SizeOf(data.obaDataHeader);
                if (data.obaDataHeader.starttag == 730000006)
                {
                    if (data.obaDataFooter.endtag == -729999994 &&
                        data.obaDataHeader.ver == 1 &&
                        data.obaDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.obaData)) == data.obaDataFooter.crc)
                    {
                        var obaData = new ObaData48Bins_t();
                        obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                        for (var bin = 0; bin < SpartanConstants.NumOba; bin++)
                        {
                            obaData.oba[bin] = data.obaData.oba[bin];
                        }

                        rec.ObaData = obaData;
                        success++;
                    }
                }

                // After the OBA block the position lands on the excd body, which V5 places before
                // the pre-calibration block. The pre-calibration and post-calibration offsets
                // therefore shift by the excd block's size.
                position += Marshal.SizeOf(data.obaData) + Marshal.SizeOf(data.obaDataFooter) +
                            Marshal.SizeOf(data.excdDataHeader);
                // The excd version is compared against SpartanConstants.ExcdDataVersion rather
                // than a literal.
                if (data.excdDataHeader.starttag == 730000015)
                {
                    if (data.excdDataFooter.endtag == -729999985 &&
                        data.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
                        data.excdDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.excdData)) == data.excdDataFooter.crc)
                    {
                        // The excd struct is stored as read, with no conversion.
                        rec.ExcdData = data.excdData;
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.excdData) + Marshal.SizeOf(data.excdDataFooter) +
                            Marshal.SizeOf(data.preCalDataHeader);
                if (data.preCalDataHeader.starttag == 730000013)
                {
                    if (data.preCalDataFooter.endtag == -729999987 &&
                        data.preCalDataHeader.ver == 1 &&
                        data.preCalDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.preCalData)) == data.preCalDataFooter.crc)
                    {
                        // As in V4, the date and sensitivity are copied from the pre-calibration
                        // block and deviation is left unset.
                        rec.PreCal = new PrePostCalSpartan_v2_t()
                        {
                            date = data.preCalData.date,
                            sensitivity = data.preCalData.sensitivity
                        };
                        success++;
                    }
                }

                position += Marshal.SizeOf(data.preCalData) + Marshal.SizeOf(data.preCalDataFooter) +
                            Marshal.SizeOf(data.postCalDataHeader);
                if (data.postCalDataHeader.starttag == 730000014)
                {
                    if (data.postCalDataFooter.endtag == -729999986 &&
                        data.postCalDataHeader.ver == 1 &&
                        data.postCalDataHeader.length > 0 && Crc.Crc16(0, buffer, position,
                            Marshal.SizeOf(data.postCalData)) == data.postCalDataFooter.crc)
                    {
                        // The post-calibration block passes only after its own tag, version,
                        // length and CRC checks. It is built from the same two fields as the
                        // pre-calibration block.
                        var post = new PrePostCalSpartan_v2_t
                        {
                            date = data.postCalData.date,
                            sensitivity = data.postCalData.sensitivity
                        };
                        // Deviation is taken against rec.PreCal as it stands, in the same way as
                        // V4. For example, 0.98 after and 1.00 before gives -0.02.
                        post.deviation = post.sensitivity - rec.PreCal.sensitivity;
                        rec.PostCal = post;
                        success++;
                    }
                }

                // An exact count of eight means every block passed. Any single failed or skipped
                // block turns the result into CriticalError.
                if (success == 8)
                {
                    result = ParseResult.Success;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }

            // The record keeps every block that validated, whatever the result.
            return result;
        }
    }
    
}
