using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;

namespace VelviDor.Common.ViewModels
{
    /// <summary>
    /// A plate of wells as it is entered, run and shown. The active plate is the one the
    /// analysis works on: it follows the states DataFrontEnd reports for its wells.
    /// </summary>
    public class PlateViewModel : INotifyPropertyChanged
    {
        /// <summary>How long a saved calibrator may stand in for a calibrator well.</summary>
        private static readonly TimeSpan CalibratorLifetime = TimeSpan.FromDays(1);

        private bool _isPlateReady;
        private bool _isModified;

        public PlateViewModel(PlateModel plate)
        {
            Plate = plate;
            Cells = new ObservableCollection<PlateCellViewModel>(plate.PlateCells.Select(c => new PlateCellViewModel(c)));
            foreach (var cell in Cells)
            {
                cell.PropertyChanged += OnCellPropertyChanged;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static PlateViewModel ActivePlate { get; private set; }

        /// <summary>An empty plate of RowsCount x ColumnsCount wells, numbered from 1.</summary>
        public static PlateViewModel New
        {
            get
            {
                var plate = new PlateModel { PlateCells = new List<PlateCellModel>() };
                for (var row = 1; row <= DataFrontEnd.RowsCount; row++)
                {
                    for (var column = 1; column <= DataFrontEnd.ColumnsCount; column++)
                    {
                        plate.PlateCells.Add(new PlateCellModel
                        {
                            PlateRow = row,
                            PlateColumn = column,
                            Sample = "",
                            CellState = CellState.EmptyPosition
                        });
                    }
                }
                return new PlateViewModel(plate);
            }
        }

        /// <summary>
        /// Makes the stored plate active (none for null): its run folder is made ready, and a
        /// finished plate's spectra and results are taken from its archive.
        /// </summary>
        public static void SetPlateActive(long? plateId)
        {
            AppSettings.ActivePlateId = plateId;
            var plate = DB.GetActivePlate();
            if (plate == null)
            {
                MakeActive(null);
                return;
            }

            var viewModel = new PlateViewModel(plate);
            MakeActive(viewModel);
            DataFrontEnd.SetPlateActive(plate.ArchiveFileName, viewModel.AnalysisFinished());
        }

        public static void StopAnalysis()
        {
            DataFrontEnd.StopAnalysis();
        }

        /// <summary>
        /// True when no saved calibrator can stand in for a calibrator well: none recorded, its
        /// spectrum missing, or its lifetime over.
        /// </summary>
        public static bool IsCurrentCalibratorExpired()
        {
            var calibrator = DB.CurrentCalibrator;
            return calibrator == null
                || !File.Exists(RInitParams.CurrentCalibratorFilePath)
                || DateTime.Now >= calibrator.Item2 + CalibratorLifetime;
        }

        /// <summary>True for a saved calibrator made today that has not expired.</summary>
        public static bool IsCurrentCalibratorValid()
        {
            return !IsCurrentCalibratorExpired() && DB.CurrentCalibrator.Item2.Date == DateTime.Today;
        }

        public static DateTime WhenCurrentCalibratorExpired()
        {
            var calibrator = DB.CurrentCalibrator;
            return calibrator == null ? DateTime.MinValue : calibrator.Item2 + CalibratorLifetime;
        }

        public PlateModel Plate { get; private set; }

        public string Description
        {
            get { return Plate.Description; }
            set
            {
                Plate.Description = value;
                OnPropertyChanged("Description");
            }
        }

        public DateTime Changed
        {
            get { return Plate.Changed; }
            set
            {
                Plate.Changed = value;
                OnPropertyChanged("Changed");
            }
        }

        public ObservableCollection<PlateCellViewModel> Cells { get; private set; }

        public bool IsPlateReady
        {
            get { return _isPlateReady; }
            set
            {
                _isPlateReady = value;
                OnPropertyChanged("IsPlateReady");
            }
        }

        /// <summary>The wells were edited since the plate was last saved.</summary>
        public bool IsModified
        {
            get { return _isModified; }
            set
            {
                _isModified = value;
                OnPropertyChanged("IsModified");
            }
        }

        public void SaveToDb(bool saveCells)
        {
            DB.InsertOrUpdatePlate(Plate, saveCells);
            IsModified = false;
        }

        /// <summary>Every calibrator and sample well has its result.</summary>
        public bool AnalysisFinished()
        {
            return Cells.Where(c => c.IsFilled).All(c => c.Model.CellState >= CellState.ZerolineSpectrum);
        }

        /// <summary>
        /// Checks the plate, saves it, makes it active and has the instrument acquire and the
        /// cycle analyse its wells. A plate without a calibrator well runs on the saved
        /// calibrator while that has not expired.
        /// </summary>
        public bool RunPlate()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Description))
                {
                    UIHelper.ShowWarningMessage(Resources.MsgPlateDescriptionMissing);
                    return false;
                }

                var samples = Cells.Where(c => !c.IsCalibrator && !string.IsNullOrEmpty(c.Sample)).ToList();
                if (samples.Count == 0)
                {
                    UIHelper.ShowWarningMessage(Resources.MsgNoSampleEntered);
                    return false;
                }

                var calibratorCount = Cells.Count(c => c.IsCalibrator);
                if (calibratorCount > 1)
                {
                    UIHelper.ShowWarningMessage(Resources.MsgSingleCalibratorRequired);
                    return false;
                }
                if (calibratorCount == 0)
                {
                    if (DB.CurrentCalibrator == null || !File.Exists(RInitParams.CurrentCalibratorFilePath))
                    {
                        UIHelper.ShowWarningMessage(Resources.MsgNoSavedCalibrator);
                        return false;
                    }
                    if (IsCurrentCalibratorExpired())
                    {
                        UIHelper.ShowWarningMessage(Resources.MsgNoCalibrant);
                        return false;
                    }
                    UIHelper.ShowInfoMessage(Resources.MsgUseSavedCalibrant);
                }

