/*
 * Tests for the application's stored data, reached through DB, AppSettings and Log. They cover a
 * plate through insert, read, update, listing and delete; app parameters and the current
 * calibrator; the shipped static database; the error log; the default archive folder; and a plate
 * saved as a template and loaded back. Every test that changes a stored setting reads the old
 * value first and writes it back in finally, because the tests share one database and run
 * serially.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VelviDor.Common;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;
using VelviDor.Common.ViewModels;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>The shipped databases through DB and AppSettings, the error log and the plate template.</summary>
    [Collection("Serial")]
    public class DataTests
    {
        [Fact]
        public void PlateIsStoredReadBackUpdatedAndDeleted()
        {
            // The active plate id is changed below, so it is saved to be restored.
            var activeBefore = AppSettings.ActivePlateId;
            // A calibrator at row 0, column 0 with calibration type 1, and one sample at row 1,
            // column 2.
            var plate = new PlateModel
            {
                Description = "test plate " + Guid.NewGuid(),
                PlateCells = new[]
                {
                    new PlateCellModel { PlateRow = 0, PlateColumn = 0, IsCalibrator = true, CellState = CellState.Editable,
                                         CalibrationType = new CalibrationTypeModel { Id = 1 } },
                    new PlateCellModel { PlateRow = 1, PlateColumn = 2, Sample = "S1", CellState = CellState.Editable }
                }.ToList()
            };
            try
            {
                DB.InsertOrUpdatePlate(plate, true);
                // Insertion is expected to fill in positive ids on the plate and on each cell.
                Assert.True(plate.PlateId > 0);
                Assert.All(plate.PlateCells, c => Assert.True(c.CellId > 0));

                AppSettings.ActivePlateId = plate.PlateId;
                var stored = DB.GetActivePlate();
                Assert.Equal(plate.Description, stored.Description);
                // The stored plate's Method is expected to read "Micro" although the test never
                // set it.
                Assert.Equal("Micro", stored.Method);
                Assert.InRange(stored.Changed, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(2));
                Assert.Equal(2, stored.PlateCells.Count);
                var calibrator = stored.PlateCells[0];
                Assert.True(calibrator.IsCalibrator);
                // Only the type's Id was given; its name is expected to come back as the
                // standard's name.
                Assert.Equal(Resources.BacStandard, calibrator.CalibrationType.Name);
                var sample = stored.PlateCells[1];
                Assert.Equal(new object[] { plate.PlateId, 1, 2, "S1", CellState.Editable, false },
                    new object[] { sample.PlateId, sample.PlateRow, sample.PlateColumn, sample.Sample, sample.CellState, sample.IsCalibrator });
                // A sample cell keeps no calibration type.
                Assert.Null(sample.CalibrationType);

                stored.Description += " renamed";
                stored.PlateCells[1].Sample = "S2";
                stored.PlateCells[1].CellState = CellState.CompleteGreen;
                // Updating the read-back object covers the update path for the plate and its
                // cells.
                DB.InsertOrUpdatePlate(stored, true);

                var listed = DB.PlatesLight.Single(p => p.PlateId == plate.PlateId);
                Assert.Equal(plate.Description + " renamed", listed.Description);
                Assert.Equal(new[] { "", "S2" }, listed.PlateCells.Select(c => c.Sample));
                Assert.Equal(CellState.CompleteGreen, listed.PlateCells[1].CellState);
                // No progress bar may be left open after these calls.
                Assert.Null(DataFrontEnd.progress_bar);
            }
            finally
            {
                // Runs even after a failed assertion, so no test plate is left in the database.
                DB.DeletePlate(plate.PlateId);
                AppSettings.ActivePlateId = activeBefore;
            }
            // Checked after finally, so the delete itself is tested.
            Assert.DoesNotContain(DB.PlatesLight, p => p.PlateId == plate.PlateId);
        }

        [Fact]
        public void AppParametersAndCurrentCalibratorAreWrittenAndRead()
        {
            // The raw stored value is read so it can be written back even if it is null.
            var activeBefore = DB.GetAppParameterValue("active_plate_id");
            var calibratorBefore = DB.CurrentCalibrator;
            try
            {
                AppSettings.ActivePlateId = 12345;
                Assert.Equal(12345, AppSettings.ActivePlateId);
                // Setting null must clear the active plate id, not store 0.
                AppSettings.ActivePlateId = null;
                Assert.Null(AppSettings.ActivePlateId);

                var when = new DateTime(2026, 3, 4, 5, 6, 7);
                DB.CurrentCalibrator = Tuple.Create(new CalibrationTypeModel { Id = 1 }, when);
                // The current calibrator is expected to be stored as its type id under
                // CURRENT_CALIBRATOR_TYPE, with the time returned unchanged.
                Assert.Equal("1", DB.GetAppParameterValue("CURRENT_CALIBRATOR_TYPE"));
                Assert.Equal(when, DB.CurrentCalibrator.Item2);
                Assert.Equal(Resources.BacStandard, DB.CurrentCalibrator.Item1.Name);

                DB.CurrentCalibrator = null;
                Assert.Null(DB.CurrentCalibrator);
            }
            finally
            {
                DB.SetAppParameterValue("active_plate_id", activeBefore);
                DB.CurrentCalibrator = calibratorBefore;
            }
        }

        [Fact]
        public void StaticDatabaseHoldsTheStandardAndTheTechnicalInformation()
        {
            Assert.Equal(Resources.BacStandard, DB.CalibrationTypes.Single(t => t.Id == 1).Name);
            Assert.Equal(1, DB.GetDbVersion(PathHelper.PathToExe + RInitParams.StaticDBFile));
            Assert.Equal("en", DB.GetStringParamFromStaticDB("lang"));
            Assert.NotEmpty(DB.GetCalibratorParamFromStaticDB("calexp"));
        }

        [Fact]
        public void LoggedErrorIsListedAndDeletedWithAllErrors()
        {
            Exception thrown;
            try
            {
                // Thrown rather than just constructed, so that the exception has a stack trace
                // containing this test's name.
                throw new InvalidOperationException("outer failure", new IOException("inner failure"));
            }
            catch (Exception e)
            {
                thrown = e;
            }
            Log.LogError(thrown, "a comment");
            Log.LogError("plain message");

            // The newest errors come first: the plain message, logged last, is at index 0.
            var errors = DB.Errors.Take(2).ToList();
            Assert.Equal("plain message", errors[0].ErrorMessage);
            Assert.Contains(nameof(LoggedErrorIsListedAndDeletedWithAllErrors), errors[0].FunctionName);
            Assert.Equal("outer failure", errors[1].ErrorMessage);
            Assert.Equal("a comment", errors[1].ErrorComment);
            Assert.Equal("inner failure", errors[1].InnerExceptionMessage);
            Assert.Contains(nameof(LoggedErrorIsListedAndDeletedWithAllErrors), errors[1].CallStack);
            Assert.InRange(errors[1].Occurred, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(2));

            // This clears every logged error, not only the two written here.
            DB.DeleteAllErrors();
            Assert.Empty(DB.Errors);
        }

        [Fact]
        public void DefaultArchiveFolderIsMadeAndStoredWhenNoneIsSet()
        {
            var before = DB.GetAppParameterValue("path_to_archive");
            var expected = Path.Combine(PathHelper.PathToExe, "Default Archive");
            try
            {
                // With no stored path and no folder, reading PathToArchive must create the folder
                // and store its path.
                DB.SetAppParameterValue("path_to_archive", null);
                PathHelper.TryDeleteDirectory(expected);

                Assert.Equal(expected, AppSettings.PathToArchive);
                Assert.True(Directory.Exists(expected));
                Assert.Equal(expected, DB.GetAppParameterValue("path_to_archive"));
            }
            finally
            {
                DB.SetAppParameterValue("path_to_archive", before);
            }
        }

        [Fact]
        public void PlateSavedAsTemplateFillsANewPlate()
        {
            // Save as MainWindow's Save button does, the user taking the offered name in Templates/.
            var plate = PlateWorkflowTests.NewPlate("template", true, "S7", "S8");
            var file = Path.Combine(RInitParams.MainDir, "Templates", plate.Description + ".xml");
            try
            {
                // The timer keeps pressing the dialog's default button every 500 ms until the save
                // returns.
                using (new System.Threading.Timer(_ => AcceptOpenDialog(), null, 500, 500))
                {
                    plate.SavePlatetoXml();
                }

                // Load as MainWindow's Load button does before CreatePlate fills the cells.
                var model = PlateViewModel.New.LoadPlateFromFile(file);
                Assert.Equal(plate.Description, model.PlateTitle);
                var filled = model.PlateCellsforXml.Where(c => c.IsCalibrator || c.Sample != "")
                    .Select(c => Tuple.Create(c.PlateRow, c.PlateColumn, c.IsCalibrator, c.Sample));
                // The XML is expected to use 1-based rows and columns: the calibrator at 1 1, then
                // S7 and S8 in columns 2 and 3.
                Assert.Equal(new[] { Tuple.Create(1, 1, true, ""), Tuple.Create(1, 2, false, "S7"), Tuple.Create(1, 3, false, "S8") }, filled);
                // A missing file yields null, not an exception.
                Assert.Null(plate.LoadPlateFromFile(file + ".missing"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>Presses the default button of the open dialog, as a user pressing Enter.</summary>
        private static void AcceptOpenDialog()
        {
            // The timer runs on a pool thread, so the form list is copied and each click is posted
            // to the form's own thread through BeginInvoke.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.AcceptButton != null).ToArray())
            {
                form.BeginInvoke((Action)(() => form.AcceptButton.PerformClick()));
            }
        }
    }
}
