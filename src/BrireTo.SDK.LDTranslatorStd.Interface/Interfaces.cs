using System.IO;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Interface;

namespace BrireTo.SDK.LDTranslatorStd.Interface
{
    /// <summary>
    /// Reads one section of a data file into a record.
    /// </summary>
    public interface ISpartanRecordParser
    {
        ParseResult Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifest, ISpartanRecord record);
    }

    /// <summary>
    /// Translates a sound level meter's data file.
    /// </summary>
    public interface ISpartanTranslator
    {
    }

    /// <summary>
    /// Translates a vibration meter's files.
    /// </summary>
    public interface IHvmTranslator
    {
    }
}
