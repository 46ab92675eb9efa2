using System;
using System.Linq;
using System.Reflection;

namespace BrireTo.SDK.LDTranslatorStd.Utilities
{
    /// <summary>
    /// The highest member of an enum that carries an attribute.
    /// </summary>
    public static class HighestValue<TEnum, TAttribute> where TEnum : struct, Enum where TAttribute : Attribute
    {
        public static TEnum Get()
        {
            return typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.GetCustomAttribute<TAttribute>() != null)
                .Select(field => (TEnum)field.GetValue(null))
                .Max();
        }
    }
}
