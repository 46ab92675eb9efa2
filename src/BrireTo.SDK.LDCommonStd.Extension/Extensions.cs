using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Translate;

namespace BrireTo.SDK.LDCommonStd.Extension
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads a struct, or what is left of the stream zero-filled; the position moves by the
        /// bytes actually read.
        /// </summary>
        public static T ReadStruct<T>(this Stream source) where T : struct
        {
            byte[] buffer = new byte[System.Runtime.InteropServices.Marshal.SizeOf<T>()];
            int total = 0;
            int read;
            while (total < buffer.Length && (read = source.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }
            return buffer.ByteArrayToStruct<T>();
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The value's DisplayString text, else its name (a number when it has no member).
        /// </summary>
        public static string GetLocalizedDisplayString(this Enum value)
        {
            DisplayStringAttribute attribute = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => value.Equals(field.GetValue(null)))
                .Select(field => field.GetCustomAttribute<DisplayStringAttribute>())
                .FirstOrDefault(found => found != null);
            return attribute != null ? attribute.Text : value.ToString();
        }
    }

    public static class MeterTypeExtensions
    {
        public static bool Is730(this MeterType meterType)
        {
            return meterType == MeterType.Spartan730;
        }
    }
}
