using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LDCommonStd.Units;
using BrireTo.SDK.LDCommonStd.X20;

namespace BrireTo.SDK.LDCommonStd.Core
{
    /// <summary>
    /// Starts the body of a time history block; the records follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct TimeHistoryBlockOverhead_t
    {
        public uint blockTimeStamp;
        public TimeHistoryMetricFlags metricEnabledFlags;
        public uint numRecords;
        public short period;
    }

    /// <summary>
    /// One time history record. A record holds one 16-bit value per enabled metric, in bit order:
    /// levels in hundredths of a dB, and for CurrentRecordingStatus the entry's flags.
    /// </summary>
    public struct TimeHistoryEntry_t
    {
        public ulong TimestampMs { get; set; }
        public TimeHistoryFlags Flags { get; set; }
        /// <summary>
        /// Levels in dB, in the order of the record's metric mapping.
        /// </summary>
        public float[] Values { get; set; }

        /// <summary>
        /// One entry per logged value: each enabled metric but the recording status, the octave
        /// metrics once per band. The further flag words, the period's sign and the version do
        /// not add metrics to these files.
        /// </summary>
        public static IList<X21MetricMeta> MapMetricData(TimeHistoryMetricFlags flags, TimeHistoryMetricFlags_B2 flags2,
            TimeHistoryMetricFlags_B3 flags3, TimeHistoryMetricFlags_B4 flags4, bool subSecondPeriod, SpartanFileBlockVersion version)
        {
            var mapping = new List<X21MetricMeta>();
            foreach (TimeHistoryMetricFlags metric in Enum.GetValues<TimeHistoryMetricFlags>())
            {
                if (metric != TimeHistoryMetricFlags.None && metric != TimeHistoryMetricFlags.CurrentRecordingStatus && flags.HasFlag(metric))
                {
                    for (int band = 0; band < BandCount(metric); band++)
                    {
                        mapping.Add(new X21MetricMeta { Metric = metric, Band = band });
                    }
                }
            }
            return mapping;
        }

        /// <summary>
        /// Version 1 records always carry the recording status beside the mapped metrics.
        /// </summary>
        public static TimeHistoryEntry_t Deserialize_v1(uint timeStamp, Stream source, IList<X21MetricMeta> mapping)
        {
            TimeHistoryMetricFlags flags = TimeHistoryMetricFlags.CurrentRecordingStatus;
            foreach (X21MetricMeta meta in mapping)
            {
                flags |= meta.Metric;
            }
            return Deserialize_v2(timeStamp, source, mapping, flags);
        }

        public static TimeHistoryEntry_t Deserialize_v2(uint timeStamp, Stream source, IList<X21MetricMeta> mapping, TimeHistoryMetricFlags flags)
        {
            var entry = new TimeHistoryEntry_t { TimestampMs = timeStamp * 1000UL, Values = new float[mapping.Count] };
            var reader = new BinaryReader(source, Encoding.UTF8, true);
            foreach (TimeHistoryMetricFlags metric in Enum.GetValues<TimeHistoryMetricFlags>())
            {
                if (metric == TimeHistoryMetricFlags.None || !flags.HasFlag(metric))
                {
                    continue;
                }
                if (metric == TimeHistoryMetricFlags.CurrentRecordingStatus)
                {
                    entry.Flags = (TimeHistoryFlags)reader.ReadUInt16();
                    continue;
                }
                for (int band = 0; band < BandCount(metric); band++)
                {
                    float level = reader.ReadUInt16() / 100f;
                    int index = FindIndex(mapping, metric, band);
                    if (index >= 0)
                    {
                        entry.Values[index] = level;
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Version 3 records start with a 16-bit relative time; the time stamp comes from the
        /// block's period. The stream ends at the next record.
        /// </summary>
        public static TimeHistoryEntry_t Deserialize_v3(uint timeStamp, Stream source, IList<X21MetricMeta> mapping, TimeHistoryMetricFlags flags, int recordSize)
        {
            long start = source.Position;
            source.Seek(sizeof(ushort), SeekOrigin.Current);
            TimeHistoryEntry_t entry = Deserialize_v2(timeStamp, source, mapping, flags);
            source.Seek(start + recordSize, SeekOrigin.Begin);
            return entry;
        }

        private static int BandCount(TimeHistoryMetricFlags metric)
        {
            if (metric == TimeHistoryMetricFlags.ThOctave)
            {
                return SpartanConstants.Num821OctaveBins;
            }
            return metric == TimeHistoryMetricFlags.ThThirdOct ? SpartanConstants.Num821ThirdBins : 1;
        }

        private static int FindIndex(IList<X21MetricMeta> mapping, TimeHistoryMetricFlags metric, int band)
        {
            for (int i = 0; i < mapping.Count; i++)
            {
                if (mapping[i].Metric == metric && mapping[i].Band == band)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
