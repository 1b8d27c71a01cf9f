/*
 * Drives the per-well analysis of a plate on a timer. Each tick of the System.Timers.Timer runs
 * DoCycle. Unless recalculating, DoCycle first checks how long it has been since the last finished
 * sample and whether the group result file is still in the run directory. It then copies newly
 * found well results into the active plate folder (ProcessDeviceFiles) and starts one calculation
 * (ProcessNextFileWithR, RunProceed). RunFinished handles the end of that calculation: it grades
 * the well, then either re-enables the timer for the next well or ends the plate through
 * FinishAcquisition. The calibrator is run before the sample wells, and a failing calibrator
 * aborts the plate through RestoreCalibratorBeforeExit. All of this shares static state:
 * _cellList, the single in-progress cell _cellDeviceIdent, _timer and _recalc.
 */
namespace VelviDor.Common.DataManipulation
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Timers;
    using Velvidor.Common.Calc;
    using VelviDor.Common.Helpers;
    using VelviDor.Common.Models;
    using VelviDor.Common.Properties;
    using VelviDor.Common.ViewModels;
    using Ionic.Zip;
    using System.Windows;

    public static partial class DataFrontEnd
    {
        /// <summary>
        /// Creates the timer only once, so its interval is fixed at creation: 100 ms if _recalc is
        /// set then, otherwise 2000 ms. A later change of _recalc does not change the interval.
        /// DoCycle is attached only at creation, so repeated calls never add a second handler.
        /// Setting Enabled to true starts a newly created timer, and also clears a stop requested
        /// through StopButtonPressed.
        /// </summary>
        private static void StartNewTimer()
        {
            StopButtonPressed = false;
            if (_timer == null)
            {
                // If _recalc then speed up the time-cycle
                if (_recalc)
                {
                    _timer = new Timer(100);
                }
                else
                {
                    _timer = new Timer(2000);
                }
                _timer.Elapsed += DoCycle;
            }
            else
            { 
           _timer.Start();
            } 
            _timer.Enabled = true;
        }

        /// <summary>
        /// Raises the abort event with the static class's type as sender, because no instance
        /// exists. Nothing happens when no handler is attached.
        /// </summary>
        public static void DoAbort()
        {
            if (_abortPlateAnalysis != null)
            {
                _abortPlateAnalysis(typeof (DataFrontEnd), EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each Elapsed tick. A tick can still arrive after the
        /// timer was disabled, so the Enabled and StopButtonPressed checks drop such late or
        /// stopped ticks.
        /// </summary>
        private static void DoCycle(object source, ElapsedEventArgs e)
        {
            if (_timer == null) 
            {
                return;
            }

            if (!_timer.Enabled || StopButtonPressed)
            {
                return;
            }

            // If _recalc is true it mean all the .xml are already calculated and, we are not anymore awaiting for SAI to do the job.
            // This part of the cycle is skipped.
            if (!_recalc)
            {
                 // lastsampletime is reset by RunFinished each time a calculation ends, so this
                 // measures the idle time since the last finished well.
                 TimeSpan dif = DateTime.Now - lastsampletime;
                 int sec_diff = (int) dif.TotalSeconds;

                // This part of the cycle is skipped if  xmls have already been calculated
                if (sec_diff > 800 && Auto_Restarted==false && CreateXmlForSAI.Equals("1") )
                {
                     // Auto_Restarted is set before acting, so the restart event or the message
                     // happens once, however many later ticks also exceed the limit.
                     Auto_Restarted = true;
                    if (auto_restart_enabled)
                        {
                          if (_autoRestartPlate != null)     _autoRestartPlate(typeof(DataFrontEnd), EventArgs.Empty);
                        }
                        else
                            {
                            UIHelper.LibWrapper.SetForegroundWindow(mainwindowHandle); 
                            // Helper.SetAppCulture changes the culture of this pool thread for the
                            // message. The culture saved here is put back afterwards by name.
                            CultureInfo currCulture = System.Globalization.CultureInfo.CurrentCulture;
                                 Helper.SetAppCulture();
                            if (CreateXmlForSAI.Equals("1"))
                             {
                                UIHelper.ShowInfoMessage(Resources.MsgNoReplay);
                            }
                            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(currCulture.Name);
                            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(currCulture.Name);
                        }
                }

               
                // When the list is empty, EGroupFinalFilename is "", so the path is the run
                // directory itself. File.Exists returns false for a directory, and the cycle goes
                // on.
                string pathXmlWithECode = Path.Combine(RInitParams.RUNDIR1, EGroupFinalFilename);
                string pathXmlWithECodeTmp = Path.Combine(PathHelper.PathToExe, EGroupFinalFilename);

                if (File.Exists(pathXmlWithECode))
                {
                    // Sometimes the file is still opened by another process but maybe not used anymore 
                    // check the file before the new cycle starts
                    try
                    {
                      
                      // The two moves probe whether the group file is still held by another
                      // process. If either move fails, the catch puts things back as described
                      // there.
                      File.Move(pathXmlWithECode, pathXmlWithECodeTmp);
                      File.Move(pathXmlWithECodeTmp, pathXmlWithECode);
                     
                    }
                    catch
                    {
                       
                        // A copy left in the exe folder beside a file still in place is removed;
                        // when the second Move failed, the only copy is moved back.
                        if (File.Exists(pathXmlWithECode))
                            File.Delete(pathXmlWithECodeTmp);
                        else
                            File.Move(pathXmlWithECodeTmp, pathXmlWithECode);
                       
                    }
                  
                    // While the group file is in the run directory, the cycle ends here with the
                    // timer still enabled. Files are only processed on a tick after that file is
                    // gone.
                    return;
                }
            }
            // The timer is disabled before any work, so no further ticks run while files are
            // copied and a calculation starts. ProcessNextFileWithR or RunFinished enables it
            // again.
            _timer.Enabled = false;

            ProcessDeviceFiles();
       
            ProcessNextFileWithR();
        }


        /// <summary>
        /// Returns null if the folder or the matching subfolder is missing. The well name must have
        /// at least two characters, or Substring throws. If the second character is '0', every '0'
        /// is removed: "A01" becomes the pattern "*A1*". The first directory the file system
        /// returns is used, with its "\1" subfolder. The RSimul call converts that raw data into
        /// path\wellname.xml, and that path is returned.
        /// </summary>
        private static string FindResultFileNameFlex(string path, string wellname)
        {
            if (!System.IO.Directory.Exists(path))
            {
                return null;
            }

            string srchDirName = wellname;
       
            if (wellname.Substring(1, 1).Equals("0"))
            {
                srchDirName = wellname.Replace("0", "");
            }
            
            string searchPattern = "*" + srchDirName + "*";

            var dirs= System.IO.Directory.EnumerateDirectories(path, searchPattern);
                if (dirs.Count() < 1)
            {
                return null;
            }
            //try to open the first

            string pathToFlexRaw = dirs.First()+"\\1";

            string fileNameToTakeData = (path+"\\" + wellname + ".xml");
            RSimul.LoadBrukerSpectrum(pathToFlexRaw, fileNameToTakeData);
        


            return fileNameToTakeData;

        }

        /// <summary>
        /// Returns the first file in path whose name starts with the well name and ends in .xml. It
        /// returns null if the folder is missing or has no such file. The array conversion avoids
        /// enumerating the directory twice.
        /// </summary>
        private static string FindResultFileName(string path, string wellname)
        {
            if (!System.IO.Directory.Exists(path))
                {
                return null;
            }

            var files = System.IO.Directory.EnumerateFiles(path, wellname + "*.xml");
            var filesArr = files as string[] ?? files.ToArray();

            if (!filesArr.Any())
            {
                return null;
            }

            return filesArr.First();
        }

        /// <summary>
        /// Starts at most one calculation at a time. If any cell is already in state R, it waits
        /// for RunFinished.
        /// </summary>
        private static void ProcessNextFileWithR()
        {
           var runningCells = _cellList.Where(c => c.PlateCellState == CellState.R);
            var cellWithRs = runningCells as CellEventArgs[] ?? runningCells.ToArray();
            if (cellWithRs.Length != 0)
            {
            return;
            }
          

            // We need to get a valid ident. I.e. the first device calculated result
            // Otherwise the calibrator should be first found if the calibrator is not saved.
            if (_cellList.Any())
            {
                 // If no copied result is ready, the timer is re-enabled so a later tick can pick
                 // up new files. In recalculation mode it is left off.
                 var processedCells = _cellList.Where(c => c.PlateCellState == CellState.DeviceProcessed);
                var cellDeviceProcessed = processedCells as CellEventArgs[] ?? processedCells.ToArray();
                if (cellDeviceProcessed.Length == 0)
                {
                    if (_timer != null)
                    {
                        if (!_recalc) _timer.Enabled = true;
                    }
                    return;
                }

                // The calibrator comes first, then the lowest row and lowest column. The next
                // sample is therefore never run before the calibrator result is known.
                _cellDeviceIdent =
                    cellDeviceProcessed.OrderBy(c => c.IsCalibrator
                        ? 0
                        : 1).ThenBy(c => c.PlateRow).ThenBy(c => c.PlateColumn).
                        First();
            }
            else
            {
                // If there is no calibrator saved and BisMix spectra is not being analysed, the cycle is finished
                if (!SavedCalibratorUsed)
                {
                     // With an empty list and no saved calibrator, nothing is run and the timer
                     // stays disabled.
                     return;
                }
                else
                {
                    // Stands in for the saved calibrator at row 0, column 0. This is the same
                    // position GetSavedCalibrantSpectrumData reads.
                    _cellDeviceIdent = new CellEventArgs(0, 0, CellState.DeviceProcessed, true, "");
                }
            }

            // If there is no calibrator processed, we are using saved spectrum
            var wellName = SavedCalibratorUsed && !_cellList.Any() ? SavedCalibrantWellName : _cellDeviceIdent.WellName;
            // This is the same per-well path that ProcessDeviceFiles copies a found result to.
            var path = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName, wellName + ".xml");

            // Bruker might oxydize the target, so, for BrkAll-samples (Patterns) we might have a lower signal
            if (_cellDeviceIdent.Sample.Contains(Helper.HyphenString))
            {
                min_mass_for_good = 3000;
            }
            else
            {
                min_mass_for_good = 5000;
            }

            // If the well's file is not there yet, the timer is re-enabled so the check repeats on
            // the next tick.
            if (File.Exists(path))
            {
                RunProceed(path);
            }
            else
            {
                if (_timer != null)
                    _timer.Enabled = true;
            }
         }

        /// <summary>
        /// Only cells whose state orders before DeviceProcessed are handled, which relies on the
        /// enum's declared order. The walk follows the plate's tab order: row by row when
        /// horizontal, column by column otherwise.
        /// </summary>
        private static void ProcessDeviceFiles()
        {
            // Process all xml files from the exchange directory.
            IOrderedEnumerable<CellEventArgs> cells;
            if (AppSettings.PlateTabDirection == PlateTabDirection.Horizontal)
            {
                cells =
                _cellList.Where(c => c.PlateCellState < CellState.DeviceProcessed).OrderBy(c => c.PlateRow).
                    ThenBy(c => c.PlateColumn);
            }
            else
            {
                cells =
                _cellList.Where(c => c.PlateCellState < CellState.DeviceProcessed).OrderBy(c => c.PlateColumn).
                    ThenBy(c => c.PlateRow);
            }
            foreach (var cell in cells)
            {
                var wellName = cell.WellName;
                var sourceDir = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName);
                var pathToResultFileOut = Path.Combine(sourceDir, wellName + ".xml");

                // In recalculation mode the well's xml is already in place. The old output files
                // are deleted so that RunFinished's existence checks only see files from the new
                // run.
                if (_recalc)
                {
                    var simulatedSaiFilename = Path.Combine(sourceDir, RInitParams.BisOutMixture);
                    var simulatedSaiScore = Path.Combine(sourceDir, RInitParams.BisOutScore);
                    var simulatedSaiSpectrum = Path.Combine(sourceDir, RInitParams.BisOutSpectrum);
                    var simulatedSaiPeaks = Path.Combine(sourceDir, RInitParams.BisOutPeaks);
                    var simulatedSaiPeaksRes = Path.Combine(sourceDir, RInitParams.BisOutPeaksRes);
                    var simulatedSaiFilenameRed = Path.Combine(sourceDir, RInitParams.BisOutMixtureAgar);

                    PathHelper.DeleteFile(simulatedSaiFilenameRed);
                    PathHelper.DeleteFile(simulatedSaiFilename);
                    PathHelper.DeleteFile(simulatedSaiScore);
                    PathHelper.DeleteFile(simulatedSaiSpectrum);
                    PathHelper.DeleteFile(simulatedSaiPeaks);
                    PathHelper.DeleteFile(simulatedSaiPeaksRes);
                }
                else
                {
                    var sourcePath = Path.Combine(RInitParams.SpectraFromSAI, _eGroup, wellName);
                    string resultFileName = null;
                    if (CreateXmlForSAI.Equals("1"))
                    {
                        resultFileName = FindResultFileName(sourcePath, wellName);
                    }
                    else
                    {
                        resultFileName = FindResultFileNameFlex(sourcePath, wellName);
                    }
                     
                    if (resultFileName == null)
                    {
                        // The walk stops at the first well with no result. Later wells wait for a
                        // later tick even if theirs are ready, which keeps wells marked in tab
                        // order.
                        break;
                    }

                    // Wait 1.5 seconds to give SAI a chance to write result files.
                    System.Threading.Thread.Sleep(1500);

                    // Without an overwrite flag, File.Copy throws an IOException if the well's xml
                    // already exists in the plate folder.
                    PathHelper.CreateDirectory(sourceDir);

                    File.Copy(resultFileName, pathToResultFileOut);
                }

                // DeviceProcessed marks the well as ready for ProcessNextFileWithR, and the event
                // updates the plate view.
                cell.PlateCellState = CellState.DeviceProcessed;

                var args = new CellEventArgs(cell.PlateRow, cell.PlateColumn, cell.PlateCellState);
                OnCellEvent(args);
            }
        }

        /// <summary>
        /// Does nothing while StopAcquAction is set, which RestoreCalibratorBeforeExit and the
        /// failure paths of RunFinished do. A new AlgoSpectrum is made for each run. RunFinished
        /// removes itself from it again, so only one handler is attached.
        /// </summary>
        private static void RunProceed(string resultFileName)
        {
            if (StopAcquAction > 0) return;
            _algoSpectrum = new AlgoSpectrum();
            _algoSpectrum.AlgoFinishedEvent += RunFinished;

            PathHelper.CreateDirectory(RInitParams.TempBSDir);
            // _rOutput is the per-run output directory, named with the well name and a trailing
            // underscore. RunFinished reads the sample result files from it.
            _rOutput = RInitParams.GetRunDirectory(RInitParams.TempBSDir,
                _cellDeviceIdent.WellName + "_");

            _cellDeviceIdent.PlateCellState = CellState.R;

            // A saved calibrator is not on the plate grid, so no cell event is raised for it. The
            // event goes out before the run starts: the run reports its result on a worker thread,
            // and an R event sent after that result would overwrite it in the plate view.
            if (!_cellDeviceIdent.IsCalibrator || !SavedCalibratorUsed)
            {
                var args = new CellEventArgs(_cellDeviceIdent.PlateRow, _cellDeviceIdent.PlateColumn,
                _cellDeviceIdent.PlateCellState);
                OnCellEvent(args);
            }

            // Calibrator cells go to calibration. Other cells go to identification, which writes
            // into _rOutput.
            if (_cellDeviceIdent.IsCalibrator)
            {
        
		
		    RunAlgoCalibrateLocal(resultFileName);
                _algoSpectrum.RunAlgoCalibrate(resultFileName);
		
		
		}
            else
            {
               
		
		    RunAlgoSpectrumLocal(_rOutput, resultFileName);
                _algoSpectrum.RunAlgoSpectrum(_rOutput, resultFileName);
		
	
	    }
        }

        /// <summary>
        /// Prefixed with "_" when the first listed cell is a calibrator. For a group "G1" this
        /// gives "_G1.xml", or "G1.xml" without a calibrator. An empty list gives "".
        /// </summary>
        private static string EGroupFinalFilename
        {
            get
            {
                if (_cellList.Count > 0)
                {
                    return (_cellList.First().IsCalibrator? "_":string.Empty) + _eGroup + ".xml";
                }

                return "";

            }
        }

        /// <summary>
        /// Runs the "calibration" mode with the peak list, the spectrum and an output file in
        /// TempBSDir. CheckCalibrateFile later grades the calibration from that output file.
        /// </summary>
        public static void RunAlgoCalibrateLocal(string inputFile)
        {
            string[] param = 
            {
                "calibration", 
                Path.Combine(RInitParams.WorkingDir, RInitParams.CalibPeaksFile), 
                inputFile,
                Path.Combine(RInitParams.TempBSDir, RInitParams.BisCalibratorOutput)
            };


            _calcSpectrum.StartCalculation(param);

        }

        /// <summary>
        /// The culture is forced to en-US for the calculation and reset with Helper.SetAppCulture
        /// afterwards. The output goes to WorkingDir, not TempBSDir, so CheckCalibrateFile does not
        /// read it.
        /// </summary>
        public static void RunAlgoCalibrateQC(string inputFile)
        {
           

             System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                 
			
			   var peakFilename = System.IO.Path.Combine(RInitParams.WorkingDir, RInitParams.CalibPeaksFile);
                var outFilename = System.IO.Path.Combine(RInitParams.WorkingDir, RInitParams.BisCalibratorOutput);

                RSimul.RCalibrate(peakFilename, inputFile, outFilename, true);

                Helper.SetAppCulture();
       

        }
      
        
        /// <summary>
        /// Writes the options file into outputDir first, because the "identification" mode takes
        /// only that file's path. Returns the bool from StartCalculation.
        /// </summary>
        public static bool RunAlgoSpectrumLocal(string outputDir, string inputFile)
        {
            RInitParams.WriteOptionsFile(outputDir, inputFile, RInitParams.BaseDelta,
                RInitParams.MaxLinesReport);

            string[] param = { "identification", Path.Combine(outputDir, RInitParams.BisOptFile) };

            return _calcSpectrum.StartCalculation(param);
        }

        /// <summary>
        /// Handler for the end of a RunProceed calculation, raised by AlgoSpectrum. Nothing past
        /// the unsubscribe happens unless a cell-state handler is attached.
        /// </summary>
        private static void RunFinished(object sender, AlgoFinishedEventArgs e)
        {
            bool continuePlate = true;

            if (button_run_pressed)
            {
                UIHelper.LibWrapper.SetForegroundWindow(mainwindowHandle);
                button_run_pressed = false;
            }
            Helper.SetAppCulture();
            _algoSpectrum.AlgoFinishedEvent -= RunFinished;

           
 
            
           if (_cellStateChanged != null)
            {
                lastsampletime = DateTime.Now;
                
                var result = e.AlgorithmResult;

                result = AlgorithmResult.Ok;
                
                
                // notAborted means the normal completion message and the database copy still have to
                // happen. It is cleared once the failure path has already shown its message and
                // aborted.
                bool notAborted = true;
                // The calibrator is graded green unless CheckCalibrateFile returns below 2 and
                // CreateXmlForSAI is "1". In that case it is graded red.
                if (RunCalibratorOnly && AcquisitionInProgress)
                {  // check the calibrator spectrum (00) from previous saved acquisition procedure, acquired specially to calibrate your machine

                    var calibrationQuality = CheckCalibrateFile();
                    _cellDeviceIdent.PlateCellState = CellState.CompleteGreen;
                    if (calibrationQuality < 2 && CreateXmlForSAI.Equals("1"))
                    {
                        _cellDeviceIdent.PlateCellState = CellState.CompleteRed;
                    }
          
                    if (!SavedCalibratorUsed)
                    {
                        var args = new CellEventArgs(_cellDeviceIdent.PlateRow, _cellDeviceIdent.PlateColumn,
                            _cellDeviceIdent.PlateCellState);
                        OnCellEvent(args);
                    }
                }
                else 
                if (_cellDeviceIdent.IsCalibrator)
                {// check the calibrator spectrum (00) from an acqiusition procedure, acquired in a plate with the analysis
                    // Same grading as above, for a calibrator acquired on the plate together with
                    // the samples.
                    var calibrationQuality = CheckCalibrateFile();
                    _cellDeviceIdent.PlateCellState = CellState.CompleteGreen;
                    if (calibrationQuality < 2 && CreateXmlForSAI.Equals("1"))
                    {
                        _cellDeviceIdent.PlateCellState = CellState.CompleteRed;
                    }
          
                    if (!SavedCalibratorUsed)
                    {
                        var args = new CellEventArgs(_cellDeviceIdent.PlateRow, _cellDeviceIdent.PlateColumn,
                            _cellDeviceIdent.PlateCellState);
                        OnCellEvent(args);
                    }

                    // A red or zero-line calibrator stops the plate. Otherwise the list is rebuilt
                    // with only the sample wells, and the device or raw-data parameters are
                    // prepared. If that preparation fails, the calibrator is marked zero-line and
                    // continuePlate becomes false.
                    continuePlate = _cellDeviceIdent.PlateCellState != CellState.CompleteRed 
                        && _cellDeviceIdent.PlateCellState != CellState.ZerolineSpectrum;
                    _cellList.Clear();
                    if (continuePlate)
                    {
                      
                        // The sample wells are taken from _cellFullList. From here on _cellList
                        // has no calibrator, so later picks only return samples.
                        _cellList.AddRange(_cellFullList.Where(c => !c.IsCalibrator));
                        if (!_recalc)
                        {

                            if (CreateXmlForSAI.Equals("1"))
                            {
                                 if (!PrepareDeviceParameters())
                                {
                                  continuePlate = false;
                                _cellDeviceIdent.PlateCellState = CellState.ZerolineSpectrum;
                                }
                            }
                            else
                            {
                                if (!PrepareFlexParameters())
                                {
                                 continuePlate = false;
                                 _cellDeviceIdent.PlateCellState = CellState.ZerolineSpectrum;
                                }
                            }
                        }
                    } 
                    else
                    {
                        notAborted = false;
                        UIHelper.LibWrapper.SetForegroundWindow(mainwindowHandle);
                        RestoreCalibratorBeforeExit();
                    }
                }
                else // Check the bacteria spectrum: save some data and calculate colors of the rectangles
                {
               
                    var fileMix = Path.Combine(_rOutput, RInitParams.BisOutMixture);
                    var fileScore = Path.Combine(_rOutput, RInitParams.BisOutScore);
                    var fileSpec = Path.Combine(_rOutput, RInitParams.BisOutSpectrum);
                    var filePeaks = Path.Combine(_rOutput, RInitParams.BisOutPeaks);
                    var filePeaksRes = Path.Combine(_rOutput, RInitParams.BisOutPeaksRes);
                    var filemixRed = Path.Combine(_rOutput, RInitParams.BisOutMixtureAgar);

                    
                    // The score, spectrum and peaks files must all exist in the run directory.
                    // Otherwise the well is marked ZerolineSpectrum.
                    if (!File.Exists(fileScore) || !File.Exists(fileSpec)
                      || !File.Exists(filePeaks)
                      )
                    {
                        if (result == AlgorithmResult.Ok)
                        {
                            result = AlgorithmResult.Failed;
                        }
                    }

                    if (result == AlgorithmResult.Ok)
                    { 
                        var destinationDir = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, 
                            _cellDeviceIdent.WellName);
                        // The mixture files are optional and are copied with overwrite. The others
                        // are copied without overwrite, so an existing copy in the well folder
                        // makes File.Copy throw.
                        if (File.Exists(fileMix))
                        {
                            File.Copy(fileMix, Path.Combine(destinationDir, RInitParams.BisOutMixture), true);
                        }
                        if (File.Exists(filemixRed))
                        {
                            File.Copy(filemixRed, Path.Combine(destinationDir, RInitParams.BisOutMixtureAgar), true);
                        }
                        File.Copy(fileScore, Path.Combine(destinationDir, RInitParams.BisOutScore));
                        File.Copy(fileSpec, Path.Combine(destinationDir, RInitParams.BisOutSpectrum));
                        File.Copy(filePeaks, Path.Combine(destinationDir, RInitParams.BisOutPeaks));
                        File.Copy(filePeaksRes, Path.Combine(destinationDir, RInitParams.BisOutPeaksRes));

                        // Formats cell's well state			
                        var block = GetBacteriaData(_cellDeviceIdent.PlateRow, _cellDeviceIdent.PlateColumn);
                        var patterns = block as Pattern[] ?? block.ToArray();
                        // Any pattern at or above BisYellow gives green. Otherwise a best score
                        // above BisRed but below BisYellow gives red. No pattern above BisRed, or
                        // an empty pattern list, gives white.
                        if (patterns.Any(b => b.Score >= BisYellow))
                        {
                            _cellDeviceIdent.PlateCellState = CellState.CompleteGreen;
                        }
                        else
                        {
                            var nonWhiteCells = patterns.Any(b => b.Score > BisRed);
                                _cellDeviceIdent.PlateCellState = (nonWhiteCells)? 
                                    CellState.CompleteRed:
                                    CellState.WhiteSpectrum;
                        }
                    
                    
                     }
                    else
                    {
                        _cellDeviceIdent.PlateCellState = CellState.ZerolineSpectrum;
                    }
                }
             
                          
                
                // In calibrator-only mode without an acquisition, the plate ends here and
                // FinishAcquisition is skipped. With an acquisition, a red or zero-line calibrator
                // aborts, and execution then falls through to FinishAcquisition.
                if (RunCalibratorOnly)
                {
                    if (!AcquisitionInProgress)
                    { // finish calibrator spectrum check

                        OnPlateAnalysisComplete();
                        AcquisitionInProgress = false;
                        RecalculationInProgress = false;
                        if (notAborted)
                        {
                            UIHelper.LibWrapper.SetForegroundWindow(mainwindowHandle);
                            if (continuePlate)
                            {
                                UIHelper.ShowInfoMessage(Resources.MsgAnalysisCompleted);
                                File.Copy(PathHelper.PathToExe + RInitParams.DynamicDBFile, 
                                    Path.Combine(AppSettings.PathToArchive, RInitParams.DynamicDBFile), true);
                            }
                            else
                            {
                                RestoreCalibratorBeforeExit();
                            }

                            File.Copy(PathHelper.PathToExe + RInitParams.DynamicDBFile, 
                                Path.Combine(AppSettings.PathToArchive, RInitParams.DynamicDBFile), true);
                        }
                        return;
                    }
                    else
                    {
                        if (_cellDeviceIdent.PlateCellState == CellState.ZerolineSpectrum
                            || _cellDeviceIdent.PlateCellState == CellState.CompleteRed)
                        {
                            if (notAborted)
                            {
                                // StopAcquAction set to 1 makes RunProceed refuse any further run.
                                StopAcquAction = 1;
                                UIHelper.LibWrapper.SetForegroundWindow(mainwindowHandle);
                                RestoreCalibratorBeforeExit();
                                notAborted = false;
                            }
                        }
                    }
                }
                else
                {
                    if (_cellDeviceIdent.IsCalibrator)
                    {
                        if (AcquisitionInProgress)
                        {
                            if (_cellDeviceIdent.PlateCellState == CellState.ZerolineSpectrum
                                || _cellDeviceIdent.PlateCellState == CellState.CompleteRed)
                            {
                              
                                if (notAborted)
                                {
                                    StopAcquAction = 1;
                                    UIHelper.LibWrapper.SetForegroundWindow(mainwindowHandle);
                                    RestoreCalibratorBeforeExit();
                                    notAborted = false;
                                }
                            }
                        }
                        // This event is raised whether or not a saved calibrator is used.
                        var args = new CellEventArgs(_cellDeviceIdent.PlateRow, _cellDeviceIdent.PlateColumn,
                         _cellDeviceIdent.PlateCellState);
                        OnCellEvent(args);
                       }
                    else
                    {
                        continuePlate = true;
                        var args = new CellEventArgs(_cellDeviceIdent.PlateRow, _cellDeviceIdent.PlateColumn,
                         _cellDeviceIdent.PlateCellState);
                        OnCellEvent(args);
                    }
                
                    // The next sample is remembered, and the timer's next tick lets
                    // ProcessNextFileWithR pick it and start it.
                    if (continuePlate)
                    {
                        var processedCells = _cellList.Where(c => !c.IsCalibrator && c.PlateCellState == CellState.DeviceProcessed);
                        var cellDeviceProcessed = processedCells as CellEventArgs[] ?? processedCells.ToArray();
                        if (cellDeviceProcessed.Length != 0)
                        {
                            _cellDeviceIdent = cellDeviceProcessed.OrderBy(c => c.PlateRow).ThenBy(c => c.PlateColumn).First();

                            // Restart timer
                            if (_timer != null)
                                _timer.Enabled = true;

                            return;
                        }

                        // Rescan grid and find the last assigned state
                        IOrderedEnumerable<CellEventArgs> cells;
                        // Only the last cell in tab order is checked. If it is still at or before
                        // DeviceProcessed, results are still expected, so the timer is re-enabled
                        // and the plate is not finished.
                        if (AppSettings.PlateTabDirection == PlateTabDirection.Horizontal)
                        {
                            cells = _cellList.OrderBy(c => c.PlateRow).ThenBy(c => c.PlateColumn);
                        }
                        else
                        {
                            cells = _cellList.OrderBy(c => c.PlateColumn).ThenBy(c => c.PlateRow);
                        }
                        var state = cells.Last().PlateCellState;
                        if (state <= CellState.DeviceProcessed)
                        {
                            if (_timer != null)
                                _timer.Enabled = true;
                            return;
                        }
                  
                        if (_timer != null)
                            _timer.Enabled = false;
                    }
                }

                FinishAcquisition();		




                //-----preparing Plate.xml for Bruker procedure
                var model = PlateViewModel.ActivePlate.Plate;
                var plateCells = model.PlateCells;
                var newmodel = new PlateModel();

                newmodel.PlateCells = new System.Collections.ObjectModel.Collection<PlateCellModel>();

                foreach (var cell in plateCells)
                {
                    var cellM = new PlateCellModel();
                    cellM.CellId = 0;
                    cellM.PlateId = 0;
                    cellM.IsCalibrator = false;
                    cellM.PlateColumn = cell.PlateColumn;
                    cellM.PlateRow = cell.PlateRow;
                 
          		    if (cell.CellState == CellState.CompleteRed || cell.CellState == CellState.ZerolineSpectrum)
                       {
                        cellM.Sample = cell.Sample;
                        }else
                        {
                            cellM.Sample="";
                        }
                        
                     cellM.CellState = CellState.Editable;
                    newmodel.PlateCells.Add(cellM);
                }

                var templateModel = new PlateModel1();
                templateModel.PlateCellsforXml = new List<PlateCellModel>();
                templateModel.PlateCellsforXml = newmodel.PlateCells.ToList();
                templateModel.PlateTitle = model.Description+" red";

		        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(PlateModel1));
                //serializing the red cells template
                
                string fname = ("Templates/"+RInitParams.redcells_file);
			    // FileMode.Create replaces any earlier template file of the same name in
			    // MainDir\Templates.
			    using (var fs = new System.IO.FileStream(System.IO.Path.Combine(RInitParams.MainDir, fname), System.IO.FileMode.Create))
                {
                    serializer.Serialize(fs, templateModel);
                }
				
				UIHelper.LibWrapper.SetForegroundWindow(mainwindowHandle);
                // notAborted is false when a failure path already showed its message. The
                // completion message and the database copy to the archive are then skipped.
                if (notAborted)
                {
                    
                    UIHelper.ShowInfoMessage(Resources.MsgAnalysisCompleted);
                    File.Copy(PathHelper.PathToExe + RInitParams.DynamicDBFile, 
                        Path.Combine(AppSettings.PathToArchive, RInitParams.DynamicDBFile), true);	  
                }


		       path_to_converted="";

            }
        }

        /// <summary>
        /// Shows the failure message with each "#" turned into a line break, then calls
        /// RestoreCalibration. It sets StopAcquAction so RunProceed starts nothing more, and raises
        /// the abort event through DoAbort.
        /// </summary>
        public static void RestoreCalibratorBeforeExit()
        {
            UIHelper.ShowInfoMessage(Resources.MsgAnalysisCompletedButFailedResult.
		Replace("#",System.Environment.NewLine));
		      RestoreCalibration();
            StopAcquAction = 1;
            DoAbort();
    
        }

        /// <summary>
        /// Archives the contents of the active plate folder at the root of a zip named after the
        /// subfolder. The zip is written to AppSettings.PathToArchive before the completion event
        /// is raised.
        /// </summary>
        public static void FinishAcquisition()
        {
            using (var zip = new ZipFile())
            {
                var dir = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory);
                zip.AddDirectory(dir, "");
                zip.Save(Path.Combine(AppSettings.PathToArchive, ActiveSubdirectory + ".zip"));
            }
 			
        // Looks up the calibrator in _cellFullList, because _cellList no longer holds it after the
        // calibrator run. First throws if the full list has no calibrator.
        if (!SavedCalibratorUsed && !_recalc && DoWriteCurrentCalibrator)
            {
                var cellCalibrator = _cellFullList.Where(c => c.IsCalibrator);
                var wellName = cellCalibrator.First().WellName;
                var calibratorDir =
                    Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName);
                File.Copy(Path.Combine(calibratorDir, wellName + ".xml"),
                    RInitParams.CurrentCalibratorFilePath, true);
             }
 
        OnPlateAnalysisComplete();
           
        
			// The single & evaluates both sides. The exchange folder is only created during an
			// acquisition.
			if ((AcquisitionInProgress)&!Directory.Exists(RInitParams.SpectraFromSAI))
            {
                Directory.CreateDirectory(RInitParams.SpectraFromSAI);
            }
            AcquisitionInProgress = false;
            RecalculationInProgress = false;


	     PlateViewModel.ActivePlate.Changed = System.DateTime.Now; 
        }

 
        /// <summary>
        /// Returns 2 for a good calibration, 1 for a poor one, and 0 for a missing or zero one.
        /// Callers treat anything below 2 as red. With Method_Olig set, the file is not read at
        /// all.
        /// </summary>
        private static int CheckCalibrateFile()
        {

            if (Method_Olig)
            {
                return 2;
            }

            var path = Path.Combine(RInitParams.TempBSDir, RInitParams.BisCalibratorOutput);
            if (!File.Exists(path))
            {
                return 0;
            }
            using (var sr = new StreamReader(path))
            {
                // The first line is read only to skip it. The calibration values are on the second
                // line, separated by tabs.
                var line = sr.ReadLine();
                if (line == null)
                {
                    return 0;
                }
                line = sr.ReadLine();
                if (line == null)
                {
                    return 0;
                }
                var data = line.Split(Helper.TabCharArray);
                double calconst;
                try
                {
                    if (data[0] == "0" && data[1] == "0" && data[2] == "0")
                    {
                        return 0;
                    }
                    calconst = Helper.ToDouble(data[2]);
                    if (calconst > Calibration_ConstLimit)
                    {
                        return 1;
                    }
                }
                catch
                {
                    return 0;
                }


                // A third line is optional. Without it, the result stays 2.
                line = sr.ReadLine();
                if (line != null)

                {
                    var calScore = Helper.ToDouble(line);
                    // A low score counts as poor only when BS_Strain has more than five
                    // characters.
                    if ((calScore < Calibration_BisYellow)&& (RInitParams.BS_Strain.Length>5))
                    {
                        return 1;
                    }
                }
            }

        return 2;
        }

        public static IEnumerable<Point> GetSavedCalibrantSpectrumData()
        {
            return GetRawSpectrumData(0, 0);
        }
    }
}
