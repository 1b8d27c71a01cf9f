/*
 * Builds the plate grid from a PlateViewModel, with headers in row 0 and column 0 and one
 * PlateCellView per well placed at its own row and column. Each time ViewModel is set, the old
 * well views are detached and everything is rebuilt, in edit mode or read-only mode depending on
 * IsPlateReady. The wells call back into SelectCell, OnCellEdited and UpdateActiveCoordinates.
 * Selection is an IsCellSelected flag on the cell view models; SelectCell makes it unique, and
 * this view then shows it in well colours, header highlighting and a wider row and column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.Controls
{
    /// <summary>
    /// The plate: RowsCount x ColumnsCount wells under column numbers and beside row letters.
    /// A plate that is not ready yet is being edited; a ready plate shows its wells' states.
    /// </summary>
    public partial class PlateView : UserControl
    {
        private PlateViewModel _viewModel;
        /// <summary>
        /// The well views now shown, kept so BuildPlate can detach them before the grid is cleared.
        /// </summary>
        private readonly List<PlateCellView> _cellViews = new List<PlateCellView>();
        /// <summary>
        /// Both header arrays are indexed by grid row or column number, so slot 0 stays unused.
        /// </summary>
        private Border[] _rowHeaders;
        private Border[] _columnHeaders;

        public PlateView()
        {
            InitializeComponent();
        }

        public event EventHandler<CellEventArgs> CellDoubleClick;

        /// <summary>
        /// Setting the plate, even the same one again, rebuilds the wells, so a plate whose
        /// IsPlateReady changed is shown in its new mode.
        /// </summary>
        public PlateViewModel ViewModel
        {
            get { return _viewModel; }
            set
            {
                _viewModel = value;
                DataContext = value;
                BuildPlate();
            }
        }

        private void BuildPlate()
        {
            // Detaching removes the PropertyChanged handlers the wells put on their view models.
            // Without it, removed wells would keep refreshing and calling UpdateActiveCoordinates.
            foreach (var cellView in _cellViews)
            {
                cellView.Detach();
            }
            _cellViews.Clear();
            PlateGrid.Children.Clear();
            PlateGrid.RowDefinitions.Clear();
            PlateGrid.ColumnDefinitions.Clear();
            // This is cleared before the null check, so a view with no plate shows no calibrator
            // text.
            CalibratorText.Text = "";

            if (_viewModel == null)
            {
                return;
            }

            var editable = !_viewModel.IsPlateReady;
            DescriptionBox.IsReadOnly = !editable;
            if (editable)
            {
                CalibratorText.Text = GetCurrentCalibratorText();
            }

            // Row 0 and column 0 hold the headers; wells are numbered from 1 (well A01 is row 1,
            // column 1), so a well sits in the grid at its own row and column.
            PlateGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            PlateGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The arrays are sized count + 1 so a header's index equals its grid row or column.
            _rowHeaders = new Border[DataFrontEnd.RowsCount + 1];
            _columnHeaders = new Border[DataFrontEnd.ColumnsCount + 1];

            for (var row = 1; row <= DataFrontEnd.RowsCount; row++)
            {
                PlateGrid.RowDefinitions.Add(new RowDefinition());
                // Row letters count up from 'A', so row 1 is A and row 8 is H.
                _rowHeaders[row] = AddHeader(((char)('A' + row - 1)).ToString(), row, 0);
            }
            for (var column = 1; column <= DataFrontEnd.ColumnsCount; column++)
            {
                PlateGrid.ColumnDefinitions.Add(new ColumnDefinition());
                _columnHeaders[column] = AddHeader(column.ToString(CultureInfo.InvariantCulture), 0, column);
            }

            var direction = AppSettings.PlateTabDirection;
            foreach (var cell in _viewModel.Cells)
            {
                var cellView = new PlateCellView(this, cell, editable);
                Grid.SetRow(cellView, cell.PlateRow);
                Grid.SetColumn(cellView, cell.PlateColumn);
                cellView.TabIndex = GetTabIndex(cell, direction);
                // Each handler captures its own cell, so a double-click reports the well that was
                // clicked.
                cellView.MouseDoubleClick += (sender, e) => OnCellDoubleClick(cell);
                PlateGrid.Children.Add(cellView);
                _cellViews.Add(cellView);
            }

            // This highlights the headers of a well that is already selected in the model when the
            // plate is built.
            UpdateActiveCoordinates();
        }

        private Border AddHeader(string text, int row, int column)
        {
            var header = new Border
            {
                Margin = new Thickness(1),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetRow(header, row);
            Grid.SetColumn(header, column);
            PlateGrid.Children.Add(header);
            return header;
        }

        /// <summary>The Tab key walks the wells row by row or column by column, as set.</summary>
        private static int GetTabIndex(PlateCellViewModel cell, PlateTabDirection direction)
        {
            // Indices start at 1 for A01. With 12 columns, LeftToRight gives B03 (row 2, column 3)
            // the index 1*12+3 = 15; with 8 rows, the other direction gives it 2*8+2 = 18.
            return direction == PlateTabDirection.LeftToRight
                ? (cell.PlateRow - 1) * DataFrontEnd.ColumnsCount + cell.PlateColumn
                : (cell.PlateColumn - 1) * DataFrontEnd.RowsCount + cell.PlateRow;
        }

        private static string GetCurrentCalibratorText()
        {
            var calibrator = DB.CurrentCalibrator;
            if (calibrator == null)
            {
                // With no current calibrator the text stays empty rather than filling the
                // template.
                return "";
            }
            return string.Format(CultureInfo.CurrentCulture, Properties.Resources.PlateView_CurrentCalibratorTemplate,
                calibrator.Item1.Name + " " + calibrator.Item2.ToString("g", CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// The selected well's row and column headers are shown active, and its row and column
        /// are widened by the plate's active row and column coefficients.
        /// </summary>
        internal void UpdateActiveCoordinates()
        {
            if (_viewModel == null)
            {
                return;
            }
            // Only the first selected well counts. With none selected, every header is passive and
            // every row and column has weight 1.
            var selected = _viewModel.Cells.FirstOrDefault(c => c.IsCellSelected);

            // The loops start at 1, so the header row and column keep their Auto size.
            for (var row = 1; row < _rowHeaders.Length; row++)
            {
                var active = selected != null && selected.PlateRow == row;
                SetHeaderState(_rowHeaders[row], active, CoordinateBrushes.ActiveVerticalBackground);
                // Star sizing gives the selected row PlateActiveRowHeightCoef shares of the
                // height, against one share for each other row.
                PlateGrid.RowDefinitions[row].Height =
                    new GridLength(active ? DataFrontEnd.PlateActiveRowHeightCoef : 1, GridUnitType.Star);
            }
            for (var column = 1; column < _columnHeaders.Length; column++)
            {
                var active = selected != null && selected.PlateColumn == column;
                SetHeaderState(_columnHeaders[column], active, CoordinateBrushes.ActiveHorizontalBackground);
                PlateGrid.ColumnDefinitions[column].Width =
                    new GridLength(active ? DataFrontEnd.PlateActiveColumnWidthCoef : 1, GridUnitType.Star);
            }
        }

        private static void SetHeaderState(Border header, bool active, Brush activeBackground)
        {
            header.Background = active ? activeBackground : CoordinateBrushes.PassiveBackground;
            ((TextBlock)header.Child).Foreground = active ? CoordinateBrushes.ActiveFont : CoordinateBrushes.PassiveFont;
        }

        internal void SelectCell(PlateCellViewModel cell)
        {
            // Clicking the already selected well changes nothing, so the refresh is skipped.
            if (cell.IsCellSelected)
            {
                return;
            }
            foreach (var other in _viewModel.Cells)
            {
                // This clears the flag on every other well, so exactly one well is selected
                // afterwards.
                other.IsCellSelected = other == cell;
            }
            RefreshCells();
        }

        /// <summary>A sample typed in or a calibrator mark changed by the user.</summary>
        internal void OnCellEdited(PlateCellView cellView)
        {
            // Only this well is refreshed, because a typed sample or calibrator mark changes only
            // its own colour and whether its sample box is enabled.
            _viewModel.IsModified = true;
            cellView.Refresh();
        }

        private void RefreshCells()
        {
            foreach (var cellView in _cellViews)
            {
                cellView.Refresh();
            }
            UpdateActiveCoordinates();
        }

        private void OnCellDoubleClick(PlateCellViewModel cell)
        {
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var handler = CellDoubleClick;
            if (handler != null)
            {
                // The arguments carry the well's coordinates, state, calibrator flag and sample as
                // they are when it is double-clicked.
                handler(this, new CellEventArgs(cell.PlateRow, cell.PlateColumn, cell.CellState, cell.IsCalibrator, cell.Sample));
            }
        }
    }
}
