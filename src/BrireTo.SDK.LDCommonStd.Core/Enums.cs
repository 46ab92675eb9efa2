using System;
using BrireTo.SDK.LDCommonStd.Translate;

namespace BrireTo.SDK.LDCommonStd.Core
{
    /// <summary>
    /// Block kinds of a data file. A block's start tag is 730000000 plus the value, its end tag
    /// the value minus 730000000.
    /// </summary>
    public enum BlockTagSpartan
    {
        [DisplayString("Meter Settings")] MeterSettings = 0,
        [DisplayString("System Settings")] SystemSettings = 1,
        [DisplayString("Measurement Settings")] MeasurementSettings = 2,
        [DisplayString("Measurement History")] MeasurementHistory = 3,
        [DisplayString("Overall Data")] OverallData = 4,
        [DisplayString("Measurement Data")] MeasAnyData = 5,
        [DisplayString("OBA Data")] ObaData = 6,
        [DisplayString("Time History")] TimeHistory = 7,
        [DisplayString("Sound Recording")] SoundRecord = 8,
        [DisplayString("Session Log")] SessionLog = 9,
        [DisplayString("Note")] Note = 10,
        [DisplayString("Manifest")] Manifest = 11,
        [DisplayString("Device Info")] DeviceInfo = 12,
        [DisplayString("Pre Calibration")] PreCal = 13,
        [DisplayString("Post Calibration")] PostCal = 14,
        [DisplayString("Exceedances")] Excd = 15,
        [DisplayString("Ln Data")] LnData = 16,
        [DisplayString("Daily Data")] DailyData = 17,
        [DisplayString("Profile")] Profile = 18,
        [DisplayString("Range Data")] RangeData = 19,
        [DisplayString("Device Information")] DeviceInformation = 20
    }

    /// <summary>
    /// Sections of a data file, as listed in its manifest; also used to select sections.
    /// </summary>
    [Flags]
    public enum SpartanFileBlock
    {
        OverallData = 1,
        SessionLog = 2,
        Notes = 4,
        TimeHistory = 8,
        SoundRecord = 16,
        MeasurementHistory = 32,
        AnyBlock = 63
    }

    public enum SpartanFileBlockVersion
    {
        V0 = 0,
        V1 = 1,
        V2 = 2,
        V3 = 3,
        V4 = 4,
        V5 = 5,
        V6 = 6,
        V7 = 7,
        V8 = 8
    }

    /// <summary>
    /// Outcome of a parse, from best to worst.
    /// </summary>
    public enum ParseResult
    {
        NoResult,
        Success,
        PartialError,
        ParseError,
        BadFileHeader,
        CriticalError
    }

    public enum MeterType
    {
        Unknown,
        Spartan730,
        Hvm
    }

    public enum PropOnOff_t : byte
    {
        OFF = 0,
        ON = 1
    }

    /// <summary>
    /// Time history logging period; the value is the period in seconds.
    /// </summary>
    public enum DosTimeHistPeriod_t : short
    {
        TIMEHIST_PERIOD_1_SEC = 1,
        TIMEHIST_PERIOD_5_SECS = 5,
        TIMEHIST_PERIOD_15_SECS = 15,
        TIMEHIST_PERIOD_30_SECS = 30,
        TIMEHIST_PERIOD_60_SECS = 60
    }

    /// <summary>
    /// State of the meter at a time history entry.
    /// </summary>
    [Flags]
    public enum TimeHistoryFlags : ushort
    {
        ContinuationOfShotValidFlag = 0x1,
        NonStab = 0x2
    }

    /// <summary>
    /// Metrics logged in a time history record, one 16-bit value each in bit order; the octave
    /// and third-octave metrics take one value per band.
    /// </summary>
    [Flags]
    public enum TimeHistoryMetricFlags : uint
    {
        None = 0,
        [DisplayString("Lp")] Lp = 0x1,
        [DisplayString("Leq")] Leq = 0x2,
        [DisplayString("Lmax")] Lmax = 0x4,
        [DisplayString("Lmin")] Lmin = 0x8,
        [DisplayString("Lpeak")] Lpeak = 0x10,
        [DisplayString("Recording Status")] CurrentRecordingStatus = 0x100,
        [DisplayString("Octave")] ThOctave = 0x200,
        [DisplayString("Third Octave")] ThThirdOct = 0x400
    }
}
