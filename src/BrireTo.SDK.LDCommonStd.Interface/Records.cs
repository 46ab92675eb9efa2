using System.Collections.Generic;
using BrireTo.SDK.LDCommonStd.X20;

namespace BrireTo.SDK.LDCommonStd.Interface
{
    /// <summary>
    /// A record translated from a meter's file.
    /// </summary>
    public interface ILDRecord
    {
        bool TmsEnabled { get; }
    }

    public interface ISpartanRecord : ILDRecord
    {
        IList<X21MetricMeta> MetricMetaMapping { get; }
    }

    public interface IDataRecordInfo
    {
        ILDRecord Record { get; }
        int Index { get; set; }
    }

    public interface IDataFileInfo
    {
        IList<IDataRecordInfo> RecordList { get; }
    }
}
