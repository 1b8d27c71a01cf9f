using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Velvidor.Common.Calc;
using VelviDor.Common;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Models;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>Tests that change the program's static state run one at a time.</summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection
    {
    }

    /// <summary>
    /// Closes every Windows Forms window (message box, dialog) that opens while it lives, so a test
    /// that reaches one does not hang; remembers the captions of the windows it closed.
    /// </summary>
    public sealed class DialogCloser : IDisposable
    {
        private readonly System.Threading.Timer _timer;
        private readonly List<string> _captions = new List<string>();

        public DialogCloser(int periodMs = 200)
        {
            _timer = new System.Threading.Timer(state => CloseOpenForms(), null, periodMs, periodMs);
        }

        public IList<string> Captions
        {
            get { lock (_captions) return _captions.ToList(); }
        }

        private void CloseOpenForms()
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
                        lock (_captions) _captions.Add(form.Text);
                        form.Close();
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>
    /// What a plate run changes for good: the saved calibrator (its record and file) and the
    /// active plate id, kept when made and put back on Dispose.
    /// </summary>
    internal sealed class SavedCalibratorState : IDisposable
    {
        private readonly Tuple<CalibrationTypeModel, DateTime> _calibrator = DB.CurrentCalibrator;
        private readonly byte[] _calibratorFile = File.Exists(RInitParams.CurrentCalibratorFilePath)
            ? File.ReadAllBytes(RInitParams.CurrentCalibratorFilePath) : null;
        private readonly long? _active = AppSettings.ActivePlateId;

        public void Dispose()
        {
            DB.CurrentCalibrator = _calibrator;
            if (_calibratorFile == null)
            {
                File.Delete(RInitParams.CurrentCalibratorFilePath);
            }
            else
            {
                File.WriteAllBytes(RInitParams.CurrentCalibratorFilePath, _calibratorFile);
            }
            AppSettings.ActivePlateId = _active;
        }
    }

    /// <summary>Instrument spectra made from the sample library.</summary>
    internal static class LibrarySpectra
    {
        /// <summary>Loads the libraries as the program does at its start; an error message is closed.</summary>
        public static void Load()
        {
            using (new DialogCloser())
            {
                Assert.True(DataFrontEnd.LoadLibraries(false));
                DataFrontEnd.LoadSynonymsExclusions();
                DataFrontEnd.LoadFCMZ();
            }
        }

        /// <summary>
        /// The intensity at a mass of a spectrum of the species: its library peaks as Gaussians,
        /// countsPerUnit counts per library unit, over a falling baseline with noise from the seed
        /// (one value drawn per call).
        /// </summary>
        public static Func<double, double> Signal(string species, double countsPerUnit, int seed)
        {
            var peaks = SpecCalc.spectralLib.get_slib().First(s => s.Key.Contains(species)).Value.get_mass_intens();
            var random = new Random(seed);
            return m =>
            {
                double y = 50 + 600 * Math.Exp(-(m - 3000) / 2500) + 15 * (random.NextDouble() - 0.5);
                foreach (var peak in peaks)
                {
                    double d = (m - peak.Item1) / (peak.Item1 / 500 / 2.355);
                    y += countsPerUnit * peak.Item2 * Math.Exp(-d * d / 2);
                }
                return y;
            };
        }

        /// <summary>The instrument's XML spectrum (3000..18000 Da, a point per dalton) of the species.</summary>
        public static void Write(string path, string species, double countsPerUnit, int seed)
        {
            var signal = Signal(species, countsPerUnit, seed);
            var spectrum = new Spectrum();
            for (double m = 3000; m < 18000; m++)
            {
                spectrum.add_one_point(m, signal(m), false, false);
            }
            spectrum.SaveSpectrumXml(path);
        }
    }
}
