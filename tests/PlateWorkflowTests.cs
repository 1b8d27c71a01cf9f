/*
 * Runs plates end to end through PlateViewModel and DataFrontEnd's acquisition and calculation
 * cycle, with each well's spectrum written from the sample library. A class fixture runs one plate
 * (calibrator, two species, a weak well) once, and most facts read its outcome: cell states, the
 * zip archive, the stored plate, the repeat template, the LIS XML and a recalculation. Other facts
 * start their own runs through RunPlate and RunToEnd, which reset the cycle's flags and folders,
 * start the plate, then poll until the completion handler fired, the repeat template exists and
 * enough dialog captions were caught. DataFrontEnd's state is static, so the class runs in the
 * serial collection and several tests put back what they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Velvidor.Common.Calc;
using VelviDor.Common;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.ViewModels;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>
    /// Plates run as MainWindow runs them: PlateViewModel, DataFrontEnd's cycle, the instrument
    /// stand-in serving spectra made from the sample library, the local calculation.
    /// </summary>
    [Collection("Serial")]
    public class PlateWorkflowTests : IClassFixture<PlateWorkflowTests.FinishedPlate>
    {
        /// <summary>
        /// Each name is both the sample text entered in a well and the library species whose peaks
        /// make that well's spectrum, so identification results can be checked against it.
        /// </summary>
        internal const string Klebsiella = "Klebsiella pneumoniae";
        internal const string Staphylococcus = "Staphylococcus aureus";

        /// <summary>
        /// The one fixture instance xUnit builds for this class and passes to each test's
        /// constructor, so all facts share a single finished run.
        /// </summary>
        private readonly FinishedPlate _run;

        public PlateWorkflowTests(FinishedPlate run)
        {
            _run = run;
        }

        /// <summary>
        /// One run through RunPlate, kept for the tests: calibrator A01, two species A02 and A03,
        /// a weak spectrum in the last well A04.
        /// </summary>
        public class FinishedPlate : IDisposable
        {
            /// <summary>
            /// A field initializer, so it is created before the constructor body starts the run;
            /// its Dispose is the last step of Dispose, after the cycle is stopped.
            /// </summary>
            private readonly SavedCalibratorState _before = new SavedCalibratorState();

            /// <summary>
            /// Default run: A02 and A03 get strong spectra of the two species at 40 counts per
            /// unit, A04 a Klebsiella spectrum at only 2, which AssertResults expects to come out
            /// as a zero-line spectrum.
            /// </summary>
            public FinishedPlate() : this(() =>
            {
                WriteSpectrum("A02", Klebsiella, 40);
                WriteSpectrum("A03", Staphylococcus, 40);
                WriteSpectrum("A04", Klebsiella, 2);
                // The "weak" sample text of A04 is what the repeat template test finds as its only
                // sample.
                return NewPlate("run", true, Klebsiella, Staphylococcus, "weak");
            })
            {
            }

            /// <summary>A run of the plate that newPlate writes the sample spectra for and enters.</summary>
            protected FinishedPlate(Func<PlateViewModel> newPlate)
            {
                // Order matters: the library is loaded before any spectrum is written, the plate
                // runs to its end before its repeat template is read, and the archive name uses
                // the ActiveSubdirectory the run left set. If any step throws, Dispose is called
                // here, because a constructor that throws leaves no instance for xUnit to dispose;
                // the instrument and lock file would otherwise stay behind for the next tests.
                try
                {
                    LibrarySpectra.Load();

                    // The calibrator spectrum at the same 40 counts as the good samples;
                    // FailingCalibratorAbortsThePlate overwrites it with 2 and writes 40 back.
                    WriteSpectrum("A01", RInitParams.BS_Strain, 40);
                    Plate = newPlate();
                    // RunPlate's result is asserted inside the start action, so a refused plate
                    // fails the fixture at once instead of letting RunToEnd wait out its three
                    // minutes.
                    Run = RunToEnd(() => Assert.True(RunPlate(Plate)));
                    // RunToEnd returns only once this file exists, so it is there to read.
                    Template = Plate.LoadPlateFromFile(RepeatTemplate);
                    // The archive zip is named after the run's group folder; the tests read its
                    // entries and compare its name with the stored plate's ArchiveFileName.
                    Archive = Path.Combine(AppSettings.PathToArchive, DataFrontEnd.ActiveSubdirectory + ".zip");
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public PlateViewModel Plate { get; private set; }

            public RunEvents Run { get; private set; }

            public PlateModel1 Template { get; private set; }

            public string Archive { get; private set; }

            /// <summary>
            /// The cycle is stopped and its flag cleared before _before is disposed.
            /// </summary>
            public void Dispose()
            {
                DataFrontEnd.KillSAI();
                DataFrontEnd.RemoveLockFile();
                DataFrontEnd.AcquisitionInProgress = false;
                _before.Dispose();
            }
        }

        /// <summary>
        /// Filled by RunToEnd: the two flags are set by the event handlers, Messages holds the
        /// captions the DialogCloser caught during the run.
        /// </summary>
        public sealed class RunEvents
        {
            public bool Completed;
            public bool Aborted;
            public IList<string> Messages;
        }

        /// <summary>
        /// RunToEnd deletes this file before a run and waits for it, so its presence marks the end
        /// of that run.
        /// </summary>
        private static string RepeatTemplate
        {
            get { return Path.Combine(RInitParams.MainDir, "Templates", RInitParams.redcells_file); }
        }

        /// <summary>
        /// A spectrum from the instrument (3000..18000 Da, a point per dalton) with the library
        /// peaks of the species as Gaussians, countsPerUnit counts per library unit, over a falling
        /// baseline with noise; served by the stand-in as the well's spectrum.
        /// </summary>
        internal static void WriteSpectrum(string well, string species, double countsPerUnit)
        {
            // Spectra lie in one folder beside the executable, a file per well named after it;
            // Acquire copies from here.
            var folder = Path.Combine(PathHelper.PathToExe, "Spectra");
            Directory.CreateDirectory(folder);
            LibrarySpectra.Write(Path.Combine(folder, well + ".xml"), species, countsPerUnit, well.GetHashCode());
        }

        /// <summary>A new plate as the user enters it: the calibrator in A01, samples from A02 on.</summary>
        internal static PlateViewModel NewPlate(string description, bool calibrator, params string[] samples)
        {
            // The Guid keeps each plate title distinct from those of earlier runs.
            var plate = PlateViewModel.New;
            plate.Description = description + " " + Guid.NewGuid();
            // Row 1, column 1 is well A01; Single throws unless exactly one cell matches.
            plate.Cells.Single(c => c.PlateRow == 1 && c.PlateColumn == 1).IsCalibrator = calibrator;
            for (var i = 0; i < samples.Length; i++)
            {
                // Sample i goes to column i + 2: samples[0] to A02, samples[2] to A04.
                plate.Cells.Single(c => c.PlateRow == 1 && c.PlateColumn == i + 2).Sample = samples[i];
            }
            return plate;
        }

        /// <summary>What MainWindow's Run button does around PlateViewModel.RunPlate.</summary>
        internal static bool RunPlate(PlateViewModel plate, bool instrument = true)
        {
            // Flags an earlier run left set, such as the abort in FailingCalibratorAbortsThePlate,
            // are cleared before the next plate starts.
            DataFrontEnd.abort_acquisition = false;
            DataFrontEnd.StopAcquAction = 0;
            // SAI is restarted only when instrument is true; with false the test writes the
            // spectra into SpectraFromSAI itself, as Acquire does.
            DataFrontEnd.KillSAI();
            if (instrument)
            {
                DataFrontEnd.RunSAI();
            }
            // The exchange, spectra, temporary and active folders are emptied, so files found
            // there afterwards, or their absence, belong to this run alone.
            DataFrontEnd.ClearRUNDIR();
            DataFrontEnd.CreateAndCleanDirectory(RInitParams.SpectraFromSAI);
            DataFrontEnd.CreateAndCleanDirectory(RInitParams.TempBSDir);
            DataFrontEnd.CreateAndCleanDirectory(PathHelper.PathToActiveFolder);
            DataFrontEnd.lastsampletime = DateTime.Now;
            // Set before plate.RunPlate, which returns false for a plate it refuses.
            DataFrontEnd.AcquisitionInProgress = true;
            return plate.RunPlate();
        }

        /// <summary>
        /// Starts a run and waits until RunFinished has written the repeat template, the last
        /// thing a run writes, and showed its closing message. The handlers do what MainWindow's
        /// do: the finished plate is saved, an abort stops the cycle.
        /// </summary>
        internal static RunEvents RunToEnd(Action start, int messages = 1)
        {
            // The handlers do what MainWindow's do. On completion the active plate is saved to the
            // database and, when DoWriteCurrentCalibrator is set and the plate has a calibrator
            // well, that well's calibration type becomes the current calibrator with the present
            // time. On abort StopAnalysis ends the cycle.
            var events = new RunEvents();
            EventHandler completed = (s, e) =>
            {
                events.Completed = true;
                PlateViewModel.ActivePlate.SaveToDb(true);
                var calibrator = PlateViewModel.ActivePlate.Cells.FirstOrDefault(c => c.IsCalibrator);
                if (DataFrontEnd.DoWriteCurrentCalibrator && calibrator != null)
                {
                    DB.CurrentCalibrator = Tuple.Create(calibrator.CalibrationType, DateTime.Now);
                }
            };
            EventHandler aborted = (s, e) =>
            {
                events.Aborted = true;
                PlateViewModel.StopAnalysis();
            };
            // Deleted first, so the file's existence can only mean this run wrote it.
            File.Delete(RepeatTemplate);
            // Handlers are attached before start so that an event raised early in the run is not
            // missed.
            DataFrontEnd.PlateAnalysisComplete += completed;
            DataFrontEnd.AbortPlateAnalysis += aborted;
            try
            {
                // The closer is open before start, so the closing message is caught; messages is
                // the count to wait for, 2 in PlateWithoutCalibratorWellRunsOnTheSavedCalibrator.
                using (var closer = new DialogCloser())
                {
                    start();
                    // All three must hold; a run that raises the completion event but has not yet
                    // written the template or shown its message is still waited for.
                    WaitUntil(() => events.Completed && File.Exists(RepeatTemplate) && closer.Captions.Count >= messages);
                    events.Messages = closer.Captions;
                }
            }
            finally
            {
                // Detached even when the wait fails, so later runs do not set this run's flags or
                // save its plate again.
                DataFrontEnd.PlateAnalysisComplete -= completed;
                DataFrontEnd.AbortPlateAnalysis -= aborted;
            }
            return events;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Three minutes from the first call; the condition is tested before each 100 ms sleep,
            // so one already true returns at once, and the first test after the deadline fails
            // with "timed out".
            var end = DateTime.Now.AddMinutes(3);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Well in row 1 at the given column, e.g. column 4 is A04.
        /// </summary>
        internal static PlateCellViewModel Cell(PlateViewModel plate, int column)
        {
            return plate.Cells.Single(c => c.PlateRow == 1 && c.PlateColumn == column);
        }

        /// <summary>
        /// CellState is the view's state and Model.CellState the stored result. A02 and A03 must be
        /// identified and green, A04 an analysis error with a zero-line spectrum; the calibrator's
        /// pair is passed in because a plate without a calibrator well leaves A01 empty in both.
        /// </summary>
        private static void AssertResults(PlateViewModel plate, CellState calibrator, CellState calibratorReport)
        {
            Assert.Equal(calibrator, Cell(plate, 1).CellState);
            Assert.Equal(calibratorReport, Cell(plate, 1).Model.CellState);
            foreach (var column in new[] { 2, 3 })
            {
                Assert.Equal(CellState.Identification, Cell(plate, column).CellState);
                Assert.Equal(CellState.CompleteGreen, Cell(plate, column).Model.CellState);
            }
            Assert.Equal(CellState.AnalysisError, Cell(plate, 4).CellState);
            Assert.Equal(CellState.ZerolineSpectrum, Cell(plate, 4).Model.CellState);
        }

        internal static string BestSpecies(int column)
        {
            // The first row of the well's identification list; callers check only that its
            // PatternId contains the species.
            return DataFrontEnd.GetBacteriaData(1, column).First().PatternId;
        }

        [Fact]
        public void RunPlateGivesEachWellItsResultAndArchivesAndStoresThePlate()
        {
            Assert.True(_run.Run.Completed);
            Assert.False(_run.Run.Aborted);
            AssertResults(_run.Plate, CellState.Calibrated, CellState.CompleteGreen);
            Assert.True(_run.Plate.AnalysisFinished());

            // Entry names may use either separator, so backslashes are turned to slashes before
            // comparing.
            using (var zip = Ionic.Zip.ZipFile.Read(_run.Archive))
            {
                var names = zip.EntryFileNames.Select(n => n.Replace('\\', '/')).ToList();
                Assert.Contains("A01/A01.xml", names);
                Assert.Contains("A02/" + RInitParams.BisOutScore, names);
                // The weak well got no score file.
                Assert.DoesNotContain("A04/" + RInitParams.BisOutScore, names);
            }

            var stored = DB.PlatesLight.Single(p => p.PlateId == _run.Plate.Plate.PlateId);
            Assert.Equal(Path.GetFileNameWithoutExtension(_run.Archive), stored.ArchiveFileName);
            // All four used wells of row 1, calibrator included, are stored in their final state,
            // and the whole plate of 96 cells is stored.
            Assert.Equal(new[] { CellState.CompleteGreen, CellState.CompleteGreen, CellState.CompleteGreen, CellState.ZerolineSpectrum },
                stored.PlateCells.Where(c => c.PlateRow == 1 && c.PlateColumn <= 4).Select(c => c.CellState).ToArray());
            Assert.Equal(96, stored.PlateCells.Count);

            // The calibrator that passed is the saved calibrator from now on.
            Assert.True(PlateViewModel.IsCurrentCalibratorValid());
        }

        [Fact]
        public void RepeatTemplateOfTheRunHoldsOnlyTheZeroLineWell()
        {
            // The repeat template carries the run's title plus " red", all 96 cells, and a sample
            // only in A04, the well that failed; no cell is a calibrator.
            Assert.Equal(_run.Plate.Description + " red", _run.Template.PlateTitle);
            Assert.Equal(96, _run.Template.PlateCellsforXml.Count);
            var toRepeat = _run.Template.PlateCellsforXml.Where(c => !string.IsNullOrEmpty(c.Sample)).ToList();
            Assert.Equal(new[] { "weak" }, toRepeat.Select(c => c.Sample));
            Assert.Equal(4, toRepeat[0].PlateColumn);
            Assert.All(_run.Template.PlateCellsforXml, c => Assert.False(c.IsCalibrator));
        }

        [Fact]
        public void CreateXmlWritesTheLisResultOfTheFinishedPlate()
        {
            // CreateXML writes the active plate, so the finished plate is made active first.
            PlateViewModel.SetPlateActive(_run.Plate.Plate.PlateId);
            var file = Path.Combine(PathHelper.PathToExe, "RES_" + Guid.NewGuid() + ".xml");
            try
            {
                DataFrontEnd.CreateXML(file);

                var result = XDocument.Load(file).Root;
                Assert.Equal(_run.Plate.Description, (string)result.Attribute("PlateTitle"));
                var cells = result.Elements("Cell").ToList();
                // Only sample wells appear, in column order; the calibrator is not listed and the
                // weak well has no species.
                Assert.Equal(new[] { Klebsiella, Staphylococcus, "weak" }, cells.Select(c => (string)c.Attribute("Sample")));
                Assert.Equal(new[] { "2", "3", "4" }, cells.Select(c => (string)c.Attribute("PlateColumn")));
                var best = cells[0].Elements("Species").First();
                Assert.Equal(Klebsiella, (string)best.Attribute("Name"));
                Assert.Equal("Green", (string)best.Attribute("State"));
                Assert.False(string.IsNullOrEmpty((string)best.Attribute("ID")));
                Assert.Equal(Staphylococcus, (string)cells[1].Elements("Species").First().Attribute("Name"));
                Assert.Empty(cells[2].Elements("Species"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ArchivedPlateIsRecalculatedAfterSetPlateActive()
        {
            // SetPlateActive loads the plate again from the database as a new view model, which
            // must still show the run's results.
            PlateViewModel.SetPlateActive(_run.Plate.Plate.PlateId);
            var plate = PlateViewModel.ActivePlate;
            Assert.NotSame(_run.Plate, plate);
            AssertResults(plate, CellState.Calibrated, CellState.CompleteGreen);

            // What MainWindow's Recalculate does.
            DataFrontEnd.RecalculationInProgress = true;
            DataFrontEnd.StopAcquAction = 0;
            // Calibrator wells go to CalibratorOk, every other used well to AnalysisError; empty
            // wells and calibrators already OK are left alone.
            foreach (var cell in plate.Cells.Where(c => c.CellState != CellState.EmptyPosition && c.CellState != CellState.CalibratorOk))
            {
                cell.CellState = cell.IsCalibrator ? CellState.CalibratorOk : CellState.AnalysisError;
            }
            var scoreFile = Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory, "A02", RInitParams.BisOutScore);
            // The score file's time before recalculation; a later time afterwards shows A02 was
            // computed again, not read back.
            var before = File.GetLastWriteTimeUtc(scoreFile);
            // A folder named with a well's prefix but no run number is passed over.
            Directory.CreateDirectory(Path.Combine(RInitParams.TempBSDir, "A02_old"));
            // The recalculation ends the way a run does, so RunToEnd waits for it the same way.
            var run = RunToEnd(() => plate.Process(true));

            Assert.False(run.Aborted);
            AssertResults(plate, CellState.Calibrated, CellState.CompleteGreen);
            Assert.True(File.GetLastWriteTimeUtc(scoreFile) > before);
            Assert.Contains(Klebsiella, BestSpecies(2));
            Assert.Contains(Staphylococcus, BestSpecies(3));
            // The run clears the recalculation flag set above.
            Assert.False(DataFrontEnd.RecalculationInProgress);
        }

        [Fact]
        public void FailingCalibratorAbortsThePlate()
        {
            // A calibrator spectrum at 2 counts per unit fails calibration, and the run raises its
            // abort event.
            WriteSpectrum("A01", RInitParams.BS_Strain, 2);
            try
            {
                var plate = NewPlate("abort", true, Klebsiella);
                var run = RunToEnd(() => Assert.True(RunPlate(plate)));

                Assert.True(run.Aborted);
                Assert.Equal(CellState.AnalysisError, Cell(plate, 1).CellState);
                Assert.Equal(CellState.CompleteRed, Cell(plate, 1).Model.CellState);
                // The sample was never acquired: no exchange file was written for it.
                Assert.Equal(CellState.NoData, Cell(plate, 2).Model.CellState);
                // No spectrum folder for A02 in this run's group and an empty exchange folder show
                // the cycle stopped before asking for the sample.
                Assert.False(Directory.Exists(Path.Combine(RInitParams.SpectraFromSAI, DataFrontEnd.ActiveSubdirectory, "A02")));
                Assert.Empty(Directory.GetFiles(RInitParams.RUNDIR1));
            }
            finally
            {
                // Written back so later runs find a calibrator that passes.
                WriteSpectrum("A01", RInitParams.BS_Strain, 40);
            }
        }

        [Fact]
        public void PlateWithoutCalibratorWellRunsOnTheSavedCalibrator()
        {
            // Relies on the fixture's passing calibrator having been saved by the completion
            // handler.
            Assert.True(PlateViewModel.IsCurrentCalibratorValid());
            var saved = File.ReadAllBytes(RInitParams.CurrentCalibratorFilePath);
            var plate = NewPlate("saved", false, Klebsiella, Staphylococcus, "weak");

            // Waits for two captured captions instead of one.
            var run = RunToEnd(() => Assert.True(RunPlate(plate)), 2);

            Assert.False(run.Aborted);
            Assert.Equal(CellState.EmptyPosition, Cell(plate, 1).CellState);
            AssertResults(plate, CellState.EmptyPosition, CellState.EmptyPosition);
            Assert.Contains(Klebsiella, BestSpecies(2));
            // The saved spectrum stood in the run as well "00", and stays the saved calibrator.
            using (var zip = Ionic.Zip.ZipFile.Read(Path.Combine(AppSettings.PathToArchive, DataFrontEnd.ActiveSubdirectory + ".zip")))
            {
                Assert.Contains("00/00.xml", zip.EntryFileNames.Select(n => n.Replace('\\', '/')));
            }
            // The saved calibrator file is byte for byte what it was before the run.
            Assert.Equal(saved, File.ReadAllBytes(RInitParams.CurrentCalibratorFilePath));
        }

        [Fact]
        public void CycleTakesNoSpectrumWhileTheInstrumentHoldsTheExchangeFile()
        {
            // The start action runs inside RunToEnd, so the handlers and the DialogCloser are
            // active for the whole scripted acquisition.
            var plate = NewPlate("exchange", true, Klebsiella);
            var run = RunToEnd(() =>
            {
                // The test plays the instrument.
                Assert.True(RunPlate(plate, false));
                var group = DataFrontEnd.ActiveSubdirectory;
                // While A01's exchange file stays in place, the cycle is expected to leave A01
                // untouched: after five seconds its result is still NoData.
                var calibratorFile = Acquire(group, "A01");
                Thread.Sleep(5000);
                Assert.Equal(CellState.NoData, Cell(plate, 1).Model.CellState);

                // Removing the exchange file lets the cycle go on; it then calibrates A01 and
                // writes the samples' exchange file, named after the group, in RUNDIR1.
                File.Delete(calibratorFile);
                var samplesFile = Path.Combine(RInitParams.RUNDIR1, group + ".xml");
                WaitUntil(() => File.Exists(samplesFile));
                Assert.Equal(CellState.CompleteGreen, Cell(plate, 1).Model.CellState);
                // A02 is acquired and its exchange file removed, so the run can finish.
                File.Delete(Acquire(group, "A02"));
            });

            Assert.Equal(CellState.Calibrated, Cell(plate, 1).CellState);
            Assert.Equal(CellState.Identification, Cell(plate, 2).CellState);
        }

        /// <summary>Writes the well's spectrum where the instrument puts it; returns the group's exchange file.</summary>
        private static string Acquire(string group, string well)
        {
            // Copies the well's spectrum to SpectraFromSAI under group and well, then expects
            // exactly one exchange file in RUNDIR1 naming that well; Single throws on none or
            // several.
            var folder = Path.Combine(RInitParams.SpectraFromSAI, group, well);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(PathHelper.PathToExe, "Spectra", well + ".xml"), Path.Combine(folder, well + ".xml"));
            var exchange = Directory.GetFiles(RInitParams.RUNDIR1, "*.xml").Single();
            Assert.Contains(well, File.ReadAllText(exchange));
            return exchange;
        }

        [Theory]
        [InlineData("no sample")]
        [InlineData("two calibrators")]
        [InlineData("no saved calibrator")]
        [InlineData("saved calibrator expired")]
        public void RunPlateRefusesAPlateItCannotRun(string fault)
        {
            // Only the two saved-calibrator cases leave A01 without a calibrator; "no sample"
            // enters no sample, the others one Klebsiella well.
            var plate = NewPlate(fault, fault != "no saved calibrator" && fault != "saved calibrator expired",
                fault == "no sample" ? new string[0] : new[] { Klebsiella });
            if (fault == "two calibrators")
            {
                Cell(plate, 3).IsCalibrator = true;
            }
            var current = DB.CurrentCalibrator;
            // The saved calibrator is removed for "no saved calibrator" and set two days old in
            // every other case, so IsCurrentCalibratorExpired holds in all four.
            DB.CurrentCalibrator = fault == "no saved calibrator" ? null
                : Tuple.Create(DB.CalibrationTypes.First(), DateTime.Now.AddDays(-2));
            var active = PlateViewModel.ActivePlate;
            try
            {
                using (var closer = new DialogCloser())
                {
                    // A refused plate opens exactly one dialog, is not made active and is not
                    // saved, so its PlateId stays 0.
                    Assert.False(plate.RunPlate());
                    Assert.Equal(1, closer.Captions.Count);
                }
                Assert.Same(active, PlateViewModel.ActivePlate);
                Assert.Equal(0, plate.Plate.PlateId);
                Assert.True(PlateViewModel.IsCurrentCalibratorExpired());
            }
            finally
            {
                // The saved calibrator is put back even when an assertion fails.
                DB.CurrentCalibrator = current;
            }
        }
    }
}
