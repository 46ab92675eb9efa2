using System;

namespace BrireTo.SDK.LDCommonStd.Exceptions
{
    /// <summary>
    /// A record's size does not fit its file.
    /// </summary>
    public class LDRecordSizeException : Exception
    {
    }

    /// <summary>
    /// The file was written by firmware too old to translate.
    /// </summary>
    public class LDObsoleteFirmwareException : Exception
    {
    }

    public class ParseException : Exception
    {
    }
}
