using System;

namespace BrireTo.SDK.LDCommonStd.Units
{
    // Further metric flag words of a time history; these files log none of their metrics.

    [Flags]
    public enum TimeHistoryMetricFlags_B2 : uint
    {
        None = 0
    }

    [Flags]
    public enum TimeHistoryMetricFlags_B3 : uint
    {
        None = 0
    }

    [Flags]
    public enum TimeHistoryMetricFlags_B4 : uint
    {
        None = 0
    }
}
