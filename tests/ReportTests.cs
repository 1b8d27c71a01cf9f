/*
 * Checks the reports and views of a finished run with antibiotic groups: the ID report as HTML and
 * PDF, the Results page data, the resistance report, clustering of wells and the dialogs
 * DataFrontEnd opens. The ResistancePlate fixture runs that plate once through FinishedPlate. A
 * DialogCloser catches the caption of each dialog a call opens, so tests assert which window
 * appeared, or that none did. Report HTML is checked one table row at a time through Row and
 * Score.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Properties;
using VelviDor.Common.ViewModels;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>
    /// The reports of a finished plate: the ID report (HTML, PDF), the resistance report, the
    /// cluster of its wells, and DataFrontEnd's dialogs.
    /// </summary>
    [Collection("Serial")]
    public class ReportTests : IClassFixture<ReportTests.ResistancePlate>
    {
        /// <summary>
        /// Library species used for the spectra and looked for in report rows.
        /// </summary>
        private const string Klebsiella = "Klebsiella pneumoniae";
        private const string Staphylococcus = "Staphylococcus aureus";

        /// <summary>
        /// The shared run, built once by xUnit for this class's tests.
        /// </summary>
        private readonly ResistancePlate _run;

        public ReportTests(ResistancePlate run)
        {
            _run = run;
        }

        /// <summary>
        /// A run of group K1: its growth control A02 (Klebsiella), an AMC well A03 where it grew
        /// and a CIP well A04 where it did not (no peaks); group S1's control A05
        /// (Staphylococcus); and an MER well A06 of group K2, which has no control.
        /// </summary>
        public sealed class ResistancePlate : PlateWorkflowTests.FinishedPlate
        {
            /// <summary>
            /// Sample texts give the group, then the antibiotic. K1's control A02 and AMC well A03
            /// get strong Klebsiella spectra and the CIP well A04 zero counts; S1's control A05 is
            /// Staphylococcus; K2's MER well A06 has no control in its group, so its result is
            /// expected unknown.
            /// </summary>
            public ResistancePlate() : base(() =>
            {
                PlateWorkflowTests.WriteSpectrum("A02", Klebsiella, 40);
                PlateWorkflowTests.WriteSpectrum("A03", Klebsiella, 40);
                PlateWorkflowTests.WriteSpectrum("A04", Klebsiella, 0);
                PlateWorkflowTests.WriteSpectrum("A05", Staphylococcus, 40);
                PlateWorkflowTests.WriteSpectrum("A06", Klebsiella, 40);
                return PlateWorkflowTests.NewPlate("resistance", true, "K1", "K1 AMC", "K1 CIP", "S1", "K2 MER");
            })
            {
            }
        }

        private PlateCellViewModel Cell(int column)
        {
            return _run.Plate.Cells.Single(c => c.PlateRow == 1 && c.PlateColumn == column);
        }

        /// <summary>The HTML table row whose cells name the well.</summary>
        private static string Row(string html, string well)
        {
            return html.Split(new[] { "<tr>" }, StringSplitOptions.None).Single(r => r.Contains(">" + well + "</td>"));
        }

        private static double Score(string row)
        {
            // First number with exactly two decimals standing alone in an element, e.g. ">2.31<"
            // gives 2.31, read with the invariant culture; a row without one fails in
            // double.Parse.
            return double.Parse(Regex.Match(row, @">(\d+\.\d\d)<").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void IdReportHoldsEachSampleTopSpeciesAndScoreAndCreatePdfWritesIt()
        {
            using (var closer = new DialogCloser())
            {
                DataFrontEnd.CreateID_report();
                Assert.Empty(closer.Captions);
            }
            var html = File.ReadAllText(DataFrontEnd.current_html_filename);
            foreach (var well in new[] { Tuple.Create(2, "A02", Klebsiella), Tuple.Create(5, "A05", Staphylococcus) })
            {
                // The report must show the best total score of the well, to two decimals.
                var best = DataFrontEnd.GetBacteriaDataID(1, well.Item1).Max(p => p.Total_Score);
                var row = Row(html, well.Item2);
                Assert.Contains(well.Item3, row);
                Assert.Equal(best, Score(row), 2);
                Assert.Contains(Resources.Title_Green, row);
            }
            Assert.Contains(Resources.No_Data, Row(html, "A04"));
            Assert.Contains(Resources.Calibrator, Row(html, "A01"));
            Assert.Contains(_run.Plate.Description, html);

            // Written twice to the same path: once from the report, then from a missing file,
            // after which it must be gone.
            var pdf = Path.Combine(Path.GetTempPath(), "VelviDorReportTests.pdf");
            DataFrontEnd.CreatePDF(DataFrontEnd.current_html_filename, pdf);
            var bytes = File.ReadAllBytes(pdf);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
            var text = Encoding.ASCII.GetString(new PdfReader(bytes).GetPageContent(1));
            Assert.Contains("Klebsiella", text);
            Assert.Contains("Staphylococcus", text);
            // The title is set larger than the 12 pt text.
            Assert.Matches(@"/F\d+ 18 Tf\s*\(" + Regex.Escape(Resources.ID_title) + @"\)Tj", text);

            // A report that cannot be read is said so and leaves no PDF behind.
            using (var closer = new DialogCloser())
            {
                DataFrontEnd.CreatePDF(Path.Combine(Path.GetTempPath(), "VelviDorReportTests-missing.html"), pdf);
                Assert.Equal(new[] { Resources.CaptionError }, closer.Captions);
            }
            Assert.False(File.Exists(pdf));
        }

        [Fact]
        public void ResultsOfAWellGiveItsSpectrumAndTheLibraryPeaksOfItsIdentification()
        {
            Assert.NotEmpty(DataFrontEnd.GetSpectrumPointsData(1, 2));
            Assert.NotEmpty(DataFrontEnd.GetPeaksData(1, 2));
            // The Results page lists GetBacteriaDataID's names and looks up a chosen row's library
            // peaks by GetBacteriaData's id of the same row.
            Assert.StartsWith(Klebsiella, DataFrontEnd.GetBacteriaDataID(1, 2).First().PatternId);
            using (var closer = new DialogCloser())
            {
                Assert.NotEmpty(DataFrontEnd.GetPatternPeaks(DataFrontEnd.GetBacteriaData(1, 2).First().PatternId));
                Assert.Empty(closer.Captions);
            }

            // A row of genus and species alone, of a species with a synonym, is read with the rows after it.
            var folder = Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory, "A07");
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllLines(Path.Combine(folder, RInitParams.BisOutScore),
                    new[] { "name\tscore", "Enterococcus faecalis\t2.10\t0.00", Klebsiella + " LT4018\t1.90\t0.00" });
                Assert.Equal(new[] { "Enterococcus faecalis(Streptococcus faecalis)", Klebsiella + " LT4018" },
                    DataFrontEnd.GetBacteriaData(1, 7).Select(p => p.PatternIdComplete));
                Assert.Equal(2, DataFrontEnd.GetBacteriaDataID(1, 7).Count());
            }
            finally
            {
                // Removed even on failure, so the later tests do not find a seventh well.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OpenReportDialogShowsTheIdReportInTheReportWindow()
        {
            using (var closer = new DialogCloser())
            {
                // Opening the detailed report also sets current_html_filename to the ID report.
                DataFrontEnd.OpenReportDialog(ReportType.Detailed);
                Assert.Equal(new[] { Resources.ReportWindow_Title }, closer.Captions);
            }
            Assert.EndsWith("ID_report.html", DataFrontEnd.current_html_filename);
        }

        [Fact]
        public void ResistanceReportGivesEachAntibioticWellTheProbabilityOfItsControlsSpecies()
        {
            using (var closer = new DialogCloser())
            {
                DataFrontEnd.OpenReportDialog(ReportType.Antibiotic);
                Assert.Equal(new[] { Resources.ReportWindow_Title }, closer.Captions);
            }
            var html = File.ReadAllText(DataFrontEnd.current_html_filename);

            // The control row names its species; the AMC row is positive with a score at or above
            // the yellow limit, the CIP row negative at or below the red limit, and the MER row of
            // K2 unknown.
            var control = Row(html, "A02");
            Assert.Contains(Klebsiella, control);
            Assert.Contains(Resources.Resistance_Control2, control);
            var grown = Row(html, "A03");
            Assert.Contains(Resources.Antibiotic_AMC + ": " + Resources.Resist_positive, grown);
            Assert.True(Score(grown) >= DataFrontEnd.New_BisYellow);
            var susceptible = Row(html, "A04");
            Assert.Contains(Resources.Antibiotic_CIP + ": " + Resources.Resist_negative, susceptible);
            Assert.True(Score(susceptible) <= DataFrontEnd.New_BisRed);
            Assert.Contains(Resources.Antibiotic_MER + ": " + Resources.Resist_unknown, Row(html, "A06"));
            Assert.Contains(">K1<", grown);
        }

        [Fact]
        public void ClusterCellsJoinsTheTwoWellsOfOneSpeciesBeforeTheThird()
        {
            // The wells are passed out of species order; the root must split into one leaf and a
            // pair, and the pair must be A02 and A03, joined at a smaller distance than the root.
            var root = DataFrontEnd.ClusterCells(new[] { Cell(2), Cell(5), Cell(3) });

            var pair = root.Left.IsLeaf ? root.Right : root.Left;
            var single = root.Left.IsLeaf ? root.Left : root.Right;
            // Leaf names begin with the well, then a space.
            Assert.Equal(new[] { "A02", "A03" }, pair.Leaves.Select(l => l.Name.Split(' ')[0]).OrderBy(n => n));
            Assert.StartsWith("A05 ", single.Name);
            Assert.True(root.Distance > pair.Distance);
        }

        [Fact]
        public void OpenClusterWizardOpensTheWizard()
        {
            using (var closer = new DialogCloser())
            {
                DataFrontEnd.OpenClusterWizard();
                Assert.Equal(new[] { Resources.Cluster_Wizard_Title }, closer.Captions);
            }
        }

        [Fact]
        public void AboutDialogOpensItsBox()
        {
            using (var closer = new DialogCloser())
            {
                DataFrontEnd.AboutDialog();
                // Only the count of dialogs is checked, not the caption.
                Assert.Single(closer.Captions);
            }
        }

        [Fact]
        public void SelectXmlFileInDirGivesNullWhenThePickerIsClosed()
        {
            var dir = Path.Combine(Path.GetTempPath(), "VelviDorReportTests");
            Directory.CreateDirectory(dir);
            // Two files, so the picker is shown; the closer closes it and the call returns null.
            File.WriteAllText(Path.Combine(dir, "a.xml"), "<a/>");
            File.WriteAllText(Path.Combine(dir, "b.xml"), "<b/>");
            using (var closer = new DialogCloser())
            {
                Assert.Null(DataFrontEnd.SelectXmlFileInDir(dir));
                Assert.Single(closer.Captions);
            }
            Directory.Delete(dir, true);
        }
    }
}
