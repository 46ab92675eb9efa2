using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LDCommonStd.Core
{
    public static class LDConvert
    {
        /// <summary>
        /// Marshals a struct from the bytes at offset; bytes past the end of the array read as zero.
        /// </summary>
        public static T ByteArrayToStruct<T>(this byte[] bytes, int offset = 0) where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf<T>()];
            Array.Copy(bytes, offset, buffer, 0, Math.Max(0, Math.Min(buffer.Length, bytes.Length - offset)));
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// The struct's bytes placed at offset in a new array of offset plus the struct's size.
        /// </summary>
        public static byte[] StructToByteArray<T>(T value, int offset) where T : struct
        {
            byte[] bytes = new byte[offset + Marshal.SizeOf<T>()];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject() + offset, false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        public static MeterType GetMeterTypeFromModel(this string model)
        {
            string upper = (model ?? string.Empty).ToUpperInvariant();
            if (upper.Contains("730"))
            {
                return MeterType.Spartan730;
            }
            return upper.StartsWith("HVM") ? MeterType.Hvm : MeterType.Unknown;
        }

        public static int ConvertHoursToSeconds(int hours)
        {
            return hours * 3600;
        }
    }
}
