using System.Collections.Generic;
using BrireTo.SDK.LDCommonStd.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDCommonStd.Services
{
    /// <summary>
    /// Outcome of a translate; records are kept for the values up to ParseError.
    /// </summary>
    public enum ServiceResponse
    {
        GenericSuccess,
        ParseSuccess,
        ParseError,
        FatalParseError,
        CorruptFile,
        FileNotFound,
        OpenFailure,
        AllocationFailure,
        ObsoleteFirmware
    }

    public class ServiceReply
    {
        public ServiceReply()
        {
        }

        public ServiceReply(ServiceResponse response, string message)
        {
            Response = response;
            Message = message;
        }

        public ServiceResponse Response { get; set; }
        public string Message { get; set; }
        public JObject Json { get; set; }
    }

    public class DataRecordInfo : IDataRecordInfo
    {
        public DataRecordInfo(ILDRecord record)
        {
            Record = record;
        }

        public ILDRecord Record { get; }
        public int Index { get; set; }
    }

    public class DataFileInfo : IDataFileInfo
    {
        public IList<IDataRecordInfo> RecordList { get; } = new List<IDataRecordInfo>();
    }
}
