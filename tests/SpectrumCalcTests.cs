/*
 * Tests that build synthetic instrument spectra from the sample library's peaks and drive
 * calibration, identification, raw-spectrum reading, well comparison and library encryption
 * through DataFrontEnd's static API. The tests share static state: the active subdirectory, the
 * loaded libraries, the pattern archive and the key file. Each test saves the parts it changes and
 * puts them back in a finally block. Folders the tests create are recorded in _folders and deleted
 * in Dispose. In the calibration test, the constants must be written to TempBSDir before any
 * identification runs, because identification reads them from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Velvidor.Common.Calc;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>Identification, calibration and library comparison over the sample library in R/.</summary>
    [Collection("Serial")]
    public class SpectrumCalcTests : IDisposable
    {
        /// <summary>
        /// LibraryPeaks indexes the library by exact key, so these names must match library keys
        /// character for character.
        /// </summary>
        private const string Species = "Klebsiella pneumoniae LT4018";
        private const string OtherSpecies = "Staphylococcus aureus LT4016";

        /// <summary>
        /// Names relative to PathToActiveFolder, including the plate folder made by SetPlateActive;
        /// all are deleted recursively in Dispose.
        /// </summary>
        private readonly List<string> _folders = new List<string>();

        public SpectrumCalcTests()
        {
            // xUnit builds a new instance for every test, so this load runs before each test,
            // including after a test that cleared and reloaded the libraries.
            Assert.True(DataFrontEnd.LoadLibraries(false));
            DataFrontEnd.LoadSynonymsExclusions();
            DataFrontEnd.LoadFCMZ();
        }

        public void Dispose()
        {
            foreach (var folder in _folders)
            {
                // A file still held open inside a folder would make this recursive delete throw.
                Directory.Delete(Path.Combine(PathHelper.PathToActiveFolder, folder), true);
            }
        }

        private static List<Tuple<double, double>> LibraryPeaks(string name)
        {
            // Throws KeyNotFoundException for a name that is not a library key.
            return SpecCalc.spectralLib.get_slib()[name].get_mass_intens();
        }

        /// <summary>A new folder under the active folder, removed after the test; returns its name.</summary>
        private string NewSubdirectory()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call yields a folder
            // name that no other run reuses.
            var name = "spectrum-tests-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(PathHelper.PathToActiveFolder, name));
            _folders.Add(name);
            return name;
        }

        /// <summary>
        /// An instrument spectrum (3000..18000, one point per dalton) with the peaks as Gaussians
        /// (resolution 500) at shift(mass), countsPerUnit counts per library unit, over a falling
        /// baseline with noise.
        /// </summary>
        private static string WriteSpectrum(string path, IEnumerable<Tuple<double, double>> peaks, double countsPerUnit,
            Func<double, double> shift, int seed)
        {
            // A fixed seed makes the noise, and so the whole spectrum, repeat exactly for the same
            // arguments.
            var random = new Random(seed);
            var spectrum = new Spectrum();
            var list = peaks.ToList();
            for (double m = 3000; m < 18000; m++)
            {
                // The baseline is 650 counts at 3000 Da and falls to about 51.5 counts at 18000
                // Da.
                double y = 50 + 600 * Math.Exp(-(m - 3000) / 2500);
                foreach (var peak in list)
                {
                    double centre = shift(peak.Item1);
                    // The width is set so that FWHM = centre/500 and sigma = FWHM/2.355; for
                    // example, a peak centred at 5000 Da has an FWHM of 10 Da and a sigma of about
                    // 4.25 Da.
                    double d = (m - centre) / (centre / 500 / 2.355);
                    // The peak height at its centre is countsPerUnit times the library intensity;
                    // at 40 counts per unit, a 100-unit peak reaches 4000 counts above the
                    // baseline.
                    y += countsPerUnit * peak.Item2 * Math.Exp(-d * d / 2);
                }
                // A Box–Muller transform gives standard normal noise with a standard deviation of
                // 15 counts; 1 - NextDouble lies in (0,1], so Log never receives 0.
                y += 15 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
                // The loop adds 15000 points, from 3000 to 17999.
                spectrum.add_one_point(m, y, false, false);
            }
            spectrum.SaveSpectrumXml(path);
            return path;
        }

        /// <summary>Identifies the spectrum with the calibration constants in TempBSDir; returns the output folder.</summary>
        private string Identify(string spectrumFile, out bool accepted)
        {
            // NewSubdirectory registers the folder for cleanup, and a trailing separator is
            // appended to the path.
            var outputDir = Path.Combine(PathHelper.PathToActiveFolder, NewSubdirectory()) + Path.DirectorySeparatorChar;
            accepted = DataFrontEnd.RunAlgoSpectrumLocal(outputDir, spectrumFile);
            return outputDir;
        }

        private void AssertIdentifiedGreen(string spectrumFile, string species)
        {
            bool accepted;
            var outputDir = Identify(spectrumFile, out accepted);

            Assert.True(accepted);
            // Row 0 is the header, so row 1 is the best match, with the species in column 0 and
            // the score in column 1.
            var best = File.ReadAllLines(Path.Combine(outputDir, RInitParams.BisOutScore))[1].Split('\t');
            Assert.Equal(species, best[0]);
            Assert.True(Helper.ToDouble(best[1]) >= DataFrontEnd.BisYellow, best[1]);
            // Peak intensities are on the libraries' 0..100 scale.
            Assert.Equal(100, File.ReadAllLines(Path.Combine(outputDir, RInitParams.BisOutPeaks)).Skip(1)
                .Max(line => Helper.ToDouble(line.Split('\t')[1])));
        }

        [Fact]
        public void CalibrationWritesConstantsThatMapShiftedCalibrantPeaksBack()
        {
            // Single throws unless exactly one library key contains the standard strain's name.
            var standard = SpecCalc.spectralLib.get_slib().Keys.Single(k => k.Contains(RInitParams.BS_Strain));
            // This simulates a miscalibrated instrument: a calibrant at 5000 Da appears at 5005.5
            // Da.
            Func<double, double> shift = m => m * 1.001 + 0.5;
            // The active subdirectory is kept here and restored in the finally block for the other
            // tests.
            var saved = DataFrontEnd.ActiveSubdirectory;
            DataFrontEnd.ActiveSubdirectory = NewSubdirectory();
            try
            {
                var file = WriteSpectrum(Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory, "A01.xml"),
                    LibraryPeaks(standard), 40, shift, 2);
                // The folder of the constants, made as a run makes it.
                Directory.CreateDirectory(RInitParams.TempBSDir);
                // The calibration writes the constants file that the reads below and the later
                // identifications depend on.
                DataFrontEnd.RunAlgoCalibrateLocal(file);

                var lines = File.ReadAllLines(Path.Combine(RInitParams.TempBSDir, RInitParams.BisCalibratorOutput));
                // The test reads row 1 as three coefficients: abc[0] quadratic, abc[1] linear and
                // abc[2] constant.
                var abc = lines[1].Split('\t').Select(Helper.ToDouble).ToArray();
                var calibrants = File.ReadAllLines(Path.Combine(RInitParams.WorkingDir, RInitParams.CalibPeaksFile)).Skip(1)
                    .Select(line => Helper.ToDouble(line.Split('\t')[1]));
                foreach (var mass in calibrants)
                {
                    double observed = shift(mass);
                    // The inverse of the shift is roughly 0.999001·x − 0.4995, so for a 5000 Da
                    // calibrant seen at 5005.5 Da, the fitted polynomial must return a value
                    // within 4999 to 5001.
                    Assert.InRange(abc[2] + abc[1] * observed + abc[0] * observed * observed, mass - 1, mass + 1);
                }
                // The standard strain is identified in the recalibrated spectrum.
                Assert.True(Helper.ToDouble(lines[2]) >= DataFrontEnd.Calibration_BisYellow, lines[2]);

                // A sample measured with the same shift is identified through these constants.
                AssertIdentifiedGreen(WriteSpectrum(Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory,
                    "A02.xml"), LibraryPeaks(Species), 40, shift, 4), Species);

                // A path with non-Latin letters reaches the identification through its option file,
                // also when that file is written again into the same folder.
                var sample = WriteSpectrum(Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory,
                    "Проба.xml"), LibraryPeaks(Species), 40, shift, 4);
                // The second call writes its option file into the same output folder as the first,
                // and must still succeed.
                bool accepted;
                var outputDir = Identify(sample, out accepted);
                Assert.True(accepted);
                Assert.True(DataFrontEnd.RunAlgoSpectrumLocal(outputDir, sample));
            }
            finally
            {
                DataFrontEnd.ActiveSubdirectory = saved;
                // This is set back to false so that later tests start with it off.
                DataFrontEnd.DoWriteCurrentCalibrator = false;
            }
        }

        [Fact]
        public void SavedSpectrumIsReadWhole()
        {
            var saved = DataFrontEnd.ActiveSubdirectory;
            DataFrontEnd.ActiveSubdirectory = NewSubdirectory();
            try
            {
                // The folder is named B02 because GetRawSpectrumData(2, 2) below is expected to
                // read this well's file.
                var dir = Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory, "B02");
                Directory.CreateDirectory(dir);
                var spectrum = new Spectrum();
                // The points straddle 3000 Da to check that the raw read keeps all of them, while
                // LoadXml with 3000 keeps only the two at or above 3000.
                spectrum.add_one_point(2999.5, 7, false, false);
                spectrum.add_one_point(3000.25, 12.5, false, false);
                spectrum.add_one_point(3001, 9, false, false);
                spectrum.SaveSpectrumXml(Path.Combine(dir, "B02.xml"));

                var points = DataFrontEnd.GetRawSpectrumData(2, 2).ToList();
                Assert.Equal(new[] { 2999.5, 3000.25, 3001 }, points.Select(p => p.X));
                Assert.Equal(new[] { 7, 12.5, 9 }, points.Select(p => p.Y));
                // Only 3000.25 and 3001 pass the 3000 Da bound, so the count is 2.
                Assert.Equal(2, Spectrum.LoadXml(Path.Combine(dir, "B02.xml"), 3000).GetCount());
                // Once read, the file is closed again.
                using (File.Open(Path.Combine(dir, "B02.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
            }
            finally
            {
                DataFrontEnd.ActiveSubdirectory = saved;
            }
        }

        [Fact]
        public void CompareCellsScoresTwoWellsOfOneSpeciesAboveTwoSpecies()
        {
            var saved = DataFrontEnd.ActiveSubdirectory;
            try
            {
                // SetPlateActive sets ActiveSubdirectory, which the next line records for
                // deletion.
                DataFrontEnd.SetPlateActive("spectrum-tests-" + Guid.NewGuid().ToString("N"), false);
                _folders.Add(DataFrontEnd.ActiveSubdirectory);
                var random = new Random(5);
                var wells = new[] { Species, Species, OtherSpecies };
                for (int column = 1; column <= wells.Length; column++)
                {
                    // The wells are row 1, columns 1 to 3: two of the first species and one of the
                    // other.
                    var wellName = new CellEventArgs(1, column).WellName;
                    var dir = Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory, wellName);
                    Directory.CreateDirectory(dir);
                    // Masses are jittered by up to ±3 Da and intensities scaled by 0.7 to 1.3, and
                    // F0 rounds both to whole numbers.
                    var lines = LibraryPeaks(wells[column - 1]).Select(p => string.Format("{0:F0}\t{1:F0}",
                        p.Item1 + random.NextDouble() * 6 - 3, p.Item2 * (0.7 + random.NextDouble() * 0.6)));
                    File.WriteAllLines(Path.Combine(dir, RInitParams.BisOutPeaks), new[] { "mass\tintensity" }.Concat(lines));
                }

                // Wells (1,1) and (1,2) hold the same species, so their score must exceed
                // BisYellow and also beat the cross-species pair (1,1) against (1,3).
                double sameSpecies = DataFrontEnd.CompareCells(1, 1, 1, 2);
                Assert.True(sameSpecies > DataFrontEnd.BisYellow, sameSpecies.ToString());
                Assert.True(sameSpecies > DataFrontEnd.CompareCells(1, 1, 1, 3));
            }
            finally
            {
                DataFrontEnd.ActiveSubdirectory = saved;
            }
        }

        [Fact]
        public void LibraryWrittenByConvertfromTexttoEncryptIsLoaded()
        {
            // The archive is overwritten by this test, so its bytes are kept for the finally
            // block.
            var spdb = Path.Combine(RInitParams.WorkingDir, RInitParams.BisPatternArchive);
            var original = File.ReadAllBytes(spdb);
            var text = Path.GetTempFileName();
            // Each line holds mass, intensity and name, separated by tabs, with the masses
            // deliberately out of order.
            File.WriteAllLines(text, new[] { "4510.2\t35\tBacillus subtilis LT4F00", "3880.5\t100\tBacillus subtilis LT4F00" });
            try
            {
                DataFrontEnd.ConvertfromTexttoEncrypt(text, spdb);
                // The loaded library is cleared so that the following LoadLibraries(true) call
                // reloads from the converted archive.
                SpecCalc.spectralLib = null;

                Assert.True(DataFrontEnd.LoadLibraries(true));
                // The converted archive contains a single species, so it is the only key.
                Assert.Equal(new[] { "Bacillus subtilis LT4F00" }, SpecCalc.currentLib.get_slib().Keys);
                // The loaded peaks come back sorted by ascending mass, although 3880.5 was written
                // second.
                Assert.Equal(new[] { Tuple.Create(3880.5, 100.0), Tuple.Create(4510.2, 35.0) },
                    LibraryPeaks("Bacillus subtilis LT4F00"));
            }
            finally
            {
                File.WriteAllBytes(spdb, original);
                SpecCalc.spectralLib = null;
                // The original archive is reloaded so later tests see the sample library again.
                DataFrontEnd.LoadLibraries(true);
            }
        }

        [Fact]
        public void DamagedKeyFileIsRefused()
        {
            var keyFile = Path.Combine(RInitParams.WorkingDir, "deskey");
            var key = File.ReadAllBytes(keyFile);
            // The key is cut to its first 5 bytes.
            File.WriteAllBytes(keyFile, key.Take(5).ToArray());
            try
            {
                // DialogCloser closes the error window the failed load opens, so the test does not
                // hang; a non-empty Captions list proves that a window was shown.
                using (var closer = new DialogCloser())
                {
                    Assert.False(DataFrontEnd.LoadLibraries(true));
                    Assert.NotEmpty(closer.Captions);
                }
                // Encryption with the damaged key fails with a CryptographicException.
                Assert.Throws<CryptographicException>(() =>
                    DataFrontEnd.ConvertfromTexttoEncrypt(Path.GetTempFileName(), Path.GetTempFileName()));
            }
            finally
            {
                // The key is restored and the libraries reloaded so later tests work from the
                // intact key.
                File.WriteAllBytes(keyFile, key);
                DataFrontEnd.LoadLibraries(true);
            }
        }
    }
}