                if (RInitParams.Same_Cells_Warning.Equals("1"))
                {
                    var similar = samples.GroupBy(c => c.Sample).Where(g => g.Count() > 1)
                        .SelectMany(g => g).Select(c => new CellEventArgs(c.PlateRow, c.PlateColumn).WellName).ToList();
                    if (similar.Count > 0)
                    {
                        UIHelper.ShowWarningMessage(string.Format(CultureInfo.CurrentCulture,
                            Resources.MsgSimilarCellsFoundTemplate, string.Join(", ", similar)));
                    }
                }

                MakeActive(this);
                DataFrontEnd.SetPlateActive(null, false);
                Plate.ArchiveFileName = DataFrontEnd.ActiveSubdirectory;
                Changed = DateTime.Now;
                SaveToDb(true);
                AppSettings.ActivePlateId = Plate.PlateId;
                WriteTemplate(Path.Combine(TemplatesFolder, RInitParams.lastplate_file));

                return Start(false);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, Resources.MsgFailedToRunPlate);
                UIHelper.ShowErrorMessage(Resources.MsgFailedToRunPlate);
                return false;
            }
        }

        /// <summary>
        /// Starts the cycle over the plate's wells; with recalc, over the spectra already in the
        /// active folder.
        /// </summary>
        public void Process(bool recalc)
        {
            Start(recalc);
        }

        /// <summary>Saves the plate's layout as a template the user names.</summary>
        public void SavePlatetoXml()
        {
            using (var dialog = new SaveFileDialog
            {
                InitialDirectory = TemplatesFolder,
                Filter = "XML (*.xml)|*.xml",
                FileName = PathHelper.ReplaceForbiddenSymbolsInFileName((Description ?? "") + ".xml")
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    WriteTemplate(dialog.FileName);
                    IsModified = false;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.LogError(ex, Resources.MsgFailedToSavePlate);
                    UIHelper.ShowErrorMessage(Resources.MsgFailedToSavePlate);
                }
            }
        }

        /// <summary>Reads a template the user picks; null when cancelled or not a template.</summary>
        public PlateModel1 LoadPlateFromXml()
        {
            using (var dialog = new OpenFileDialog { InitialDirectory = TemplatesFolder, Filter = "XML (*.xml)|*.xml" })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                return LoadPlateFromXml(dialog.FileName);
            }
        }

        /// <summary>Reads a template; tells the user and gives null when it cannot be read.</summary>
        public PlateModel1 LoadPlateFromXml(string fileName)
        {
            var model = LoadPlateFromFile(fileName);
            if (model == null)
            {
                UIHelper.ShowErrorMessage(Resources.MsgRunTemplateNotCorrect);
            }
            return model;
        }

        /// <summary>Reads a template without asking anyone; null when it cannot be read.</summary>
        public PlateModel1 LoadPlateFromFile(string fileName)
        {
            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    return (PlateModel1)new XmlSerializer(typeof(PlateModel1)).Deserialize(stream);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                Log.LogError(ex, fileName);
                return null;
            }
        }

        private static string TemplatesFolder
        {
            get { return Path.Combine(RInitParams.MainDir, "Templates"); }
        }

        private static void MakeActive(PlateViewModel plate)
        {
            if (ActivePlate != null)
            {
                DataFrontEnd.CellStateChanged -= ActivePlate.OnCellStateChanged;
            }
            ActivePlate = plate;
            if (plate != null)
            {
                DataFrontEnd.CellStateChanged += plate.OnCellStateChanged;
            }
        }

        private bool Start(bool recalc)
        {
            var wells = Cells.Where(c => c.IsFilled).ToList();
            foreach (var cell in wells)
            {
                // A recalculation keeps the waiting states the user's Recalculate gave the wells.
                if (recalc)
                {
                    cell.Model.CellState = CellState.NoData;
                }
                else
                {
                    cell.SetReportedState(CellState.NoData);
                }
            }
            return DataFrontEnd.StartPlateAnalysis(
                wells.Select(c => new CellEventArgs(c.PlateRow, c.PlateColumn, CellState.NoData, c.IsCalibrator, c.Caption)),
                recalc);
        }

        /// <summary>The layout of the plate in the template format (PlateModel1).</summary>
        private void WriteTemplate(string fileName)
        {
            var template = new PlateModel1
            {
                PlateTitle = Description,
                PlateCellsforXml = Cells.Select(c => new PlateCellModel
                {
                    PlateRow = c.PlateRow,
                    PlateColumn = c.PlateColumn,
                    IsCalibrator = c.IsCalibrator,
                    Sample = c.Sample ?? "",
                    CellState = CellState.Editable
                }).ToList()
            };
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                new XmlSerializer(typeof(PlateModel1)).Serialize(stream, template);
            }
        }

        private void OnCellStateChanged(object sender, CellEventArgs e)
        {
            var cell = Cells.FirstOrDefault(c => c.PlateRow == e.PlateRow && c.PlateColumn == e.PlateColumn);
            if (cell != null)
            {
                cell.SetReportedState(e.PlateCellState);
            }
        }

        private void OnCellPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Sample" || e.PropertyName == "IsCalibrator")
            {
                IsModified = true;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
