/*
 * Tests for the instrument's flex-format data. Each test builds raw fid/acqu well folders on disk
 * from a known calibration. It then checks four paths: reading a spectrum back, converting a well
 * to the instrument XML, turning a run folder into a plate template that runs to species
 * identification, and building the text reference base from peak-list XML. Each test gets its own
 * folder under the temp path, which Dispose removes. Shared static settings of DataFrontEnd are
 * saved before each change and restored in finally blocks, so later tests in the serial collection
 * see them unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Velvidor.Common.Calc;
using VelviDor.Common;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.ViewModels;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>Bruker flex data: raw fid/acqu spectra, a run folder turned into a plate, the reference spectra base.</summary>
    [Collection("Serial")]
    public class BrukerTests : IDisposable
    {
        // A linear-mode calibration: t = ML2 + sqrt(1e12 / ML1) * sqrt(m) + ML3 * m (ns).
        private const double Ml1 = 3.6e7, Ml2 = 5.0, Ml3 = -1e-4;

        /// <summary>
        /// A fresh GUID-named folder per test instance, so runs never share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "bruker-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit disposes the instance after each test, so every test's folders are removed.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        /// <summary>
        /// Evaluates the calibration at one mass. Example with the class constants: sqrt(1e12 /
        /// 3.6e7) is about 166.667, so 4000 Da gives 5 + 166.667 * 63.246 - 0.4, about 10545.5 ns.
        /// </summary>
        private static double TimeOfFlight(double mass, double ml3)
        {
            return Ml2 + Math.Sqrt(1e12 / Ml1) * Math.Sqrt(mass) + ml3 * mass;
        }

        /// <summary>The mass at a time of flight: TimeOfFlight solved for sqrt(mass).</summary>
        private static double MassAt(double time, double ml3)
        {
            // With r = sqrt(mass), TimeOfFlight is the quadratic ml3 * r^2 + b * r + c = 0 once
            // the time is moved to the left side.
            double b = Math.Sqrt(1e12 / Ml1), c = Ml2 - time;
            // When ml3 is 0 the equation is linear. Otherwise the root with +sqrt is the one that
            // tends to -c/b as ml3 shrinks; with ml3 < 0 and c < 0, numerator and denominator are
            // both negative, so the root is positive.
            double root = ml3 == 0 ? -c / b : (-b + Math.Sqrt(b * b - 4 * ml3 * c)) / (2 * ml3);
            return root * root;
        }

        /// <summary>
        /// A Bruker well folder (well/1/1SLin/fid and acqu) whose point 0 lies at mass low and
        /// point 1000 at mass high; intensities 1000 * sin(i / 50), so some are negative, or the
        /// signal at the point's mass.
        /// </summary>
        private static string WriteFlexWell(string wellDir, double ml3 = Ml3, bool bigEndian = false, int points = 1200,
            double low = 4000, double high = 9000, Func<double, double> signal = null)
        {
            // The raw spectrum sits two levels down, in 1/1SLin, which is why callers pass either
            // the well folder or its "1" subfolder.
            var raw = Directory.CreateDirectory(Path.Combine(wellDir, "1", "1SLin")).FullName;
            // DELAY is the time of point 0, so point 0 lands exactly at mass low.
            double delay = TimeOfFlight(low, ml3);
            // The step is chosen so that point 1000, not the last point, lands at mass high. With
            // the defaults: (15815.5 - 10545.5) / 1000, about 5.27 ns per point.
            double dw = (TimeOfFlight(high, ml3) - delay) / 1000;
            // Numbers are written with "R" and the invariant culture, so they round-trip exactly
            // whatever the machine's culture is.
            File.WriteAllLines(Path.Combine(raw, "acqu"), new[]
            {
                "##TITLE= XMASS Parameter file", "##JCAMPDX= 5.0",
                "##$BYTORDA= " + (bigEndian ? 1 : 0), "##$CMT1= <sample>",
                "##$DELAY= " + delay.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "##$DW= " + dw.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "##$ML1= 36000000", "##$ML2= 5", "##$ML3= " + ml3.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "##$TD= " + points, "##END="
            });
            // The fid holds ten more values than TD declares. The read-back test expects exactly
            // TD points, so the reader must ignore the tail.
            var bytes = new List<byte>();
            for (int i = 0; i < points + 10; i++)
            {
                // Each value is a 32-bit int. With a signal, the value comes from the mass at that
                // point's time, rounded to the nearest integer.
                var b = BitConverter.GetBytes(signal == null ? Intensity(i) : (int)Math.Round(signal(MassAt(delay + i * dw, ml3))));
                // BitConverter yields the host's byte order. Reversing each four bytes gives the
                // other order, matching the BYTORDA of 1 written to acqu.
                bytes.AddRange(bigEndian ? b.Reverse() : b);
            }
            File.WriteAllBytes(Path.Combine(raw, "fid"), bytes.ToArray());
            return wellDir;
        }

        private static int Intensity(int i)
        {
            // A sine with a period of about 314 points, ranging from -1000 to 1000, so the reader
            // has to keep negative intensities.
            return (int)Math.Round(1000 * Math.Sin(i / 50.0));
        }

        [Fact]
        public void FidAndAcquReadBackWithTheCalibratedMasses()
        {
            // Runs every combination of the quadratic and the ml3 = 0 (linear) calibration with
            // both byte orders, each in a folder named after its combination.
            foreach (var ml3 in new[] { Ml3, 0.0 })
            {
                foreach (var bigEndian in new[] { false, true })
                {
                    var raw = Path.Combine(WriteFlexWell(Path.Combine(_root, "w" + ml3 + bigEndian)), "1", "1SLin");
                    var points = Spectrum.LoadFidAcqu(Path.Combine(raw, "fid"), Path.Combine(raw, "acqu")).get_mass_intens();

                    // TD is 1200, so the extra ten values in the fid are expected to be dropped.
                    Assert.Equal(1200, points.Count);
                    // Points 0 and 1000 are the anchors WriteFlexWell placed at 4000 and 9000 Da;
                    // six decimals checks that the calibration is inverted exactly.
                    Assert.Equal(4000, points[0].Item1, 6);
                    Assert.Equal(9000, points[1000].Item1, 6);
                    Assert.Equal(Enumerable.Range(0, 1200).Select(i => (double)Intensity(i)), points.Select(p => p.Item2));
                    // Masses must rise strictly from point to point.
                    Assert.True(points.Zip(points.Skip(1), (a, b) => b.Item1 > a.Item1).All(x => x));
                }
            }
        }

        /// <summary>RSimul (internal) converts a well's raw data folder into the instrument's XML.</summary>
        private static void LoadBrukerSpectrum(string rawDir, string xml)
        {
            // The loader lives on an internal type, so it is reached by reflection; the type is
            // looked up by its full name in DataFrontEnd's assembly.
            typeof(DataFrontEnd).Assembly.GetType("Velvidor.Common.Calc.RSimul")
                .GetMethod("LoadBrukerSpectrum").Invoke(null, new object[] { rawDir, xml });
        }

        [Fact]
        public void BrukerSpectrumIsWrittenAsTheInstrumentXmlAndAMissingOneAsZeroes()
        {
            var well = WriteFlexWell(Path.Combine(_root, "0_C5"));
            var xml = Path.Combine(_root, "C05.xml");
            // The loader is given the "1" folder inside the well, one level above 1SLin.
            LoadBrukerSpectrum(Path.Combine(well, "1"), xml);

            var read = Spectrum.LoadXml(xml, 0).get_mass_intens();
            Assert.Equal(1200, read.Count);
            // After the XML round trip the mass is only checked to three decimals.
            Assert.Equal(9000, read[1000].Item1, 3);
            Assert.Equal(Intensity(1000), read[1000].Item2);

            var missing = Path.Combine(_root, "C06.xml");
            // The folder 0_C6 is never created, so the loader's no-data path runs.
            LoadBrukerSpectrum(Path.Combine(_root, "0_C6", "1"), missing);
            var zeroes = Spectrum.LoadXml(missing, 0).get_mass_intens();
            // A missing spectrum is expected to come out as 15000 points starting at 3000 Da, all
            // with intensity 0.
            Assert.Equal(15000, zeroes.Count);
            Assert.Equal(3000, zeroes[0].Item1);
            Assert.All(zeroes, p => Assert.Equal(0, p.Item2));
        }

        [Fact]
        public void RunFolderBecomesAPlateTemplateWithOneSamplePerWell()
        {
            var run = Path.Combine(_root, "Run 17");
            // B12 is written before A1, yet the expected cells list A1 first, so cells must come
            // out ordered by row and column, not by folder order.
            WriteFlexWell(Path.Combine(run, "0_B12"), points: 10);
            WriteFlexWell(Path.Combine(run, "0_A1"), points: 10);
            // A second folder for the same well must not add a second cell.
            WriteFlexWell(Path.Combine(run, "1_A1"), points: 10);   // a second folder of A1
            WriteFlexWell(Path.Combine(run, "0_J1"), points: 10);   // row 10: off the plate
            // A well folder with an empty 1SLin and a folder without the row_column form must both
            // be left out.
            Directory.CreateDirectory(Path.Combine(run, "0_C3", "1", "1SLin"));   // no data
            Directory.CreateDirectory(Path.Combine(run, "notes"));
            // path_to_converted is static and is changed by the conversion, so it is saved and
            // restored in finally.
            var before = DataFrontEnd.path_to_converted;
            try
            {
                // The dialog leads to the conversion of the folder chosen; closed, it changes nothing.
                using (var closer = new DialogCloser())
                {
                    // Closing the folder dialog must leave path_to_converted unchanged; the
                    // caption check shows that a dialog did appear.
                    DataFrontEnd.SelectAndConvertBrukerDirectory();
                    Assert.NotEmpty(closer.Captions);
                }
                Assert.Equal(before, DataFrontEnd.path_to_converted);

                // The conversion itself is called by reflection, without the dialog.
                ConvertBrukerDirectory(run);

                // The conversion points path_to_converted at the run folder and writes
                // converted.xml inside it.
                Assert.Equal(run, DataFrontEnd.path_to_converted);
                PlateModel1 plate;
                using (var stream = File.OpenRead(Path.Combine(run, "converted.xml")))
                {
                    plate = (PlateModel1)new XmlSerializer(typeof(PlateModel1)).Deserialize(stream);
                }
                // The plate title is the run folder's name.
                Assert.Equal("Run 17", plate.PlateTitle);
                // Rows are 1-based letters (A is 1, B is 2), so the cells read A1 as 1 1 and B12
                // as 2 12; J1 (row 10), the duplicate and the data-less C3 are absent.
                Assert.Equal(new[] { "1 1 0_A1 False Editable", "2 12 0_B12 False Editable" },
                    plate.PlateCellsforXml.Select(c => string.Join(" ", c.PlateRow, c.PlateColumn, c.Sample, c.IsCalibrator, c.CellState)));
            }
            finally
            {
                // Restored even if an assertion failed, because other tests read this static.
                DataFrontEnd.path_to_converted = before;
            }
        }

        /// <summary>What the dialog of SelectAndConvertBrukerDirectory leads to for the folder chosen.</summary>
        private static void ConvertBrukerDirectory(string run)
        {
            // Non-public static, hence the BindingFlags.
            typeof(DataFrontEnd).GetMethod("ConvertBrukerDirectory", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { run });
        }

        /// <summary>
        /// A Bruker plate run without the instrument (CreateXmlForSAI "0", where MainWindow offers
        /// Ctrl+B): the run folder converted and loaded into the new plate as MainWindow's
        /// CreatePlate does, samples typed into the columns given, the plate run through RunPlate on
        /// a saved calibrator.
        /// </summary>
        private static PlateWorkflowTests.RunEvents RunBrukerPlate(string run, PlateViewModel plate, params int[] typed)
        {
            // CreateXmlForSAI is set through its FieldInfo rather than directly; its old value is
            // restored in finally.
            var mode = typeof(DataFrontEnd).GetField("CreateXmlForSAI");
            var modeBefore = DataFrontEnd.CreateXmlForSAI;
            var standardBefore = DataFrontEnd.CheckStandard;
            var convertedBefore = DataFrontEnd.path_to_converted;
            // All four static settings changed below are captured first and put back in finally.
            using (new SavedCalibratorState())
            {
                try
                {
                    // Mode "0" and CheckStandard "0" are the settings under which the plate run
                    // reads the converted run folder.
                    mode.SetValue(null, "0");
                    DataFrontEnd.CheckStandard = "0";
                    // A calibrator spectrum is written to the current calibrator file, and a
                    // current calibrator is set with the present time.
                    LibrarySpectra.Write(RInitParams.CurrentCalibratorFilePath, RInitParams.BS_Strain, 40, 0);
                    DB.CurrentCalibrator = Tuple.Create(DB.CalibrationTypes.First(), DateTime.Now);

                    // Conversion must precede LoadPlateFromFile, because it sets
                    // path_to_converted, from which the template's path is built.
                    ConvertBrukerDirectory(run);
                    var model = plate.LoadPlateFromFile(Path.Combine(DataFrontEnd.path_to_converted, "converted.xml"));
                    foreach (var cellModel in model.PlateCellsforXml)
                    {
                        // Single matches each template cell to the plate cell with the same row
                        // and column, and throws if none matches.
                        var cell = plate.Cells.Single(c => c.PlateRow == cellModel.PlateRow && c.PlateColumn == cellModel.PlateColumn);
                        cell.Sample = cellModel.Sample;
                        cell.IsCalibrator = cellModel.IsCalibrator;
                    }
                    plate.Description = model.PlateTitle;
                    // Typed columns get a sample with no well folder behind it, which is how the
                    // abort test creates a well without data.
                    foreach (var column in typed)
                    {
                        PlateWorkflowTests.Cell(plate, column).Sample = "typed";
                    }

                    return PlateWorkflowTests.RunToEnd(() => Assert.True(PlateWorkflowTests.RunPlate(plate)), 2);
                }
                finally
                {
                    // Cleared here so a failed or aborted run does not leave an acquisition marked
                    // as running for later tests.
                    DataFrontEnd.AcquisitionInProgress = false;
                    mode.SetValue(null, modeBefore);
                    DataFrontEnd.CheckStandard = standardBefore;
                    DataFrontEnd.path_to_converted = convertedBefore;
                }
            }
        }

        /// <summary>A run folder's well spectrum of the species, 3000 Da at point 0 to some 21000 Da.</summary>
        private static void WriteFlexWell(string wellDir, string species)
        {
            // 10000 points with point 0 at 3000 Da and point 1000 at 4100 Da extend, at about 1.54
            // ns per point, to the high mass. The signal is seeded from the well folder's name, so
            // each well's spectrum differs.
            WriteFlexWell(wellDir, points: 10000, low: 3000, high: 4100,
                signal: LibrarySpectra.Signal(species, 40, Path.GetFileName(wellDir).GetHashCode()));
        }

        [Fact]
        public void BrukerPlateRunsToTheSpeciesOfItsWells()
        {
            // The library spectra must be loaded before Signal is used to build the well spectra.
            LibrarySpectra.Load();
            // A GUID in the run name keeps run folders apart between tests.
            var run = Path.Combine(_root, "Bruker " + Guid.NewGuid().ToString("N"));
            WriteFlexWell(Path.Combine(run, "0_A1"), PlateWorkflowTests.Klebsiella);
            WriteFlexWell(Path.Combine(run, "0_A12"), PlateWorkflowTests.Staphylococcus);
            var plate = PlateViewModel.New;

            var events = RunBrukerPlate(run, plate);

            Assert.False(events.Aborted);
            foreach (var column in new[] { 1, 12 })
            {
                // The view cell and its model cell are checked separately for their states.
                Assert.Equal(CellState.Identification, PlateWorkflowTests.Cell(plate, column).CellState);
                Assert.Equal(CellState.CompleteGreen, PlateWorkflowTests.Cell(plate, column).Model.CellState);
            }
            // Each well is expected to be identified as the species its spectrum was built from.
            Assert.Contains(PlateWorkflowTests.Klebsiella, PlateWorkflowTests.BestSpecies(1));
            Assert.Contains(PlateWorkflowTests.Staphylococcus, PlateWorkflowTests.BestSpecies(12));
        }

        /// <summary>A sample in a well the run holds no data for stops the plate after the calibrator.</summary>
        [Fact]
        public void WellWithoutDataInTheRunAbortsTheBrukerPlate()
        {
            LibrarySpectra.Load();
            var run = Path.Combine(_root, "Bruker " + Guid.NewGuid().ToString("N"));
            WriteFlexWell(Path.Combine(run, "0_A1"), PlateWorkflowTests.Klebsiella);
            var plate = PlateViewModel.New;

            // Column 2 is typed in, but the run has no 0_A2 folder.
            var events = RunBrukerPlate(run, plate, 2);

            // Both the well with data and the typed one end as NoData once the run aborts.
            Assert.True(events.Aborted);
            Assert.All(new[] { 1, 2 }, column => Assert.Equal(CellState.NoData, PlateWorkflowTests.Cell(plate, column).Model.CellState));
        }

        /// <summary>
        /// Bruker reference spectra (MSP XML) in C:\Tmp become the text base br_db.txt, named by
        /// genus and species with the LIS id from ID.txt or a running LT number.
        /// </summary>
        [Fact]
        public void ReferenceSpectraBecomeTheTextBase()
        {
            // Under Mono "C:\Tmp" is a relative name: LoadBrukerSpectraBase finds the folder
            // "C:\Tmp" in the working folder but (MONO_IOMAP) lists its files from "C:/Tmp"; Mono
            // cannot remove the first, an empty folder named with a backslash, so it stays. On
            // Windows both are C:\Tmp.
            var cwd = Directory.GetCurrentDirectory();
            // On Windows this Combine returns "C:\Tmp" itself, because the second part is rooted.
            // Under Mono it is a folder inside the working folder.
            var tmp = Path.Combine(cwd, "C:\\Tmp");
            var drive = Path.Combine(cwd, "C:");
            // True only when "C:" resolves inside the working folder and did not exist before, so
            // cleanup removes only a folder this test made.
            var madeDrive = drive.StartsWith(cwd, StringComparison.Ordinal) && !Directory.Exists(drive);
            var written = new[] { "ID.txt", "new_base_species.txt", "not_found.txt", "br_db_strains.txt", "br_db.txt" };
            // Precondition: none of the output files and no Tmp folder exist yet, so the test
            // overwrites and deletes nothing of its own accord.
            Assert.All(written.Concat(new[] { tmp }), f => Assert.False(File.Exists(f) || Directory.Exists(f), f));
            try
            {
                // Both the plain name and the combined path are created, so the files are found
                // under either of the two names described above.
                Directory.CreateDirectory("C:\\Tmp");
                Directory.CreateDirectory(tmp);
                // The expected rows show masses rounded to whole numbers (4364.7 to 4365, 7274.5
                // to 7274) and relative intensities times 100, kept between 0.1 and 100 (1.2
                // becomes 100, 0.0004 becomes 0.1).
                WriteMsp(Path.Combine(tmp, "1.xml"), "Escherichia coli DSM 1103 THL",
                    Tuple.Create(4364.7, 0.0534), Tuple.Create(5096.2, 0.456), Tuple.Create(6255.4, 1.2), Tuple.Create(7274.5, 0.0004));
                // A name not in ID.txt: the expected row drops "[1]" and the strain part and gets
                // the running number LT4016.
                WriteMsp(Path.Combine(tmp, "2.xml"), "Klebsiella sp[1] B", Tuple.Create(3000.2, 0.5));
                // ID.txt is tab-separated with a header line; only Escherichia coli has a
                // spectrum.
                File.WriteAllLines("ID.txt", new[] { "species\tID", "Escherichia coli\tLT0123", "Proteus mirabilis\tLT0456" });

                DataFrontEnd.LoadBrukerSpectraBase();

                const string coli = "Escherichia coli LT0123";
                Assert.Equal(new[]
                    {
                        Tuple.Create(4365.0, 5.3, coli), Tuple.Create(5096.0, 46.0, coli), Tuple.Create(6255.0, 100.0, coli),
                        Tuple.Create(7274.0, 0.1, coli), Tuple.Create(3000.0, 50.0, "Klebsiella sp LT4016")
                    },
                    File.ReadAllLines("br_db.txt").Select(l => l.Split('\t'))
                        .Select(p => Tuple.Create(Helper.ToDouble(p[0]), Helper.ToDouble(p[1]), p[2])));
                // The ID.txt species with no reference spectrum is listed on its own in
                // not_found.txt.
                Assert.Equal(new[] { "Proteus mirabilis\tLT0456" }, File.ReadAllLines("not_found.txt"));
            }
            finally
            {
                // The base loader shows a progress bar, which is closed even on failure.
                DataFrontEnd.CloseProgressBar();
                // Output files are written to the working folder, not to Tmp, so they are removed
                // one by one.
                foreach (var file in written.Where(File.Exists))
                {
                    File.Delete(file);
                }
                if (Directory.Exists(tmp))
                {
                    Directory.Delete(tmp, true);
                }
                if (madeDrive)
                {
                    Directory.Delete(drive, true);
                }
            }
        }

        private static void WriteMsp(string path, string name, params Tuple<double, double>[] peaks)
        {
            // The invariant culture keeps '.' as the decimal separator in the peak attributes. The
            // name is inserted as it is, so test names must contain no quotes.
            File.WriteAllText(path, "<ClinProtSpectra><ClinProtSpectrum name=\"" + name + "\"><mainSpectrumPeaklist><peaks>"
                + string.Concat(peaks.Select(p => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "<Peak mass=\"{0}\" relativeIntensity=\"{1}\"/>", p.Item1, p.Item2)))
                + "</peaks></mainSpectrumPeaklist></ClinProtSpectrum></ClinProtSpectra>");
        }
    }
}
