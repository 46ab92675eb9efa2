/*
 * Translates HVM recordings: it fills an HvmRecord from a JSON .meta file stored beside the data
 * file and converts values between m/s^2 and the record's selected units. ConvertUnitsFromMps2
 * does the outgoing conversion, either turning a value into dB or clamping it into the meter's
 * float range, and records an overload timestamp for values at or above a fixed threshold.
 * GetA8ForWholeBody reads per-axis Aeq values through GetIndexedAeq, scales them to an eight-hour
 * exposure and passes the largest through the same conversion. ConvertToMpss goes the other way,
 * from a given unit back to m/s^2.
 */
using BrireTo.SDK.LDTranslatorStd.Base;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Timers;
using BrireTo.SDK.LDCommonStd;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Extension;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Services;
using BrireTo.SDK.LDTranslatorStd.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDTranslatorStd
{
    public class HvmTranslator : TranslatorBase, IHvmTranslator
    {
        /// <summary>
        /// The constructor sets these clamp bounds once. A zero reading in dB becomes the negated
        /// maximum.
        /// </summary>
        private float _meterMinFloatValue;
        private float _meterMaxFloatValue;

        protected int FileVersionOffset = 0;
        /// <summary>
        /// Fourteen ints, which is 56 bytes.
        /// </summary>
        protected readonly int SetupSize = ((13 * sizeof(int)) + (1 * sizeof(int)));
        /// <summary>
        /// One int plus one UInt32, which is 8 bytes.
        /// </summary>
        protected readonly int RunTimeSize = ((1 * sizeof(int)) + (1 * sizeof(UInt32)));
        protected readonly int FileNameLengthInBytes = 12;
        protected readonly int FileNameIndex = 28;
        protected readonly int LastSectionLength = 260;
        protected readonly int RecordLength = 2560;
        protected readonly int RunTimeOffset = 2222;
        protected readonly int MaxDataSectionSize = 1920;
        protected readonly int BytesPerSample = 2;
        protected readonly int FileRegisterOffset = 2235;

        protected string MachineName = Environment.MachineName;
        protected DateTime prevRecEndTime = DateTime.MinValue;

        /// <summary>
        /// Minimum float value the meter will report in meters per second squared.
        /// </summary>
        public float MeterMinFloatValue
        {
            get
            {
                return _meterMinFloatValue;
            }
        }
        /// <summary>
        /// Maximum float value the meter will report in meters per second squared.
        /// </summary>
        public float MeterMaxFloatValue
        {
            get
            {
                return _meterMaxFloatValue;
            }
        }

        /// <summary>
        /// Constructor for the HvmTranslator object.
        /// </summary>
        public HvmTranslator()
        {

			_meterMinFloatValue = 0.000000001f;
			_meterMaxFloatValue = 1000000000f;

        }

        /// <summary>
        /// Returns null when the record is not an HvmRecord or when no sibling .meta file exists.
        /// For example, data/run1.hvm looks for data/run1.meta. On success it also fills the
        /// record's own fields.
        /// </summary>
        public override GeneralInfo ReadMetaData(ILDRecord record, string filename)
        {
            GeneralInfo geninfo = null;
            var hvmRec = record as HvmRecord;
            if (hvmRec != null)
            {
                var stem = Path.GetFileNameWithoutExtension(filename);
                var path = Path.GetDirectoryName(filename);
                string fullMetaName = Path.Combine(path, stem + ".meta");
                if (File.Exists(fullMetaName))
                {
                    var metafileStr = File.ReadAllText(fullMetaName);
                    // Parse throws on malformed JSON. Missing string keys cast to null, but
                    // missing bool or double keys make the casts below throw.
                    var json = JObject.Parse(metafileStr);

                    hvmRec.Model = (string)json["Model"];
                    // The meter type is derived from Model, so Model must be assigned first.
                    hvmRec.MeterType = LDConvert.GetMeterTypeFromModel(hvmRec.Model);
                    hvmRec.SerialNumber = (string)json["SerialNumber"];
                    hvmRec.FwVersion = (string)json["FirmwareVersion"];
                    hvmRec.User = (string)json["User"];
                    hvmRec.Location = (string)json["Location"];
                    hvmRec.JobDescription = (string)json["JobDescription"];
                    hvmRec.Note = (string)json["Note"];
                    hvmRec.DisplayLimitLine = (bool)json["DisplayLimitLine"];
                    hvmRec.LimitLineValue = (double)json["LimitLineValue"];

                    geninfo = new GeneralInfo 
                    { 
                        User = hvmRec.User, 
                        Location = hvmRec.Location, 
                        JobDescription = hvmRec.JobDescription, 
                        Note = hvmRec.Note 
                    };
                }
            }
            return geninfo;
        }

        /// <summary>
        /// Values below the threshold are converted. Other values are returned unconverted, and
        /// their timestamp is added once to rec.Overloads when ticks are positive.
        /// </summary>
        protected float ConvertUnitsFromMps2(float value, HvmRecord rec, long timeStampTicks = 0)
        {
            double floatVal = value; //m/s^2
            double p0 = 1.0;
            double referencePressure_Pa = 1.0;

            if (floatVal < 1.842E+09)
            {
                floatVal = rec.GetPreferredUnits(value); //This returns either g, Ft/s^2 or m/s^2. Only accelerometric values should hit here, not dB or other circuits.
                if (rec.SelectedUnits == HvmUnits.dB)
                {
                    // This reference is the divisor inside the logarithm, so changing it shifts
                    // every dB result by a constant.
                    referencePressure_Pa = (rec.dBReference == ReferenceLevel.OnePicoPascal) ? 1.0E-6 : 1.0E-5;
                    if (floatVal == 0)
                    {
                        // log10 of zero would give negative infinity, so -1e9 is used instead.
                        floatVal = -MeterMaxFloatValue; //In dB
                    }
                    else
                    {
                        // For example, 1.0 with a 1.0E-6 reference gives 20 * log10(1e6) = 120 dB.
                        floatVal = 20.0 * Math.Log10(floatVal / (referencePressure_Pa * p0));
                    }
                }
                else
                {
                    // Magnitudes below 1e-9 become 0, and magnitudes above 1e9 keep their sign and
                    // are capped. For example, 5e-10 becomes 0 and -2e9 becomes -1e9.
                    if (Math.Abs(floatVal) < _meterMinFloatValue || Math.Abs(floatVal) > _meterMaxFloatValue)
                    {
                        floatVal = Math.Abs(floatVal) < _meterMinFloatValue ? 0 : floatVal;
                        floatVal = Math.Abs(floatVal) > _meterMaxFloatValue ? Math.Sign(floatVal) * _meterMaxFloatValue : floatVal;
                    }
                }
            }
            else if(timeStampTicks > 0)
            {
                var timeStamp = new DateTime(timeStampTicks);
                if (!rec.Overloads.Contains(timeStamp))
                {
                    rec.Overloads.Add(timeStamp);
                }
            }

            return (float)floatVal;
        }

        /// <summary>
        /// Units not listed in the switch pass through unchanged. For example, 2 in G gives 2 *
        /// 9.80665 = 19.6133.
        /// </summary>
        protected float ConvertToMpss(float value, ReferenceLevel dBRef, HvmUnits units)
        {
            // Convert the value to m/s^2
            float floatVal = value;

            switch (units)
            {
                case HvmUnits.FPS:
                    floatVal = floatVal * 9.80665f / 32.174f;
                    break;
                case HvmUnits.G:
                    floatVal = floatVal * 9.80665f;
                    break;
                case HvmUnits.IPS:
                    floatVal = floatVal / 39.3701f;
                    break;
                case HvmUnits.dB:
                    // For example, 120 dB with OnePicoPascal gives 10^6 * 1e-5 / 10 = 1.0.
                    floatVal = (float)((System.Math.Pow(10.0, floatVal / 20.0)) * ((dBRef == ReferenceLevel.OnePicoPascal) ? 1E-5f : 1E-4f) / 10.0f);
                    break;
                case HvmUnits.MMPS:
                    floatVal = floatVal * 9.80665f;
                    break;
            }

            return floatVal;
        }

        /// <summary>
        /// The result is the largest of k * Aeq * sqrt(runtime / 8 h) over X, Y and Z, where k is
        /// 1.4 for X and Y and 1 for Z. For example, an X Aeq of 0.5 with a runtime of a quarter of
        /// eight hours gives 1.4 * 0.5 * 0.5 = 0.35. Because val starts at 0, the result is 0 when
        /// every product is zero or negative.
        /// </summary>
        protected float GetA8ForWholeBody(HvmRecord rec, int A8RunTime)
        {
            double val = 0.0;

            // The loop covers only indices 0 to 2, so the vector sum at index 3 never takes part.
            for(int i = 0; i < 3; i++) //Skip vector
            {
                double mult = (i == 2) ? 1 : 1.4; //1 for z
                double aeq = GetIndexedAeq(rec, i);
                double newVal = mult * aeq * System.Math.Sqrt((double)A8RunTime / LDConvert.ConvertHoursToSeconds(8));

                if (newVal > val)
                {
                    val = newVal;
                }
            }

            return ConvertUnitsFromMps2((float)val, rec);
        }

        private double GetIndexedAeq(HvmRecord rec, int index)
        {
            double val = 0;
            // Indices outside 0 to 3 give 0.
            switch (index)
            {
                case 0:
                    val = rec.OvAeqX;
                    break;
                case 1:
                    val = rec.OvAeqY;
                    break;
                case 2:
                    val = rec.OvAeqZ;
                    break;
                case 3:
                    val = rec.OvAeqSum;
                    break;
            }

            return val;
        }

    }
}
