/*
 * Reads the V7 overall-data section of a Spartan file into a SpartanRecord. Parse seeks to the
 * manifest entry's start offset, reads one marshaled OverallDataFileSpartanV7_t and converts the
 * bytes to that struct. Eight tagged blocks follow in fixed order. A running offset locates each
 * payload in the raw buffer for a CRC-16 check. Each block whose tags, version, length and CRC all
 * match is copied onto the record, and the count of accepted blocks becomes the result.
 */
using System;
using System.IO;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    /// <summary>
    /// The section and version attributes tie this parser to OverallData at block version V7.
    /// </summary>
    [FileSection(Section = SpartanFileBlock.OverallData)]
    [FileVersion(Version = SpartanFileBlockVersion.V7)]
    public class SpartanOverallParserV7 : SpartanRecordParser
    {
        /// <summary>
        /// The record is modified in place. The result is NoResult for a record that is not a
        /// SpartanRecord, CriticalError for a short entry or zero valid blocks, ParseError for one
        /// to seven, and Success for all eight.
        /// </summary>
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;

            if (record is SpartanRecord runRecord)
            {
                int structSize = Marshal.SizeOf(typeof(OverallDataFileSpartanV7_t));
                // An entry smaller than the marshaled struct is refused before the stream is
                // touched, leaving the record as it was.
                if (manifestEntry.length < structSize)
                {
                    return ParseResult.CriticalError;
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // Only the struct's own size is read, even when the manifest entry is longer.
                byte[] buffer = new byte[structSize];
                source.Read(buffer, 0, buffer.Length);

                int blocksParsed = 0;
                //Parse file
                OverallDataFileSpartanV7_t overallData = LDConvert.ByteArrayToStruct<OverallDataFileSpartanV7_t>(buffer, 0);

                // The name is taken from the unchecked file header, so it is set even when every
                // block after it fails.
                runRecord.DataFileName = overallData.fileHeader.name;

                //Read File Info
                int dataPos = Marshal.SizeOf(overallData.fileHeader) + Marshal.SizeOf(overallData.deviceInfoHeader);

                // dataPos points at the payload of the block being checked: file header size plus
                // its header size. With a 40-byte file header and 12-byte headers, the device info
                // CRC covers bytes from 52 for the marshaled size of deviceInfo. The CRC is
                // computed with seed 0 and compared with the footer crc.
                if (overallData.deviceInfoHeader.starttag == 730000012 &&
                    overallData.deviceInfoFooter.endtag == -729999988 &&
                    overallData.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                    overallData.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.deviceInfo)) == overallData.deviceInfoFooter.crc)
                {
                    runRecord.DeviceInfo = overallData.deviceInfo;

                    // The fixed char arrays are turned into strings with NUL padding trimmed from
                    // both ends, and MeterType is looked up from the trimmed model.
                    runRecord.Model = new string(overallData.deviceInfo.Model.value).Trim('\0');
                    runRecord.MeterType = LDConvert.GetMeterTypeFromModel(runRecord.Model);
                    runRecord.SerialNumber = new string(overallData.deviceInfo.SerialNumber.value).Trim('\0');
                    runRecord.FwVersion = new string(overallData.deviceInfo.FWVersion.value).Trim('\0');
                    blocksParsed++;
                }

                // Each step adds the fixed sizes of the payload, its footer and the next header
                // regardless of the block's outcome, keeping later offsets correct after a
                // failure.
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
                    overallData.measurementSettings.Dos1Enable = PropOnOff_t.ON; // Spartan does not expose DOS1case, following the logic from meter firmware v3.32
                    // The forced ON value is written before the assignment, so the stored settings
                    // carry it.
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
                    // NumObaAllBins slots are allocated but only NumOba are filled from the file;
                    // the remaining slots hold default DetectorTs_t values.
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

                // Both calibration blocks are checked against PrePostCalVersion and, when valid,
                // stored whole, with no field derived here.
                if (overallData.preCalDataHeader.starttag == 730000013 &&
                    overallData.preCalDataFooter.endtag == -729999987 &&
                    overallData.preCalDataHeader.ver == SpartanConstants.PrePostCalVersion &&
                    overallData.preCalDataHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.preCalData)) == overallData.preCalDataFooter.crc)
                {

                    runRecord.PreCal = overallData.preCalData;
                    blocksParsed++;
                }
                dataPos += Marshal.SizeOf(overallData.preCalData) + Marshal.SizeOf(overallData.preCalDataFooter) + Marshal.SizeOf(overallData.postCalDataHeader);

                if (overallData.postCalDataHeader.starttag == 730000014 &&
                    overallData.postCalDataFooter.endtag == -729999986 &&
                    overallData.postCalDataHeader.ver == SpartanConstants.PrePostCalVersion &&
                    overallData.postCalDataHeader.length > 0 &&
                    Crc.Crc16(0, buffer, dataPos, Marshal.SizeOf(overallData.postCalData)) == overallData.postCalDataFooter.crc)
                {
                    runRecord.PostCal = overallData.postCalData;
                    blocksParsed++;
                }

                // Blocks that passed keep their values on the record even when the overall result
                // is ParseError.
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
