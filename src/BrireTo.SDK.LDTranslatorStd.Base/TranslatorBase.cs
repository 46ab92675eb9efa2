using System;
using System.IO;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Services;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDTranslatorStd.Base
{
    /// <summary>
    /// Common ground of the translators: opening a data file and the .meta file beside it.
    /// </summary>
    public abstract class TranslatorBase
    {
        /// <summary>
        /// Reads a whole file; each translator overrides it for its file type, which the base
        /// does not read.
        /// </summary>
        public virtual Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            var reply = File.Exists(fileName)
                ? new ServiceReply(ServiceResponse.CorruptFile, $"Error: No translator reads [{fileName}].")
                : new ServiceReply(ServiceResponse.FileNotFound, $"Error: Input file [{fileName}] does not exist");
            return new Tuple<ServiceReply, IDataFileInfo>(reply, new DataFileInfo());
        }

        /// <summary>
        /// Removes the meta record kept in the data file; true only when there was one.
        /// </summary>
        public virtual bool ClearExistingMetadata(string filePath)
        {
            return SpartanMetaRecord.ClearFromFile(filePath);
        }

        /// <summary>
        /// Opens read-write, or read-only for a read-only file. Other readers and writers of this
        /// process may share it, and the open fails while another holder has it exclusively.
        /// </summary>
        protected FileStream OpenFile(string fileName)
        {
            bool readOnly = File.GetAttributes(fileName).HasFlag(FileAttributes.ReadOnly);
            return new FileStream(fileName, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        /// <summary>
        /// The general info of the .meta JSON file beside the data file, or null when there is none.
        /// </summary>
        public virtual GeneralInfo ReadMetaData(ILDRecord record, string filename)
        {
            string metaFile = Path.ChangeExtension(filename, ".meta");
            if (!File.Exists(metaFile))
            {
                return null;
            }
            JObject json = JObject.Parse(File.ReadAllText(metaFile));
            return new GeneralInfo
            {
                User = (string)json["User"],
                Location = (string)json["Location"],
                JobDescription = (string)json["JobDescription"],
                Note = (string)json["Note"]
            };
        }

        /// <summary>
        /// Reads the general info and, when writeMeta is set, puts it into the record's meta record.
        /// </summary>
        public GeneralInfo ReadMetaData(ILDRecord record, string filename, bool writeMeta)
        {
            GeneralInfo info = ReadMetaData(record, filename);
            if (info != null && writeMeta && record is SpartanRecord spartanRecord)
            {
                spartanRecord.MetaRec.GeneralBlock.GeneralInfo = info;
            }
            return info;
        }
    }
}
