using System.ComponentModel;
using System.Linq;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;

namespace VelviDor.Common.ViewModels
{
    /// <summary>
    /// One well of a plate. Position, sample and calibrator flag are those of the well's model
    /// (PlateCellModel), which also keeps the state DataFrontEnd reports. CellState is the state
    /// the program acts on: EmptyPosition or Editable while the plate is entered, the reported
    /// state while it runs, and Calibrated, Identification or AnalysisError once the well has its
    /// result.
    /// </summary>
    public class PlateCellViewModel : INotifyPropertyChanged
    {
        private CellState _cellState;
        private bool _isCellSelected;

        public PlateCellViewModel(PlateCellModel model)
        {
            Model = model;
            _cellState = StateFromReport(model);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The well as stored in the database and in the plate templates.</summary>
        public PlateCellModel Model { get; private set; }

        public int PlateRow
        {
            get { return Model.PlateRow; }
            set
            {
                Model.PlateRow = value;
                OnPropertyChanged("PlateRow");
            }
        }

        public int PlateColumn
        {
            get { return Model.PlateColumn; }
            set
            {
                Model.PlateColumn = value;
                OnPropertyChanged("PlateColumn");
            }
        }

        public CellState CellState
        {
            get { return _cellState; }
            set
            {
                if (_cellState == value)
                {
                    return;
                }
                _cellState = value;
                OnPropertyChanged("CellState");
            }
        }

        /// <summary>
        /// A calibrator gets the first calibration type (the bacterial standard) unless it has one;
        /// a sample has none.
        /// </summary>
        public bool IsCalibrator
        {
            get { return Model.IsCalibrator; }
            set
            {
                if (Model.IsCalibrator == value)
                {
                    return;
                }
                Model.IsCalibrator = value;
                if (value && Model.CalibrationType == null)
                {
                    Model.CalibrationType = DB.CalibrationTypes.FirstOrDefault();
                }
                if (!value)
                {
                    Model.CalibrationType = null;
                }
                OnPropertyChanged("IsCalibrator");
                OnPropertyChanged("CalibrationType");
                OnEdited();
            }
        }

        public CalibrationTypeModel CalibrationType
        {
            get { return Model.CalibrationType; }
            set
            {
                Model.CalibrationType = value;
                OnPropertyChanged("CalibrationType");
                OnPropertyChanged("Caption");
            }
        }

        public string Sample
        {
            get { return Model.Sample; }
            set
            {
                if (Model.Sample == value)
                {
                    return;
                }
                Model.Sample = value;
                OnPropertyChanged("Sample");
                OnEdited();
            }
        }

        /// <summary>What the well shows: the calibration type of a calibrator, the sample otherwise.</summary>
        public string Caption
        {
            get
            {
                if (!IsCalibrator)
                {
                    return Sample;
                }
                return Model.CalibrationType != null ? Model.CalibrationType.Name : Resources.Calibrator;
            }
        }

        public bool IsCellSelected
        {
            get { return _isCellSelected; }
            set
            {
                _isCellSelected = value;
                OnPropertyChanged("IsCellSelected");
            }
        }

        /// <summary>A well that takes part in a run: a calibrator or a well with a sample.</summary>
        public bool IsFilled
        {
            get { return IsCalibrator || !string.IsNullOrEmpty(Sample); }
        }

        /// <summary>
        /// Takes the state DataFrontEnd reports for the well. A result becomes Calibrated or
        /// Identification, a zero line (or a failed calibrator) AnalysisError; a waiting or
        /// running state is shown as reported.
        /// </summary>
        public void SetReportedState(CellState state)
        {
            Model.CellState = state;
            CellState = StateFromReport(Model);
        }

        private static CellState StateFromReport(PlateCellModel model)
        {
            var filled = model.IsCalibrator || !string.IsNullOrEmpty(model.Sample);
            if (!filled)
            {
                return CellState.EmptyPosition;
            }
            if (model.CellState == CellState.EmptyPosition)
            {
                return CellState.Editable;
            }
            if (model.CellState < CellState.ZerolineSpectrum)
            {
                return model.CellState;
            }
            if (model.CellState == CellState.ZerolineSpectrum)
            {
                return CellState.AnalysisError;
            }
            if (model.IsCalibrator)
            {
                return model.CellState == CellState.CompleteGreen ? CellState.Calibrated : CellState.AnalysisError;
            }
            return CellState.Identification;
        }

        /// <summary>An edit of a well that is being entered keeps its state in step with its content.</summary>
        private void OnEdited()
        {
            OnPropertyChanged("Caption");
            OnPropertyChanged("IsFilled");
            if (_cellState == CellState.EmptyPosition || _cellState == CellState.Editable)
            {
                Model.CellState = IsFilled ? CellState.Editable : CellState.EmptyPosition;
                CellState = Model.CellState;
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
