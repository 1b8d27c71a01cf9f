// The library example: runs one plate through VelviDor.Common as MainWindow's Run button does, below
// the WPF window. The instrument is its stand-in (stubs/Instrument, started by DataFrontEnd.RunSAI
// through App.config), serving spectra made here from the sample library in R/. The library's
// message boxes (UIHelper, Windows Forms) are closed as a user would close them, by a timer that
// closes every open form and prints its caption. At the end the example prints each well's sample,
// state and best identification with its score.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Velvidor.Common.Calc;
using VelviDor.Common;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.ViewModels;

namespace VelviDor.Examples.PlateRun
{
    internal static class Program
    {
        private static int _closedForms;

        private static int Main()
        {
            // The instrument stand-in takes its folders relative to the working folder.
            Environment.CurrentDirectory = PathHelper.PathToExe;
            using (new System.Threading.Timer(state => CloseOpenForms(), null, 200, 200))
            {
                if (!DataFrontEnd.LoadLibraries(false))
                {
                    return 1;
                }
                DataFrontEnd.LoadSynonymsExclusions();
                DataFrontEnd.LoadFCMZ();

                // What the instrument will measure: the calibration strain in A01, samples from A02 on.
                var wells = new Dictionary<string, string>
                {
                    { "A01", RInitParams.BS_Strain },
                    { "A02", "Klebsiella pneumoniae" },
                    { "A03", "Staphylococcus aureus" },
                    { "A04", "Pseudomonas aeruginosa" },
                };
                var madeFrom = wells.ToDictionary(w => w.Key, w => WriteSpectrum(w.Key, w.Value));

                // The plate as the user enters it (New plate): the calibrator and three samples.
                var plate = PlateViewModel.New;
                plate.Description = "Example " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
                var cells = plate.Cells.Where(c => c.PlateRow == 1 && c.PlateColumn <= wells.Count)
                    .OrderBy(c => c.PlateColumn).ToList();
                cells[0].IsCalibrator = true;
                for (var i = 1; i < cells.Count; i++)
                {
                    cells[i].Sample = "Sample " + i;
                }

                // When the run finishes, the plate is saved with its results, as MainWindow does.
                var completed = new ManualResetEvent(false);
                var closedBeforeEnd = 0;
                DataFrontEnd.PlateAnalysisComplete += (sender, e) =>
                {
                    PlateViewModel.ActivePlate.SaveToDb(true);
                    closedBeforeEnd = _closedForms;
                    completed.Set();
                };

                // Run, as MainWindow's Run button does it.
                DataFrontEnd.abort_acquisition = false;
                DataFrontEnd.StopAcquAction = 0;
                DataFrontEnd.KillSAI();
                DataFrontEnd.RunSAI();
                DataFrontEnd.ClearRUNDIR();
                DataFrontEnd.CreateAndCleanDirectory(RInitParams.SpectraFromSAI);
                DataFrontEnd.CreateAndCleanDirectory(RInitParams.TempBSDir);
                DataFrontEnd.CreateAndCleanDirectory(PathHelper.PathToActiveFolder);
                DataFrontEnd.lastsampletime = DateTime.Now;
                DataFrontEnd.AcquisitionInProgress = true;
                Console.WriteLine("Running plate \"" + plate.Description + "\"...");
                var started = plate.RunPlate();

                // The run ends with its "analysis completed" message: wait until the timer has closed it.
                var finished = started && completed.WaitOne(TimeSpan.FromMinutes(3));
                for (var i = 0; finished && _closedForms == closedBeforeEnd && i < 100; i++)
                {
                    Thread.Sleep(100);
                }
                DataFrontEnd.KillSAI();
                DataFrontEnd.RemoveLockFile();
                if (!finished)
                {
                    Console.WriteLine("The plate did not finish.");
                    return 1;
                }

                Console.WriteLine("Well  Sample      Spectrum made from              State           Colour         Identified as                   Score");
                foreach (var cell in cells)
                {
                    var name = new CellEventArgs(cell.PlateRow, cell.PlateColumn).WellName;
                    var best = DataFrontEnd.GetBacteriaData(cell.PlateRow, cell.PlateColumn).FirstOrDefault();
                    Console.WriteLine("{0,-5} {1,-11} {2,-31} {3,-15} {4,-14} {5,-31} {6}", name,
                        cell.IsCalibrator ? "calibrator" : cell.Sample, madeFrom[name], cell.CellState,
                        cell.Model.CellState, best == null ? "-" : best.PatternId,
                        best == null ? "" : best.Score.ToString("0.00"));
                }
                return 0;
            }
        }

        /// <summary>
        /// A spectrum as the instrument gives it (3000..18000 Da, a point per dalton): the species'
        /// library peaks as Gaussians over a falling baseline with noise, in Spectra/well.xml.
        /// Returns the name of the library entry it was made from.
        /// </summary>
        private static string WriteSpectrum(string well, string species)
        {
            var entry = SpecCalc.spectralLib.get_slib().First(s => s.Key.Contains(species));
            var peaks = entry.Value.get_mass_intens();
            var random = new Random(well.GetHashCode());
            var spectrum = new Spectrum();
            for (double m = 3000; m < 18000; m++)
            {
                var y = 50 + 600 * Math.Exp(-(m - 3000) / 2500) + 15 * (random.NextDouble() - 0.5);
                foreach (var peak in peaks)
                {
                    var d = (m - peak.Item1) / (peak.Item1 / 500 / 2.355);
                    y += 40 * peak.Item2 * Math.Exp(-d * d / 2);
                }
                spectrum.add_one_point(m, y, false, false);
            }
            Directory.CreateDirectory("Spectra");
            spectrum.SaveSpectrumXml(Path.Combine("Spectra", well + ".xml"));
            return entry.Key;
        }

        /// <summary>Closes the open message boxes as a user clicking OK would.</summary>
        private static void CloseOpenForms()
        {
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            foreach (var form in forms)
            {
                try
                {
                    form.BeginInvoke((Action)(() =>
                    {
                        Console.WriteLine("[message closed: " + form.Text + "]");
                        form.Close();
                        Interlocked.Increment(ref _closedForms);
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
