using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Models;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.Controls
{
    /// <summary>
    /// One well of the plate view. While the plate is edited the sample is typed in and the well
    /// can be marked as calibrator; once the plate runs the well shows its caption. The colour
    /// follows the well's state.
    /// </summary>
    public partial class PlateCellView : UserControl
    {
        private readonly PlateView _plateView;
        private readonly bool _editable;

        public PlateCellView(PlateView plateView, PlateCellViewModel cell, bool editable)
        {
            InitializeComponent();

            _plateView = plateView;
            _editable = editable;
            DataContext = cell;

            SampleBox.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            CalibratorBox.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            CaptionText.Visibility = editable ? Visibility.Collapsed : Visibility.Visible;

            // The colour is worked out here, not bound, so it follows the well through change
            // notification of its view model when that gives it.
            var notifying = cell as INotifyPropertyChanged;
            if (notifying != null)
            {
                notifying.PropertyChanged += OnCellChanged;
            }
            Refresh();
        }

        public PlateCellViewModel ViewModel
        {
            get { return (PlateCellViewModel)DataContext; }
        }

        /// <summary>Stops following the view model once the plate view drops this well.</summary>
        internal void Detach()
        {
            var notifying = ViewModel as INotifyPropertyChanged;
            if (notifying != null)
            {
                notifying.PropertyChanged -= OnCellChanged;
            }
        }

        internal void Refresh()
        {
            var cell = ViewModel;
            CellBorder.Background = _editable && cell.IsCellSelected
                ? CellBrushes.Active
                : GetBrush(cell, cell.Model);
            CellBorder.BorderBrush = cell.IsCellSelected ? CellBrushes.SelectedCell : Brushes.Gray;
            CellBorder.BorderThickness = new Thickness(cell.IsCellSelected ? 2 : 1);
            SampleBox.IsEnabled = !cell.IsCalibrator;
        }

        /// <summary>
        /// While the plate is edited a well is empty, filled or a calibrator. A well with its
        /// result takes the colour of the state DataFrontEnd reported for it, which its model
        /// keeps; any other state is the one reported while the plate runs.
        /// </summary>
        internal static Brush GetBrush(PlateCellViewModel cell, PlateCellModel model)
        {
            switch (cell.CellState)
            {
                case CellState.EmptyPosition:
                case CellState.Editable:
                    return cell.IsCalibrator ? CellBrushes.Calibrator
                        : string.IsNullOrEmpty(cell.Sample) ? CellBrushes.NotFilled
                        : CellBrushes.Filled;
                case CellState.Calibrated:
                case CellState.Identification:
                case CellState.Resistance:
                case CellState.AnalysisError:
                    if (model != null && model.CellState >= CellState.DeviceProcessed && model.CellState < CellState.Calibrated)
                    {
                        return GetStateBrush(model.CellState);
                    }
                    break;
            }
            return GetStateBrush(cell.CellState);
        }

        private static Brush GetStateBrush(CellState state)
        {
            switch (state)
            {
                case CellState.IdentificationStarted:
                    return CellBrushes.DeviceProcessing;
                case CellState.CalibratorOk:
                    return CellBrushes.Calibrator;
                case CellState.DeviceProcessed:
                case CellState.Identification:
                case CellState.Resistance:
                    return CellBrushes.DeviceProcessed;
                case CellState.R:
                    return CellBrushes.R;
                case CellState.ZerolineSpectrum:
                    return CellBrushes.ZerolineSpectrum;
                case CellState.CompleteRed:
                    return CellBrushes.CompleteRed;
                case CellState.CompleteYellow:
                    return CellBrushes.CompleteYellow;
                case CellState.CompleteGreen:
                case CellState.Calibrated:
                    return CellBrushes.CompleteGreen;
                case CellState.AnalysisError:
                    return CellBrushes.Failed;
                default:
                    // NoData and WhiteSpectrum (no pattern above the red limit) stay white.
                    return CellBrushes.NeverProcessed;
            }
        }

        private void OnCellChanged(object sender, PropertyChangedEventArgs e)
        {
            // Cell events of a running plate arrive on worker threads.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnCellChanged(sender, e)));
                return;
            }
            Refresh();
            if (e.PropertyName == "IsCellSelected")
            {
                _plateView.UpdateActiveCoordinates();
            }
        }

        private void OnCellClicked(object sender, RoutedEventArgs e)
        {
            _plateView.SelectCell(ViewModel);
        }

        private void OnCellEdited(object sender, DataTransferEventArgs e)
        {
            _plateView.OnCellEdited(this);
        }

        private void OnCalibratorClicked(object sender, RoutedEventArgs e)
        {
            // A calibrator well has no sample name, as when a plate template is loaded.
            if (CalibratorBox.IsChecked == true)
            {
                SampleBox.Text = "";
            }
            _plateView.OnCellEdited(this);
        }
    }
}
