using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace BrireTo.SDK.LDCommonStd.MetaData
{
    /// <summary>
    /// Metadata kept in the data file as a trailer after its last section: the record's JSON, its
    /// byte length as int32, then an 8-byte ASCII marker.
    /// </summary>
    public class SpartanMetaRecord
    {
        private const string TrailerMarker = "LDMETA01";
        private const int TrailerSize = sizeof(int) + 8;

        public GeneralBlock GeneralBlock { get; set; } = new GeneralBlock();
        public MarkersBlock MarkersBlock { get; set; } = new MarkersBlock();
        public CalHistoryEntry PostCal { get; set; }

        [JsonIgnore]
        public string FileName { get; set; }

        [JsonIgnore]
        public bool IsReadOnlyFile { get; set; }

        /// <summary>
        /// The stream's meta record, or null where it has no trailer.
        /// </summary>
        public static SpartanMetaRecord ReadFromStream(Stream source)
        {
            long start = FindTrailer(source);
            if (start < 0)
            {
                return null;
            }
            byte[] json = new byte[source.Length - TrailerSize - start];
            source.Seek(start, SeekOrigin.Begin);
            source.ReadExactly(json);
            return JsonConvert.DeserializeObject<SpartanMetaRecord>(Encoding.UTF8.GetString(json));
        }

        /// <summary>
        /// Replaces the stream's trailer, or appends one.
        /// </summary>
        public void WriteToStream(Stream target)
        {
            long start = FindTrailer(target);
            if (start >= 0)
            {
                target.SetLength(start);
            }
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
            target.Seek(0, SeekOrigin.End);
            target.Write(json);
            target.Write(BitConverter.GetBytes(json.Length));
            target.Write(Encoding.ASCII.GetBytes(TrailerMarker));
            target.Flush();
        }

        public void WriteToFile()
        {
            using (var stream = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                WriteToStream(stream);
            }
        }

        /// <summary>
        /// Removes the file's trailer; true only when it had one.
        /// </summary>
        public static bool ClearFromFile(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                long start = FindTrailer(stream);
                if (start < 0)
                {
                    return false;
                }
                stream.SetLength(start);
                return true;
            }
        }

        /// <summary>
        /// Where the trailer starts, or -1.
        /// </summary>
        private static long FindTrailer(Stream stream)
        {
            if (stream.Length < TrailerSize)
            {
                return -1;
            }
            byte[] tail = new byte[TrailerSize];
            stream.Seek(-TrailerSize, SeekOrigin.End);
            stream.ReadExactly(tail);
            if (Encoding.ASCII.GetString(tail, sizeof(int), 8) != TrailerMarker)
            {
                return -1;
            }
            long start = stream.Length - TrailerSize - BitConverter.ToInt32(tail, 0);
            return start >= 0 && start <= stream.Length - TrailerSize ? start : -1;
        }
    }
}
