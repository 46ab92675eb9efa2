using BrireTo.SDK.LDCommonStd.Core;

namespace BrireTo.SDK.LDCommonStd.X20
{
    /// <summary>
    /// What one value of a time history entry is: its metric and, for octave metrics, its band.
    /// </summary>
    public class X21MetricMeta
    {
        public TimeHistoryMetricFlags Metric { get; set; }
        public int Band { get; set; }
    }
}
