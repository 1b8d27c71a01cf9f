using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using VelviDor.Common.Controls;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.Windows
{
    /// <summary>
    /// Compares a well of the active plate with its growth control: the similarity of the two
    /// spectra, whole and in the resistance mass window, and the well's match to the species the
    /// control was identified as.
    /// </summary>
    public partial class ResistanceWindow : Window
    {
        public ResistanceWindow()
        {
            InitializeComponent();

            var plate = PlateViewModel.ActivePlate;
            if (plate == null)
            {
                return;
            }
            CellBox.ItemsSource = WellItem.FromPlate(plate);
            ControlBox.ItemsSource = WellItem.FromPlate(plate);
        }

        private void OnRun(object sender, RoutedEventArgs e)
        {
            var cell = CellBox.SelectedItem as WellItem;
            var control = ControlBox.SelectedItem as WellItem;
            if (cell == null || control == null)
            {
                return;
            }

            try
            {
                var similarity = DataFrontEnd.CompareCells(cell.Row, cell.Column, control.Row, control.Column);
                var resistSimilarity = DataFrontEnd.CompareCellsResist(cell.Row, cell.Column, control.Row, control.Column);
                SimilarityText.Text = string.Format(CultureInfo.CurrentCulture, "{0:0.000} / {1:0.000}", similarity, resistSimilarity);

                // Without an identification of the control the well is matched to its own best
                // species.
                var controlPattern = DataFrontEnd.GetBacteriaDataID(control.Row, control.Column).FirstOrDefault();
                var result = DataFrontEnd.GetProbabilityForResist(cell.Row, cell.Column,
                    controlPattern == null ? null : controlPattern.PatternId);

                SpeciesText.Text = string.Format(CultureInfo.CurrentCulture, "{0}  {1:0.00}", result.species, result.probability);
                PeakText.Text = string.Format(CultureInfo.CurrentCulture, "{0:0.0}  ({1:0.00})", result.max_peak_mass, result.max_peak_intens);

                // The well still matching its control means the culture grew despite the
                // antibiotic; the limits are those of the identification scale.
                ResistanceText.Text = result.species.Length == 0 ? Properties.Resources.Resist_unknown
                    : result.probability >= DataFrontEnd.New_BisYellow ? Properties.Resources.Resist_positive
                    : result.probability > DataFrontEnd.New_BisRed ? Properties.Resources.Resist_intermed
                    : Properties.Resources.Resist_negative;
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }
    }
}
