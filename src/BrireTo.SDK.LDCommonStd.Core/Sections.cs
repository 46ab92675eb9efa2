using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDCommonStd.Extension;

namespace BrireTo.SDK.LDCommonStd.Core
{
    /// <summary>
    /// A session log entry: when (Unix seconds) and what happened.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct SessionLogEntry_t
    {
        public uint timeStamp;
        public ushort eventCode;

        public static SessionLogEntry_t Deserialize(Stream source)
        {
            return source.ReadStruct<SessionLogEntry_t>();
        }
    }

    /// <summary>
    /// The values measured over one interval of the measurement history.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct MeasAnyDataSpartan_t
    {
        public uint startTime;
        public uint stopTime;
        public float leq;
        public float lmax;
        public float lpeak;
    }

    /// <summary>
    /// A measurement history record: its block around one any-data block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct MeasHistSpartan_t
    {
        public BlockHeaderSpartan_t measRecordHeader;
        public BlockHeaderSpartan_t measAnyDataHeader;
        public MeasAnyDataSpartan_t measAnyData;
        public BlockFooterSpartan_t measAnyDataFooter;
        public BlockFooterSpartan_t measRecordFooter;
    }

    public class SpartanInterval
    {
        public uint StartTime { get; set; }
        public uint StopTime { get; set; }
        public float Leq { get; set; }
        public float Lmax { get; set; }
        public float Lpeak { get; set; }

        public void AssignPropertiesFromStruct(SpartanRecord rec, MeasHistSpartan_t measRec)
        {
            StartTime = measRec.measAnyData.startTime;
            StopTime = measRec.measAnyData.stopTime;
            Leq = measRec.measAnyData.leq;
            Lmax = measRec.measAnyData.lmax;
            Lpeak = measRec.measAnyData.lpeak;
        }
    }

    /// <summary>
    /// A sound recording; its data is a window onto the translated stream, readable while that
    /// stream is open.
    /// </summary>
    public class SpartanSoundRecord
    {
        public SpartanSoundRecord(Stream data)
        {
            Data = data;
        }

        public Stream Data { get; }
    }
}
