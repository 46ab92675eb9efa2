/*
 * Runs one of two console reports chosen by the arguments and returns an exit code: 0 when details
 * were printed, 1 when nothing could be read, 2 for bad arguments. A plain path translates the
 * whole file and prints details of the first record. The --hvm path reads only the .meta file
 * beside the data file, which fills a fresh HvmRecord and returns general info.
 */
using System;
using System.IO;
using System.Linq;
using BrireTo.SDK.LDCommonStd;
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.MetaData;

namespace BrireTo.SDK.LDTranslatorStd.Example
{
    /// <summary>
    /// Translates a data file and prints a summary; with --hvm, prints the .meta file beside a
    /// vibration meter's data file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The flag counts only as the first of exactly two arguments; "--hvm" alone, or with
            // more arguments, falls through to the usage text.
            if (args.Length == 2 && args[0] == "--hvm")
            {
                return PrintHvm(args[1]);
            }
            // A lone argument starting with "--" is taken as an unknown option, not a file name.
            if (args.Length == 1 && !args[0].StartsWith("--"))
            {
                return PrintSpartan(args[0]);
            }
            Console.WriteLine("Usage: dotnet run --project example -- <data file>");
            Console.WriteLine("       dotnet run --project example -- --hvm <data file>");
            return 2;
        }

        private static int PrintSpartan(string path)
        {
            var result = new SpartanTranslator().TranslateFileComplete(path);
            Console.WriteLine($"{result.Item1.Response}: {result.Item1.Message}");
            // An empty record list and a first record of another type both end here with exit code
            // 1, after the translator's reply has been printed.
            if (!(result.Item2.RecordList.FirstOrDefault()?.Record is SpartanRecord rec))
            {
                return 1;
            }
            Console.WriteLine($"Model: {rec.Model}, serial number: {rec.SerialNumber}, firmware: {rec.FwVersion}");
            Console.WriteLine($"Start: {Time(rec.OverallData.startTime)}, stop: {Time(rec.OverallData.stopTime)}");
            Console.WriteLine($"Time history entries: {rec.TimeHistory.Count}, notes: {rec.Notes.Count}, markers: {rec.MetaRec.MarkersBlock.Markers.Count}");
            Console.WriteLine($"Session log entries: {rec.SessionLog.Count}, sound recordings: {rec.SoundRecords.Count}, intervals: {rec.Intervals?.Count ?? 0}");
            foreach (string error in rec.Notes.Where(note => note.StartsWith("Error")))
            {
                Console.WriteLine(error);
            }
            return 0;
        }

        private static string Time(uint unixSeconds)
        {
            // Seconds are added to the UTC epoch, so 86400 prints as 1970-01-02 00:00:00 UTC.
            return LDConstants.Epoch.AddSeconds(unixSeconds).ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
        }

        private static int PrintHvm(string path)
        {
            var translator = new HvmTranslator();
            // For a missing file the translator is still called, but only so its own reply text is
            // shown.
            if (!File.Exists(path))
            {
                var reply = translator.TranslateFileComplete(path).Item1;
                Console.WriteLine($"{reply.Response}: {reply.Message}");
                return 1;
            }
            var rec = new HvmRecord();
            GeneralInfo info = translator.ReadMetaData(rec, path);
            if (info == null)
            {
                Console.WriteLine($"No .meta file beside [{path}].");
                return 1;
            }
            Console.WriteLine($"Model: {rec.Model} ({rec.MeterType}), serial number: {rec.SerialNumber}, firmware: {rec.FwVersion}");
            Console.WriteLine($"User: {info.User}, location: {info.Location}, job: {info.JobDescription}");
            Console.WriteLine($"Note: {info.Note}");
            Console.WriteLine($"Limit line: {(rec.DisplayLimitLine ? rec.LimitLineValue.ToString() : "off")}");
            return 0;
        }
    }
}
