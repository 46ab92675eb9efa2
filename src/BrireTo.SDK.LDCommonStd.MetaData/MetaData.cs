using System.Collections.Generic;

namespace BrireTo.SDK.LDCommonStd.MetaData
{
    /// <summary>
    /// Who measured where, and the summary note.
    /// </summary>
    public class GeneralInfo
    {
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }
    }

    public class GeneralBlock
    {
        public GeneralInfo GeneralInfo { get; set; } = new GeneralInfo();
    }

    public class MarkersBlock
    {
        public List<MarkerInfo> Markers { get; set; } = new List<MarkerInfo>();
    }

    /// <summary>
    /// A marker on a worksheet at a Unix time.
    /// </summary>
    public class MarkerInfo
    {
        public MarkerInfo(string content, int bodyEventIndex, int spectrumSampleIndex, uint unixTimeStamp, ulong unixTimeStampMs, string worksheet)
        {
            Content = content;
            BodyEventIndex = bodyEventIndex;
            SpectrumSampleIndex = spectrumSampleIndex;
            UnixTimeStamp = unixTimeStamp;
            UnixTimeStampMs = unixTimeStampMs;
            Worksheet = worksheet;
        }

        public string Content { get; set; }
        public int BodyEventIndex { get; }
        public int SpectrumSampleIndex { get; }
        public uint UnixTimeStamp { get; set; }
        public ulong UnixTimeStampMs { get; }
        public string Worksheet { get; }
    }

    /// <summary>
    /// A meter's calibration; the date is Unix seconds.
    /// </summary>
    public class CalHistoryEntry
    {
        public string SerialNumber { get; set; }
        public string MeterModel { get; set; }
        public uint CalibrationDate { get; set; }
        public float CalibrationLevel { get; set; }
        public double CalibrationScale { get; set; }
        public float Deviation { get; set; }
    }

    /// <summary>
    /// The calibration history that the library's caller fills; a translate takes a missing post
    /// calibration from it.
    /// </summary>
    public static class CalHistoryAccessor
    {
        public static List<CalHistoryEntry> CalHistory { get; } = new List<CalHistoryEntry>();
    }
}
