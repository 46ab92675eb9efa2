/*
 * Reads the V6 overall-data section of a Spartan file into a SpartanRecord. Parse seeks to the
 * start offset from the manifest entry and reads exactly one marshaled OverallDataFileSpartanV6_t
 * worth of bytes. It converts those bytes to the struct, then walks eight tagged blocks in fixed
 * order. A running byte offset locates each block's payload in the raw buffer for a CRC check, and
 * each block that validates is copied onto the record. How many blocks pass decides the returned
 * ParseResult.
 */
using System;
using System.IO;

using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDTranslatorStd.Utilities;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// The attributes mark this class with the OverallData section and the V6 block version.
    /// </summary>
    [FileSection(Section = SpartanFileBlock.OverallData)]
    [FileVersion(Version = SpartanFileBlockVersion.V6)]
    public class SpartanOverallParserV6 : SpartanRecordParser
    {
        /// <summary>
        /// Fills the record in place. It returns NoResult when the record is not a SpartanRecord,
        /// and CriticalError when the entry is too short or no block validates.
        /// </summary>
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;

            if (record is SpartanRecord runRecord)
            {
                int structSize = Marshal.SizeOf(typeof(OverallDataFileSpartanV6_t));
                // The whole fixed-size struct must fit inside the manifest entry; a shorter entry
                // is rejected before any seek or read, so the record is left unchanged.
                if (manifestEntry.length < structSize)
                {
                    return ParseResult.CriticalError;
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // The buffer is sized to the marshaled struct rather than to manifestEntry.length,
                // so bytes past the struct in a longer entry are not read.
                byte[] buffer = new byte[structSize];
                source.Read(buffer, 0, buffer.Length);

                int blocksParsed = 0;
                //Parse file
                OverallDataFileSpartanV6_t overallData = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV6_t>(buffer, 0);

                // The file header has no tag or CRC check, so the name is copied even if every
                // later block fails.
                runRecord.DataFileName = overallData.fileHeader.name;

                //Read File Info
                int dataPos = Marshal.SizeOf(overallData.fileHeader) + Marshal.SizeOf(overallData.deviceInfoHeader);

                // dataPos is the buffer offset of the current payload: the file header plus this
                // block's header. With a 40-byte file header and 12-byte block headers, the device
                // info CRC starts at byte 52. A block passes only if both tags, the version and a
                // nonzero length match and the CRC-16 (seed 0) over the payload equals the footer
                // crc.
                if (overallData.deviceInfoHeader.starttag == 730000012 &&
                    overallData.deviceInfoFooter.endtag == -729999988 &&
                    overallData.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                    overallData.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.deviceInfo)) == overallData.deviceInfoFooter.crc)
                {
                    runRecord.DeviceInfo = overallData.deviceInfo;

                    // Trim('\0') strips NUL padding from both ends of the fixed char arrays, and
                    // the meter type is derived from the trimmed model string.
                    runRecord.Model = new string(overallData.deviceInfo.Model.value).Trim('\0');
                    runRecord.MeterType = LDConvert.GetMeterTypeFromModel(runRecord.Model);
                    runRecord.SerialNumber = new string(overallData.deviceInfo.SerialNumber.value).Trim('\0');
                    runRecord.FwVersion = new string(overallData.deviceInfo.FWVersion.value).Trim('\0');
                    blocksParsed++;
                }

                // The offset advances by fixed sizes whether or not the block passed, so a failed
                // block does not shift the CRC range of later blocks; a failed block leaves its
                // record property untouched.
                dataPos += Marshal.SizeOf(overallData.deviceInfo) + Marshal.SizeOf(overallData.deviceInfoFooter) + Marshal.SizeOf(overallData.systemSettingsHeader);

                if (overallData.systemSettingsHeader.starttag == 730000001 &&
                    overallData.systemSettingsFooter.endtag == -729999999 &&
                    overallData.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion3 &&
                    overallData.systemSettingsHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.systemSettings)) == overallData.systemSettingsFooter.crc)
                {

                    runRecord.SysSettings = overallData.systemSettings;
                    blocksParsed++;
                }

                dataPos += Marshal.SizeOf(overallData.systemSettings) + Marshal.SizeOf(overallData.systemSettingsFooter) + Marshal.SizeOf(overallData.measurementSettingsHeader);

                if (overallData.measurementSettingsHeader.starttag == 730000002 &&
                    overallData.measurementSettingsFooter.endtag == -729999998 &&
                    overallData.measurementSettingsHeader.ver == 2 &&
                    overallData.measurementSettingsHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.measurementSettings)) == overallData.measurementSettingsFooter.crc)
                {
                    overallData.measurementSettings.Dos1Enable = PropOnOff_t.ON; // Spartan v6 does not expose DOS1case, following the logic from meter firmware v3.32
                    // The Dos1Enable override is set before the struct is stored, so a validated
                    // block reaches the record with it ON.
                    runRecord.MeasSettings = overallData.measurementSettings;
                    blocksParsed++;
                }

                dataPos += Marshal.SizeOf(overallData.measurementSettings) + Marshal.SizeOf(overallData.measurementSettingsFooter) + Marshal.SizeOf(overallData.overallDataHeader);

                if (overallData.overallDataHeader.starttag == 730000004 &&
                    overallData.overallDataFooter.endtag == -729999996 &&
                    overallData.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                    overallData.overallDataHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.overallData)) == overallData.overallDataFooter.crc)
                {
                    runRecord.OverallData = overallData.overallData;
                    blocksParsed++;
                }

                dataPos += Marshal.SizeOf(overallData.overallData) + Marshal.SizeOf(overallData.overallDataFooter) + Marshal.SizeOf(overallData.obaDataHeader);

                if (overallData.obaDataHeader.starttag == 730000006 &&
                    overallData.obaDataFooter.endtag == -729999994 &&
                    overallData.obaDataHeader.ver == 1 &&
                    overallData.obaDataHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.obaData)) == overallData.obaDataFooter.crc)
                {
                    ObaData48Bins_t obaData = new ObaData48Bins_t();
                    // The record's array holds NumObaAllBins entries, but only the first NumOba
                    // come from the file; the rest keep DetectorTs_t defaults.
                    obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        obaData.oba[i] = overallData.obaData.oba[i];
                    }

                    runRecord.ObaData = obaData;
                    blocksParsed++;
                }

                dataPos += Marshal.SizeOf(overallData.obaData) + Marshal.SizeOf(overallData.obaDataFooter) + Marshal.SizeOf(overallData.excdDataHeader);

                if (overallData.excdDataHeader.starttag == 730000015 &&
                    overallData.excdDataFooter.endtag == -729999985 &&
                    overallData.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
                    overallData.excdDataHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.excdData)) == overallData.excdDataFooter.crc)
                {
                    runRecord.ExcdData = overallData.excdData;
                    blocksParsed++;
                }

                dataPos += Marshal.SizeOf(overallData.excdData) + Marshal.SizeOf(overallData.excdDataFooter) + Marshal.SizeOf(overallData.preCalDataHeader);

                if (overallData.preCalDataHeader.starttag == 730000013 &&
                    overallData.preCalDataFooter.endtag == -729999987 &&
                    overallData.preCalDataHeader.ver == 1 &&
                    overallData.preCalDataHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.preCalData)) == overallData.preCalDataFooter.crc)
                {

                    // Only date and sensitivity are taken from the file's pre-cal block; other
                    // fields of the new struct keep their defaults.
                    PrePostCalSpartan_v2_t preCal = new PrePostCalSpartan_v2_t();
                    preCal.date = overallData.preCalData.date;
                    preCal.sensitivity = overallData.preCalData.sensitivity;

                    runRecord.PreCal = preCal;
                    blocksParsed++;
                }
                dataPos += Marshal.SizeOf(overallData.preCalData) + Marshal.SizeOf(overallData.preCalDataFooter) + Marshal.SizeOf(overallData.postCalDataHeader);

                if (overallData.postCalDataHeader.starttag == 730000014 &&
                    overallData.postCalDataFooter.endtag == -729999986 &&
                    overallData.postCalDataHeader.ver == 1 &&
                    overallData.postCalDataHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.postCalData)) == overallData.postCalDataFooter.crc)
                {
                    PrePostCalSpartan_v2_t postCal = new PrePostCalSpartan_v2_t();
                    postCal.date = overallData.postCalData.date;
                    postCal.sensitivity = overallData.postCalData.sensitivity;
                    // Deviation is this sensitivity minus the PreCal sensitivity already on the
                    // record, so the pre-cal block must be handled first. For example, pre 50.0
                    // and post 50.3 give 0.3.
                    postCal.deviation = postCal.sensitivity - runRecord.PreCal.sensitivity;

                    runRecord.PostCal = postCal;
                    blocksParsed++;
                }

                // Eight is the number of blocks checked above. A partial pass yields ParseError,
                // while the blocks that did pass stay on the record.
                if (blocksParsed == 8)
                {
                    result = ParseResult.Success;
                }
                else if (blocksParsed > 0)
                {
                    result = ParseResult.ParseError;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }

            return result;
        }

    }
}
