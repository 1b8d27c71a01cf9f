using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>The plate cycle: its start and state, the instrument process and the working folders.</summary>
    public static partial class DataFrontEnd
    {
        private static bool _recalc;
        private static string _eGroup;
        /// <summary>The wells the cycle waits for now: the calibrator first, then the samples.</summary>
        private static List<CellEventArgs> _cellList = new List<CellEventArgs>();
        /// <summary>Every well of the run, the calibrator included.</summary>
        private static List<CellEventArgs> _cellFullList = new List<CellEventArgs>();
        private static CellEventArgs _cellDeviceIdent;
        private static AlgoSpectrum _algoSpectrum;
        private static string _rOutput;
        /// <summary>
        /// The plate has no calibrator well: the saved calibrator's spectrum stands in the run as
        /// well (0,0), under SavedCalibrantWellName.
        /// </summary>
        private static bool SavedCalibratorUsed;
        private static string SavedCalibrantWellName = "00";

        private static EventHandler _abortPlateAnalysis;
        private static EventHandler _autoRestartPlate;
        private static EventHandler<CellEventArgs> _cellStateChanged;

        public static DateTime lastsampletime = DateTime.Now;
        public static string ID_instrument;
        public static bool DoWriteCurrentCalibrator { get; set; }

        public static event EventHandler PlateAnalysisComplete;

        public static event EventHandler AbortPlateAnalysis
        {
            add { _abortPlateAnalysis += value; }
            remove { _abortPlateAnalysis -= value; }
        }

        public static event EventHandler AutoRestartPlate
        {
            add { _autoRestartPlate += value; }
            remove { _autoRestartPlate -= value; }
        }

        /// <summary>A well's state changed: the active plate's view model follows it.</summary>
        public static event EventHandler<CellEventArgs> CellStateChanged
        {
            add { _cellStateChanged += value; }
            remove { _cellStateChanged -= value; }
        }

        /// <summary>
        /// Starts the cycle over the given wells of the active plate. A run (recalc false) has the
        /// instrument acquire them: the calibrator well first, or, on a plate without one, the
        /// saved calibrator copied into the run as well "00"; a recalculation takes the spectra
        /// already in the active folder. Returns false when the instrument could not be prepared.
        /// </summary>
        public static bool StartPlateAnalysis(IEnumerable<CellEventArgs> cells, bool recalc)
        {
            _recalc = recalc;
            _cellFullList = cells.ToList();
            _cellList = _cellFullList.Where(c => c.IsCalibrator).ToList();
            SavedCalibratorUsed = _cellList.Count == 0;
            _eGroup = ActiveSubdirectory;
            Auto_Restarted = false;
            lastsampletime = DateTime.Now;

            if (SavedCalibratorUsed)
            {
                var currentCalibrator = DB.CurrentCalibrator;
                calibrator_name = currentCalibrator == null ? null : currentCalibrator.Item1.Name;
            }
            else
            {
                calibrator_name = _cellList.First().Sample;
            }

            SetInitCalibratorStatus();

            if (!_recalc)
            {
                if (SavedCalibratorUsed)
                {
                    var savedDir = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, SavedCalibrantWellName);
                    PathHelper.CreateDirectory(savedDir);
                    File.Copy(RInitParams.CurrentCalibratorFilePath,
                        Path.Combine(savedDir, SavedCalibrantWellName + ".xml"), true);
                }

                var prepared = CreateXmlForSAI.Equals("1") ? PrepareDeviceParameters() : PrepareFlexParameters();
                if (!prepared)
                {
                    return false;
                }
            }

            StartNewTimer();
            return true;
        }

        private static void OnCellEvent(CellEventArgs args)
        {
            var handler = _cellStateChanged;
            if (handler != null)
            {
                handler(typeof(DataFrontEnd), args);
            }
        }

        private static void OnPlateAnalysisComplete()
        {
            var handler = PlateAnalysisComplete;
            if (handler != null)
            {
                handler(typeof(DataFrontEnd), EventArgs.Empty);
            }
        }

        /// <summary>
        /// Writes the exchange file that asks the instrument to acquire the wells of _cellList:
        /// RUNDIR1/EGroupFinalFilename, one Well element per well in plate order with its offset
        /// inside the well. It is written beside its final name and then moved in, so the
        /// instrument never reads half a file. Nothing is written for an empty list.
        /// </summary>
        private static bool PrepareDeviceParameters()
        {
            if (_cellList.Count == 0)
            {
                return true;
            }

            try
            {
                Directory.CreateDirectory(RInitParams.RUNDIR1);
                var fileName = Path.Combine(RInitParams.RUNDIR1, EGroupFinalFilename);
                var tempName = fileName + ".tmp";
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = Encoding.GetEncoding(RInitParams.AppEncoding)
                };
                using (var writer = XmlWriter.Create(tempName, settings))
                {
                    writer.WriteStartElement("Acquisition");
                    writer.WriteAttributeString("Group", _eGroup);
                    writer.WriteAttributeString("Points", WellPoints.ToString(CultureInfo.InvariantCulture));
                    foreach (var cell in _cellList.OrderBy(c => c.PlateRow).ThenBy(c => c.PlateColumn))
                    {
                        var offset = offset_points[cell.PlateRow - 1, cell.PlateColumn - 1];
                        writer.WriteStartElement("Well");
                        writer.WriteAttributeString("Name", cell.WellName);
                        writer.WriteAttributeString("Sample", cell.Sample);
                        writer.WriteAttributeString("Calibrator", cell.IsCalibrator ? "1" : "0");
                        writer.WriteAttributeString("OffsetX", offset.X.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("OffsetY", offset.Y.ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                File.Delete(fileName);
                File.Move(tempName, fileName);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Copy of the instrument's calibration file taken when the run started, for
        /// RestoreCalibration.
        /// </summary>
        private static string SAIcalibfileBackup
        {
            get { return Path.Combine(RInitParams.TempBSDir, Path.GetFileName(RInitParams.SAIcalibfile) + ".bak"); }
        }

        /// <summary>Puts back the instrument's calibration file as it was when the run started.</summary>
        private static void RestoreCalibration()
        {
            if (RInitParams.SAIcalibfile.Length > 5 && File.Exists(SAIcalibfileBackup))
            {
                File.Copy(SAIcalibfileBackup, RInitParams.SAIcalibfile, true);
            }
        }

        /// <summary>
        /// The calibration state before a run: no calibration status yet, nothing to save as the
        /// current calibrator, and the instrument's calibration constants (which a calibration on
        /// the instrument changes, see RSimul.RCalibrate) read and its file kept for
        /// RestoreCalibration.
        /// </summary>
        public static void SetInitCalibratorStatus()
        {
            Status_Calib = "";
            DoWriteCurrentCalibrator = false;
            SAIcalibfile_calib_coeff_before = new List<Tuple<string, double>>();
            if (RInitParams.SAIcalibfile.Length > 5 && File.Exists(RInitParams.SAIcalibfile))
            {
                SAIcalibfile_calib_coeff_before = ReadCalibConst();
                PathHelper.CreateDirectory(RInitParams.TempBSDir);
                File.Copy(RInitParams.SAIcalibfile, SAIcalibfileBackup, true);
            }
        }

        private static bool SetAutoRestart()
        {
            return RestartSAI > 0;
        }

        /// <summary>
        /// Starts the instrument software (SAIexefile with SAIexeparams) unless the program's own
        /// instance still runs. Only the instrument mode (CreateXmlForSAI "1") has one.
        /// </summary>
        public static void RunSAI()
        {
            if (!CreateXmlForSAI.Equals("1"))
            {
                return;
            }
            if (SAIproc != null && !SAIproc.HasExited)
            {
                return;
            }

            try
            {
                var startInfo = new ProcessStartInfo(RInitParams.SAIexefile, RInitParams.SAIexeparams)
                {
                    UseShellExecute = false
                };
                SAIproc = Process.Start(startInfo);
            }
            catch (Exception ex) when (ex is Win32Exception || ex is FileNotFoundException || ex is InvalidOperationException)
            {
                SAIproc = null;
                Log.LogError(ex, string.Format(CultureInfo.CurrentCulture, Resources.MsgSystemUncompleteTemplate,
                    RInitParams.SAIexefile));
            }
        }

        /// <summary>Ends the instrument software that RunSAI started.</summary>
        public static void KillSAI()
        {
            if (SAIproc == null)
            {
                return;
            }

            try
            {
                if (!SAIproc.HasExited)
                {
                    SAIproc.Kill();
                    SAIproc.WaitForExit(5000);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                Log.LogError(ex);
            }
            SAIproc.Dispose();
            SAIproc = null;
        }

        /// <summary>Removes the lock file a killed instrument software leaves in its work folder.</summary>
        public static void RemoveLockFile()
        {
            PathHelper.DeleteFile(Path.Combine(RInitParams.SAIworkdir, RInitParams.SAIlockfile));
        }

        /// <summary>Creates the folder, or empties it of its files and subfolders.</summary>
        public static void CreateAndCleanDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                PathHelper.CreateDirectory(path);
                return;
            }

            RemoveFilesInDir(path, "*");
            foreach (var directory in Directory.GetDirectories(path))
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.LogError(ex);
                }
            }
        }

        /// <summary>Removes the exchange files left in RUNDIR1.</summary>
        public static void ClearRUNDIR()
        {
            RemoveFilesInDir(RInitParams.RUNDIR1, "*.xml");
        }

        public static void RemoveFilesInDir(string directory, string searchPattern)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(directory, searchPattern))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.LogError(ex);
                }
            }
        }

        /// <summary>Closes the R graphics engine, and with it the "R Graph" window.</summary>
        public static void CloseRWindow()
        {
            if (engine == null)
            {
                return;
            }
            engine.Dispose();
            engine = null;
        }

        public static void CloseVideoSource()
        {
            if (videoSource == null)
            {
                return;
            }
            if (videoSource.IsRunning)
            {
                videoSource.SignalToStop();
            }
            videoSource = null;
        }

        /// <summary>
        /// Picks where the instrument starts in each well: with RandomStart, one of WellPoints
        /// positions along each axis at random, otherwise the first.
        /// </summary>
        public static void FillRandomOffsetPositions()
        {
            for (var row = 0; row < RowsCount; row++)
            {
                for (var column = 0; column < ColumnsCount; column++)
                {
                    offset_points[row, column] = RandomStart > 0
                        ? new Point(rand_gen.Next(WellPoints), rand_gen.Next(WellPoints))
                        : new Point(0, 0);
                }
            }
        }

        /// <summary>Sample wells (not calibrators) of the active plate.</summary>
        public static int GetSampleCellsCount()
        {
            var plate = PlateViewModel.ActivePlate;
            if (plate == null)
            {
                return 0;
            }
            return plate.Cells.Count(c => !c.IsCalibrator && !string.IsNullOrEmpty(c.Sample));
        }
    }
}
