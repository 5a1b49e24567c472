/*
 * Holds the application's user settings as static properties and moves them to and from a single
 * XML settings file. Load resolves the path, passes it to PressureSourcesInfo.LoadInfos, then
 * parses the document and hands the first element of each named section to that section's FromXml
 * method. A missing file, malformed XML or absent section means that section simply takes its
 * defaults. Each FromXml method resets its properties and then overwrites them one element at a
 * time, each inside its own try block, so a bad or missing element only affects that one value.
 * Save builds a fresh document from the current values (pressure sources, each section's ToXml
 * output, then device groups) and writes it. Tolerances are held as fractions but stored as
 * percentages, and each default directory is paired with a flag that is derived from it on load
 * and decides on save whether the directory text is written.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Xml.XPath;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Static class for now.
    /// </summary>
    public static class UserOptions
    {
        /// <summary>
        /// Time in seconds after PID loop is ok, before the data scan task should open hw vent valves, for
        /// more configured pressure sources.
        /// </summary>
        public static int HWVentDelay { get; set; }

        /// <summary>
        /// Use underscore instead of space for output files
        /// </summary>
        public static bool FileUnderscore { get; set; }

        /// <summary>
        /// Show user string box for output files
        /// </summary>
        public static bool FileUserString { get; set; }
        
        /// <summary>
        /// Character placed between words in output file names, computed on every read from
        /// FileUnderscore: '_' when it is true, otherwise a space. It has no storage of its own and
        /// is never written to the settings file.
        /// </summary>
        public static char FileWordSeparator
        {
            get
            {
                return FileUnderscore ? '_' : ' ';
            }
        }

        /// <summary>
        /// Display warning when pressure saved matches the true CalDue on the transducer or the module
        /// </summary>
        public static bool CalWarnDue { get; set; }

        /// <summary>
        /// Calibration acceptance criteria
        /// </summary>
        public static bool CalFlagFailed { get; set; }

        /// <summary>
        /// Calibration acceptance criteria
        /// </summary>
        public static double CalFailTolerance { get; set; }

        /// <summary>
        /// Calibration acceptance criteria
        /// </summary>
        public static double CalOffsetFailTolerance { get; set; }

        /// <summary>
        /// Calibration acceptance criteria
        /// </summary>
        public static double CalGainFailTolerance { get; set; }

        /// <summary>
        /// Set default cal directory
        /// </summary>
        public static bool CalSetDefaultDir { get; set; }

        /// <summary>
        /// The default calibration directory.
        /// </summary>
        public static string CalDefaultDir { get; set; }

        /// <summary>
        /// The cal file prefix, typically the card name.
        /// </summary>
        public static string CalPrefix { get; set; }

        /// <summary>
        /// Show error dialog when calibration loading error occurs.
        /// </summary>
        public static bool CalShowError { get; set; }

        /// <summary>
        /// Leak check acceptance criteria
        /// </summary>
        public static bool LeakFlagFailed { get; set; }

        /// <summary>
        /// Leak check acceptance criteria
        /// </summary>
        public static double LeakChanFailTolerance { get; set; }

        /// <summary>
        /// Leak check acceptance criteria
        /// </summary>
        public static double LeakCalFailTolerance { get; set; }

        /// <summary>
        /// Leak check acceptance criteria
        /// </summary>
        public static double LeakPurgeFailTolerance { get; set; }

        /// <summary>
        /// Leak check acceptance criteria; Ambient Trapped Pressure
        /// </summary>
        public static double LeakTrappedFailTolerance { get; set; }

        /// <summary>
        /// Default leak check time
        /// </summary>
        public static int LeakDefaultTime { get; set; }

        /// <summary>
        /// Set default zero adjust directory
        /// </summary>
        public static bool ZeroSetDefaultDir { get; set; }

        /// <summary>
        /// The default zero adjust directory.
        /// </summary>
        public static string ZeroDefaultDir { get; set; }

        /// <summary>
        /// The zero adjust file prefix, typically the card name.
        /// </summary>
        public static string ZeroPrefix { get; set; }

        /// <summary>
        /// Set default calibration coefficients table directory
        /// </summary>
        public static bool CoefsSetDefaultDir { get; set; }

        /// <summary>
        /// The default coefficients directory.
        /// </summary>
        public static string CoefsDefaultDir { get; set; }

        /// <summary>
        /// The coefficients file prefix, typically the card name.
        /// </summary>
        public static string CoefsPrefix { get; set; }

        /// <summary>
        /// The data structure to report calibrations; Module Book or Serial Number
        /// </summary>
        public static ScannerReportBy LeakReportBy { get; set; }

        /// <summary>
        /// Separate each line file
        /// </summary>
        public static bool LeakLinesSeparate { get; set; }

        /// <summary>
        /// Set default leak check directory
        /// </summary>
        public static bool LeakSetDefaultDir { get; set; }

        /// <summary>
        /// The default leak directory.
        /// </summary>
        public static string LeakDefaultDir { get; set; }

        /// <summary>
        /// The leak res file prefix, typically the card name.
        /// </summary>
        public static string LeakPrefix { get; set; }

        /// <summary>
        /// Set default leak check channel directory
        /// </summary>
        public static bool LeakChanSetDefaultDir { get; set; }

        /// <summary>
        /// The default leak check channel directory.
        /// </summary>
        public static string LeakChanDefaultDir { get; set; }

        /// <summary>
        /// The leak check channel res file prefix, typically the card name.
        /// </summary>
        public static string LeakChanPrefix { get; set; }

        /// <summary>
        /// Set default leak ref directory
        /// </summary>
        public static bool LeakRefSetDefaultDir { get; set; }

        /// <summary>
        /// The default leak ref directory.
        /// </summary>
        public static string LeakRefDefaultDir { get; set; }

        /// <summary>
        /// The leak ref res file prefix, typically the card name.
        /// </summary>
        public static string LeakRefPrefix { get; set; }

        /// <summary>
        /// Set default leak cal directory
        /// </summary>
        public static bool LeakCalSetDefaultDir { get; set; }

        /// <summary>
        /// The default leak check cal line directory.
        /// </summary>
        public static string LeakCalDefaultDir { get; set; }

        /// <summary>
        /// The leak check cal line res file prefix, typically the card name.
        /// </summary>
        public static string LeakCalPrefix { get; set; }

        /// <summary>
        /// Set default leak purge line directory
        /// </summary>
        public static bool LeakPurgeSetDefaultDir { get; set; }

        /// <summary>
        /// The default leak check purge line directory.
        /// </summary>
        public static string LeakPurgeDefaultDir { get; set; }

        /// <summary>
        /// The leak check purge line res file prefix, typically the card name.
        /// </summary>
        public static string LeakPurgePrefix { get; set; }

        /// <summary>
        /// The default leak check trapped pressure directory.
        /// </summary>
        public static string LeakTrappedDefaultDir { get; set; }

        /// <summary>
        /// Set default leak check trapped pressure directory
        /// </summary>
        public static bool LeakTrappedSetDefaultDir { get; set; }

        /// <summary>
        /// The leak check trapped line res file prefix, typically the card name.
        /// </summary>
        public static string LeakTrappedPrefix { get; set; }

        /// <summary>
        /// The data structure to report Scanner calibrations; Module Book or Serial Number
        /// </summary>
        public static ScannerReportBy ScannerCalReportBy { get; set; }

        /// <summary>
        /// The data structure to report Daq calibrations; Module Book or Serial Number
        /// </summary>
        public static DaqReportBy DaqCalReportBy { get; set; }

        /// <summary>
        /// Number of calibration points; CalOptionsFromXml defaults it to 3 and then reads
        /// NumberCalPoints as an integer with no range check, so zero or negative values from the
        /// file are accepted as they stand.
        /// </summary>
        public static int CalNumPoints { get; set; }
        
        /// <summary>
        /// true: calibration should show negative pressures
        /// </summary>
        public static bool CalNegativePressures { get; set; }

        /// <summary>
        /// The preference of the file name
        /// </summary>
        public static bool CalUserStringPriority { get; set; }

        /// <summary>
        /// Written by enum name and read back with Enum.Parse; StreamOptionsFromXml falls back to
        /// Csv when the name is missing or unknown.
        /// </summary>
        public static StreamOutputFile StreamOutput { get; set; }
        /// <summary>
        /// Unlike the other stream flags, StreamSampleLocked and StreamRunningTime get no default
        /// in StreamOptionsFromXml, so a null section or missing element leaves them at whatever
        /// they held before that load (false on the first load).
        /// </summary>
        public static bool StreamSampleLocked { get; set; }
        public static bool StreamSysTime { get; set; }
        public static bool StreamRunningTime { get; set; }
        public static bool StreamPlot { get; set; }
        public static bool StreamTemperature { get; set; }

        /// <summary>
        /// Defaults to 18009 on every load; an Element value that is not an integer leaves that
        /// default in place.
        /// </summary>
        public static int StreamPort { get; set; }

        /// <summary>
        /// Not read from the file directly: StreamOptionsFromXml recomputes it from
        /// StreamDefaultDir, and StreamOptionsToXml uses it to choose between writing the directory
        /// and writing an empty element.
        /// </summary>
        public static bool StreamSetDefaultDir { get; set; }
        public static string StreamDefaultDir { get; set; }

        // start logging each n samples
        public static uint StreamMaxSamples { get; set; }

        /// <summary>
        /// Reset to an empty string on load, but a missing CommentMark element then sets it to
        /// null, because the string cast of a missing element yields null rather than throwing.
        /// </summary>
        public static string StreamCommentSymbol { get; set; }

        /// <summary>
        /// Reads every option from fileName, or from IxbelioDaqSettings in the roaming application
        /// data folder when fileName is null or empty, and returns the path actually used so the
        /// caller can hand the same path to Save.
        /// </summary>
        public static string Load(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxbelioDaqSettings");
            // Called with the resolved path before, and regardless of, the XDocument load below,
            // so it runs even when this method ends up treating the file as unreadable.
            PressureSourcesInfo.LoadInfos(fileName);

            XDocument doc;
            try
            {
                // Any failure here (missing file, access error, malformed XML) is swallowed and
                // turns into a null document, which makes every section reader below receive null
                // and apply only its defaults.
                doc = XDocument.Load(fileName);
            }
            catch
            {
                doc = null;
            }

            // Each section is found by name among the root's direct children, taking the first if
            // a name is repeated, so section order in the file does not matter to these readers.
            // The five readers are independent and each resets only its own properties.
            GeneralOptionsFromXml((doc != null) ? doc.Root.Elements(GeneralHeadingName).FirstOrDefault() : null);

            CalOptionsFromXml((doc != null) ? doc.Root.Elements(CalHeadingName).FirstOrDefault() : null);
            
            LeakOptionsFromXml((doc != null) ? doc.Root.Elements(LeakHeadingName).FirstOrDefault() : null);

            StreamOptionsFromXml((doc != null) ? doc.Root.Elements(StreamHeadingName).FirstOrDefault() : null);

            HWOptionsFromXml((doc != null) ? doc.Root.Elements(HWHeadingName).FirstOrDefault() : null);

            return fileName;
        }

        /// <summary>
        /// These names are the element names on disk. They must stay exactly as written,
        /// OfffsetFailTolerance included, for existing files to keep loading; an element whose name
        /// no longer matches reads as missing and its value silently falls back to the default.
        /// </summary>
        static readonly XName GeneralHeadingName = "GeneralOptions";
        static readonly XName FileUnderscoreName = "FileUnderscore";
        static readonly XName FileUserStringName = "FileUserString";

        /// <summary>
        /// The stream names are short (Output, Port, Plot) because they are looked up only under
        /// the StreamOptions section element, never under the document root.
        /// </summary>
        static readonly XName StreamHeadingName = "StreamOptions";
        static readonly XName StreamOutputName = "Output";
        static readonly XName StreamDateTimeName = "SystemTime";
        static readonly XName StreamRunningTimeName = "RunningTime";
        static readonly XName StreamPlotName = "Plot";
        static readonly XName StreamTemperatureName = "Temperature";
        static readonly XName StreamPortName = "Port";
        static readonly XName StreamDefaultDirName = "DefaultDir";
        static readonly XName StreamMaxSamplesName = "MaxSamples";
        static readonly XName StreamCommentSymbolName = "CommentMark";
        static readonly XName SampleLockedName = "SampleLocked";

        /// <summary>
        /// The calibration section also carries the zero adjust and coefficients directories and
        /// prefixes, plus both report grouping settings; all are read by CalOptionsFromXml and
        /// written by CalOptionsToXml.
        /// </summary>
        static readonly XName CalHeadingName = "CalOptions";        
        static readonly XName WarnCalDueName = "WarnCal";
        static readonly XName CalFlagFailedName = "CalFlagFailed";
        static readonly XName CalFailTolName = "CalFailTolerance";
        static readonly XName OffsetFailTolName = "OfffsetFailTolerance";
        static readonly XName GainFailTolName = "GainFailTolerance";
        static readonly XName CalDefaultDirName = "CalibrationDefaultDir";
        
        static readonly XName ZeroDefaultDirName = "ZeroAdjustDefaultDir";
        static readonly XName CoefsDefaultDirName = "CoefficientsDefaultDir";

        static readonly XName CalPrefixName = "CalibrationPrefix";
        static readonly XName ZeroPrefixName = "ZeroPrefix";
        static readonly XName CoefsPrefixName = "CoefficientsPrefix";

        static readonly XName ScannerCalReportByName = "CalReportsGroupedBy";
        static readonly XName DaqCalReportByName = "DAQCalReportsGroupedBy";
        static readonly XName CalNumPointsName = "NumberCalPoints";
        static readonly XName CalShowErrorName = "ShowErrors";
        static readonly XName CalNegativePressuresName = "NegativePressures";
        static readonly XName CalUserStringPriorityName = "UserStringPriority";

        /// <summary>
        /// Leak check names cover one prefix and one default directory per checked line (main,
        /// channel, cal, ref, purge, trapped), plus four percent tolerances and the default time.
        /// </summary>
        static readonly XName LeakHeadingName = "LeakOptions";
        static readonly XName LeakReportByName = "LeakReportsGroupedBy";
        static readonly XName LeakLinesSeparateName = "LeakSeparateFiles";
        static readonly XName LeakDefaultDirName = "LeakCheckDefaultDir";
        static readonly XName LeakPrefixName = "LeakCheckPrefix";
        static readonly XName LeakChanDefaultDirName = "LeakChanCheckDefaultDir";
        static readonly XName LeakChanPrefixName = "LeakChanCheckPrefix";
        static readonly XName LeakCalDefaultDirName = "LeakCalCheckDefaultDir";
        static readonly XName LeakCalPrefixName = "LeakCalCheckPrefix";
        static readonly XName LeakRefDefaultDirName = "LeakRefCheckDefaultDir";
        static readonly XName LeakRefPrefixName = "LeakRefCheckPrefix";
        static readonly XName LeakPurgeDefaultDirName = "LeakPurgeCheckDefaultDir";
        static readonly XName LeakPurgePrefixName = "LeakPurgeCheckPrefix";
        static readonly XName LeakTrappedDefaultDirName = "LeakTrappedCheckDefaultDir";
        static readonly XName LeakTrappedPrefixName = "LeakTrappedCheckPrefix";
        static readonly XName LeakFlagFailedName = "LeakFlagFailed";
        static readonly XName LeakChanFailTolName = "LeakChannelFailTolerance";
        static readonly XName LeakCalFailTolName = "LeakCalLineFailTolerance";
        static readonly XName LeakPurgeFailTolName = "LeakPurgeLineFailTolerance";
        static readonly XName LeakTrappedFailTolName = "LeakTrappedFailTolerance";
        static readonly XName LeakTimeName = "LeakTime";

        /// <summary>
        /// The hardware section holds a single value, the vent delay.
        /// </summary>
        static readonly XName HWHeadingName = "HardwareOptions";
        static readonly XName HWVentDelayName = "VentDelay";

        /// <summary>
        /// Both flags are forced to false first, so a null section or a missing element leaves
        /// false rather than a value from an earlier load.
        /// </summary>
        public static void GeneralOptionsFromXml(XElement parameters)
        {
            FileUnderscore = false;
            FileUserString = false;
            if (parameters == null)
                return;
            try
            {
                // The explicit bool conversion throws on a missing element (null) or on text it
                // cannot parse as a boolean; the empty catch absorbs either and keeps the false
                // set above.
                FileUnderscore = (bool)parameters.Element(FileUnderscoreName);
            }
            catch (Exception e)
            {
            }
            try
            {
                FileUserString = (bool)parameters.Element(FileUserStringName);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Builds the GeneralOptions section from the current values; the element names match those
        /// GeneralOptionsFromXml looks up, so saving and reloading restores both flags.
        /// </summary>
        public static XElement GeneralOptionsToXml()
        {
            var parameters = new XElement(GeneralHeadingName);
            parameters.Add(new XElement(FileUnderscoreName, FileUnderscore));
            parameters.Add(new XElement(FileUserStringName, FileUserString));
            return parameters;
        }

        /// <summary>
        /// Stream defaults are applied before the null check, so a missing StreamOptions section
        /// still yields Csv output, port 18009, no plot, empty directory and no sample limit.
        /// </summary>
        public static void StreamOptionsFromXml(XElement parameters)
        {
            StreamPlot = false;
            StreamOutput = StreamOutputFile.Csv;
            StreamSysTime = false;
            StreamTemperature = false;
            StreamPort = 18009;
            StreamDefaultDir = "";
            // UInt32.MaxValue is the no-limit value. StreamOptionsToXml writes it as an empty
            // element, and on reload the uint cast of that empty text fails, so this default comes
            // back.
            StreamMaxSamples = UInt32.MaxValue;
            StreamCommentSymbol = "";
            if (parameters == null)
                return;
            try
            {
                StreamSampleLocked = (bool)parameters.Element(SampleLockedName);
            }
            catch (Exception e)
            {
            }
            try
            {
                StreamPlot = (bool)parameters.Element(StreamPlotName);
            }
            catch (Exception e)
            {
            }
            try
            {
                StreamSysTime = (bool)parameters.Element(StreamDateTimeName);
            }
            catch (Exception e)
            {
            }
            try
            {
                StreamRunningTime = (bool)parameters.Element(StreamRunningTimeName);
            }
            catch (Exception e)
            {
            }
            try
            {
                StreamTemperature = (bool)parameters.Element(StreamTemperatureName);
            }
            catch (Exception e)
            {
            }
            try
            {
                // Enum.Parse is case sensitive here and throws on null (missing element) or an
                // unknown name; in both cases StreamOutput stays Csv.
                StreamOutput = (StreamOutputFile)Enum.Parse(typeof(StreamOutputFile), (string)parameters.Element(StreamOutputName));
            }
            catch (Exception e)
            {
            }
            try
            {
                StreamPort = (int)parameters.Element(StreamPortName);
            }
            catch (Exception e)
            {
            }

            try
            {
                // A missing DefaultDir element sets StreamDefaultDir to null; null, empty and
                // whitespace-only text all give a false StreamSetDefaultDir.
                StreamDefaultDir = (string)parameters.Element(StreamDefaultDirName);
                StreamSetDefaultDir = !string.IsNullOrWhiteSpace(StreamDefaultDir);
            }
            catch (Exception e)
            {
            }

            try
            {
                // Traced: "1000" gives 1000; an empty element or a value such as "-5" fails the
                // uint conversion and leaves UInt32.MaxValue from the defaults.
                StreamMaxSamples = (uint)parameters.Element(StreamMaxSamplesName);
            }
            catch (Exception e)
            {
            }
            try
            {
                StreamCommentSymbol = (string)parameters.Element(StreamCommentSymbolName);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Writes every stream option, including StreamSampleLocked and StreamRunningTime, so a
        /// saved file carries explicit values for the two flags the reader does not reset.
        /// </summary>
        public static XElement StreamOptionsToXml()
        {
            var parameters = new XElement(StreamHeadingName);
            parameters.Add(new XElement(SampleLockedName, StreamSampleLocked));
            parameters.Add(new XElement(StreamOutputName, StreamOutput.ToString()));
            parameters.Add(new XElement(StreamDateTimeName, StreamSysTime));
            parameters.Add(new XElement(StreamRunningTimeName, StreamRunningTime));
            parameters.Add(new XElement(StreamPlotName, StreamPlot));
            parameters.Add(new XElement(StreamTemperatureName, StreamTemperature));
            parameters.Add(new XElement(StreamPortName, StreamPort));
            parameters.Add(new XElement(StreamCommentSymbolName, StreamCommentSymbol));
            // With the flag false the directory text is replaced by an empty element, so a value
            // held in StreamDefaultDir is not persisted and the flag reloads as false.
            if (StreamSetDefaultDir)
                parameters.Add(new XElement(StreamDefaultDirName, StreamDefaultDir));
            else
                parameters.Add(new XElement(StreamDefaultDirName, ""));
            // Only a real limit is written as a number; UInt32.MaxValue becomes empty text, which
            // the reader maps back to UInt32.MaxValue through its failed cast.
            if (StreamMaxSamples < UInt32.MaxValue)
                parameters.Add(new XElement(StreamMaxSamplesName, StreamMaxSamples));
            else
                parameters.Add(new XElement(StreamMaxSamplesName, ""));
            return parameters;
        }

        /// <summary>
        /// Give defaults
        /// </summary>
        /// <param name="parameters"></param>
        public static void CalOptionsFromXml(XElement parameters)
        {
            // Calibration defaults. The tolerance defaults are fractions, 0.005, 0.01 and 0.015,
            // which appear in the file as the percentages 0.5, 1 and 1.5. The ZeroDefaultDir and
            // CoefsDefaultDir strings are not reset here, only their flags, so with a null section
            // the old strings remain but are not saved.
            CalWarnDue = false;
            CalFlagFailed = false;
            
            CalSetDefaultDir = false;
            ZeroSetDefaultDir = false;
            CoefsSetDefaultDir = false;

            CalPrefix = "Calibration";
            ZeroPrefix = "Rezero";
            CoefsPrefix = "Coefficients";

            CalFailTolerance = 0.005;
            CalOffsetFailTolerance = 0.01;
            CalGainFailTolerance = 0.015;
            CalDefaultDir = "";
            ScannerCalReportBy = ScannerReportBy.ModuleBook;
            DaqCalReportBy = DaqReportBy.SensorBook;
            CalNumPoints = 3;
            CalShowError = false;
            CalNegativePressures = false;
            CalUserStringPriority = true;
            // A null section returns here with only the defaults above applied.
            if (parameters == null)
                return;

            try
            {
                CalWarnDue = (bool)parameters.Element(WarnCalDueName);
            }
            catch (Exception e)
            {
            }

            try
            {
                CalFlagFailed = (bool)parameters.Element(CalFlagFailedName);
            }
            catch (Exception e)
            {
            }

            try
            {
                // The file stores percentages: an element holding 0.5 becomes 0.5 / 100 = 0.005. A
                // missing or non-numeric element makes the double cast throw, keeping the default.
                CalFailTolerance = ((double)parameters.Element(CalFailTolName)) / 100.0;
            }
            catch (Exception e)
            {
            }
            try
            {
                CalOffsetFailTolerance = ((double)parameters.Element(OffsetFailTolName)) / 100.0;
            }
            catch (Exception e)
            {
            }
            try
            {
                CalGainFailTolerance = ((double)parameters.Element(GainFailTolName)) / 100.0;
            }
            catch (Exception e)
            {
            }
            try
            {
                // Same pattern as the stream directory: the flag is true only for non-whitespace
                // text, and a missing element yields a null directory with a false flag.
                CalDefaultDir = (string)parameters.Element(CalDefaultDirName);
                CalSetDefaultDir = !string.IsNullOrWhiteSpace(CalDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                ZeroDefaultDir = (string)parameters.Element(ZeroDefaultDirName);
                ZeroSetDefaultDir = !string.IsNullOrWhiteSpace(ZeroDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                CoefsDefaultDir = (string)parameters.Element(CoefsDefaultDirName);
                CoefsSetDefaultDir = !string.IsNullOrWhiteSpace(CoefsDefaultDir);
            }
            catch (Exception e)
            {
            }

            try
            {
                // The ?? keeps the default prefix only when the element is missing; an element
                // that is present but empty returns "" and replaces the default with an empty
                // prefix.
                CalPrefix = (string)parameters.Element(CalPrefixName) ?? CalPrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                ZeroPrefix = (string)parameters.Element(ZeroPrefixName) ?? ZeroPrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                CoefsPrefix = (string)parameters.Element(CoefsPrefixName) ?? CoefsPrefix;
            }
            catch (Exception e) 
            {
            }
            try
            {
                // Report grouping is parsed by enum name; a missing element or an unknown name
                // leaves ModuleBook for scanners and SensorBook for the DAQ setting.
                ScannerCalReportBy = (ScannerReportBy)(Enum.Parse(typeof(ScannerReportBy), (string)parameters.Element(ScannerCalReportByName)));
            }
            catch (Exception e) 
            {
            }
            try
            {
                DaqCalReportBy = (DaqReportBy)(Enum.Parse(typeof(DaqReportBy), (string)parameters.Element(DaqCalReportByName)));
            }
            catch (Exception e) 
            {
            }
            try
            {
                // Missing or non-integer text leaves the default of 3.
                CalNumPoints = (int)parameters.Element(CalNumPointsName);
            }
            catch (Exception e)
            {
            }
            try
            {
                CalShowError = (bool)parameters.Element(CalShowErrorName);
            }
            catch (Exception e)
            {
            }
            try
            {
                CalNegativePressures = (bool)parameters.Element(CalNegativePressuresName);
            }
            catch (Exception e)
            {
            }
            try
            {
                // Defaults to true, so it is the one calibration flag that stays on when the
                // element is absent.
                CalUserStringPriority = (bool)parameters.Element(CalUserStringPriorityName);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Used for saving.
        /// </summary>
        public static XElement CalOptionsToXml()
        {
            // Tolerances are multiplied by 100 to store percentages, the inverse of the reader's
            // division: 0.015 is written as 1.5. Enum values are written by name, which is what
            // Enum.Parse expects on reload.
            var parameters = new XElement(CalHeadingName);
            parameters.Add(new XElement(WarnCalDueName, CalWarnDue));
            parameters.Add(new XElement(CalFlagFailedName, CalFlagFailed));
            parameters.Add(new XElement(CalFailTolName, CalFailTolerance * 100.0));
            parameters.Add(new XElement(OffsetFailTolName, CalOffsetFailTolerance * 100.0));
            parameters.Add(new XElement(GainFailTolName, CalGainFailTolerance * 100.0));
            parameters.Add(new XElement(ScannerCalReportByName, ScannerCalReportBy));
            parameters.Add(new XElement(DaqCalReportByName, DaqCalReportBy));
            parameters.Add(new XElement(CalPrefixName, CalPrefix));
            parameters.Add(new XElement(ZeroPrefixName, ZeroPrefix));
            parameters.Add(new XElement(CoefsPrefixName, CoefsPrefix));
            parameters.Add(new XElement(CalNumPointsName, CalNumPoints));
            parameters.Add(new XElement(CalShowErrorName, CalShowError));
            parameters.Add(new XElement(CalNegativePressuresName, CalNegativePressures));
            parameters.Add(new XElement(CalUserStringPriorityName, CalUserStringPriority));
            // Each of the three directories follows the same rule: its text is written only while
            // its flag is true, otherwise an empty element goes out and the flag reloads as false.
            if (CalSetDefaultDir)
                parameters.Add(new XElement(CalDefaultDirName, CalDefaultDir));
            else
                parameters.Add(new XElement(CalDefaultDirName, ""));
            if (ZeroSetDefaultDir)
                parameters.Add(new XElement(ZeroDefaultDirName, ZeroDefaultDir));
            else
                parameters.Add(new XElement(ZeroDefaultDirName, ""));
            if (CoefsSetDefaultDir)
                parameters.Add(new XElement(CoefsDefaultDirName, CoefsDefaultDir));
            else
                parameters.Add(new XElement(CoefsDefaultDirName, ""));
            return parameters;
        }

        /// <summary>
        /// Give defaults
        /// </summary>
        /// <param name="parameters"></param>
        public static void LeakOptionsFromXml(XElement parameters)
        {
            // Leak defaults. When the section is null, LeakLinesSeparate, the four leak tolerances
            // and every directory flag except LeakSetDefaultDir keep their earlier values. When
            // only an element is missing, the tolerances and LeakLinesSeparate keep theirs, but
            // each directory flag is still recomputed as false.
            LeakSetDefaultDir = false;
            LeakReportBy = ScannerReportBy.ModuleBook;
            LeakPrefix = "Leak";
            LeakChanPrefix = "Leak Channel";
            LeakCalPrefix = "Leak Cal";
            LeakRefPrefix = "Leak Ref";
            LeakPurgePrefix = "Leak Purge";
            LeakTrappedPrefix = "Leak Trapped Pressure";
            LeakFlagFailed = false;
            LeakDefaultTime = 10;

            if (parameters == null)
                return;
            
            try
            {
                // Leak reports share the ScannerReportBy enum with scanner calibrations; a missing
                // or unknown name leaves ModuleBook.
                LeakReportBy = (ScannerReportBy)(Enum.Parse(typeof(ScannerReportBy), (string)parameters.Element(LeakReportByName)));
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakFlagFailed = (bool)parameters.Element(LeakFlagFailedName);
            }
            catch (Exception e)
            {
            }
            try
            {
                // Percent to fraction, as for the calibration tolerances: a stored 2 becomes 0.02.
                // No default is set for these, so a missing element keeps the prior value.
                LeakChanFailTolerance = ((double)parameters.Element(LeakChanFailTolName)) / 100.0;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakCalFailTolerance = ((double)parameters.Element(LeakCalFailTolName)) / 100.0;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakPurgeFailTolerance = ((double)parameters.Element(LeakPurgeFailTolName)) / 100.0;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakTrappedFailTolerance = ((double)parameters.Element(LeakTrappedFailTolName)) / 100.0;
            }
            catch (Exception e)
            {
            }

            try
            {
                LeakLinesSeparate = (bool)parameters.Element(LeakLinesSeparateName);
            }
            catch (Exception e)
            {
            }
            try
            {
                // This directory-and-flag pair is repeated below for the channel, cal, ref, purge
                // and trapped lines, each with its own flag recomputed from its own directory
                // text.
                LeakDefaultDir = (string)parameters.Element(LeakDefaultDirName);
                LeakSetDefaultDir = !string.IsNullOrWhiteSpace(LeakDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                // As with the calibration prefixes, the default survives only when the element is
                // absent, not when it is empty.
                LeakPrefix = (string)parameters.Element(LeakPrefixName) ?? LeakPrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakChanDefaultDir = (string)parameters.Element(LeakChanDefaultDirName);
                LeakChanSetDefaultDir = !string.IsNullOrWhiteSpace(LeakChanDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakChanPrefix = (string)parameters.Element(LeakChanPrefixName) ?? LeakChanPrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakCalDefaultDir = (string)parameters.Element(LeakCalDefaultDirName);
                LeakCalSetDefaultDir = !string.IsNullOrWhiteSpace(LeakCalDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakCalPrefix = (string)parameters.Element(LeakCalPrefixName) ?? LeakCalPrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakRefDefaultDir = (string)parameters.Element(LeakRefDefaultDirName);
                LeakRefSetDefaultDir = !string.IsNullOrWhiteSpace(LeakRefDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakRefPrefix = (string)parameters.Element(LeakRefPrefixName) ?? LeakRefPrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakPurgeDefaultDir = (string)parameters.Element(LeakPurgeDefaultDirName);
                LeakPurgeSetDefaultDir = !string.IsNullOrWhiteSpace(LeakPurgeDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakPurgePrefix = (string)parameters.Element(LeakPurgePrefixName) ?? LeakPurgePrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakTrappedDefaultDir = (string)parameters.Element(LeakTrappedDefaultDirName);
                LeakTrappedSetDefaultDir = !string.IsNullOrWhiteSpace(LeakTrappedDefaultDir);
            }
            catch (Exception e)
            {
            }
            try
            {
                LeakTrappedPrefix = (string)parameters.Element(LeakTrappedPrefixName) ?? LeakTrappedPrefix;
            }
            catch (Exception e)
            {
            }
            try
            {
                // Missing or non-integer text leaves the default of 10.
                LeakDefaultTime = (int)parameters.Element(LeakTimeName);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Writes the leak options with tolerances multiplied by 100. Each line's prefix is always
        /// written, while its directory is written only when that line's flag is set and as an
        /// empty element otherwise.
        /// </summary>
        public static XElement LeakOptionsToXml()
        {
            var parameters = new XElement(LeakHeadingName);
            parameters.Add(new XElement(LeakReportByName, LeakReportBy));
            parameters.Add(new XElement(LeakFlagFailedName, LeakFlagFailed));
            parameters.Add(new XElement(LeakChanFailTolName, LeakChanFailTolerance * 100.0));
            parameters.Add(new XElement(LeakCalFailTolName, LeakCalFailTolerance * 100.0));
            parameters.Add(new XElement(LeakPurgeFailTolName, LeakPurgeFailTolerance * 100.0));
            parameters.Add(new XElement(LeakTrappedFailTolName, LeakTrappedFailTolerance * 100.0));
            parameters.Add(new XElement(LeakLinesSeparateName, LeakLinesSeparate));
            parameters.Add(new XElement(LeakTimeName, LeakDefaultTime));

            parameters.Add(new XElement(LeakPrefixName, LeakPrefix));
            if (LeakSetDefaultDir)
                parameters.Add(new XElement(LeakDefaultDirName, LeakDefaultDir));
            else
                parameters.Add(new XElement(LeakDefaultDirName, ""));

            parameters.Add(new XElement(LeakChanPrefixName, LeakChanPrefix));
            if (LeakChanSetDefaultDir)
                parameters.Add(new XElement(LeakChanDefaultDirName, LeakChanDefaultDir));
            else
                parameters.Add(new XElement(LeakChanDefaultDirName, ""));

            parameters.Add(new XElement(LeakCalPrefixName, LeakCalPrefix));
            if (LeakCalSetDefaultDir)
                parameters.Add(new XElement(LeakCalDefaultDirName, LeakCalDefaultDir));
            else
                parameters.Add(new XElement(LeakCalDefaultDirName, ""));

            parameters.Add(new XElement(LeakRefPrefixName, LeakRefPrefix));
            if (LeakRefSetDefaultDir)
                parameters.Add(new XElement(LeakRefDefaultDirName, LeakRefDefaultDir));
            else
                parameters.Add(new XElement(LeakRefDefaultDirName, ""));

            parameters.Add(new XElement(LeakPurgePrefixName, LeakPurgePrefix));
            if (LeakPurgeSetDefaultDir)
                parameters.Add(new XElement(LeakPurgeDefaultDirName, LeakPurgeDefaultDir));
            else
                parameters.Add(new XElement(LeakPurgeDefaultDirName, ""));

            parameters.Add(new XElement(LeakTrappedPrefixName, LeakTrappedPrefix));
            if (LeakTrappedSetDefaultDir)
                parameters.Add(new XElement(LeakTrappedDefaultDirName, LeakTrappedDefaultDir));
            else
                parameters.Add(new XElement(LeakTrappedDefaultDirName, ""));

            return parameters;
        }

        /// <summary>
        /// Give defaults
        /// </summary>
        /// <param name="parameters"></param>
        public static void HWOptionsFromXml(XElement parameters)
        {
            // The vent delay is reset to 0 first, so a missing HardwareOptions section or
            // VentDelay element means no delay.
            HWVentDelay = 0;

            if (parameters == null)
                return;

            try
            {
                // Non-integer text makes the int cast throw, leaving 0.
                HWVentDelay = (int)parameters.Element(HWVentDelayName);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Builds the HardwareOptions section containing only the vent delay, under the name
        /// HWOptionsFromXml reads.
        /// </summary>
        public static XElement HWOptionsToXml()
        {
            var parameters = new XElement(HWHeadingName);
            parameters.Add(new XElement(HWVentDelayName, HWVentDelay));
            return parameters;
        }

        public static void Save(String fileName)
        {
            // The document is built from scratch, so when it is saved, anything in the existing
            // file that these calls do not produce is not carried over.
            var doc = new XDocument();

            // root and dependent options first

            doc.Add(new XElement(PressureSourceInfo.RootXName));

            // Pressure source entries go directly under the root, one per item, and are skipped
            // entirely when the Infos collection is null. Load finds the option sections by name,
            // so the order that follows only matters to other readers of this file.
            if (PressureSourcesInfo.Infos != null)
                foreach (var info in PressureSourcesInfo.Infos)
                    doc.Root.Add(info.ToXml());
            
            // other options after
            doc.Root.Add(GeneralOptionsToXml());
            // Each ToXml call creates a new section element from the current property values;
            // calling Save before Load would write whatever the properties currently hold.
            doc.Root.Add(CalOptionsToXml());
            doc.Root.Add(LeakOptionsToXml());
            doc.Root.Add(StreamOptionsToXml());
            doc.Root.Add(HWOptionsToXml());

            // save the groups
            DeviceGroupViewModel.SaveGroups(doc);

            // The target directory is created if it does not exist before the file is written, and
            // XDocument.Save overwrites any existing file at that path.
            var dir = System.IO.Path.GetDirectoryName(fileName);
            try
            {
                // An IOException from creating the directory or writing the file is caught and
                // ignored, so the caller gets no indication that the save did not happen.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                doc.Save(fileName);
            }
            catch (IOException e)
            {   // oops - someone may have the file open
            }

        }
    }
}
