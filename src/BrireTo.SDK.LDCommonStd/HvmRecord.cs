using System;
using System.Collections.Generic;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Interface;

namespace BrireTo.SDK.LDCommonStd
{
    /// <summary>
    /// Units a vibration meter's values are shown in.
    /// </summary>
    public enum HvmUnits
    {
        Mpss,
        G,
        FPS,
        IPS,
        dB,
        MMPS
    }

    /// <summary>
    /// Reference of dB values: 1E-6 or 1E-5.
    /// </summary>
    public enum ReferenceLevel
    {
        OnePicoPascal,
        TenPicoPascal
    }

    /// <summary>
    /// What is read for a vibration meter's measurement; accelerations are kept in m/s².
    /// </summary>
    public class HvmRecord : ILDRecord
    {
        private const double StandardGravity = 9.80665;
        private const double MetresPerFoot = 0.3048;

        public string Model { get; set; }
        public MeterType MeterType { get; set; }
        public string SerialNumber { get; set; }
        public string FwVersion { get; set; }
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }
        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }
        public bool TmsEnabled { get; set; }

        public HvmUnits SelectedUnits { get; set; }
        public ReferenceLevel dBReference { get; set; }
        public List<DateTime> Overloads { get; } = new List<DateTime>();

        public float OvAeqX { get; set; }
        public float OvAeqY { get; set; }
        public float OvAeqZ { get; set; }
        public float OvAeqSum { get; set; }

        /// <summary>
        /// A value in m/s² in the selected units: g, ft/s², else m/s².
        /// </summary>
        public double GetPreferredUnits(float mpss)
        {
            switch (SelectedUnits)
            {
                case HvmUnits.G:
                    return mpss / StandardGravity;
                case HvmUnits.FPS:
                    return mpss / MetresPerFoot;
                default:
                    return mpss;
            }
        }
    }
}
