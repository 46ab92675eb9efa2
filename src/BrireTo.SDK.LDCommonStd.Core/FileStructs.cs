/*
 * Describes the on-disk layouts of a data file as structs that are marshalled to and from bytes,
 * so field order, field types and MarshalAs sizes alone fix every offset. The manifest at the
 * start locates each section. A section opens with a file info header and goes on with tagged
 * blocks, each with a CRC in its footer. The overall section struct strings thirteen such blocks
 * together, 1042 bytes in all.
 */
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LDCommonStd.Core
{
    // File structures: packed, little-endian. A block is a header, a body of header.length bytes
    // and a footer whose CRC covers the body.

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct BlockHeaderSpartan_t
    {
        /// <summary>
        /// Kind plus 730000000, so Overall Data (4) starts with 730000004.
        /// </summary>
        public int starttag;
        public int ver;
        /// <summary>
        /// Body size in bytes; the footer starts 12 + length bytes after the header's start.
        /// </summary>
        public int length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct BlockFooterSpartan_t
    {
        public ushort crc;
        /// <summary>
        /// Kind minus 730000000, so Overall Data ends with -729999996; with Pack = 1 the footer is
        /// 6 bytes, with no gap after the 2-byte CRC.
        /// </summary>
        public int endtag;
    }

    /// <summary>
    /// Starts each section: its name, then the same tag, version and length as a block header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct FileInfoHeaderSpartan_t
    {
        /// <summary>
        /// Occupies MaxDosFilenameLen (13) bytes, so the whole info header is 13 + 12 = 25 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SpartanConstants.MaxDosFilenameLen)]
        public string name;
        public int tag;
        public int ver;
        public int length;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ManifestEntrySpartan_t
    {
        public int tag;
        public int number;
        public int startOffset;
        public int length;
    }

    /// <summary>
    /// Sits at offset 0 and gives each section's offset and length; the CRC covers the entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ManifestBlockSpartan_t
    {
        /// <summary>
        /// The manifest is itself a block: a 12-byte header, a 25-byte info header, six 16-byte
        /// entries and a 6-byte footer, 139 bytes in all.
        /// </summary>
        public BlockHeaderSpartan_t blockHeader;
        public FileInfoHeaderSpartan_t manifestHeader;
        /// <summary>
        /// Each entry is tagged with the SpartanFileBlock flag it describes, and the six entries
        /// follow the flag order 1 to 32.
        /// </summary>
        [FileSection(Section = SpartanFileBlock.OverallData)]
        public ManifestEntrySpartan_t overallManifestEntry;
        [FileSection(Section = SpartanFileBlock.SessionLog)]
        public ManifestEntrySpartan_t sessionLogManifestEntry;
        [FileSection(Section = SpartanFileBlock.Notes)]
        public ManifestEntrySpartan_t notesManifestEntry;
        [FileSection(Section = SpartanFileBlock.TimeHistory)]
        public ManifestEntrySpartan_t timeHistManifestEntry;
        [FileSection(Section = SpartanFileBlock.SoundRecord)]
        public ManifestEntrySpartan_t soundRecordManifestEntry;
        [FileSection(Section = SpartanFileBlock.MeasurementHistory)]
        public ManifestEntrySpartan_t measHistManifestEntry;
        public BlockFooterSpartan_t blockFooter;
    }

    /// <summary>
    /// A NUL-padded text field of the device info block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DeviceString_t
    {
        /// <summary>
        /// With CharSet.Ansi each char marshals as one byte, so this field is 16 bytes and the
        /// device info body is 48.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SpartanConstants.DeviceStringLen)]
        public char[] value;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DeviceInfoSpartan_t
    {
        public DeviceString_t Model;
        public DeviceString_t SerialNumber;
        public DeviceString_t FWVersion;
    }

    /// <summary>
    /// Three single-byte fields make a 3-byte body.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SysSettingsSpartan_t
    {
        public byte language;
        public byte autoOffMinutes;
        public PropOnOff_t adminLock;
    }

    /// <summary>
    /// Dosimeter settings: a configuration of 1 reads as the OSHA hearing conservation criterion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct MeasSettingsSpartan_t
    {
        /// <summary>
        /// Only the first dosimeter has an enable byte; Pack = 1 leaves each float unaligned, and
        /// the body is 24 bytes.
        /// </summary>
        public PropOnOff_t Dos1Enable;
        public byte Dos1ConfigSelect;
        public float Dos1CriterionLevel;
        public byte Dos2ConfigSelect;
        public float Dos2CriterionLevel;
        public byte Dos3ConfigSelect;
        public float Dos3CriterionLevel;
        public byte Dos4ConfigSelect;
        public float Dos4CriterionLevel;
        /// <summary>
        /// Stored as a 2-byte value in seconds, such as 15 for TIMEHIST_PERIOD_15_SECS, which
        /// GetTimeHistoryPeriod returns unchanged.
        /// </summary>
        public DosTimeHistPeriod_t timeHistPeriod;
        /// <summary>
        /// ON marks time stamps as carrying milliseconds, as SpartanRecord.TmsEnabled reports.
        /// </summary>
        public PropOnOff_t tmsEnable;
    }

    /// <summary>
    /// Times are Unix seconds (UTC), levels dB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataSpartan_t
    {
        public uint startTime;
        /// <summary>
        /// A uint of seconds reaches into the year 2106 when Program's Time adds it to the UTC
        /// epoch.
        /// </summary>
        public uint stopTime;
        public float leq;
        public float lmax;
        public float lmin;
        public float lpeak;
    }

    /// <summary>
    /// A detector's level and the Unix time it was taken.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DetectorTs_t
    {
        public float level;
        public uint timeStamp;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ObaData48Bins_t
    {
        /// <summary>
        /// NumObaAllBins is 12 octave plus 36 third-octave bins; at 8 bytes per level and time
        /// stamp the body is 384 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SpartanConstants.NumObaAllBins)]
        public DetectorTs_t[] oba;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ExcdDataSpartan_t
    {
        public uint count;
        public uint duration;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct LnDataSpartan_t
    {
        public float l10;
        public float l50;
        public float l90;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DailyNoise_t
    {
        public float lepd;
        public float dose;
    }

    /// <summary>
    /// A calibration: Unix date, level, sensitivity and its deviation, dB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct PrePostCalSpartan_v2_t
    {
        public uint date;
        public float cal_level;
        public float sensitivity;
        public float deviation;
    }

    /// <summary>
    /// The overall section in its current layout; the blocks follow the file header in any order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartan_t
    {
        /// <summary>
        /// Its tag, version and length describe the whole section, while each block below carries
        /// its own 12-byte header and 6-byte footer.
        /// </summary>
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartan_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartan_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartan_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartan_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaData48Bins_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t excdDataHeader;
        public ExcdDataSpartan_t excdData;
        public BlockFooterSpartan_t excdDataFooter;
        public BlockHeaderSpartan_t lnDataHeader;
        public LnDataSpartan_t lnData;
        public BlockFooterSpartan_t lnDataFooter;
        public BlockHeaderSpartan_t dailyDataHeader;
        public DailyNoise_t dailyData;
        public BlockFooterSpartan_t dailyDataFooter;
        public BlockHeaderSpartan_t profileDataHeader;
        /// <summary>
        /// Sixty floats, a 240-byte body.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SpartanConstants.ProfileGraphPoints)]
        public float[] profileData;
        public BlockFooterSpartan_t profileDataFooter;
        public BlockHeaderSpartan_t preCalDataHeader;
        /// <summary>
        /// Pre and post calibration share one 16-byte layout.
        /// </summary>
        public PrePostCalSpartan_v2_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
        public BlockHeaderSpartan_t postCalDataHeader;
        public PrePostCalSpartan_v2_t postCalData;
        public BlockFooterSpartan_t postCalDataFooter;
        /// <summary>
        /// Range data and device description have no body field here, so each shows up only as an
        /// 18-byte header and footer pair.
        /// </summary>
        public BlockHeaderSpartan_t rangeDataHeader;
        public BlockFooterSpartan_t rangeDataFooter;
        public BlockHeaderSpartan_t deviceDescHeader;
        public BlockFooterSpartan_t deviceDescFooter;
    }
}
