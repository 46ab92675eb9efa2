using System;

namespace BrireTo.SDK.LDCommonStd.Translate
{
    /// <summary>
    /// The text shown for an enum member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DisplayStringAttribute : Attribute
    {
        public DisplayStringAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
