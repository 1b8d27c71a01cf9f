/*
 * Runs the main window of the plate workflow. The constructor starts the external acquisition
 * process, loads libraries and recreates working folders before it builds the UI, and it forwards
 * three DataFrontEnd events to the UI thread. Ribbon handlers and keyboard shortcuts create, load,
 * run, stop, recalculate, report and browse plates, and most of them end by calling
 * SetRibbonState, which sets nearly all ribbon enablement and the wait cursor. The plate and
 * result views are built on first use. HideAllBaseControls, DisplayPlate and DisplayResult switch
 * between the two views, and they won't leave a plate that has unsaved edits. State is shared
 * through static DataFrontEnd flags, AppSettings.ActivePlateId and _ribbonState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using VelviDor.Common;
using VelviDor.Common.Controls;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.ViewModels;
using VelviDor.Common.Windows;
using VelviDor.Id.Properties;
using System.Windows.Controls.Ribbon;
using Path = System.IO.Path;
using System.Windows.Interop;

namespace VelviDor.Id.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Values passed to SetRibbonState, each naming a set of visible ribbon groups and enabled
        /// buttons. _ribbonState also keeps the last value, and OnKeyUp, ShowContextHelp and the
        /// cell double-click handler read it to allow or block actions.
        /// </summary>
        private enum RibbonState
        {
            Init,
            Basic,
            NewPlate,
            Analysis,
            Stoped,
            Archive,
            ArchiveOpened,
            Finished
        }

        /// <summary>
        /// Last value given to SetRibbonState. It is written before the switch runs, so it changes
        /// even when a case leaves some controls as they were.
        /// </summary>
        private RibbonState _ribbonState;

        /// <summary>
        /// Backing field of ResultPage, null until the property is first read. HideAllBaseControls
        /// and ShowContextHelp test this field, not the property, so they never create a view only
        /// to hide it.
        /// </summary>
        private ResultView _resultPage;

        /// <summary>
        /// Backing field of PlatePage, built on first read. Null checks on the field avoid creating
        /// the view and attaching its double-click handler as a side effect.
        /// </summary>
        private PlateView _platePage;

        /// <summary>
        /// Never reset, so only the first analysis completion in this window's lifetime switches to
        /// the result page. Later completions leave the current view alone.
        /// </summary>
        private bool first_run = true;
        /// <summary>
        /// Starts true and is overwritten with the result of LoadLibraries in the constructor.
        /// OnClosing reads it to decide whether to ask for confirmation.
        /// </summary>
        private bool _librariesLoaded = true;

        public MainWindow()
        {
            Helper.GetHardwareStatus();

            DataFrontEnd.ID_instrument = Protected.id_value;

            DataFrontEnd.RunSAI();
            DB.d_table_update();

            // Any value other than "1" in CreateXmlForSAI forces CheckStandard to "0". The same
            // "1" check also gates the Ctrl+B/D/comma import in OnKeyUp.
            if (!DataFrontEnd.CreateXmlForSAI.Equals("1"))
            {
                DataFrontEnd.CheckStandard = "0";
            }

            // A calibration file path that doesn't exist on disk is cleared to an empty setting at
            // startup.
            if (!File.Exists(RInitParams.SAIcalibfile))
            {
                RInitParams.SAIcalibfile = "";
            }

            DateTime time = DateTime.Now;
            // Seed counts minutes since the start of the year, so runs started in the same minute
            // get the same random sequence. Example: day 2 at 10:30 gives 2*1440 + 10*60 + 30 =
            // 3510.
            int seed = time.DayOfYear*24*60 + time.Hour*60 + time.Minute;

            DataFrontEnd.rand_gen = new Random(seed);

            DataFrontEnd.ShowProgressBar();
            // The progress bar range is 0..15, but only two increments happen here;
            // LoadLibraries and the other loaders may advance it too.
            DataFrontEnd.SetLimitsProgressBar(0, 15);
            // If the libraries fail to load, the window closes before InitializeComponent runs,
            // so no named control exists. OnClosing then skips the confirmation because
            // _librariesLoaded is false.
            _librariesLoaded = DataFrontEnd.LoadLibraries(false);
            if (!_librariesLoaded)
            {
                Close();
                return;
            }
            DataFrontEnd.LoadSynonymsExclusions();
            DataFrontEnd.LoadFCMZ();
            DataFrontEnd.SetInitCalibratorStatus();

            // All three folders are created and emptied at every start. RunPlate empties them
            // again only when CleanUp is above 0.
            DataFrontEnd.CreateAndCleanDirectory(RInitParams.SpectraFromSAI);
            DataFrontEnd.IncreasePositionProgressBar();
            DataFrontEnd.CreateAndCleanDirectory(RInitParams.TempBSDir);
            DataFrontEnd.IncreasePositionProgressBar();
            DataFrontEnd.CreateAndCleanDirectory(PathHelper.PathToActiveFolder);
            DataFrontEnd.CloseProgressBar();
            // The run directory is also cleared by RunPlate, AbortPlate and PerformStopActions, so
            // every start or stop begins from an empty run directory.
            DataFrontEnd.ClearRUNDIR();
            // Errors while building the XAML tree or touching named controls are logged, and the
            // cursor is reset so the window doesn't stay stuck in a wait state.
            try
            {
                InitializeComponent();

                Activate();
                ApplicationIcon.ToolTip = UIHelper.ApplicationInfo;
                // With debugging off, the whole debug group is hidden. With it on, the group shows
                // but its console and compare buttons stay collapsed.
                if (!DebugInfoConsole.IsDebugEnabled)
                {
                    DebugRibbonGroup.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DebugRibbonGroup.Visibility = Visibility.Visible;
                    DebugConsoleButton.Visibility = Visibility.Collapsed;
                    CompareButton.Visibility = Visibility.Collapsed;
                }
                // Startup has no active plate. The same null is passed to SetPlateActive so the
                // view-model side matches AppSettings.
                AppSettings.ActivePlateId = null;
                PlateViewModel.SetPlateActive(AppSettings.ActivePlateId);

                // Dispatcher.Invoke runs each handler on the UI thread and blocks the raising
                // thread until it returns. That is needed because the handlers change WPF
                // controls, which only the dispatcher thread may touch.
                Action action_AnalyseCompleted = () => AnalyseCompleted();
                DataFrontEnd.PlateAnalysisComplete += (sender, args) =>
                        Application.Current.Dispatcher.Invoke(action_AnalyseCompleted);

                Action action_AutoRestart = () => AutoRestart();
                DataFrontEnd.AutoRestartPlate += (sender, args) =>
                        Application.Current.Dispatcher.Invoke(action_AutoRestart);

                Action action_AbortPlateAnalysis = () => AbortPlate();
                DataFrontEnd.AbortPlateAnalysis += (sender, args) =>
                        Application.Current.Dispatcher.Invoke(action_AbortPlateAnalysis);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }

            // The LIS button is hidden when the plate directory setting is shorter than 4
            // characters. For example, "C:\" (3 characters) hides it. RunLisPlate uses the
            // matching "> 3" test.
            if (RInitParams.LIS_plate_dir.Length < 4)
            {
                RunLisButton.Visibility = Visibility.Collapsed;
            }


            // Init hides both ribbon groups. It enables only Add, LIS, Archive and Settings, with
            // the arrow cursor.
            SetRibbonState(RibbonState.Init);
        }


        //   analysis completed
        public void AnalyseCompleted()
        {
            // Called on the UI thread through PlateAnalysisComplete. It moves the ribbon to
            // Finished, selects the first spectrum, saves the active plate to the database, and
            // then may show results, write the LIS report and record the current calibrator.
            SetRibbonState(RibbonState.Finished);
            PlateViewModel plate = PlateViewModel.ActivePlate;

            ResultPage.SelectFirstSpectrum();

            plate.SaveToDb(true);
            // DisplayResult calls SetRibbonState again. So after the first completion the ribbon
            // ends in Stoped or Analysis (from AnalysisFinished and StopButtonPressed), not
            // Finished. If an unsaved plate blocks the switch, DisplayResult returns before
            // changing anything.
            if (first_run)
            {
                DisplayResult();
                ResultPage.ClearSelection();
                ResultPage.ClearPatternSelection();
                first_run = false;
            }
            // CreateID_report runs for LIS runs or when a report directory longer than 4
            // characters is set. The XML file is written only in the second case. Example:
            // Description " Plate A " becomes "RES_Plate A.xml" before forbidden characters are
            // replaced.
            if (DataFrontEnd.run_LIS || RInitParams.LIS_report_dir.Length > 4)
            {
                DataFrontEnd.CreateID_report();
                string reportFileName = plate.Description;
                reportFileName = reportFileName.Trim();
                reportFileName = "RES_" + reportFileName + ".xml";
                reportFileName = PathHelper.ReplaceForbiddenSymbolsInFileName(reportFileName);

                if (RInitParams.LIS_report_dir.Length > 4)
                {
                    DataFrontEnd.CreateXML(Path.Combine(RInitParams.LIS_report_dir, reportFileName));
                }
                // Reset so that a later manual plate doesn't inherit the LIS flag. RunLisPlate
                // sets it again for the next LIS run.
                DataFrontEnd.run_LIS = false;
            }

            if (!DataFrontEnd.DoWriteCurrentCalibrator)
            {
                return;
            }

            // Takes the first calibrator in Cells order. With no calibrator cell,
            // DB.CurrentCalibrator keeps its previous value.
            var calibrator = plate.Cells.FirstOrDefault(c => c.IsCalibrator);
            if (calibrator != null)
            {
                DB.CurrentCalibrator = new Tuple<CalibrationTypeModel, DateTime>(calibrator.CalibrationType, DateTime.Now);
            }
        }


        //   red cells restart
        public void RedCellsRestart()
        {

        }


        // Abort plate analysis
        public void AbortPlate()
        {
            // Runs on the UI thread through AbortPlateAnalysis. The abort flags are set before
            // StopAnalysis, so code that checks them during the stop sees an abort. Unlike
            // PerformStopActions, it leaves the submitted-files folder alone and ends in Init, not
            // Basic.
            DataFrontEnd.abort_acquisition = true;
            DataFrontEnd.StopAcquAction = 1;

            DataFrontEnd.ClearRUNDIR();
            // StopAnalysis sets the ribbon to Stoped. The SetRibbonState(Init) at the end of this
            // method replaces that.
            StopAnalysis();

            PlateViewModel.ActivePlate.IsPlateReady = false;
            DataFrontEnd.AcquisitionInProgress = false;
            AppSettings.ActivePlateId = null;
            DisplayPlate(PlateViewModel.ActivePlate);

            // IsModified is cleared first so HideAllBaseControls doesn't refuse with the
            // unsaved-plate warning. Both views are then collapsed.
            PlatePage.ViewModel.IsModified = false;
            HideAllBaseControls();
            SetRibbonState(RibbonState.Init);
        }

        //   restart after pc hangs
        public void AutoRestart()
        {
            // Runs on the UI thread through AutoRestartPlate. It restarts the external process,
            // stops the current run, rebuilds a new plate from the last-plate template and runs it
            // again. The three Sleep calls hold the UI thread for about 6 seconds in all.
            if (PlateViewModel.ActivePlate == null)
            {
                return;
            }

            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }

            // "restart" is logged as an error only when no LIS plate directory is configured
            // (shorter than 4 characters).
            if (RInitParams.LIS_plate_dir.Length < 4)
            {
                Log.LogError("restart");
            }

            // RestartSAI is set to 2 only while KillSAI and RemoveLockFile run. It is then put
            // back to the value it had before.
            int restart_val = DataFrontEnd.RestartSAI;
            DataFrontEnd.RestartSAI = 2;
            DataFrontEnd.KillSAI();
            Thread.Sleep(2000);

            DataFrontEnd.RemoveLockFile();
            DataFrontEnd.RestartSAI = restart_val;

            // PerformStopActions uses ActivePlate, which the null check at the top guarantees. It
            // leaves the ribbon in Basic, and StopAcquAction is then reset to 0 so the next run
            // starts clean.
            PerformStopActions();
            DataFrontEnd.StopAcquAction = 0;

            Thread.Sleep(2000);

            DisplayPlate(PlateViewModel.New);
            SetRibbonState(RibbonState.NewPlate);
            DataFrontEnd.AcquisitionInProgress = false;
            DataFrontEnd.RecalculationInProgress = false;

            PlateModel1 model = new PlateModel1();

            // This is the same template file that RunLisPlate overwrites with the chosen LIS
            // plate, so a restart reloads the last plate written there.
            string lastPlateFile = Path.Combine(Path.Combine(RInitParams.MainDir, "Templates"), RInitParams.lastplate_file);

            model = PlatePage.ViewModel.LoadPlateFromFile(lastPlateFile);
            CreatePlate(model);

            Thread.Sleep(2000);

            // A null sender runs the same path as the Run button click.
            RunPlate(null, null);
        }

        // prepare plate with images , for restart
        private void ResumePlate()
        {
            // Marks the active plate ready, shows it in the plate view and puts the ribbon into
            // Analysis. It needs ActivePlate to be set.
            PlateViewModel plate = PlateViewModel.ActivePlate;
            plate.Cells.Select(c => new CellEventArgs(c.PlateRow, c.PlateColumn, c.CellState, c.IsCalibrator, c.IsCalibrator ? c.CalibrationType.Name : c.Sample)).ToList();

            plate.IsPlateReady = true;
            DisplayPlate(plate);
            SetRibbonState(RibbonState.Analysis);
        }

        /// <summary>
        /// Returns false only when the plate view exists and its view model has unsaved edits. In
        /// that case it shows a warning and hides nothing. Otherwise it collapses whichever views
        /// exist and returns true, even after a logged exception. DisplayPlate and DisplayResult
        /// stop when it returns false.
        /// </summary>
        private bool HideAllBaseControls()
        {
            try
            {
                if (_platePage != null)
                {
                    // A plate view with no view model counts as unchanged.
                    var noChanges = PlatePage.ViewModel == null || !PlatePage.ViewModel.IsModified;
                    if (noChanges)
                    {
                        // Changes of the current edited plate is saved or permitted abort
                        PlatePage.Visibility = Visibility.Collapsed;
                        if (PlatePage.ViewModel != null)
                        {
                            PlatePage.ViewModel.IsModified = false;
                        }
                    }
                    else
                    {
                        // Inform the user
                        //  and so no changing of thecurrent view
                        UIHelper.ShowWarningMessage(Properties.Resources.MsgCantChangeFromUnsavedPlate);
                        return false;
                    }
                }
                // Reached only when the plate-view check passed, so the result view is never
                // hidden while the plate view is kept for unsaved edits.
                if (_resultPage != null)
                {
                    ResultPage.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }

            return true;
        }

        //   before closing
        protected override void OnClosing(CancelEventArgs e)
        {
            // Debug mode and a failed library load close without asking. In every path that allows
            // closing, CloseRWindow runs after the base handler.
            if (DebugInfoConsole.IsDebugEnabled || !_librariesLoaded)
            {
                base.OnClosing(e);
                DataFrontEnd.CloseRWindow();
                return;
            }
            if (UIHelper.UserConfirmed(Properties.Resources.MsgConfirmWindowClosing))
            {
                base.OnClosing(e);
                DataFrontEnd.CloseRWindow();
            }
            else
            {
                // Declining the confirmation cancels the close, and CloseRWindow is not called.
                if (e != null) 
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Does nothing if HideAllBaseControls refuses. Otherwise it binds one view model to the
        /// plate view, the plate ribbon group and the Run button, so their bindings all follow the
        /// plate on display, and then shows the view.
        /// </summary>
        private void DisplayPlate(PlateViewModel plateViewModel)
        {
            if (!HideAllBaseControls())
            {
                return;
            }
            PlatePage.ViewModel = plateViewModel;
            PlateRibbonGroup.DataContext = plateViewModel;

            PlatePage.Visibility = Visibility.Visible;

            RunPlateButton.DataContext = plateViewModel;
        }

        /// <summary>
        /// Shows the active plate on the result page. It stops early if an unsaved plate blocks the
        /// switch or no plate is active. With the archive window open, it shows the page but leaves
        /// the ribbon in the archive state.
        /// </summary>
        private void DisplayResult()
        {
            if (!HideAllBaseControls())
            {
                return;
            }
            if (PlateViewModel.ActivePlate == null)
            {
                return;
            }

            ResultPage.DataContext = PlateViewModel.ActivePlate;

            ResultPage.Visibility = Visibility.Visible;

            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }

            ResultRibbonGroup.Visibility = Visibility.Visible;

            // The resistance report button is enabled only when the Antibiotics setting isn't "0".
            // The same test appears in the Stoped, Finished and ArchiveOpened ribbon states.
            if (RInitParams.Antibiotics.Equals("0"))
            {
                ResReportButton.IsEnabled = false;
            }
            else
            {
                ResReportButton.IsEnabled = true;
            }

            // A finished analysis or a pressed Stop shows results with the Stoped ribbon.
            // Otherwise Analysis is set, which also turns on the wait cursor.
            if (PlateViewModel.ActivePlate.AnalysisFinished() || DataFrontEnd.StopButtonPressed)
            {
                SetRibbonState(RibbonState.Stoped);
                return;
            }

            SetRibbonState(RibbonState.Analysis);
        }


        //   what to show to the user
        private void SetRibbonState(RibbonState state)
        {
            // Sets the visibility of the two ribbon groups and the enabled state of the buttons
            // for the chosen state, records the state and manages the wait cursor.
            Helper.GetHardwareStatus();

            _ribbonState = state;

            // This is true when no plate is active. Basic therefore enables
            // Results and Cell states only when a plate id is set.
            var noPlateActive = AppSettings.ActivePlateId == null;

            // Each case sets only some controls. Buttons a case doesn't mention keep their earlier
            // state. For example, Basic doesn't touch Stop, Recalculate, the report buttons or the
            // cursor, and Archive, ArchiveOpened and NewPlate leave Stop and Recalculate
            // unchanged.
            switch (state)
            {
                case RibbonState.Init:
                    PlateRibbonGroup.Visibility = Visibility.Collapsed;
                    // PlateRibbonGroupVisible follows the visibility of the plate ribbon group.
                    // Only NewPlate sets it to true.
                    DataFrontEnd.PlateRibbonGroupVisible = false;
                    ResultRibbonGroup.Visibility = Visibility.Collapsed;

                    AddPlateButton.IsEnabled = true;
                    RunLisButton.IsEnabled = true;
                    ArchiveButton.IsEnabled = true;

                    CellStatesButton.IsEnabled = false;
                    ResultButton.IsEnabled = false;
                    StopButton.IsEnabled = false;
                    ShowSettingsButton.IsEnabled = true;

                    Mouse.OverrideCursor = null;
                    break;
                case RibbonState.Basic:
                    PlateRibbonGroup.Visibility = Visibility.Collapsed;
                    DataFrontEnd.PlateRibbonGroupVisible = false;
                    ResultRibbonGroup.Visibility = Visibility.Collapsed;

                    AddPlateButton.IsEnabled = true;
                    RunLisButton.IsEnabled = true;
                    ArchiveButton.IsEnabled = true;

                    ResultButton.IsEnabled = !noPlateActive;
                    CellStatesButton.IsEnabled = !noPlateActive;
                    ShowSettingsButton.IsEnabled = true;
                    break;
                // Analysis locks out Add, LIS, Archive, Settings, Recalculate and all three
                // reports, leaves Stop enabled and shows the wait cursor. ShowResistResultReport
                // borrows this state while its dialog is open.
                case RibbonState.Analysis:
                    PlateRibbonGroup.Visibility = Visibility.Collapsed;
                    DataFrontEnd.PlateRibbonGroupVisible = false;

                    ResultRibbonGroup.Visibility = Visibility.Visible;

                    AddPlateButton.IsEnabled = false;
                    RunLisButton.IsEnabled = false;
                    ArchiveButton.IsEnabled = false;

                    ResultButton.IsEnabled = true;
                    CellStatesButton.IsEnabled = true;
                    RecalculateButton.IsEnabled = false;
                    StopButton.IsEnabled = true;

                    this.IDReportButton.IsEnabled = false;
                    this.ResReportButton.IsEnabled = false;
                    this.ClusterReportButton.IsEnabled = false;
                    if (Mouse.OverrideCursor != Cursors.Wait)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                    }
                    ShowSettingsButton.IsEnabled = false;
                    break;
                // Stoped and Finished set the same controls. They differ only in the stored
                // _ribbonState, and OnKeyUp allows Ctrl+N from Stoped but not from Finished.
                case RibbonState.Stoped:
                    PlateRibbonGroup.Visibility = Visibility.Collapsed;
                    DataFrontEnd.PlateRibbonGroupVisible = false;

                    ResultRibbonGroup.Visibility = Visibility.Visible;

                    // if AddPlateButton disabled then this combination works - no images
                    AddPlateButton.IsEnabled = true;
                    RunLisButton.IsEnabled = true;
                    ArchiveButton.IsEnabled = true;

                    ResultButton.IsEnabled = true;
                    CellStatesButton.IsEnabled = true;
                    RecalculateButton.IsEnabled = true;
                    StopButton.IsEnabled = false;

                    this.IDReportButton.IsEnabled = true;
                    if (RInitParams.Antibiotics.Equals("0"))
                    {
                        this.ResReportButton.IsEnabled = false;
                    }
                    else
                    {
                        this.ResReportButton.IsEnabled = true;
                    }
                    this.ClusterReportButton.IsEnabled = true;

                    Mouse.OverrideCursor = null;
                    ShowSettingsButton.IsEnabled = true;
                    break;
                case RibbonState.Finished:
                    PlateRibbonGroup.Visibility = Visibility.Collapsed;
                    DataFrontEnd.PlateRibbonGroupVisible = false;
                    ResultRibbonGroup.Visibility = Visibility.Visible;

                    AddPlateButton.IsEnabled = true;
                    RunLisButton.IsEnabled = true;
                    ArchiveButton.IsEnabled = true;

                    ResultButton.IsEnabled = true;
                    CellStatesButton.IsEnabled = true;
                    RecalculateButton.IsEnabled = true;
                    StopButton.IsEnabled = false;

                    this.IDReportButton.IsEnabled = true;

                    if (RInitParams.Antibiotics.Equals("0"))
                    {
                        this.ResReportButton.IsEnabled = false;
                    }
                    else
                    {
                        this.ResReportButton.IsEnabled = true;
                    }
                    this.ClusterReportButton.IsEnabled = true;

                    Mouse.OverrideCursor = null;
                    ShowSettingsButton.IsEnabled = true;
                    break;
                // Set while the archive window is open. New plates, LIS, a second archive window
                // and Settings are blocked, both groups are hidden, and Results and Cell states
                // stay usable.
                case RibbonState.Archive:
                    PlateRibbonGroup.Visibility = Visibility.Collapsed;
                    DataFrontEnd.PlateRibbonGroupVisible = false;
                    ResultRibbonGroup.Visibility = Visibility.Collapsed;

                    AddPlateButton.IsEnabled = false;
                    RunLisButton.IsEnabled = false;
                    ArchiveButton.IsEnabled = false;

                    ResultButton.IsEnabled = true;
                    CellStatesButton.IsEnabled = true;
                    ShowSettingsButton.IsEnabled = false;
                    break;
                // Set by OnArchiveEvent when an archived plate is active. It shows the result
                // group and brings back the normal entry buttons.
                case RibbonState.ArchiveOpened:
                    PlateRibbonGroup.Visibility = Visibility.Collapsed;
                    DataFrontEnd.PlateRibbonGroupVisible = false;

                    ResultRibbonGroup.Visibility = Visibility.Visible;
                    if (RInitParams.Antibiotics.Equals("0"))
                    {
                        this.ResReportButton.IsEnabled = false;
                    }
                    else
                    {
                        this.ResReportButton.IsEnabled = true;
                    }

                    AddPlateButton.IsEnabled = true;
                    RunLisButton.IsEnabled = true;
                    ArchiveButton.IsEnabled = true;

                    ResultButton.IsEnabled = true;
                    CellStatesButton.IsEnabled = true;
                    ShowSettingsButton.IsEnabled = true;
                    break;
                // The only state that shows the plate editing group. Results and Cell states stay
                // disabled until the plate is run or discarded.
                case RibbonState.NewPlate:
                    PlateRibbonGroup.Visibility = Visibility.Visible;
                    DataFrontEnd.PlateRibbonGroupVisible = true;
                    ResultRibbonGroup.Visibility = Visibility.Collapsed;

                    AddPlateButton.IsEnabled = false;
                    RunLisButton.IsEnabled = false;
                    ArchiveButton.IsEnabled = false;

                    ResultButton.IsEnabled = false;
                    CellStatesButton.IsEnabled = false;
                    ShowSettingsButton.IsEnabled = true;
                    break;
            }
        }


        /// <summary>
        /// Built on the first read and placed in MainGrid with the same position arguments as the
        /// plate view. After that, only Visibility switches between the two.
        /// </summary>
        private ResultView ResultPage
        {
            get
            {
                if (_resultPage != null)
                    return _resultPage;

                _resultPage = new ResultView();

                UIHelper.InsertControlToGrid(MainGrid, _resultPage, 1, 0);

                return _resultPage;
            }
        }


        /// <summary>
        /// Built on the first read. The double-click handler is attached once here, so it lasts for
        /// the life of the view.
        /// </summary>
        private PlateView PlatePage
        {
            get
            {
                if (_platePage != null)
                    return _platePage;
                _platePage = new PlateView();

                UIHelper.InsertControlToGrid(MainGrid, _platePage, 1, 0);

                _platePage.CellDoubleClick += (sender, e) =>
                {
                    // While a new plate is being edited, a double-click does nothing. In other
                    // states it opens the result page on the clicked cell's row and column.
                    if (_ribbonState == RibbonState.NewPlate)
                    {
                        return;
                    }
                    DisplayResult();
                    ResultPage.SetActiveCell(e.PlateRow, e.PlateColumn);
                };
                return _platePage;
            }
        }

        //  Ribbon button behaviour

        // Context help
        private void ShowContextHelp(object sender, RoutedEventArgs e)
        {
            // Clears abort_acquisition as a side effect, as the report handlers also do.
            DataFrontEnd.abort_acquisition = false;

            try
            {
                var contextHelpKeyword = Properties.Resources.HelpKeyword_BasicState;
                // The plate view chooses a keyword for NewPlate, Analysis or Archive and keeps the
                // basic keyword in other states. A visible result page then overrides it: Analysis
                // gives the result keyword, and any other state, such as Finished, gives the
                // archive result keyword.
                if (_platePage != null && PlatePage.Visibility == Visibility.Visible)
                {
                    contextHelpKeyword = _ribbonState == RibbonState.NewPlate 
                            ? Properties.Resources.HelpKeyword_NewPlate 
                            : _ribbonState == RibbonState.Analysis 
                                    ? Properties.Resources.HelpKeyword_AnalysisStatus 
                                    : _ribbonState == RibbonState.Archive 
                                            ? Properties.Resources.HelpKeyword_ArchiveStatus 
                                            : contextHelpKeyword;
                }
                if (_resultPage != null && ResultPage.Visibility == Visibility.Visible)
                {
                    contextHelpKeyword = _ribbonState == RibbonState.Analysis 
                            ? Properties.Resources.HelpKeyword_AnalysisResult 
                            : Properties.Resources.HelpKeyword_ArchiveResult;
                }

                UIHelper.ShowHelpByKeyword(contextHelpKeyword);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }
        }


        //  add new plate
        //  newbtn event
        private void AddNewPlate(object sender, RoutedEventArgs e)
        {
            // Blocked while the archive window is open. Calibrator messages only inform the user;
            // the plate is still created.
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }
            DataFrontEnd.FillRandomOffsetPositions();
            DataFrontEnd.abort_acquisition = false;

            var expired = PlateViewModel.IsCurrentCalibratorExpired();
            if (expired)
            {
                UIHelper.ShowInfoMessage(Properties.Resources.MsgNoCalibrant);
            }
            else if (!PlateViewModel.IsCurrentCalibratorValid())
            {
                // If the calibrator hasn't expired but isn't valid, the user is told when the
                // saved calibrant expires, formatted with the invariant culture.
                var infoMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    Properties.Resources.MsgUseSavedCalibrantMain,
                    PlateViewModel.WhenCurrentCalibratorExpired());
                UIHelper.ShowInfoMessage(infoMessage);
            }
            DataFrontEnd.path_to_converted = "";

            // A null sender marks a call from code, such as RunLisPlate or Ctrl+N. Those calls
            // keep the current run_LIS value, which RunLisPlate has just set to true.
            if (sender != null)
            {
                DataFrontEnd.run_LIS = false;
            }

            try
            {
                // If unsaved edits make DisplayPlate refuse, PlatePage still holds the old view
                // model. The description and NewPlate state below are then applied to that plate.
                DisplayPlate(PlateViewModel.New);

                // The default description is the current date and time with a hyphen between hours
                // and minutes, for example "... 14-05".
                PlatePage.ViewModel.Description = DateTime.Now.ToString("yyyy-MM-dd HH-mm");
                SetRibbonState(RibbonState.NewPlate);
                DataFrontEnd.AcquisitionInProgress = false;
                DataFrontEnd.RecalculationInProgress = false;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, Properties.Resources.MsgPlateCreateFailed);
                UIHelper.ShowErrorMessage(Properties.Resources.MsgPlateCreateFailed);
            }
        }

        //  cell state button event
        private void DisplayCellStates(object sender, RoutedEventArgs e)
        {
            // Does nothing without an active plate. With the archive window open, it shows the
            // cells but leaves the ribbon as it is. Otherwise it picks Stoped or Analysis with the
            // same rule as DisplayResult.
            try
            {
                if (PlateViewModel.ActivePlate == null)
                {
                    return;
                }

                PlateViewModel.ActivePlate.IsPlateReady = true;
                DisplayPlate(PlateViewModel.ActivePlate);
                
                if (DataFrontEnd.ArchiveWindowOpen)
                {
                    return;
                }
               
                if (PlateViewModel.ActivePlate.AnalysisFinished() || DataFrontEnd.StopButtonPressed)
                {
                    SetRibbonState(RibbonState.Stoped);
                }
                else
                {
                    SetRibbonState(RibbonState.Analysis);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }
        }

         //  result button event
         private void DisplayResultPage(object sender, RoutedEventArgs e)
         {
             try
             {
                 // Unlike most handlers, it doesn't reset the cursor on failure. A wait cursor set
                 // by Analysis can stay.
                 DisplayResult();
             }
             catch (Exception ex)
             {
                 Log.LogError(ex);
             }
         }

         //  archive button event
        private void SelectFromArchive(object sender, RoutedEventArgs e)
        {
            // Only one archive window at a time, judged by ArchiveWindowOpen.
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }
            ShowArchiveWindow();
        }

        private void ShowArchiveWindow()
        {
            // Opening the archive clears both progress flags.
            DataFrontEnd.AcquisitionInProgress = false;
            DataFrontEnd.RecalculationInProgress = false;

            var window = new ArchiveWindow { Owner = Application.Current.MainWindow };
            // The PlateSelected handler is attached to this new window instance, so each archive
            // window carries its own.
            window.PlateSelected += (sender, e) =>
            {
                ShowArchivedPlate(e.PlateId);
            };
            // The static event keeps one subscription however often the archive opens.
            ArchiveWindow.ArchiveEvent -= OnArchiveEvent;
            ArchiveWindow.ArchiveEvent += OnArchiveEvent;

            // The window is shown non-modally, so the ribbon stays in Archive until ArchiveEvent
            // moves it on.
            SetRibbonState(RibbonState.Archive);

            window.Show();
        }

        private void OnArchiveEvent(object sender, EventArgs e)
        {
            // With a plate id set after the archive event, the ribbon goes to ArchiveOpened.
            // Otherwise it goes back to Init.
            if (AppSettings.ActivePlateId.HasValue)
            {
                SetRibbonState(RibbonState.ArchiveOpened);
                return;
            }
            SetRibbonState(RibbonState.Init);
        }


        //  save plate
        private void SavePlate(object sender, RoutedEventArgs e)
        {
            PlatePage.ViewModel.SavePlatetoXml();
        }


        //  load saved plate
        private void LoadPlate(object sender, RoutedEventArgs e)
        {
            // The new PlateModel1 is replaced right away. If loading gives null, CreatePlate
            // changes nothing.
            PlateModel1 model = new PlateModel1();

            model = PlatePage.ViewModel.LoadPlateFromXml();
            CreatePlate(model);
        }

        /// <summary>
        /// Copies the calibrator flags and sample names from a loaded model onto the existing cells
        /// with the same row and column. Cells without a match are left as they are. If the model
        /// lists a position twice, the last entry wins. Nothing happens while the archive is open
        /// or when the model or its cell list is null.
        /// </summary>
        private void CreatePlate(PlateModel1 model)
        {
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }
            Collection<PlateCellViewModel> cells = PlatePage.ViewModel.Cells;
            if (model != null && model.PlateCellsforXml != null)
            {
                foreach (PlateCellModel cellModel in model.PlateCellsforXml)
                {
                    foreach (PlateCellViewModel cell in cells)
                    {
                        if (cellModel.PlateRow == cell.PlateRow && cellModel.PlateColumn == cell.PlateColumn)
                        {
                            cell.IsCellSelected = false;
                            // A calibrator cell gets an empty sample name. For example, model cell
                            // (0,2) marked calibrator makes view cell (0,2) IsCalibrator with
                            // Sample "".
                            if (cellModel.IsCalibrator)
                            {
                                cell.IsCalibrator = true;
                                cell.Sample = "";
                            }
                            else
                            {
                                cell.Sample = cellModel.Sample;
                                cell.IsCalibrator = false;
                            }
                        }
                    }
                }
                // The plate title from the model becomes the editable description.
                PlatePage.ViewModel.Description = model.PlateTitle;
            }
        }

        private void ShowArchivedPlate(long? plateId)
        {
            try
            {
                // The plate becomes active before DisplayResult runs. If an unsaved plate blocks
                // the switch, it is active but not shown.
                PlateViewModel.SetPlateActive(plateId);

                DisplayResult();

                // Selections are cleared so no cell or pattern stays highlighted from the plate
                // shown before.
                ResultPage.ClearSelection();
                ResultPage.ClearPatternSelection();
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }


        //  show about window
        private void AboutApplication(object sender, RoutedEventArgs e)
        {
            DataFrontEnd.AboutDialog();
        }


        //  exit application
        private void ExitApplication(object sender, RoutedEventArgs e)
        {
            try
            {
                DataFrontEnd.CloseVideoSource();

                // Copies the dynamic database file from the program folder to the archive,
                // overwriting any earlier copy. The path is joined by string concatenation, so
                // PathToExe must end with a separator.
                File.Copy(
                PathHelper.PathToExe + RInitParams.DynamicDBFile,
                Path.Combine(AppSettings.PathToArchive,  RInitParams.DynamicDBFile),
                true);

                // During acquisition the database is copied but the window stays open. After any
                // exception, such as a failed copy, Close still runs, and OnClosing asks for
                // confirmation unless debugging is on.
                if (DataFrontEnd.AcquisitionInProgress)
                {
                    return;
                }

                Close();
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Close();
            }
        }


        //  settings button
        private void ShowSettings(object sender, RoutedEventArgs e)
        {
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }

            // The user-database choice is saved before the modal dialog opens. If it changed
            // afterwards, LoadLibraries(true) runs once.
            bool user_database_old = DataFrontEnd.user_database;

            try
            {
                var settingsDialog = new SettingsWindow();
                settingsDialog.ShowDialog();

                // The libraries are reloaded only when the user-database choice changed in the
                // dialog.
                if (DataFrontEnd.user_database != user_database_old)
                {
                    DataFrontEnd.LoadLibraries(true);
                }


                // A changed archive resets the window to Init with no active plate. Reading
                // ResultPage here creates the result view if it doesn't exist yet.
                if (settingsDialog.archiveChanged)
                {
                    SetRibbonState(RibbonState.Init);
                    AppSettings.ActivePlateId = null;
                    PlateViewModel.SetPlateActive(AppSettings.ActivePlateId);

                    ResultPage.Visibility = Visibility.Collapsed;
                }

                // A direction change redisplays the active plate. After an archive change the id
                // is already null, so this branch does nothing in that case.
                if (settingsDialog.directionChanged)
                {
                    if (AppSettings.ActivePlateId.HasValue)
                    {
                        ShowArchivedPlate(AppSettings.ActivePlateId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }
        }


        // show id report
        private void ShowResultReport(object sender, RoutedEventArgs e)
        {
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }

            DataFrontEnd.abort_acquisition = false;

            // The detailed report needs at least 1 sample cell, while the resistance report below
            // needs at least 2. Below that count both return silently.
            int sampleCellsCount = DataFrontEnd.GetSampleCellsCount();
            if (sampleCellsCount < 1)
            {
                return;
            }

            try
            {
                DataFrontEnd.OpenReportDialog(ReportType.Detailed);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }
        }


        //   show resist report
        private void ShowResistResultReport(object sender, RoutedEventArgs e)
        {
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }
            DataFrontEnd.abort_acquisition = false;

            int sampleCellsCount = DataFrontEnd.GetSampleCellsCount();
            if (sampleCellsCount < 2)
            {
               return;
            }

            try
            {
                // While the modal report dialog is open, the ribbon uses Analysis (locked, with
                // the wait cursor) with Stop disabled. Afterwards it is always set to Finished,
                // whatever state came before, even after an exception.
                SetRibbonState(RibbonState.Analysis);
                StopButton.IsEnabled = false;
               DataFrontEnd.OpenReportDialog(ReportType.Antibiotic);
               SetRibbonState(RibbonState.Finished);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;

               SetRibbonState(RibbonState.Finished);
            }
        }


        // show cluster report
        private void ShowClusterResultReport(object sender, RoutedEventArgs e)
        {
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }
            DataFrontEnd.abort_acquisition = false;

            // The cluster wizard has no sample-count check, unlike the two report handlers.
            DataFrontEnd.OpenClusterWizard();
       }

        // discard plate button event
        private void DiscardPlate(object sender, RoutedEventArgs e)
        {
            // Discards edits by clearing IsModified before hiding. Then it returns to Init, or,
            // when a plate id is active, redisplays that archived plate under a wait cursor.
            DataFrontEnd.CloseVideoSource();
            try
            {
                PlatePage.ViewModel.IsModified = false;
                HideAllBaseControls();

                if (!AppSettings.ActivePlateId.HasValue)
                {
                    SetRibbonState(RibbonState.Init);
                }
                else
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    ShowArchivedPlate(AppSettings.ActivePlateId);
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }

        // run plate button event
        private void RunPlate(object sender, RoutedEventArgs e)
        {
            // Each run restarts the external process with KillSAI and RunSAI and clears the run
            // directory. The three working folders are emptied only when CleanUp is above 0.
            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }

            DataFrontEnd.abort_acquisition = false;
            DataFrontEnd.StopAcquAction = 0;

            DataFrontEnd.KillSAI();
            DataFrontEnd.RunSAI();

            DataFrontEnd.ClearRUNDIR();

            if (DataFrontEnd.CleanUp > 0)
            {
                DataFrontEnd.CreateAndCleanDirectory(RInitParams.SpectraFromSAI);
                DataFrontEnd.CreateAndCleanDirectory(RInitParams.TempBSDir);
                DataFrontEnd.CreateAndCleanDirectory(PathHelper.PathToActiveFolder);
            }

            DataFrontEnd.abort_acquisition = false;
            DataFrontEnd.lastsampletime = DateTime.Now;

            try
            {
                // AcquisitionInProgress is set before RunPlate; if RunPlate returns false it is
                // cleared again, as nothing runs.
                DataFrontEnd.AcquisitionInProgress = true;

                if (!PlatePage.ViewModel.RunPlate())
                {
                    DataFrontEnd.AcquisitionInProgress = false;
                    Mouse.OverrideCursor = null;
                    return;
                }

                // Only on a successful start is the plate marked ready and shown.
                PlateViewModel.ActivePlate.IsPlateReady = true;
                DisplayPlate(PlateViewModel.ActivePlate);

                // StopAcquAction was set to 0 at the top. Any value of 1 or more now comes from a
                // stop during the start, and then the Analysis state is skipped.
                if (DataFrontEnd.StopAcquAction < 1)
                {
                    SetRibbonState(RibbonState.Analysis);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }

            // Set after a successful start and after a caught exception, but not when the view
            // model's RunPlate returned false.
            DataFrontEnd.button_run_pressed = true;
        }

        // run lis plate button
        private void RunLisPlate(object sender, RoutedEventArgs e)
        {
            // LIS directory settings of 3 characters or fewer, or a cancelled file choice, end the
            // method without doing anything. A single XML file is taken without asking. With
            // several, the user chooses one.
            DataFrontEnd.StopAcquAction = 0;
            DataFrontEnd.abort_acquisition = false;

            string[] files = null;
            string lisFile = null;
            string lastPlateFile = Path.Combine(Path.Combine(RInitParams.MainDir, "Templates"), RInitParams.lastplate_file);

            if (RInitParams.LIS_plate_dir.Length > 3)
            {
                files = Directory.GetFiles(RInitParams.LIS_plate_dir, "*.xml");
                if (files.Length < 1)
                {
                    UIHelper.ShowWarningMessage(Properties.Resources.MsgLisEmpty);
                    return;
                }

                if (files.Length == 1)
                {
                    lisFile = files[0];
                    // The chosen file replaces the last-plate template and is then deleted from
                    // the LIS folder, so each LIS file is used once. AutoRestart later reloads
                    // this same template.
                    File.Delete(lastPlateFile);
                    File.Copy(lisFile, lastPlateFile, true);

                    File.Delete(lisFile);
                }
                else
                {
                    lisFile = DataFrontEnd.SelectXmlFileInDir(RInitParams.LIS_plate_dir);
                    if (lisFile == null)
                    {
                        return;
                    }

                    File.Delete(lastPlateFile);
                    File.Copy(lisFile, lastPlateFile, true);

                    File.Delete(lisFile);
                }
            }

            if (lisFile == null)
            {
                return;
            }

            DataFrontEnd.run_LIS = true;
            DataFrontEnd.abort_acquisition = false;

            // Null sender, so AddNewPlate keeps the run_LIS = true set just above. The template is
            // then loaded into the fresh plate.
            AddNewPlate(null, null);

            PlateModel1 model = new PlateModel1();

            model = PlatePage.ViewModel.LoadPlateFromXml(lastPlateFile);

            if (model != null)
            {
                CreatePlate(model);
                PlatePage.ViewModel.Description = model.PlateTitle;
            }
        }


        // recalculate button
        private void RecalculateResult(object sender, RoutedEventArgs e)
        {
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }

            // Blocked while the archive is open. RecalculationInProgress stays true on the early
            // returns below until StopAnalysisClick clears it.
            DataFrontEnd.RecalculationInProgress = true;
            DataFrontEnd.abort_acquisition = false;
            DataFrontEnd.StopAcquAction = 0;

            if (Mouse.OverrideCursor != Cursors.Wait)
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }

            try
            {
                ResultPage.ClearSelection();
                ResultPage.ClearPatternSelection();

                PlateViewModel plate = PlateViewModel.ActivePlate;

                // Without an active plate, recalculation ends at once and StopButtonPressed is
                // set, as it is when only calibrators are found.
                if (plate == null)
                {
                    Mouse.OverrideCursor = null;
                    DataFrontEnd.StopButtonPressed = true;
                    return;
                }

                bool onlyCalibrators = true;

                // Skips empty positions and calibrators that are already OK. Remaining calibrators
                // become CalibratorOk and every other cell becomes AnalysisError. For example, 2
                // OK calibrators plus 3 identified samples leave 3 samples in AnalysisError, so
                // Process runs.
                IEnumerable<PlateCellViewModel> cells =
                        plate.Cells.Where(c => c.CellState != CellState.EmptyPosition && c.CellState != CellState.CalibratorOk);

                foreach (PlateCellViewModel cell in cells)
                {
                    if (cell.IsCalibrator)
                    {
                        cell.CellState = CellState.CalibratorOk;
                    }
                    else
                    {
                        cell.CellState = CellState.AnalysisError;
                        onlyCalibrators = false;
                    }
                }

                // If no non-calibrator cell needed work, including a plate with no remaining
                // cells, nothing is processed.
                if (onlyCalibrators)
                {
                    Mouse.OverrideCursor = null;
                    DataFrontEnd.StopButtonPressed = true;
                    return;
                }

                // Processing is started with argument true. The ribbon then shows Analysis with
                // the wait cursor.
                plate.Process(true);

                SetRibbonState(RibbonState.Analysis);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }
        }

        // stop button
        private void StopAnalysisClick(object sender, RoutedEventArgs e)
        {
            if (DataFrontEnd.ArchiveWindowOpen)
            {
                return;
            }

            // StopAcquAction is read after the stop dialog: 0 keeps acquisition running, 1 stops
            // without processing, and above 1 processes finished cells first when any exist.
            if (DataFrontEnd.AcquisitionInProgress)
            {
                UIHelper.ShowStopAcquMessage();   // pop-up window about stopping

                if (DataFrontEnd.StopAcquAction > 0)
                {
                    if (DataFrontEnd.StopAcquAction > 1)            // user pressed OK first time
                    {
                        // Cells in Identification, Resistance or Calibrated state count as
                        // finished. With none, the action is lowered to 1, a plain stop.
                        var readyCells = PlateViewModel.ActivePlate.Cells.Where(c =>
                            c.CellState == CellState.Identification
                            || c.CellState == CellState.Resistance
                            || c.CellState == CellState.Calibrated).ToList();

                        if (readyCells.Count > 0)                   // if at least 1 cell finished
                        {
                            DataFrontEnd.FinishAcquisition();       // process spectra
                        }
                        else
                        {
                            DataFrontEnd.StopAcquAction = 1;        // nothing to process
                        }
                    }
                    PerformStopActions();
                }
            }


            // A running recalculation is stopped whether or not acquisition was active.
            if (DataFrontEnd.RecalculationInProgress)
            {
                StopAnalysis();
                DataFrontEnd.RecalculationInProgress = false;
            }
            // Reset on every path except the early archive return, so the next stop starts from 0.
            DataFrontEnd.StopAcquAction = 0;            // set level to start again
        }

        // stop_actions
        private void PerformStopActions()    
        {
            // Needs ActivePlate to be set. It removes every file in a fixed subdirectory of
            // SAIworkdir, raises abort, clears the run directory and stops the analysis, then
            // resets the view and ends in Basic.
            DataFrontEnd.RemoveFilesInDir(RInitParams.SAIworkdir+"\\.SaladAcqQ0.Submitted","*.*");
            DataFrontEnd.abort_acquisition = true;
            DataFrontEnd.ClearRUNDIR();
            StopAnalysis();

            PlateViewModel.ActivePlate.IsPlateReady = false;
            DataFrontEnd.AcquisitionInProgress = false;

            try
            {
                // With the id cleared, Basic disables Results and Cell states. The edits flag is
                // cleared so HideAllBaseControls can collapse both views.
                AppSettings.ActivePlateId = null;
                DisplayPlate(PlateViewModel.ActivePlate);
                PlatePage.ViewModel.IsModified = false;
                HideAllBaseControls();
                SetRibbonState(RibbonState.Basic);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, Properties.Resources.MsgPlateCreateFailed);
                UIHelper.ShowErrorMessage(Properties.Resources.MsgPlateCreateFailed);
            }
        }


        /// <summary>
        /// Stops the analysis through PlateViewModel and sets Stoped. AbortPlate and
        /// PerformStopActions set their own state afterwards.
        /// </summary>
        private void StopAnalysis()
        {
            try
            {
                PlateViewModel.StopAnalysis();
                SetRibbonState(RibbonState.Stoped);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                Mouse.OverrideCursor = null;
            }
        }

        // compare cells
        private void CompareCells(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each click opens another non-modal comparison window.
                var window = new ResistanceWindow();
                window.Show();
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }

        // test
        private void DbgCalc(object sender, RoutedEventArgs e)
        {
        }


        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Handles key release, so Ctrl must still be held when the letter is released. Ctrl+N
            // works from Init, ArchiveOpened or Stoped. Ctrl+R works only while editing a new
            // plate.
            bool ctrlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            switch (e.Key)
            {
                case Key.N:
                    if (ctrlPressed && (_ribbonState == RibbonState.Init || _ribbonState == RibbonState.ArchiveOpened || _ribbonState == RibbonState.Stoped))
                        AddNewPlate(null, null);
                    break;
                case Key.R:
                    if (ctrlPressed && _ribbonState == RibbonState.NewPlate)
                        RunPlate(null, null);
                    break;
                case Key.B:
                case Key.D:
                case Key.OemComma:
                    // Ctrl+B, Ctrl+D and Ctrl+comma import a converted directory into a new plate.
                    // This works only in NewPlate and only when CreateXmlForSAI isn't "1".
                    if (ctrlPressed && _ribbonState == RibbonState.NewPlate && !DataFrontEnd.CreateXmlForSAI.Equals("1"))
                    {
                        try
                        {
                            // After conversion, the pending edits are dropped, a fresh plate is
                            // shown and "converted.xml" from path_to_converted is loaded into it.
                            // On failure the conversion path is cleared.
                            DataFrontEnd.SelectAndConvertBrukerDirectory();
                            PlatePage.ViewModel.IsModified = false;

                            DisplayPlate(PlateViewModel.New);

                            SetRibbonState(RibbonState.NewPlate);
                            DataFrontEnd.AcquisitionInProgress = false;
                            DataFrontEnd.RecalculationInProgress = false;

                            PlateModel1 model = new PlateModel1();

                            model = PlatePage.ViewModel.LoadPlateFromFile(Path.Combine(DataFrontEnd.path_to_converted ,"converted.xml"));
                            CreatePlate(model);
                        }
                        catch (Exception ex)
                        {
                            Log.LogError(ex);
                            DataFrontEnd.path_to_converted = "";
                        }

                    }
                    break;
            }
        }

        private void ShowDebugInfoConsole(object sender, RoutedEventArgs e)
        {

            // The sender must be a RibbonToggleButton. A null or false IsChecked hides the
            // console.
            DebugInfoConsole.Instance.Visibility = ((RibbonToggleButton)sender).IsChecked == true
                    ? Visibility.Visible
                    : Visibility.Hidden;
        }


        // show errors
        private void ShowErrors(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new ErrorsList();
                window.Show();
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }


        // test dummy spectra
        private void FillPlateWithDummySamples(object sender, RoutedEventArgs e)
        {
            // Fills every PlateCellView found in the plate view's visual tree. Reading PlatePage
            // creates the view if needed.
            Helper.FillDummySamples(UIHelper.FindVisualChildren<PlateCellView>(PlatePage));
        }



        //    debug info console - window position
        private void OnWindowActivated(object sender, EventArgs e)
        {
            // One-time setup. The handler unsubscribes itself, so the console's owner and button
            // sync are set on the first activation only.
            DebugInfoConsole debugInfoConsole = DebugInfoConsole.Instance;
            debugInfoConsole.Owner = this;
            // Copies the console's boolean visibility state back into the toggle button so the two
            // stay in step.
            debugInfoConsole.PopulateConsoleButtonState += (s, args) =>
                    DebugConsoleButton.IsChecked = (bool)args.NewValue;

            Activated -= OnWindowActivated;
        }

        // custom window: exit
        private void OnAppIconMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double left-click on the icon goes through ExitApplication, including its database
            // copy and the acquisition check.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                ExitApplication(sender, e);
            }
        }


        private void OnWindowTitleMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // An even click count toggles maximize and an odd count drags the window. For example,
            // ClickCount 2 toggles and 3 drags.
            if ((e.ClickCount % 2) == 0)
            {
                WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
            }
            else
            {
                DragMove();
            }
        }

        private void OnMaximizeWindowButtonClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }

        private void OnMinimizeWindowButtonClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnRestoreWindowButtonClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Normal;
        }

        private void OnWindowStateChanged(object sender, EventArgs e)
        {
            // Restore shows only when maximized and Maximize only when normal, so both are hidden
            // while minimized. The menu items follow the buttons.
            RestoreButton.Visibility = (WindowState == WindowState.Maximized) ? Visibility.Visible : Visibility.Collapsed;
            MaximizeButton.Visibility = (WindowState == WindowState.Normal) ? Visibility.Visible : Visibility.Collapsed;

            RestoreWindowMenuItem.IsEnabled = (this.RestoreButton.Visibility == Visibility.Visible);
            MaximizeWindowMenuItem.IsEnabled = (this.MaximizeButton.Visibility == Visibility.Visible);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window handle exists only after base.OnSourceInitialized. It is stored for
            // DataFrontEnd, and the message hook is installed only for a valid handle and source.
            var interopHelper = new WindowInteropHelper(this);

            DataFrontEnd.mainwindowHandle = interopHelper.Handle;

            var source = HwndSource.FromHwnd(DataFrontEnd.mainwindowHandle);
            if (source != null && DataFrontEnd.mainwindowHandle != IntPtr.Zero)
            {
                source.AddHook(NativeMethods.ProcessWindowMessages);
            }
        }
    }
}
