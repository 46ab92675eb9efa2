/*
 * Translates a Spartan data file into a DataFileInfo holding one record. The public entry point
 * first retries opening the file until it is no longer locked. TranslateFile then opens it,
 * validates the manifest block at the start of the file, and hands the stream, the record and the
 * stored manifest to SpartanRecordParser.Translate for the selected blocks. Afterwards it reads
 * the record's metadata, writes it back after complete parses of writable files, and maps the
 * parse result or any caught exception to a ServiceResponse and message. ValidateManifest stores
 * the manifest that ParseRecord reads, so on one translator instance validation must come first.
 */
using BrireTo.SDK.LDCommonStd.Core;
using BrireTo.SDK.LDCommonStd.Exceptions;
using BrireTo.SDK.LDCommonStd.Interface;
using BrireTo.SDK.LDCommonStd.Legacy;
using BrireTo.SDK.LDCommonStd.MetaData;
using BrireTo.SDK.LDCommonStd.Services;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.LDTranslatorStd.Base;
using BrireTo.SDK.LDTranslatorStd.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Encoding = System.Text.Encoding;

namespace BrireTo.SDK.LDTranslatorStd
{
    public class SpartanTranslator : TranslatorBase, ISpartanTranslator
    {
        // We can now jump directly to the block we would like to parse instead of going through all
        // bytes of a data file.

        public SpartanTranslator()
        {
            // DataRecords is replaced again on each TranslateFile call, so this initial value only
            // matters before the first translation.
            DataRecords = new DataFileInfo();

            GotMeasSettings = false;
            GotSysSettings = false;
            GotOverall = false;
            GotSessionLog = false;
            GotTimeHist = false;

            MaxRecordLength = 0;
        }

        ///
        /// <summary>
        /// Parse the spartan file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        ///
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            // Forwards with AnyBlock, the first index and one record; AnyBlock is also what allows
            // the metadata write-back in TranslateFile.
            return TranslateFileComplete(fileName, SpartanFileBlock.AnyBlock);
        }

