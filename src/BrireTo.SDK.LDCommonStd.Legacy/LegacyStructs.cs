using System.Runtime.InteropServices;
using BrireTo.SDK.LDCommonStd.Core;

namespace BrireTo.SDK.LDCommonStd.Legacy
{
    // Blocks of the older overall section layouts; each turns into the current block.

    /// <summary>
    /// The manifest of older files: no measurement history entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ManifestBlockSpartanV1_t
    {
        public BlockHeaderSpartan_t blockHeader;
        public FileInfoHeaderSpartan_t manifestHeader;
        public ManifestEntrySpartan_t overallManifestEntry;
        public ManifestEntrySpartan_t sessionLogManifestEntry;
        public ManifestEntrySpartan_t notesManifestEntry;
        public ManifestEntrySpartan_t timeHistManifestEntry;
        public ManifestEntrySpartan_t soundRecordManifestEntry;
        public BlockFooterSpartan_t blockFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct DeviceInfoSpartanV1_t
    {
        public DeviceString_t Model;
        public DeviceString_t SerialNumber;
        public DeviceString_t FWVersion;

        public static implicit operator DeviceInfoSpartan_t(DeviceInfoSpartanV1_t info)
        {
            return new DeviceInfoSpartan_t { Model = info.Model, SerialNumber = info.SerialNumber, FWVersion = info.FWVersion };
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SysSettingsSpartanNoAdmin_t
    {
        public byte language;
        public byte autoOffMinutes;

        public static implicit operator SysSettingsSpartan_t(SysSettingsSpartanNoAdmin_t settings)
        {
            return new SysSettingsSpartan_t { language = settings.language, autoOffMinutes = settings.autoOffMinutes };
        }
    }

    /// <summary>
    /// Two dosimeters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct MeasSettingsSpartanV1_t
    {
        public PropOnOff_t Dos1Enable;
        public byte Dos1ConfigSelect;
        public float Dos1CriterionLevel;
        public byte Dos2ConfigSelect;
        public float Dos2CriterionLevel;
        public DosTimeHistPeriod_t timeHistPeriod;

        public static implicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV1_t settings)
        {
            return new MeasSettingsSpartan_t
            {
                Dos1Enable = settings.Dos1Enable,
                Dos1ConfigSelect = settings.Dos1ConfigSelect,
                Dos1CriterionLevel = settings.Dos1CriterionLevel,
                Dos2ConfigSelect = settings.Dos2ConfigSelect,
                Dos2CriterionLevel = settings.Dos2CriterionLevel,
                timeHistPeriod = settings.timeHistPeriod
            };
        }
    }

    /// <summary>
    /// Four dosimeters, no millisecond time stamps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct MeasSettingsSpartanV2_t
    {
        public PropOnOff_t Dos1Enable;
        public byte Dos1ConfigSelect;
        public float Dos1CriterionLevel;
        public byte Dos2ConfigSelect;
        public float Dos2CriterionLevel;
        public byte Dos3ConfigSelect;
        public float Dos3CriterionLevel;
        public byte Dos4ConfigSelect;
        public float Dos4CriterionLevel;
        public DosTimeHistPeriod_t timeHistPeriod;

        public static implicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV2_t settings)
        {
            return new MeasSettingsSpartan_t
            {
                Dos1Enable = settings.Dos1Enable,
                Dos1ConfigSelect = settings.Dos1ConfigSelect,
                Dos1CriterionLevel = settings.Dos1CriterionLevel,
                Dos2ConfigSelect = settings.Dos2ConfigSelect,
                Dos2CriterionLevel = settings.Dos2CriterionLevel,
                Dos3ConfigSelect = settings.Dos3ConfigSelect,
                Dos3CriterionLevel = settings.Dos3CriterionLevel,
                Dos4ConfigSelect = settings.Dos4ConfigSelect,
                Dos4CriterionLevel = settings.Dos4CriterionLevel,
                timeHistPeriod = settings.timeHistPeriod
            };
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataSpartanv1_t
    {
        public uint startTime;
        public uint stopTime;
        public float leq;
        public float lmax;

        public static implicit operator OverallDataSpartan_t(OverallDataSpartanv1_t data)
        {
            return new OverallDataSpartan_t { startTime = data.startTime, stopTime = data.stopTime, leq = data.leq, lmax = data.lmax };
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct ObaDataSpartan_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SpartanConstants.NumOba)]
        public DetectorTs_t[] oba;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct PrePostCalSpartan_v1_t
    {
        public uint date;
        public float sensitivity;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartanV1_t
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartanNoAdmin_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV1_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartanV2_t
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartanNoAdmin_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV1_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartanV3_t
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartanNoAdmin_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV2_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartanV4_t
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartanNoAdmin_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV2_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t preCalDataHeader;
        public PrePostCalSpartan_v1_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
        public BlockHeaderSpartan_t postCalDataHeader;
        public PrePostCalSpartan_v1_t postCalData;
        public BlockFooterSpartan_t postCalDataFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartanV5_t
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartanNoAdmin_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV2_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t excdDataHeader;
        public ExcdDataSpartan_t excdData;
        public BlockFooterSpartan_t excdDataFooter;
        public BlockHeaderSpartan_t preCalDataHeader;
        public PrePostCalSpartan_v1_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
        public BlockHeaderSpartan_t postCalDataHeader;
        public PrePostCalSpartan_v1_t postCalData;
        public BlockFooterSpartan_t postCalDataFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartanV6_t
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartan_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV2_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t excdDataHeader;
        public ExcdDataSpartan_t excdData;
        public BlockFooterSpartan_t excdDataFooter;
        public BlockHeaderSpartan_t preCalDataHeader;
        public PrePostCalSpartan_v1_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
        public BlockHeaderSpartan_t postCalDataHeader;
        public PrePostCalSpartan_v1_t postCalData;
        public BlockFooterSpartan_t postCalDataFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct OverallDataFileSpartanV7_t
    {
        public FileInfoHeaderSpartan_t fileHeader;
        public BlockHeaderSpartan_t deviceInfoHeader;
        public DeviceInfoSpartanV1_t deviceInfo;
        public BlockFooterSpartan_t deviceInfoFooter;
        public BlockHeaderSpartan_t systemSettingsHeader;
        public SysSettingsSpartan_t systemSettings;
        public BlockFooterSpartan_t systemSettingsFooter;
        public BlockHeaderSpartan_t measurementSettingsHeader;
        public MeasSettingsSpartanV2_t measurementSettings;
        public BlockFooterSpartan_t measurementSettingsFooter;
        public BlockHeaderSpartan_t overallDataHeader;
        public OverallDataSpartanv1_t overallData;
        public BlockFooterSpartan_t overallDataFooter;
        public BlockHeaderSpartan_t obaDataHeader;
        public ObaDataSpartan_t obaData;
        public BlockFooterSpartan_t obaDataFooter;
        public BlockHeaderSpartan_t excdDataHeader;
        public ExcdDataSpartan_t excdData;
        public BlockFooterSpartan_t excdDataFooter;
        public BlockHeaderSpartan_t preCalDataHeader;
        public PrePostCalSpartan_v2_t preCalData;
        public BlockFooterSpartan_t preCalDataFooter;
        public BlockHeaderSpartan_t postCalDataHeader;
        public PrePostCalSpartan_v2_t postCalData;
        public BlockFooterSpartan_t postCalDataFooter;
    }
}
