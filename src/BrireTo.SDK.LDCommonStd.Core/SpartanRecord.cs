using System.Collections.Generic;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.X20;

namespace BrireTo.SDK.LDCommonStd.Core
{
    /// <summary>
    /// What a translate reads from one data file.
    /// </summary>
    public class SpartanRecord : ISpartanRecord
    {
        /// <param name="timeHistoryCapacity">Entries the time history list is sized for.</param>
        public SpartanRecord(int timeHistoryCapacity)
        {
            TimeHistory = new List<TimeHistoryEntry_t>(timeHistoryCapacity);
        }

        public string FilePath { get; set; }
        public string DataFileName { get; set; }
        public long LastModifiedTime { get; set; }
        public ManifestBlockSpartan_t FileManifest { get; set; }
        public int OverallDataVer { get; set; }

        public string Model { get; set; }
        public MeterType MeterType { get; set; }
        public string SerialNumber { get; set; }
        public string FwVersion { get; set; }
        public string DeviceDesc { get; set; }
        public DeviceInfoSpartan_t DeviceInfo { get; set; }

        public SysSettingsSpartan_t SysSettings { get; set; }
        public MeasSettingsSpartan_t MeasSettings { get; set; }
        public OverallDataSpartan_t OverallData { get; set; }
        public ObaData48Bins_t ObaData { get; set; }
        public ExcdDataSpartan_t ExcdData { get; set; }
        public LnDataSpartan_t LnData { get; set; }
        public DailyNoise_t DailyNoise { get; set; }
        public float[] ProfileData { get; set; }
        public PrePostCalSpartan_v2_t PreCal { get; set; }
        public PrePostCalSpartan_v2_t PostCal { get; set; }

        public byte[] RangeData { get; set; }
        public float NFOverload { get; set; }
        public float[] NFUnderNoiseFloor { get; set; }
        public float[] NFUnderRangeLimitsRms { get; set; }
        public float[] NFUnderRangeLimitsPeak { get; set; }
        public float[] NoiseFloorOctave { get; set; }
        public float[] NoiseFloorThirdOctave { get; set; }
        public float[] UnderRangeLimitsOctave { get; set; }
        public float[] UnderRangeLimitsThirdOctave { get; set; }

        public List<string> Notes { get; } = new List<string>();
        public List<TimeHistoryEntry_t> TimeHistory { get; set; }
        public IList<X21MetricMeta> MetricMetaMapping { get; set; }
        public TimeHistoryMetricFlags TimeHistoryMetricFlags { get; set; }
        /// <summary>
        /// Seconds between time history entries, set by a v2 or v3 time history record; a v1
        /// time history leaves it null.
        /// </summary>
        public uint? ThPeriod { get; set; }
        public bool UsesTimeHistoryPeriodEnum { get; set; }
        public List<SessionLogEntry_t> SessionLog { get; set; } = new List<SessionLogEntry_t>();
        public List<SpartanSoundRecord> SoundRecords { get; } = new List<SpartanSoundRecord>();
        public List<SpartanInterval> Intervals { get; set; }

        public SpartanMetaRecord MetaRec { get; set; } = new SpartanMetaRecord();
        public bool FileHadMetaRecord { get; private set; }

        /// <summary>
        /// The summary note, kept in the meta record's general info.
        /// </summary>
        public string Note
        {
            get { return MetaRec.GeneralBlock.GeneralInfo.Note ?? string.Empty; }
            set { MetaRec.GeneralBlock.GeneralInfo.Note = value; }
        }

        /// <summary>
        /// Time stamps carry milliseconds when the measurement settings say so.
        /// </summary>
        public bool TmsEnabled
        {
            get { return MeasSettings.tmsEnable == PropOnOff_t.ON; }
        }

        /// <summary>
        /// The time history period of the measurement settings, in seconds.
        /// </summary>
        public int GetTimeHistoryPeriod()
        {
            return (int)MeasSettings.timeHistPeriod;
        }

        public void SetFileHadMetaRecordProp(bool hadMetaRecord)
        {
            FileHadMetaRecord = hadMetaRecord;
        }
    }
}