        ///
        /// <summary>
        /// Parse the spartan file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="blockSelect"></param>
        /// <param name="index"></param>
        /// <param name="numRecords"></param>
        /// <returns></returns>
        ///
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName,
            SpartanFileBlock blockSelect = SpartanFileBlock.AnyBlock, int index = 0, int numRecords = 1)
        {
            // The reply starts with a response cast from -1 and an empty message; each path below
            // sets its own response and message.
            var reply = new ServiceReply((ServiceResponse)(-1), string.Empty);
            var retData = new DataFileInfo();

            if (!File.Exists(fileName))
            {
                reply.Response = ServiceResponse.FileNotFound;
                reply.Message = $"Error: Input file [{fileName}] does not exist";
                return new Tuple<ServiceReply, IDataFileInfo>(reply, retData);
            }


            // The loop makes up to 21 attempts. The decrement is tested after each failed attempt,
            // so 20 retries follow the first, each after a 500 ms pause, which is about 10.5
            // seconds before giving up.
            int waitCt = 20;
            bool doTranslate = false;
            IList<string> translateList = new List<string>();
            translateList.Add(fileName);

            // Check for file not locked
            do
            {
                try
                {
                    // Attempt to open the file; this fails while another holder has it exclusively.
                    using (var stream = OpenFile(fileName))
                    {
                        // If we get here, then the file is successfully opened
                        doTranslate = true;
                        stream.Close();
                    }
                }
                catch (Exception)
                {
                    // An error occurred (likely the file is already in use or inaccessible)
                    Thread.Sleep(500);
                    // In a do-while loop, continue jumps to the condition, so the retry count
                    // still goes down after each failure.
                    continue;
                }
            } while (!doTranslate && (--waitCt >= 0));

            if (doTranslate)
            {
                foreach (string fName in translateList)
                {
                    // Each file in the list is translated on its own; with a single file, its
                    // response and message become the overall reply.
                    var tReply = TranslateFile(fName, blockSelect, index, numRecords);
                    if (translateList.Count == 1)
                    {
                        reply.Response = tReply.Item1.Response;
                        reply.Message = tReply.Item1.Message;
                    }
                    else
                    {
                        reply.Message += $"{tReply.Item1.Message}{System.Environment.NewLine}";
                    }

                    ServiceResponse resp = tReply.Item1.Response;

                    // The uint cast turns negative response values into very large ones, so
                    // records are merged only for responses whose value lies between zero and
                    // ParseError.
                    if ((uint)resp <= (uint)ServiceResponse.ParseError)
                    {
                        foreach (var dataRecord in tReply.Item2.RecordList)
                        {
                            retData.RecordList.Add(dataRecord);
                        }
                    }
                }

                if (translateList.Count > 1)
                {
                    // Reset for multi-session translate process
                    reply.Response = ServiceResponse.GenericSuccess;
                }
            }
            else
            {
                if (!doTranslate)
                {
                    // Reached when every open attempt threw, so the file is reported as possibly
                    // held by another process.
                    reply.Response = ServiceResponse.OpenFailure;
                    reply.Message = "Error: Unable to open file: [" + fileName + "]. File may be in use by another process.";
                }
                else
                {
                    reply.Response = ServiceResponse.CorruptFile;
                    reply.Message = "Error: Bad file format: [" + fileName + "] is not a valid ldbin file.";
                }
            }

            return new Tuple<ServiceReply, IDataFileInfo>(reply, retData);
        }

        public override bool ClearExistingMetadata(string filePath)
        {
            return SpartanMetaRecord.ClearFromFile(filePath);
        }

        private Tuple<ServiceReply, IDataFileInfo> TranslateFile(string fileName,
            SpartanFileBlock blockSelect = SpartanFileBlock.AnyBlock, int index = 0, int numRecords = 1)
        {
            Tuple<ServiceReply, IDataFileInfo> ret = null;

            var reply = new ServiceReply();
            var parseResult = ParseResult.NoResult;

            // Each call starts a fresh result set holding one record, which the finally block
            // returns even when an exception cuts the parse short.
            DataRecords = new DataFileInfo();

            IDataRecordInfo dataRecord = new DataRecordInfo(new SpartanRecord(100000)) { Index = 0 };

            DataRecords.RecordList.Add(dataRecord);

            try
            {
                using (var fs = OpenFile(fileName))
                {
                    if (ValidateManifest(fs, dataRecord))
                    {
                        if (dataRecord.Record is SpartanRecord record)
                        {
                            record.FilePath = fileName;

                            // Get file info - primarily to get last modified time
                            FileInfo fInfo = new FileInfo(fileName);
                            // Stored as whole seconds between the file's local last-write time and
                            // LDConstants.Epoch.
                            record.LastModifiedTime = (long)(fInfo.LastWriteTime - LDConstants.Epoch).TotalSeconds;

                            parseResult = ParseRecord(fs, record, blockSelect);

                            // writeMeta is false for single-block selections and for failed
                            // parses; it is passed to ReadMetaData and also gates the write below.
                            bool writeMeta = (blockSelect == SpartanFileBlock.AnyBlock) &&
                                             ((parseResult == ParseResult.Success) ||
                                              (parseResult == ParseResult.ParseError));
                            GeneralInfo metaGeneralInfo = ReadMetaData(record, fileName, writeMeta);
                            // Taken from whether the stream was opened with write access, after
                            // the metadata has been read.
                            record.MetaRec.IsReadOnlyFile = !fs.CanWrite;

                            if (metaGeneralInfo != null)
                            {
                                if (writeMeta)
                                {
                                    var metaRec = record.MetaRec;
                                    // Writing also needs a stream that allows writes, so read-only
                                    // files are parsed but their metadata is not written back.
                                    if ((metaRec != null) && (fs.CanWrite))
                                    {
                                        metaRec.WriteToFile();
                                    }
                                }
                            }
                        }

                        if (parseResult == ParseResult.Success)
                        {
                            reply.Response = ServiceResponse.ParseSuccess;
                            reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Success.";
                        }
                        else if (parseResult == ParseResult.ParseError)
                        {
                            reply.Response = ServiceResponse.ParseError;
                            reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Success with parse errors.";
                        }
                        else if (parseResult == ParseResult.CriticalError)
                        {
                            reply.Response = ServiceResponse.FatalParseError;
                            reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Fail - error(s) in critical section(s).";
                        }
                        else
                        {
                            // ParseResult.NoResult
                            reply.Response = ServiceResponse.FatalParseError;
                            reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Fail - {parseResult.ToString()}.";
                        }
                    }
                    else
                    {
                        // A manifest that fails validation skips block parsing entirely and is
                        // reported as a failure in a critical section.
                        parseResult = ParseResult.CriticalError;
                        reply.Response = ServiceResponse.FatalParseError;
                        reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Fail - error(s) in critical section(s).";
                    }

                    fs.Close();
                }
            }
            catch (OutOfMemoryException)
            {
                reply.Response = ServiceResponse.AllocationFailure;
                reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Fail - 'Out of Memory' exception.";
            }
            catch (LDRecordSizeException ex)
            {
                reply.Response = ServiceResponse.CorruptFile;
                reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Fail - {ex.Message}.";
            }
            catch (LDObsoleteFirmwareException ex)
            {
                reply.Response = ServiceResponse.ObsoleteFirmware;
                reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Fail - {ex.Message}.";
            }
            catch (ParseException ex)
            {
                // Only this handler also fills the JSON payload, with the full file path and the
                // exception message; the others report just the file name.
                reply.Response = ServiceResponse.FatalParseError;
                reply.Message = ex.Message;
                reply.Json = new JObject(
                    new JProperty("File", fileName),
                    new JProperty("Message", ex.Message)
                );
            }
            catch (Exception ex)
            {
                reply.Response = ServiceResponse.FatalParseError;
                reply.Message = $"Translate file: [{Path.GetFileName(fileName)}]: Fail - Unknown exception.{System.Environment.NewLine}Exception message: {ex.Message}.";
            }
            finally
            {
                // Runs on success and after every caught exception, returning the reply with
                // whatever records DataRecords holds at that point.
                ret = new Tuple<ServiceReply, IDataFileInfo>(reply, DataRecords);
            }

            return ret;
        }

        public IDataFileInfo DataRecords { get; set; }

        public long ActualEndPos { get; set; }

        public long MaxRecordLength { get; set; }

        public bool GotMeasSettings { get; set; }
        public bool GotUserProps { get; set; }
        public bool GotSysSettings { get; set; }
        public bool GotOverall { get; set; }
        public bool GotSessionLog { get; set; }
        public bool GotTimeHist { get; set; }

        public ManifestBlockSpartan_t FileManifest
        {
            get { return _fileManifest; }
            set { _fileManifest = value; }
        }
        /// <summary>
        /// ValidateManifest assigns members of this backing field directly, because C# does not
        /// allow assigning members of a struct returned by a property getter.
        /// </summary>
        private ManifestBlockSpartan_t _fileManifest;

        private List<string> _blkHdrFailureMsgList = new List<string>();

        public bool ValidateManifest(FileStream fs, IDataRecordInfo record)
        {
            return ValidateManifest(fs, record.Record);
        }

        public bool ValidateManifest(FileStream fs, ILDRecord record)
        {
            bool result = false;
            // The number of manifest entries covered by the CRC check; the V1 branch lowers it to
            // 5.
            int fileComponents = 6;

            try
            {
                bool manifestValidated = false;

                fs.Seek(0, SeekOrigin.Begin);

                // Marshal.SizeOf gives the struct's unmanaged size, so exactly one manifest's
                // worth of bytes is read from the start of the file and marshaled into the struct.
                byte[] bytes = new byte[Marshal.SizeOf(FileManifest)];
                fs.Read(bytes, 0, Marshal.SizeOf(FileManifest));

                _fileManifest = bytes.ByteArrayToStruct<ManifestBlockSpartan_t>();

                // The current layout is accepted when the name, start tag, end tag, version and a
                // positive length all match.
                if ((FileManifest.manifestHeader.name == SpartanConstants.ManifestString) &&
                    (FileManifest.blockHeader.starttag == 730000011) &&
                    (FileManifest.blockFooter.endtag == -729999989) &&
                    (FileManifest.blockHeader.ver == SpartanConstants.ManifestVersion) &&
                    (FileManifest.blockHeader.length > 0))
                {
                    manifestValidated = true;
                }
                else if ((FileManifest.manifestHeader.name == SpartanConstants.ManifestString) &&
                         (FileManifest.blockHeader.starttag == 730000011) &&
                         (FileManifest.blockHeader.ver == (int)SpartanFileBlockVersion.V1) &&
                         (FileManifest.blockHeader.length > 0))
                {
                    // To support DCMA 7.4 files
                    fs.Seek(0, SeekOrigin.Begin);

                    // The footer is taken from the same bytes marshaled as the V1 struct. The
                    // measurement history entry is zeroed and the V1 footer copied over before its
                    // end tag is checked.
                    byte[] bytesV1 = new byte[Marshal.SizeOf(FileManifest)];
                    fs.Read(bytesV1, 0, Marshal.SizeOf(FileManifest));

                    ManifestBlockSpartanV1_t tempFileManifest = bytesV1.ByteArrayToStruct<ManifestBlockSpartanV1_t>();

                    _fileManifest.measHistManifestEntry.length = 0;
                    _fileManifest.measHistManifestEntry.number = 0;
                    _fileManifest.measHistManifestEntry.startOffset = 0;
                    _fileManifest.measHistManifestEntry.tag = 0;
                    _fileManifest.blockFooter.crc = tempFileManifest.blockFooter.crc;
                    _fileManifest.blockFooter.endtag = tempFileManifest.blockFooter.endtag;

                    if (FileManifest.blockFooter.endtag == -729999989)
                    {
                        manifestValidated = true;
                        fileComponents = 5;
                    }
                }

                if (manifestValidated)
                {
                    if (record is SpartanRecord dataRec)
                    {
                        dataRec.FileManifest = FileManifest;

                        // The CRC covers only the manifest entries: it starts after the block and
                        // manifest headers and spans fileComponents entry-sized slots of the
                        // original bytes, so the current layout checks six entries and the V1
                        // layout five.
                        if (Crc.Crc16(0, bytes,
                                Marshal.SizeOf(FileManifest.blockHeader) + Marshal.SizeOf(FileManifest.manifestHeader),
                                Marshal.SizeOf(FileManifest.overallManifestEntry) * fileComponents) ==
                        dataRec.FileManifest.blockFooter.crc)
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or marshaling failure is written to the console and reported as an
                // invalid manifest, because result stays false.
                Console.WriteLine(ex.Message);
            }

            return result;
        }

        public ParseResult ParseRecord(Stream fs, SpartanRecord dataRec, SpartanFileBlock blockSelect)
        {
            // Uses the FileManifest stored by the most recent ValidateManifest call, so that call
            // must come first for the same file.
            return SpartanRecordParser.Translate(fs, dataRec, FileManifest, blockSelect);
        }
    }
}
