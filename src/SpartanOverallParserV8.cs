/*
 * Reads the overall-data section of a V8 Spartan file from a stream into a SpartanRecord. Parse
 * seeks to the section named by the manifest entry, reads the file header, and then walks tagged
 * blocks until the section end. Each block has a header, a payload and a footer that carries a
 * CRC-16 and an end tag. Parse reads each header into one shared byte buffer and passes that
 * buffer to a method for the tag; the method decodes the header again from offset 0, checks tag,
 * version and length, reads payload and footer, and counts the block when CRC and end tag match.
 * The final count decides the result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDTranslatorStd.Utilities;

namespace BrireTo.SDK.LDTranslatorStd
{
    [FileVersion( Version = SpartanFileBlockVersion.V8 )]
    [FileSection(Section = SpartanFileBlock.OverallData)]
    public partial class SpartanOverallParserV8 : SpartanRecordParser
    {
        /// <summary>
        /// Holds every header, payload and footer decoded during the current Parse call. It is
        /// rebuilt at the start of each call, and the block methods write into this shared instance
        /// rather than passing structs back.
        /// </summary>
        protected OverallDataFileSpartan_t _overallFile;
        /// <summary>
        /// Number of blocks that must pass their CRC and end-tag checks for Parse to report
        /// Success. Parse dispatches 13 block kinds, so up to two may be absent or fail.
        /// </summary>
        private const int ExpectedSuccesses = 11;
        /// <summary>
        /// Returns NoResult without touching the stream when the record is not a SpartanRecord.
        /// Otherwise the stream is left wherever the block walk stops, which may be past the
        /// section end.
        /// </summary>
        public override ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var result = ParseResult.NoResult;
            if (record is SpartanRecord dataRec)
            {
                // The seek is absolute, so the stream's earlier position does not matter, but the
                // stream must support seeking.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // Absolute offset where the section stops. The loop starts no new block at or
                // beyond it, though a block that has already started may read past it.
                var sectionEnd = manifestEntry.startOffset + manifestEntry.length;
                // One scratch buffer sized to the whole section serves every header, payload and
                // footer read below. Block methods refuse payload lengths above its size, so in a
                // 500-byte section a block claiming 600 bytes is not read.
                var overallBytes = new byte[manifestEntry.length];
                var parseSuccesses = 0;
                // The struct is built from the buffer before anything has been read into it. This
                // gives a fresh instance for this call, whose fields the block methods then
                // overwrite.
                _overallFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartan_t>(overallBytes, 0);
                // The file header is read straight from the stream ahead of the first block, so
                // the loop begins just past it.
                _overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                dataRec.DataFileName = _overallFile.fileHeader.name;
                // Each pass handles one block. The stream position left after the switch and the
                // skip check decides where the next header is read.
                while (source.Position < sectionEnd)
                {
                    var header = new BlockHeaderSpartan_t();
                    // The block header lands at offset 0 of the buffer. Each block method relies
                    // on it still being there when it decodes the header a second time.
                    source.Read(overallBytes, 0, Marshal.SizeOf(header));
                    header = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
                    // Remembered so the check after the switch can tell whether a block method
                    // read anything.
                    var payloadStart = source.Position;
                    // The start tag carries a TagStart offset, and subtracting it gives the block
                    // kind. A matching footer must carry that same kind plus TagEnd.
                    switch ((BlockTagSpartan)(header.starttag - TagStart))
                    {
	                    case BlockTagSpartan.DeviceInfo:
	                        parseSuccesses = ParseDeviceInfo(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                    	case BlockTagSpartan.SystemSettings:
	                        parseSuccesses = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                    	case BlockTagSpartan.MeasurementSettings:
	                        parseSuccesses = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.OverallData:
	                        parseSuccesses = ParseOverallData(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.ObaData:
	                        parseSuccesses = ParseOba(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.Excd:
	                        parseSuccesses = ParseExcd(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.LnData:
	                        parseSuccesses = ParseLnData(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.DailyData:
	                        parseSuccesses = ParseDaily(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                    	case BlockTagSpartan.Profile:
	                        parseSuccesses = ParseProfile(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.PreCal:
	                        parseSuccesses = ParsePreCal(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.PostCal:
	                        parseSuccesses = ParsePostCal(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        case BlockTagSpartan.RangeData:
	                        parseSuccesses = ParseRange(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                    	case BlockTagSpartan.DeviceInformation:
	                        parseSuccesses = ParseDeviceDesc(source, dataRec, overallBytes, parseSuccesses);
	                        break;
                        default:
                            // Unknown tag. When its length is positive and smaller than the
                            // section, the payload and footer are skipped, so a length of 200
                            // moves the stream 200 bytes plus one footer. The footer size is the
                            // same for every block because all footers are BlockFooterSpartan_t.
                            // Otherwise the stream moves one byte past the header just read, and
                            // the next pass tries to read a header there.
                            if (header.length > 0 && header.length < manifestEntry.length)
                                source.Seek(header.length + Marshal.SizeOf(_overallFile.deviceInfoFooter), SeekOrigin.Current);
                            else
                                source.Seek(1, SeekOrigin.Current);
                            break;
                    }
                    // A known block that failed its version or length check was not read: its
                    // payload and footer are stepped over as an unknown block's are.
                    if (source.Position == payloadStart && header.length > 0 && header.length < manifestEntry.length)
                        source.Seek(header.length + Marshal.SizeOf(_overallFile.deviceInfoFooter), SeekOrigin.Current);
                }
                // Maps the count of passing blocks to a result. A count of 11 or more, for example
                // 12, gives Success; 4 to 10, for example 7, gives ParseError; 0 to 3 gives
                // CriticalError. A block kind that appears twice and passes twice counts twice.
                if (parseSuccesses >= ExpectedSuccesses)
                    result = ParseResult.Success;
                else if (parseSuccesses > 3)
                    result = ParseResult.ParseError;
                else
                    result = ParseResult.CriticalError;
            }

            return result;
        }

        /// <summary>
        /// Decodes the device information block and fills the record's model, meter type, serial
        /// number and firmware fields. Like every block method, it returns the success count it was
        /// given, plus one only if the block passes. When a check fails before the payload read,
        /// nothing is read from the stream.
        /// </summary>
        private int ParseDeviceInfo(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            // Re-decodes the header that Parse just placed at offset 0 of the buffer.
            _overallFile.deviceInfoHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            // Any version at or above the known one is accepted. The length must be positive and
            // must fit the buffer, so the payload read below cannot overrun it.
            if (_overallFile.deviceInfoHeader.starttag == TagStart + (int)BlockTagSpartan.DeviceInfo
                    && _overallFile.deviceInfoHeader.ver >= SpartanConstants.DeviceInfoVersion
                    && _overallFile.deviceInfoHeader.length > 0
                    && _overallFile.deviceInfoHeader.length <= overallBytes.Length)
            {
                // The payload overwrites the header bytes in the buffer. The struct and the CRC
                // must be taken from it before the footer read overwrites it in turn.
                source.Read(overallBytes, 0, _overallFile.deviceInfoHeader.length);
                _overallFile.deviceInfo = LDConvert.ByteArrayToStruct<DeviceInfoSpartan_t>(overallBytes, 0);
                // CRC-16 with a seed of 0, computed over exactly the payload bytes and excluding
                // header and footer.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.deviceInfoHeader.length);
                // The footer also lands at offset 0, replacing the payload bytes that were just
                // checksummed.
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.deviceInfoFooter));
                _overallFile.deviceInfoFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                // On a CRC or end-tag mismatch the stream has still moved past payload and footer.
                // Parse then goes on to the next block, and the record's device fields keep
                // whatever they held before.
                if (calcCrc == _overallFile.deviceInfoFooter.crc && _overallFile.deviceInfoFooter.endtag == (int)BlockTagSpartan.DeviceInfo + TagEnd)
                {
                    dataRec.DeviceInfo = _overallFile.deviceInfo;
                    // The char arrays are turned into strings, and any NUL characters at either
                    // end are trimmed off.
                    dataRec.Model = new string(_overallFile.deviceInfo.Model.value).Trim('\0');
                    // The meter type is derived from the trimmed model string, so this must follow
                    // the Model assignment.
                    dataRec.MeterType = LDConvert.GetMeterTypeFromModel(dataRec.Model);
                    dataRec.SerialNumber = new string(_overallFile.deviceInfo.SerialNumber.value).Trim('\0');
                    dataRec.FwVersion = new string(_overallFile.deviceInfo.FWVersion.value).Trim('\0');
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the device description block as UTF-8 text and stores it on the record only when
        /// CRC and end tag match.
        /// </summary>
        private int ParseDeviceDesc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.deviceDescHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.deviceDescHeader.starttag == TagStart + (int)BlockTagSpartan.DeviceInformation
                    && _overallFile.deviceDescHeader.ver >= SpartanConstants.DeviceDescVersion
                    && _overallFile.deviceDescHeader.length > 0
                    && _overallFile.deviceDescHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, _overallFile.deviceDescHeader.length);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.deviceDescHeader.length);
                // Decoded before the footer read reuses the buffer. The whole payload length
                // becomes text, so any NUL bytes inside it stay in the string as NUL characters.
                var deviceDesc = Encoding.UTF8.GetString(overallBytes, 0, _overallFile.deviceDescHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.deviceDescFooter));
                _overallFile.deviceDescFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.deviceDescFooter.crc && _overallFile.deviceDescFooter.endtag == (int)BlockTagSpartan.DeviceInformation + TagEnd)
                {
                    dataRec.DeviceDesc = deviceDesc;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the range block. It keeps the raw payload on the record and also walks it as a
        /// list of typed attributes that set overload, noise-floor and under-range-limit values.
        /// Unlike the other block methods, it writes these record fields before the CRC check, so a
        /// CRC mismatch leaves them set but adds nothing to the count.
        /// </summary>
        private int ParseRange(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.rangeDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.rangeDataHeader.starttag == TagStart + (int)BlockTagSpartan.RangeData
                    && _overallFile.rangeDataHeader.ver >= SpartanConstants.RangeDataVersion
                    && _overallFile.rangeDataHeader.length > 0
                    && _overallFile.rangeDataHeader.length <= overallBytes.Length)
            {
                var location = 0;
                source.Read(overallBytes, 0, _overallFile.rangeDataHeader.length);
                // The raw copy is exactly header.length bytes, taken before the attribute walk.
                // The walk only reads the buffer, so the CRC below covers the same bytes that were
                // copied.
                dataRec.RangeData = new byte[_overallFile.rangeDataHeader.length];
                Buffer.BlockCopy(overallBytes, 0, dataRec.RangeData, 0, dataRec.RangeData.Length);
                // The walk stops at the fixed RangeDataSize, not at the block length. Each
                // attribute opens with four bytes: a two-byte field that is read and discarded,
                // then a two-byte type. An unknown type moves location only past those four bytes.
                while (location < SpartanConstants.RangeDataSize)
                {
                    BitConverter.ToUInt16(overallBytes, location);
                    location += 2;
                    var attrType = BitConverter.ToUInt16(overallBytes, location);
                    location += 2;
                    switch (attrType)
                    {
                        // Type 1 carries one float. For an attribute at location 0, the type sits
                        // at bytes 2 to 3 and the value at bytes 4 to 7, leaving location at 8.
                        case 1: // Overload
                            dataRec.NFOverload = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            break;
                        // Type 2 fills indices 0 to 2 of a new array with one float each, which is
                        // 12 bytes after the attribute's four leading bytes.
                        case 2: //NF
                            dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
                            dataRec.NFUnderNoiseFloor[0] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            dataRec.NFUnderNoiseFloor[1] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            dataRec.NFUnderNoiseFloor[2] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            break;
                        // Type 3 holds three RMS floats followed by three peak floats, 24 bytes in
                        // all after the attribute's four leading bytes.
                        case 3: //Limit
                            dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
                            dataRec.NFUnderRangeLimitsRms[0] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            dataRec.NFUnderRangeLimitsRms[1] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            dataRec.NFUnderRangeLimitsRms[2] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
                            dataRec.NFUnderRangeLimitsPeak[0] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            dataRec.NFUnderRangeLimitsPeak[1] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            dataRec.NFUnderRangeLimitsPeak[2] = BitConverter.ToSingle(overallBytes, location);
                            location += 4;
                            break;
                        // Type 4 holds one float per octave bin, followed by one float per
                        // third-octave bin. Each value is stored twice: unchanged as the
                        // under-range limit, and less 6.94 as the noise floor. A stored 30.0
                        // therefore gives a limit of 30.0 and a noise floor of 23.06.
                        case 4: //821
                            dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                            dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                            for (var i = 0; i < SpartanConstants.Num821OctaveBins; i++)
                            {
                                dataRec.NoiseFloorOctave[i] = BitConverter.ToSingle(overallBytes, location) - 6.94f;
                                dataRec.UnderRangeLimitsOctave[i] = BitConverter.ToSingle(overallBytes, location);
                                location += 4;
                            }
                            for (var i = 0; i < SpartanConstants.Num821ThirdBins; i++)
                            {
                                dataRec.NoiseFloorThirdOctave[i] = BitConverter.ToSingle(overallBytes, location) - 6.94f;
                                dataRec.UnderRangeLimitsThirdOctave[i] = BitConverter.ToSingle(overallBytes, location);
                                location += 4;
                            }
                            break;
                    }
                }
                // Computed after the walk but before the footer read, which is the first step that
                // overwrites the payload bytes.
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.rangeDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.rangeDataFooter));
                _overallFile.rangeDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.rangeDataFooter.crc && _overallFile.rangeDataFooter.endtag == (int)BlockTagSpartan.RangeData + TagEnd)
                {
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }
        
        /// <summary>
        /// Decodes the post-calibration block into a PrePostCalSpartan_v2_t and sets the record's
        /// PostCal when CRC and end tag match. It shares its version constant with ParsePreCal.
        /// </summary>
        private int ParsePostCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.postCalDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.postCalDataHeader.starttag == TagStart + (int)BlockTagSpartan.PostCal
                    && _overallFile.postCalDataHeader.ver >= SpartanConstants.PrePostCalVersion
                    && _overallFile.postCalDataHeader.length > 0
                    && _overallFile.postCalDataHeader.length <= overallBytes.Length)
            {
                // Reads as many bytes as the marshalled struct occupies. The CRC below spans the
                // first header.length bytes of the buffer, so the two cover the same bytes when
                // the header length equals the struct size. The daily, Excd and ObaData methods
                // read in the same way.
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.postCalData));
                _overallFile.postCalData = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.postCalDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.postCalDataFooter));
                _overallFile.postCalDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.postCalDataFooter.crc && _overallFile.postCalDataFooter.endtag == (int)BlockTagSpartan.PostCal + TagEnd)
                {
                    dataRec.PostCal = _overallFile.postCalData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Follows the same steps as ParsePostCal, but with the PreCal tag, the pre-calibration
        /// fields and the record's PreCal.
        /// </summary>
        private int ParsePreCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.preCalDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.preCalDataHeader.starttag == TagStart + (int)BlockTagSpartan.PreCal
                    && _overallFile.preCalDataHeader.ver >= SpartanConstants.PrePostCalVersion
                    && _overallFile.preCalDataHeader.length > 0
                    && _overallFile.preCalDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.preCalData));
                _overallFile.preCalData = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.preCalDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.preCalDataFooter));
                _overallFile.preCalDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.preCalDataFooter.crc && _overallFile.preCalDataFooter.endtag == (int)BlockTagSpartan.PreCal + TagEnd)
                {
                    dataRec.PreCal = _overallFile.preCalData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the profile block as ProfileGraphPoints floats of four bytes each.
        /// </summary>
        private int ParseProfile(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.profileDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.profileDataHeader.starttag == TagStart + (int)BlockTagSpartan.Profile
                    && _overallFile.profileDataHeader.ver >= SpartanConstants.ProfileDataVersion
                    && _overallFile.profileDataHeader.length > 0
                    && _overallFile.profileDataHeader.length <= overallBytes.Length)
            {
                // The array is created only when the section struct does not already have one. A
                // second Profile block in the same Parse call writes into this same array.
                if (_overallFile.profileData == null) 
                    _overallFile.profileData = new float[SpartanConstants.ProfileGraphPoints];
                // Reads ProfileGraphPoints times 4 bytes whatever the header length says. With 100
                // points that is 400 bytes, and float i comes from bytes 4i to 4i+3.
                source.Read(overallBytes, 0, SpartanConstants.ProfileGraphPoints * 4);
                for (int i = 0; i < SpartanConstants.ProfileGraphPoints; i++) 
                    _overallFile.profileData[i] = BitConverter.ToSingle(overallBytes, i*4);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.profileDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.profileDataFooter));
                _overallFile.profileDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.profileDataFooter.crc && _overallFile.profileDataFooter.endtag == (int)BlockTagSpartan.Profile + TagEnd)
                {
                    // The record gets the array instance held in _overallFile itself, not a copy.
                    dataRec.ProfileData = _overallFile.profileData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the daily noise block into a DailyNoise_t, reading the struct's marshalled size,
        /// and sets the record's DailyNoise when CRC and end tag match.
        /// </summary>
        private int ParseDaily(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.dailyDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.dailyDataHeader.starttag == TagStart + (int)BlockTagSpartan.DailyData
                    && _overallFile.dailyDataHeader.ver >= SpartanConstants.DailyDataVersion
                    && _overallFile.dailyDataHeader.length > 0
                    && _overallFile.dailyDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.dailyData));
                _overallFile.dailyData = LDConvert.ByteArrayToStruct<DailyNoise_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.dailyDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.dailyDataFooter));
                _overallFile.dailyDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.dailyDataFooter.crc && _overallFile.dailyDataFooter.endtag == (int)BlockTagSpartan.DailyData + TagEnd)
                {
                    dataRec.DailyNoise = _overallFile.dailyData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the Ln data block. Its acceptance test checks only tag, version and a positive
        /// length. Both the read and the CRC use the marshalled size of LnDataSpartan_t rather than
        /// the header length.
        /// </summary>
        private int ParseLnData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.lnDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.lnDataHeader.starttag == TagStart + (int)BlockTagSpartan.LnData
                    && _overallFile.lnDataHeader.ver >= SpartanConstants.LnDataVersion
                    && _overallFile.lnDataHeader.length > 0)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.lnData));
                _overallFile.lnData = LDConvert.ByteArrayToStruct<LnDataSpartan_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, Marshal.SizeOf(_overallFile.lnData));
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.lnDataFooter));
                _overallFile.lnDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.lnDataFooter.crc && _overallFile.lnDataFooter.endtag == (int)BlockTagSpartan.LnData + TagEnd)
                {
                    dataRec.LnData = _overallFile.lnData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the Excd block into an ExcdDataSpartan_t, reading the struct's marshalled size.
        /// It sets the record's ExcdData when CRC and end tag match.
        /// </summary>
        private int ParseExcd(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.excdDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.excdDataHeader.starttag == TagStart + (int)BlockTagSpartan.Excd
                    && _overallFile.excdDataHeader.ver >= SpartanConstants.ExcdDataVersion
                    && _overallFile.excdDataHeader.length > 0
                    && _overallFile.excdDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.excdData));
                _overallFile.excdData = LDConvert.ByteArrayToStruct<ExcdDataSpartan_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.excdDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.excdDataFooter));
                _overallFile.excdDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.excdDataFooter.crc && _overallFile.excdDataFooter.endtag == (int)BlockTagSpartan.Excd + TagEnd)
                {
                    dataRec.ExcdData = _overallFile.excdData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the ObaData block into an ObaData48Bins_t, reading the struct's marshalled size.
        /// It sets the record's ObaData when CRC and end tag match.
        /// </summary>
        private int ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.obaDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.obaDataHeader.starttag == TagStart + (int)BlockTagSpartan.ObaData
                    && _overallFile.obaDataHeader.ver >= SpartanConstants.ObaDataVersion
                    && _overallFile.obaDataHeader.length > 0
                    && _overallFile.obaDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.obaData));
                _overallFile.obaData = LDConvert.ByteArrayToStruct<ObaData48Bins_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.obaDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.obaDataFooter));
                _overallFile.obaDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.obaDataFooter.crc && _overallFile.obaDataFooter.endtag == (int)BlockTagSpartan.ObaData + TagEnd)
                {
                    dataRec.ObaData = _overallFile.obaData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the overall data block. It reads header.length bytes and maps them onto
        /// OverallDataSpartan_t, then sets the record's OverallData only when CRC and end tag
        /// match.
        /// </summary>
        private int ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.overallDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.overallDataHeader.starttag == TagStart + (int)BlockTagSpartan.OverallData
                    && _overallFile.overallDataHeader.ver >= SpartanConstants.OverallDataVersion
                    && _overallFile.overallDataHeader.length > 0
                    && _overallFile.overallDataHeader.length <= overallBytes.Length)
            {
                // Unlike the struct-sized reads, this reads exactly the length the header
                // declares, so the read and the CRC cover the same bytes.
                source.Read(overallBytes, 0, _overallFile.overallDataHeader.length);
                _overallFile.overallData = LDConvert.ByteArrayToStruct<OverallDataSpartan_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.overallDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.overallDataFooter));
                _overallFile.overallDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.overallDataFooter.crc && _overallFile.overallDataFooter.endtag == (int)BlockTagSpartan.OverallData + TagEnd)
                {
                    dataRec.OverallData = _overallFile.overallData;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the measurement settings block from header.length bytes into
        /// MeasSettingsSpartan_t and sets the record's MeasSettings when CRC and end tag match.
        /// </summary>
        private int ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.measurementSettingsHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.measurementSettingsHeader.starttag == TagStart + (int)BlockTagSpartan.MeasurementSettings
                    && _overallFile.measurementSettingsHeader.ver >= SpartanConstants.MeasSettingsVersion
                    && _overallFile.measurementSettingsHeader.length > 0
                    && _overallFile.measurementSettingsHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, _overallFile.measurementSettingsHeader.length);
                _overallFile.measurementSettings = LDConvert.ByteArrayToStruct<MeasSettingsSpartan_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.measurementSettingsHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.measurementSettingsFooter));
                _overallFile.measurementSettingsFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.measurementSettingsFooter.crc && _overallFile.measurementSettingsFooter.endtag == (int)BlockTagSpartan.MeasurementSettings + TagEnd)
                {
                    dataRec.MeasSettings = _overallFile.measurementSettings;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Decodes the system settings block from header.length bytes into SysSettingsSpartan_t and
        /// sets the record's SysSettings when CRC and end tag match.
        /// </summary>
        private int ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            _overallFile.systemSettingsHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
            if (_overallFile.systemSettingsHeader.starttag == TagStart + (int)BlockTagSpartan.SystemSettings
                    && _overallFile.systemSettingsHeader.ver >= SpartanConstants.SystemSettingsVersion
                    && _overallFile.systemSettingsHeader.length > 0
                    && _overallFile.systemSettingsHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, _overallFile.systemSettingsHeader.length);
                _overallFile.systemSettings = LDConvert.ByteArrayToStruct<SysSettingsSpartan_t>(overallBytes, 0);
                var calcCrc = Crc.Crc16(0, overallBytes, 0, _overallFile.systemSettingsHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(_overallFile.systemSettingsFooter));
                _overallFile.systemSettingsFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                if (calcCrc == _overallFile.systemSettingsFooter.crc && _overallFile.systemSettingsFooter.endtag == (int)BlockTagSpartan.SystemSettings + TagEnd)
                {
                    dataRec.SysSettings = _overallFile.systemSettings;
                    parseSuccesses++;
                }
            }

            return parseSuccesses;
        }
    }
}
