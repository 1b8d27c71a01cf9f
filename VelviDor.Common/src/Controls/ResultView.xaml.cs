using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.Controls
{
    /// <summary>
    /// The results of the active plate: its wells and, for the selected well, its identification
    /// rows, the mixture warning and the spectrum with its peaks; a selected identification row
    /// adds the library peaks of that pattern.
    /// </summary>
    public partial class ResultView : UserControl
    {
        private Point[] _spectrum = new Point[0];
        private Point[] _peaks = new Point[0];
        private Point[] _patternPeaks = new Point[0];

        public ResultView()
        {
            InitializeComponent();
        }

        /// <summary>Selects the first well, in plate order, that has a spectrum.</summary>
        public void SelectFirstSpectrum()
        {
            FillWells();
            WellList.SelectedItem = WellList.Items.Cast<WellItem>()
                .FirstOrDefault(w => DataFrontEnd.GetSpectrumPointsData(w.Row, w.Column).Any());
        }

        public void ClearSelection()
        {
            WellList.SelectedItem = null;
        }

        public void ClearPatternSelection()
        {
            PatternList.SelectedItem = null;
        }

        public void SetActiveCell(int plateRow, int plateColumn)
        {
            WellList.SelectedItem = WellList.Items.Cast<WellItem>()
                .FirstOrDefault(w => w.Row == plateRow && w.Column == plateColumn);
            if (WellList.SelectedItem != null)
            {
                WellList.ScrollIntoView(WellList.SelectedItem);
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FillWells();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                FillWells();
            }
        }

        /// <summary>
        /// Lists the wells of the active plate that hold a sample or a calibrator, in the plate's
        /// tab order; the selected well stays selected.
        /// </summary>
        private void FillWells()
        {
            var selected = WellList.SelectedItem as WellItem;
            // The data of every well is read from the active plate's folder.
            var plate = PlateViewModel.ActivePlate;

            WellList.Items.Clear();
            if (plate == null)
            {
                return;
            }
            foreach (var well in WellItem.FromPlate(plate))
            {
                WellList.Items.Add(well);
                if (selected != null && well.Row == selected.Row && well.Column == selected.Column)
                {
                    WellList.SelectedItem = well;
                }
            }
        }

        private void OnWellSelected(object sender, SelectionChangedEventArgs e)
        {
            var well = WellList.SelectedItem as WellItem;

            PatternList.ItemsSource = null;
            MixtureText.Text = "";
            TitleText.Text = Properties.Resources.ResultsPage_Title;
            _spectrum = new Point[0];
            _peaks = new Point[0];
            _patternPeaks = new Point[0];

            if (well != null)
            {
                try
                {
                    TitleText.Text = Properties.Resources.ResultsPage_Title + ": " + well;
                    // Both read the well's score file row by row: the shown name and the library key.
                    PatternList.ItemsSource = DataFrontEnd.GetBacteriaDataID(well.Row, well.Column)
                        .Zip(DataFrontEnd.GetBacteriaData(well.Row, well.Column), (p, plain) => new PatternRow(p, plain.PatternId)).ToList();
                    MixtureText.Text = DataFrontEnd.GetMixtureData(well.Row, well.Column);
                    _spectrum = DataFrontEnd.GetSpectrumPointsData(well.Row, well.Column).ToArray();
                    _peaks = DataFrontEnd.GetPeaksData(well.Row, well.Column).ToArray();
                }
                catch (Exception ex)
                {
                    Log.LogError(ex);
                }
            }
            DrawSpectrum();
        }

        private void OnPatternSelected(object sender, SelectionChangedEventArgs e)
        {
            var row = PatternList.SelectedItem as PatternRow;
            _patternPeaks = new Point[0];
            if (row != null)
            {
                // Null when the pattern is not in the library (the message is shown there).
                var peaks = DataFrontEnd.GetPatternPeaks(row.LibraryId);
                if (peaks != null)
                {
                    _patternPeaks = peaks.ToArray();
                }
            }
            DrawSpectrum();
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawSpectrum();
        }

        /// <summary>
        /// The spectrum is a black line and its peaks red sticks on the spectrum's intensity
        /// scale; the library peaks of the selected pattern are blue sticks scaled to their own
        /// highest peak. The mass axis spans the spectrum and its peaks.
        /// </summary>
        private void DrawSpectrum()
        {
            SpectrumCanvas.Children.Clear();
            var width = SpectrumCanvas.ActualWidth;
            var height = SpectrumCanvas.ActualHeight;
            var measured = _spectrum.Concat(_peaks).ToArray();
            if (measured.Length == 0 || width <= 0 || height <= 0)
            {
                return;
            }

            var minMass = measured.Min(p => p.X);
            var maxMass = measured.Max(p => p.X);
            var maxIntensity = measured.Max(p => p.Y);
            if (maxMass <= minMass || maxIntensity <= 0)
            {
                return;
            }
            Func<double, double> toX = mass => (mass - minMass) / (maxMass - minMass) * width;

            var line = new Polyline { Stroke = Brushes.Black, StrokeThickness = 1 };
            foreach (var point in _spectrum)
            {
                line.Points.Add(new Point(toX(point.X), height - point.Y / maxIntensity * height));
            }
            SpectrumCanvas.Children.Add(line);

            AddSticks(_peaks, maxIntensity, Brushes.Red, toX, height);
            if (_patternPeaks.Length > 0)
            {
                AddSticks(_patternPeaks, _patternPeaks.Max(p => p.Y), Brushes.Blue, toX, height);
            }

            AddLabel(minMass.ToString("0"), 2, height - 16);
            AddLabel(maxMass.ToString("0"), width - 40, height - 16);
        }

        private void AddSticks(IEnumerable<Point> points, double maxIntensity, Brush brush, Func<double, double> toX, double height)
        {
            foreach (var point in points)
            {
                var x = toX(point.X);
                SpectrumCanvas.Children.Add(new Line
                {
                    X1 = x, X2 = x, Y1 = height, Y2 = height - point.Y / maxIntensity * height,
                    Stroke = brush, StrokeThickness = 1
                });
            }
        }

        private void AddLabel(string text, double left, double top)
        {
            var label = new TextBlock { Text = text, FontSize = 10 };
            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, top);
            SpectrumCanvas.Children.Add(label);
        }

        /// <summary>An identification row with the colour of its state.</summary>
        private sealed class PatternRow
        {
            public PatternRow(Pattern pattern, string libraryId)
            {
                Pattern = pattern;
                LibraryId = libraryId;
                Brush = pattern.State == CellState.CompleteGreen ? CellBrushes.CompleteGreen
                    : pattern.State == CellState.CompleteYellow ? CellBrushes.CompleteYellow
                    : CellBrushes.CompleteRed;
            }

            public Pattern Pattern { get; private set; }
            /// <summary>The plain "genus species strain" id that the library is keyed by.</summary>
            public string LibraryId { get; private set; }
            public Brush Brush { get; private set; }
        }
    }

    /// <summary>A well of the active plate as listed by the result view and the resistance window.</summary>
    internal sealed class WellItem
    {
        public int Row { get; private set; }
        public int Column { get; private set; }
        public string Text { get; private set; }

        /// <summary>The wells that hold a sample or a calibrator, in the plate's tab order.</summary>
        public static IEnumerable<WellItem> FromPlate(PlateViewModel plate)
        {
            var cells = plate.Cells.Where(c => c.CellState != CellState.EmptyPosition);
            cells = AppSettings.PlateTabDirection == PlateTabDirection.LeftToRight
                ? cells.OrderBy(c => c.PlateRow).ThenBy(c => c.PlateColumn)
                : cells.OrderBy(c => c.PlateColumn).ThenBy(c => c.PlateRow);
            return cells.Select(c => new WellItem
            {
                Row = c.PlateRow,
                Column = c.PlateColumn,
                Text = new CellEventArgs(c.PlateRow, c.PlateColumn).WellName + "  "
                       + (c.IsCalibrator ? Properties.Resources.Calibrator : c.Sample)
            }).ToList();
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
