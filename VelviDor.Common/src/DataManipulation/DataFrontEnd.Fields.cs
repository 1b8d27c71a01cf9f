/*
 * Keeps the shared state of DataFrontEnd in static fields: run and UI flags, lists holding
 * intermediate curve data, dictionaries and lists that start as null, and thresholds, plate size
 * and settings copied from RInitParams. Nothing here is per instance, so every member of the
 * partial class and every outside caller reads and writes the same values. Initializers run once,
 * in textual order, on first use of the type. The readonly values therefore keep the configuration
 * as it was at that moment, and later edits to the config file do not reach them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using AForge.Video.DirectShow;
using Velvidor.Common.Calc;
using VelviDor.Common.Helpers;
using VelviDor.Common.Properties;
using VelviDor.Common.ViewModels;
using VelviDor.Common.Windows;
using MathNet.Numerics;
using RDotNet;
using Application = System.Windows.Forms.Application;
using ContextMenu = System.Windows.Forms.ContextMenu;
using FontStyle = System.Drawing.FontStyle;
using MenuItem = System.Windows.Forms.MenuItem;
using MessageBox = System.Windows.Forms.MessageBox;
using Point = System.Windows.Point;
using static VelviDor.Common.Helpers.UIHelper;
using static VelviDor.Common.Helpers.Helper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.xml;
using Microsoft.Win32;
using MathNet.Numerics.LinearAlgebra.Double;

namespace VelviDor.Common.DataManipulation
{
    ///<summary>Provides frontend facilities for backend logic routines </summary>
    public static partial class DataFrontEnd
    {

        #region Private Fields

        private static System.Timers.Timer _timer = null;

        /// <summary>
        /// These dictionaries, and the two list-of-lists fields below, start as null rather than
        /// empty, so touching a member of one before it has been assigned throws
        /// NullReferenceException.
        /// </summary>
        public static Dictionary<string, Point[]> _proteinlist = null;
	private static Dictionary<string, Point[]> _bacteriaList = null;
	public static Dictionary<string, Point[]> _user_bacteriaList = null;
	private static Dictionary<string, string> _bacteria_ID = null;
	private static Dictionary<string, string> _synonyms = null;
	private static Dictionary<string, string> _fcmz = null;
	public static List<List<string>> new_exclude = null;
	public static List<List<string>> list_complex = null;
	private static bool _useSaved = false;
	/// <summary>
	/// At startup the flags describe a stopped, idle state: StopButtonPressed is true, while
	/// AcquisitionInProgress and RecalculationInProgress are false.
	/// </summary>
	public static bool StopButtonPressed = true;
	public static bool AcquisitionInProgress = false;
	public static bool RecalculationInProgress = false;
	public static bool ArchiveWindowOpen = false;
	public static bool RunCalibratorOnly = false;
	public static bool Auto_Restarted = false;
	public static bool group_operation = false;
	public static bool button_run_pressed = false;
	public static bool user_database = false;
	public static bool protein_database = false;
        public static bool skip_strains = true;
        public static bool run_LIS = false;
        public static bool abort_acquisition = false;
        public static bool DELTA_wrong = false;
        public static bool PlateRibbonGroupVisible = false;

        public static string Status_Calib = "";
        public static int StopAcquAction = 0;
        public static int approximation_max_degree = 2;
        public static bool Method_Olig = false;
        
        /// <summary>
        /// Created once during type initialization and shared by every caller, so any state
        /// SpecCalc keeps is shared as well.
        /// </summary>
        private static SpecCalc _calcSpectrum = new SpecCalc();
        /// <summary>
        /// readonly fixes only the array reference; the elements of Antibiotics and SAI_procs can
        /// still be overwritten in place, and every reader would see the change.
        /// </summary>
        public static readonly string[] Antibiotics = { "AMC", "CRO", "MER", "CIP", "AN" };
        public static readonly string SAI_title = "MALDIMainFrame";
        public static readonly string[] SAI_procs = { "WMALDI", "WGCMS" };
        public static readonly string synfn = "synfn";
		public static readonly string exclude = "exclude";
		public static readonly string complex = "complex";
		public static readonly string fcmz = "fcmz";

        public static readonly string RWindow = "R Graph";
        public static string current_html_filename = "";
        public static string path_to_converted = "";
        public static iTextSharp.text.Rectangle group_of_cells = new iTextSharp.text.Rectangle(0, 0, 0, 0);

        /// <summary>
        /// These lists start empty and each is a single shared instance, so clearing or refilling
        /// one changes what every reader sees; List&lt;T&gt; is not thread-safe, so use from
        /// several threads needs outside locking.
        /// </summary>
        public static List<PlateCellViewModel> current_cells_stat = new List<PlateCellViewModel>();
		public static List<double> derivative = new List<double>();
		public static List<double> derivative_mean = new List<double>();
		public static List<double> second_derivative = new List<double>();
        public static List<double> extrapolation = new List<double>();
        public static List<double> initial = new List<double>();
        public static List<double> smooth = new List<double>();
        public static List<double> extended_curve = new List<double>();
        public static List<double> extended_derivative1 = new List<double>();
        public static List<double> extended_derivative2 = new List<double>();
        public static List<double> extended_derivative3 = new List<double>();

        public static List<Tuple<string, List<Point>>> cluster_data = new List<Tuple<string, List<Point>>>();
        public static Progress progress_bar = null;
        /// <summary>
        /// Converted from the NoiseValue setting, which defaults to "2"; it is not readonly, so it
        /// can be reassigned at runtime.
        /// </summary>
        public static double noise_value = ToDouble(RInitParams.NoiseValue);

        /// <summary>
        /// BisGreenMax is fixed here. BisYellow and BisRed pass through RInitParams, but there they
        /// are the literals "1.8" and "1.6" with no config key, so none of the three can be tuned
        /// through settings.
        /// </summary>
        public static readonly double BisGreenMax = 2.5;
        public static readonly double BisYellow = ToDouble(RInitParams.BisYellow);
        public static readonly double BisRed = ToDouble(RInitParams.BisRed);
        public static readonly double MaxLinesReport = ToDouble(RInitParams.MaxLinesReport);
        public static readonly double MaxLinesXMLReport = ToDouble(RInitParams.MaxLinesXMLReport);
        /// <summary>
        /// AddGreenToReport and AddYellowToReport are writable in-memory copies: assigning them
        /// does not write back to the config file, and later config edits do not reach them.
        /// </summary>
        public static double AddGreenToReport = ToDouble(RInitParams.AddGreenToReport);
        public static double AddYellowToReport = ToDouble(RInitParams.AddYellowToReport);
        public static readonly double MixtureWarning = ToDouble(RInitParams.MixtureWarning);
        public static readonly double Calibration_ConstLimit = ToDouble(RInitParams.Calibration_ConstLimit);
        /// <summary>
        /// The literals from here down to DELTA_wrong_limit are fixed in code and have no config
        /// key.
        /// </summary>
        public static readonly double PositionsOfProteinMatch = 15;
        public static readonly double New_BisGreenMax = 0.94;
        public static readonly double New_BisYellow = 0.8;
        public static readonly double Calibration_BisYellow = 0.666;
        public static readonly double New_BisRed = 0.5;
        public static readonly double DELTA_wrong_limit = 600;
        /// <summary>
        /// Holds the number converted at type initialization. RInitParams.CheckPeakPosition is also
        /// writable, and assigning it later does not update this copy.
        /// </summary>
        public static double CheckPeakPosition = ToDouble(RInitParams.CheckPeakPosition);
        
        public static readonly double CultureMediumPeakPosition = ToDouble(RInitParams.CultureMediumPeakPosition);
        /// <summary>
        /// BaseDelta and ClusterDelta are read in RInitParams under the config keys DELTAMIN and
        /// DELTACLUSTER, not under their field names, which matters when editing the config file.
        /// </summary>
        public static readonly double ClusterDelta = ToDouble(RInitParams.ClusterDelta);
        public static readonly double BaseDelta = ToDouble(RInitParams.BaseDelta);
        public static readonly double DELTA1 = ToDouble(RInitParams.DELTA1);
        public static readonly double DELTA2 = ToDouble(RInitParams.DELTA2);
        public static readonly double DELTAMASS1 = ToDouble(RInitParams.DELTAMASS1);
        public static readonly double DELTAMASS2 = ToDouble(RInitParams.DELTAMASS2);
        public static double DELTA_SCALE = ToDouble(RInitParams.DELTA_SCALE);
        public static double DELTA_score = 1;
        public static readonly double Minimum_Level_of_Good_Spec = ToDouble(RInitParams.Minimum_Level_of_Good_Spec);
        /// <summary>
        /// Relies on Minimum_Level_of_Good_Spec being declared, and so initialized, above it; with
        /// the default "300.0" this gives 900. Moved above that line, it would read the field's
        /// default 0 and stay 0.
        /// </summary>
        public static readonly double Minimum_Level_of_Good_Spec_Calibration = Minimum_Level_of_Good_Spec * 3;
        public static double min_mass_for_good = 5000;
        public static double max_mass_for_good = 14000;

        public static readonly double Anti_Resist_Mass_Minimum = 4000;
        public static readonly double Anti_Resist_Mass_Maximum = 6800;

        /// <summary>
        /// int.Parse throws on a setting that is not integer text. Inside a static initializer that
        /// surfaces as TypeInitializationException, and DataFrontEnd then stays unusable for the
        /// rest of the process.
        /// </summary>
        public static readonly int WellPoints = int.Parse(RInitParams.WellPoints);
        public static readonly int RandomStart = int.Parse(RInitParams.RandomStart);
        public static readonly int CleanUp = int.Parse(RInitParams.CleanUp);

        public static string AutoCalibrateSAI = RInitParams.AutoCalibrateSAI;
        public static readonly string AutoCalibrateSAI1 = RInitParams.AutoCalibrateSAI1;
        public static readonly string AutoCalibrateSAI2 = RInitParams.AutoCalibrateSAI2;
        public static int RestartSAI = int.Parse(RInitParams.RestartSAI);
        /// <summary>
        /// SetAutoRestart runs during type initialization, after every field above has been
        /// assigned and before the ones below, which still hold their default values at that point.
        /// </summary>
        public static bool auto_restart_enabled = SetAutoRestart();
        public static string CheckStandard = RInitParams.CheckStandard;
        public static readonly string CreateXmlForSAI = RInitParams.CreateXmlForSAI;
        public static readonly int RowsCount = int.Parse(RInitParams.RowsCount);
        public static readonly int ColumnsCount = int.Parse(RInitParams.ColumnsCount);
        /// <summary>
        /// Sized once from RowsCount and ColumnsCount, which are declared just above and so are
        /// already parsed; every element starts at Point (0, 0).
        /// </summary>
        public static Point[,] offset_points = new Point[RowsCount, ColumnsCount];
        public static readonly double PlateActiveRowHeightCoef = ToDouble(RInitParams.PlateActiveRowHeightCoef);
        public static readonly double PlateActiveColumnWidthCoef = ToDouble(RInitParams.PlateActiveColumnWidthCoef);
        public static Random rand_gen = null;
        public static IntPtr mainwindowHandle = IntPtr.Zero;
        public static IntPtr SAIwindowHandle = IntPtr.Zero;
        public static Process SAIproc = null;
        public static VideoCaptureDevice videoSource = null;
        public static ProteinInfo converted_MSP = null;

        //engine is needed for calculation.
        public static REngine engine = null;
        private static DESCryptoServiceProvider des = null;

        #endregion
    }
}
