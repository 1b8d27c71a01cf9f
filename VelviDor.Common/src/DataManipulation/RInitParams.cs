/*
 * Reads and writes settings in the executable's appSettings section and turns them into the string
 * parameters, folder paths and file names the rest of the program relies on; it also numbers run
 * folders and writes a per-run options file. Field initializers call GetAppParamString with a
 * default, which adds any missing key to the config file, so the first start fills the file in.
 * Initializers run in textual order on first use, so MainDir and XMLExchangeDir must stay above
 * the paths built from them. Values remain text, and DataFrontEnd converts the numeric ones.
 * GetRunDirectory produces the folder that WriteOptionsFile then fills.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using VelviDor.Common.Helpers;
using VelviDor.Common.Properties;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>
    /// Class with initialisation params.
    /// </summary>
    public static class RInitParams
    {

        #region Utilities
        // Get App string defined in the file app.config. If not defined then create it with "defaultValue" value
        public static string GetAppParamString(string item, string defaultValue)
        {
            // The default stays the result whenever the stored value is blank or any step inside
            // the try fails.
            string result = defaultValue;
            // AllKeys is read outside the try. An error loading the appSettings section therefore
            // reaches the caller instead of falling back to the default, and in a field
            // initializer it fails type initialization.
            string[] myKeys = ConfigurationManager.AppSettings.AllKeys;

            try
            {
                // A missing key is written to the executable's config file with the default value,
                // so after the first run each setting read through this overload is present in the
                // file.
                if (!myKeys.Contains(item))
                {
                    // Add new item to Config file
                    Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    config.AppSettings.Settings.Add(item, defaultValue);
                    // Save changes
                    config.Save(ConfigurationSaveMode.Full);
                    // RefreshSection drops the cached section so that the Get below rereads the
                    // file and sees the newly added key.
                    ConfigurationManager.RefreshSection("appSettings");
                }

                // Getting values

                var settingValue = ConfigurationManager.AppSettings.Get(item);
                // A stored empty string does not override the default: a key saved as "" still
                // yields defaultValue, so RUNDIR1 left blank gives XMLExchangeDir.
                if (settingValue != null && settingValue.Length > 0)
                {
                    result = settingValue;
                }
            }
            catch
            {
                return result;
            }
            return result;
        }

        // Change App string defined in file app.config. If not defined then create it with "newValue" value first
        public static void SetAppParamString(string item, string newValue)
        {
            // OpenExeConfiguration is outside the try, so its failures reach the caller. Any
            // failure after it is swallowed with no signal, and the setting may be left unchanged.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            try
            {
                string[] myKeys = ConfigurationManager.AppSettings.AllKeys;
                // A missing key is first saved with an empty value; the remove-and-add steps below
                // then set the real value in both cases.
                if (!myKeys.Contains(item))
                {
                    // Add new item to Config file
                    config.AppSettings.Settings.Add(item, "");

                    // Save changes
                    config.Save(ConfigurationSaveMode.Full);

                    ConfigurationManager.RefreshSection("appSettings");
                }

                // Setting values
                config.AppSettings.Settings.Remove(item);
                // Removing first and then adding leaves the key holding newValue as a fresh entry.
                config.AppSettings.Settings.Add(item, newValue);
                // Save changes
                config.Save(ConfigurationSaveMode.Modified);
                // After the refresh, later AppSettings reads, including GetAppParamString, see the
                // saved value. Static fields that were already initialized from the old value keep
                // that old value.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch
            {
            }
        }

        // Get App string defined in the file app.config. If not defined then return empty string
        public static string GetAppParamString(string item)
        {
            // Unlike the two-argument overload, this one never writes to the file; a missing or
            // blank key, or any read error, yields "".
            string result = "";

            try
            {
                var settingValue = ConfigurationManager.AppSettings.Get(item);

                if (settingValue != null && settingValue.Length > 0)
                    result = settingValue;
            }
            catch
            {
                return result;
            }

            return result;
        }

        #endregion

        #region Public Properties
        // Starting parameters that are to be checked and vary depending on PC
        public static string MainDir = PathHelper.GetPathToExe();
        /// <summary>
        /// A fixed absolute path that is not taken from config; it also serves as RUNDIR1's
        /// default.
        /// </summary>
        public static readonly string XMLExchangeDir = @"C:\RUNDIR\";
        /// <summary>
        /// These paths join MainDir and a folder name by plain concatenation, so they nest inside
        /// MainDir only when MainDir ends with a separator. Each ends with a backslash so that file
        /// names can be appended directly.
        /// </summary>
        public static readonly string WorkingDir = MainDir + @"R\";
        public static readonly string TempBSDir = MainDir + @"MockData\";
        public static readonly string SpectraFromSAI = MainDir + @"MaldiOut\";
        public static readonly string ReportDir = MainDir + @"Report\";
        /// <summary>
        /// Reads XMLExchangeDir, which must already be initialized above; on first run that default
        /// is written to the config.
        /// </summary>
        public static readonly string RUNDIR1 = GetAppParamString("RUNDIR1", XMLExchangeDir);
        public static readonly string CurrentCalibratorFilePath = MainDir + @"cc.dat";

        // Other params
        public static readonly string BisPatternArchive = "spdb";
        public static readonly string BisProtArchive = "prdb";
        public static readonly string BisUserPatternArchive = "userdb";

        public static readonly string BisOptFile = "MALDIparamaters.txt";
        public static readonly string BisCalibratorOutput = "constants.txt";
        public static readonly string BisCalibratorPeaks = "peaks.txt";
        public static readonly string BisOutScore = "output_score.txt";
        public static readonly string BisOutPeaksRes = "output_peaks.txt.res";
        public static readonly string BisOutPeaks = "output_peaks.txt";
        public static readonly string BisOutSpectrum = "output_spectr.txt";
        public static readonly string BisOutMixture = "output_mixture.txt";
        public static readonly string BisOutMixtureAgar = "output_mixture.agar";
        /// <summary>
        /// BisYellow, BisRed and BisDebug are literals with no config key, so settings cannot
        /// change them.
        /// </summary>
        public static readonly string BisYellow = "1.8";
        public static readonly string BisRed = "1.6";
        public static readonly string BisDebug = "1";

        public static readonly string Antibiotics = GetAppParamString("Antibiotics", "0");
        /// <summary>
        /// CheckPeakPosition, CalibPeaksFile, OrderByAlphabet, SAIcalibfile and MainDir are not
        /// readonly. Reassigning them changes only memory, not the config file, unless
        /// SetAppParamString is called too.
        /// </summary>
        public static string CheckPeakPosition = GetAppParamString("CheckPeakPosition", "0");
        public static readonly string CultureMediumPeakPosition = GetAppParamString("CultureMediumPeakPosition", "0");
        public static readonly string Add_Ordinal_Number = GetAppParamString("Add_Ordinal_Number", "0");
        public static readonly string Show_Archive_Info = GetAppParamString("Show_Archive_Info", "0");
        public static readonly string Same_Cells_Warning = GetAppParamString("Same_Cells_Warning", "0");
        public static readonly string BS_Strain = GetAppParamString("BS_Strain", "LT4955");
        public static readonly string NCBI_search = GetAppParamString("NCBI_search", "https://www.ncbi.nlm.nih.gov/search/?term=");
        public static readonly string CheckStandard = GetAppParamString("CheckStandard", "1");
        public static readonly string CreateXmlForSAI = GetAppParamString("CreateXmlForSAI", "1");
        /// <summary>
        /// These defaults are empty, and blank values fall back to the default, so they read as ""
        /// until the config holds text.
        /// </summary>
        public static readonly string AutoCalibrateSAI = GetAppParamString("AutoCalibrateSAI", "");
        public static readonly string AutoCalibrateSAI1 = GetAppParamString("AutoCalibrateSAI1", "");
        public static readonly string AutoCalibrateSAI2 = GetAppParamString("AutoCalibrateSAI2", "");
        public static string CalibPeaksFile = GetAppParamString("CalibPeaksFile", "calibrants.txt");
        public static readonly string CalibPeaksFile1 = GetAppParamString("CalibPeaksFile1", "calibrants.BS.txt");
        public static readonly string CalibPeaksFile2 = GetAppParamString("CalibPeaksFile2", "calibrants.EColi.txt");
        public static readonly string NoiseValue = GetAppParamString("NoiseValue", "2");
        public static readonly string RestartSAI = GetAppParamString("RestartSAI", "0");
        /// <summary>
        /// Passed to Encoding.GetEncoding each time an options file is written, so an unknown
        /// encoding name fails at write time, not here.
        /// </summary>
        public static readonly string AppEncoding = GetAppParamString("AppEncoding", "windows-1251");
        public static readonly string AddGreenToReport = GetAppParamString("AddGreenToReport", "1");
        public static readonly string AddYellowToReport = GetAppParamString("AddYellowToReport", "1");
        public static readonly string MixtureWarning = GetAppParamString("MixtureWarning", "1");
        public static readonly string MaxLinesReport = GetAppParamString("MaxLinesReport", "22");
        public static readonly string MaxLinesXMLReport = GetAppParamString("MaxLinesXMLReport", "5");
        public static readonly string Calibration_ConstLimit = GetAppParamString("Calibration_ConstLimit", "20");
        public static string OrderByAlphabet = GetAppParamString("OrderByAlphabet", "0");
        public static string SAIcalibfile = GetAppParamString("SAIcalibfile", "");
        public static readonly string SAIworkdir = GetAppParamString("SAIworkdir", @"C:\SAIDataSystem\MALDI\saldef");
        public static readonly string SAIlockfile = GetAppParamString("SAIlockfile", @"MALDIMainFrame.lockfile");
        public static readonly string SAIQfile = GetAppParamString("SAIQfile", "SaladAcqQ");
        public static readonly string SAIexefile = GetAppParamString("SAIexefile", @"C:\ProgramData\Oracle\Java\javapath\javaw.exe");
        public static readonly string SAIexeparams = GetAppParamString("SAIexeparams", @"-mx500000000 uk.co.saiman.msapex.wmaldi.MALDIMainFrame c:\windows\system\saienviropath.txt");
        public static readonly string DELTA1 = GetAppParamString("DELTA1", "0.0007");
        public static readonly string DELTA2 = GetAppParamString("DELTA2", "0.0001");
        public static readonly string DELTAMASS1 = GetAppParamString("DELTAMASS1", "3000");
        public static readonly string DELTAMASS2 = GetAppParamString("DELTAMASS2", "7000");
        /// <summary>
        /// The field name and the config key differ here: BaseDelta reads DELTAMIN and ClusterDelta
        /// reads DELTACLUSTER.
        /// </summary>
        public static readonly string BaseDelta = GetAppParamString("DELTAMIN", "4");
        public static readonly string ClusterDelta = GetAppParamString("DELTACLUSTER", "4");
        public static readonly string DELTA_SCALE = GetAppParamString("DELTA_SCALE", "1.05");
        public static readonly string redcells_file = GetAppParamString("redcells_file", "redcells.xml");
        public static readonly string lastplate_file = GetAppParamString("lastplate_file", "lastplate.xml");
        /// <summary>
        /// Kept as text; DataFrontEnd converts it and uses three times this value as the
        /// calibration level.
        /// </summary>
        public static readonly string Minimum_Level_of_Good_Spec = GetAppParamString("Minimum_Level_of_Good_Spec", "300.0");
        public static readonly string LIS_plate_dir = GetAppParamString("LIS_plate_dir", "");
        public static readonly string LIS_report_dir = GetAppParamString("LIS_report_dir", "");
        public static readonly string Display_fcmz = GetAppParamString("Display_fcmz", "1");
        public static readonly string CleanUp = GetAppParamString("CleanUp", "1");
        public static readonly string WellPoints = GetAppParamString("WellPoints", "20");
        public static readonly string RandomStart = GetAppParamString("RandomStart", "1");
        /// <summary>
        /// DataFrontEnd parses these with int.Parse to size the plate grid, so they must hold
        /// integer text.
        /// </summary>
        public static readonly string RowsCount = GetAppParamString("RowsCount", "8");
        public static readonly string ColumnsCount = GetAppParamString("ColumnsCount", "12");
                
        public static readonly string PlateActiveRowHeightCoef = GetAppParamString("PlateActiveRowHeightCoef", "1");
        public static readonly string PlateActiveColumnWidthCoef = GetAppParamString("PlateActiveColumnWidthCoef", "1.8");

        public static readonly string StaticDBFile = GetAppParamString("StaticDBFile", "StaticData.db");
        public static readonly string DynamicDBFile = GetAppParamString("DynamicDBFile", "DynamicData.db");
        public static readonly string ErrorsDbFile = GetAppParamString("ErrorsDbFile", "Errors.db");

        public static readonly string QC_Organisation = GetAppParamString("QC_Organisation", "WELDETO");
        public static readonly string QC_Address = GetAppParamString("QC_Address", "MOSCOW");
        public static readonly string QC_Department = GetAppParamString("QC_Department", "EQUIPMENT Dept.");
        public static readonly string QC_Serial = GetAppParamString("QC_Serial", "001");
        #endregion

        // gets current run directory using pre-define path to root directory
        public static string GetRunDirectory(string pathToFile, string prefix)
        {
            //Path checking
            string rootPath = pathToFile;

            int maxFolderNumber;
            List<string> directories;
            try
            {
                // Returns the full paths of subfolders of rootPath whose names start with prefix;
                // the numeric suffix after the prefix is parsed below.
                directories = Directory.EnumerateDirectories(rootPath, prefix + "*").ToList();
                if (directories.Count == 0)
                {
                    // When no folder matches, the first run directory gets number 1.
                    maxFolderNumber = 1;
                }
                else
                {
                    // The number is the suffix after the last occurrence of prefix. A folder such
                    // as "run_old" matching prefix* has no number and counts as 0.
                    maxFolderNumber = directories.Max(dir =>
                    {
                        int number;
                        // The suffixes are compared as numbers, not as text. With prefix "run",
                        // folders run2 and run10 give 2 and 10, so the maximum 10 plus one makes
                        // the new folder run11.
                        return int.TryParse(dir.Substring(dir.LastIndexOf(prefix, StringComparison.Ordinal) + prefix.Length),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
                    }) + 1;
                }
            }
            catch (DirectoryNotFoundException e)
            {
                // Only a missing root folder is caught here: it is logged, shown to the user, and
                // null is returned, so callers must check for null. Other I/O errors propagate.
                string msg = string.Format(CultureInfo.CurrentCulture, Resources.MsgFolderDoesNotExistTemplate, rootPath);
                Log.LogError(e, msg);
                UIHelper.ShowErrorMessage(msg);
                return null;
            }

            // rootPath and prefix are concatenated directly, so rootPath must end with a separator
            // for the new folder to be created inside it.
            string runFolder = rootPath + prefix + maxFolderNumber;
            // CreateDirectory is outside the try, so a failure here, such as missing permission,
            // throws to the caller.
            Directory.CreateDirectory(runFolder);

            // The trailing backslash lets callers append file names by plain concatenation, as
            // WriteOptionFile does.
            return runFolder + @"\";
        }


        ///////////////////////////////////////////////////
        // Writes an option file, using the provided info
        private static void WriteOptionFile(string pathToFile, string optionString, string optFile)
        {
            //Option file
            FileInfo optionFileInfo = new FileInfo(pathToFile + optFile);
            // An existing file is overwritten, a new file written, both in AppEncoding.
            if (optionFileInfo.Exists)
            {
                // Encoding.GetEncoding(AppEncoding) is evaluated before the StreamWriter opens the
                // file, so an encoding name the platform does not know throws before an existing
                // file is touched.
                using (StreamWriter sw = new StreamWriter(pathToFile + optFile, false, Encoding.GetEncoding(AppEncoding)))
                    sw.Write(optionString);
            }
            else
            {
                using (StreamWriter sw = new StreamWriter(pathToFile + optFile, false, Encoding.GetEncoding(AppEncoding)))
                    sw.Write(optionString);
            }
        }


        /// <summary>
        /// Builds the key=value option text for one analysis run and writes it to BisOptFile in
        /// pathToFile. The input spectrum, delta and top come from the caller, and the output files
        /// go into pathToFile. The calibration path always points at constants.txt in TempBSDir,
        /// shared by every run.
        /// </summary>
        public static void WriteOptionsFile(string pathToFile, string input, string delta, string top)
        {

			// Each line ends with a bare \n, not \r\n. The placeholder numbers must match the
			// argument order below, so adding a key means adding both its line and its argument at
			// the same index.
			var optionString = string.Format(CultureInfo.InvariantCulture,
                                                     "input={0}\n" +                 // 1 Input file with Maldi spectrum
                                                     "cal_path={1}\n" +              // 2 Path to calibration file
                                                     "out_scores={2}\n" +            // 3 Output scores of matching
                                                     "out_peaks={3}\n" +             // 4 Output list of peaks
                                                     "out_spectrum={4}\n" +          // 5 Output file with spectr used for analysis (after calibration)
                                                     "out_mix={5}\n" +               // 6 Output file with mixture calculation
                                                     "delta={6}\n" +                 // 7
                                                     "top={7}\n",                    // 8
                                                     input,                                                       // 1
													 Path.Combine(TempBSDir, BisCalibratorOutput),                // 2
													 Path.Combine(pathToFile, BisOutScore),                       // 3
													 Path.Combine(pathToFile, BisOutPeaks),                       // 4
													 Path.Combine(pathToFile, BisOutSpectrum),                    // 5
													 Path.Combine(pathToFile, BisOutMixture),                     // 6
                                                     delta,                                                  // 7
                                                     top);                                                   // 8
            // WriteOptionFile joins pathToFile to the file name by concatenation, so pathToFile
            // must end with a separator, as a GetRunDirectory result does; the entries above use
            // Path.Combine and need none.
            WriteOptionFile(pathToFile, optionString, BisOptFile);
        }
    }
}
