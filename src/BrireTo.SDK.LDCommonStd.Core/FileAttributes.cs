using System;

namespace BrireTo.SDK.LDCommonStd.Core
{
    /// <summary>
    /// The file section a parser reads, or that a manifest entry describes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public class FileSectionAttribute : Attribute
    {
        public SpartanFileBlock Section { get; set; }
    }

    /// <summary>
    /// A section version that a parser reads; a parser may carry several.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FileVersionAttribute : Attribute
    {
        public SpartanFileBlockVersion Version { get; set; }
    }
}
