/*
 * Holds the sizes, version numbers and levels that the file layouts depend on. Because the sizes
 * are const they can serve as MarshalAs SizeConst values, and changing one shifts every struct
 * offset after the field it sizes.
 */
using System;

namespace BrireTo.SDK.LDCommonStd.Core
{
    public static class SpartanConstants
    {
        public const int MaxDosFilenameLen = 13;
        public const string ManifestString = "MANIFEST";
        public const int ManifestVersion = 2;

        public const int DeviceInfoVersion1 = 1;
        public const int DeviceInfoVersion = 2;
        public const int SystemSettingsVersion3 = 3;
        public const int SystemSettingsVersion = 3;
        public const int MeasSettingsVersion = 3;
        public const int OverallDataVersionV1 = 1;
        public const int OverallDataVersion = 2;
        public const int ObaDataVersion = 2;
        public const int ExcdDataVersion = 1;
        public const int LnDataVersion = 1;
        public const int DailyDataVersion = 1;
        public const int ProfileDataVersion = 1;
        public const int PrePostCalVersion = 2;
        public const int RangeDataVersion = 1;
        public const int DeviceDescVersion = 1;

        /// <summary>
        /// 90 dB, the criterion level that a dosimeter configuration of 1 stands for.
        /// </summary>
        public const float OshaHcCriterionLevel = 90f;

        /// <summary>
        /// Each device string field in the device info block is this many bytes.
        /// </summary>
        public const int DeviceStringLen = 16;
        public const int NumWeightings = 3;
        public const int NumOba = 11;
        public const int Num821OctaveBins = 12;
        public const int Num821ThirdBins = 36;
        /// <summary>
        /// 12 + 36 = 48 bins, the length of the OBA array.
        /// </summary>
        public const int NumObaAllBins = Num821OctaveBins + Num821ThirdBins;
        public const int ProfileGraphPoints = 60;

        /// <summary>
        /// Overload, noise floor, range limits and 821 attributes, each behind a 4-byte attribute
        /// header.
        /// </summary>
        public const int RangeDataSize = (4 + 4) + (4 + 4 * NumWeightings) + (4 + 8 * NumWeightings) + (4 + 4 * NumObaAllBins);
    }

    public static class LDConstants
    {
        /// <summary>
        /// Its kind is Utc, so times made by adding Unix seconds to it come out as UTC.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public const string X21_MARKER_CHAR = "^";
    }
}
