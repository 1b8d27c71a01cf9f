using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;
using VelviDor.Common.ViewModels;
using VelviDor.Common.Windows;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>DataFrontEnd's own dialogs: progress, reports, cluster wizard, about, file picker.</summary>
    public static partial class DataFrontEnd
    {
        /// <summary>Opens the progress window unless it is open already.</summary>
        public static void ShowProgressBar()
        {
            if (progress_bar != null) return;
            progress_bar = new Progress();
            progress_bar.Show();
            progress_bar.Refresh();
        }

        public static void SetLimitsProgressBar(int minimum, int maximum)
        {
            if (progress_bar != null) progress_bar.set_progress_limits(minimum, maximum);
        }

        /// <summary>Moves the open progress window one step on; nothing happens when none is open.</summary>
        public static void IncreasePositionProgressBar()
        {
            if (progress_bar == null) return;
            progress_bar.set_progress_position(progress_bar.Position + 1);
        }

        public static void CloseProgressBar()
        {
            if (progress_bar == null) return;
            progress_bar.Close();
            progress_bar = null;
        }

        private static readonly string IdReportFile = "ID_report.html";
        private static readonly string ResistReportFile = "Resist_report.html";

        /// <summary>
        /// CompareCells' score for two identical spectra: log10 of 1000 times a full cosine. The
        /// cluster distance of two wells is this minus their score.
        /// </summary>
        private static readonly double ClusterScoreMax = 3.0;

        /// <summary>
        /// Builds the report of the active plate, writes it as HTML (current_html_filename) and
        /// shows it in the report window until the user closes it.
        /// </summary>
        public static void OpenReportDialog(ReportType reportType)
        {
            ReportModel report;
            if (reportType == ReportType.Antibiotic)
            {
                report = GetResistanceReport();
                WriteReportHtml(report, ResistReportFile);
            }
            else
            {
                report = GetIdReport();
                WriteReportHtml(report, IdReportFile);
            }
            using (var dialog = new ReportDlg(report, current_html_filename, reportType == ReportType.Detailed))
            {
                dialog.ShowDialog();
            }
        }

        /// <summary>Writes the ID report of the active plate (current_html_filename) without the window.</summary>
        public static void CreateID_report()
        {
            WriteReportHtml(GetIdReport(), IdReportFile);
        }

        /// <summary>The sample wells of the active plate: not calibrators, with a caption.</summary>
        private static List<PlateCellViewModel> GetReportSampleCells()
        {
            return PlateViewModel.ActivePlate.Cells
                .Where(c => !c.IsCalibrator && !string.IsNullOrEmpty(c.Caption))
                .ToList();
        }

        /// <summary>A report with the laboratory's lines (QC settings) and the plate's lines.</summary>
        private static ReportModel NewPlateReport(string title)
        {
            var plate = PlateViewModel.ActivePlate;
            var report = new ReportModel { Title = title };
            report.Letterhead.Add(RInitParams.QC_Organisation);
            report.Letterhead.Add(RInitParams.QC_Department);
            report.Letterhead.Add(RInitParams.QC_Address);
            report.Header.Add(new KeyValuePair<string, string>(Resources.Plate_name, plate.Description));
            report.Header.Add(new KeyValuePair<string, string>(Resources.Plate_RunSettings,
                plate.Changed.ToString("g", CultureInfo.CurrentCulture)));
            report.Header.Add(new KeyValuePair<string, string>(Resources.QC, RInitParams.QC_Serial));
            return report;
        }

        private static string FormatScore(double score)
        {
            return score.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string GetStateTitle(CellState state)
        {
            return state == CellState.CompleteGreen ? Resources.Title_Green
                : state == CellState.CompleteYellow ? Resources.Title_Yellow
                : Resources.Title_Red;
        }

        /// <summary>
        /// The ID report: the calibrator wells (green when calibrated), then per sample well its
        /// identifications by total score. The best always; the next ones while green (when
        /// AddGreenToReport is set) or yellow (when AddYellowToReport is set), up to
        /// MaxLinesReport lines a well. The first line's comment adds the mixture warning.
        /// </summary>
        private static ReportModel GetIdReport()
        {
            var report = NewPlateReport(Resources.ID_title);
            report.Columns = new[] { Resources.ID_title1, Resources.Sample, Resources.ID_title2, Resources.ID_title3, Resources.ID_title4 };

            var calibrators = PlateViewModel.ActivePlate.Cells.Where(c => c.IsCalibrator).ToList();
            if (!calibrators.Any() && SavedCalibratorUsed)
            {
                report.Header.Add(new KeyValuePair<string, string>(Resources.Calibrator, Resources.OuterCalibrator));
            }
            foreach (var cell in calibrators)
            {
                report.Rows.Add(new ReportRow
                {
                    Cells = new[]
                    {
                        new CellEventArgs(cell.PlateRow, cell.PlateColumn).WellName,
                        Resources.Calibrator,
                        cell.Caption,
                        "",
                        Resources.Title_calibation
                    },
                    State = cell.CellState == CellState.Calibrated ? CellState.CompleteGreen : CellState.CompleteRed
                });
            }

            foreach (var cell in GetReportSampleCells())
            {
                var wellName = new CellEventArgs(cell.PlateRow, cell.PlateColumn).WellName;
                var patterns = GetBacteriaDataID(cell.PlateRow, cell.PlateColumn)
                    .OrderByDescending(p => p.Total_Score)
                    .ToList();
                if (!patterns.Any())
                {
                    report.Rows.Add(new ReportRow
                    {
                        Cells = new[] { wellName, cell.Caption, Resources.No_Data, "", Resources.Title_Red },
                        State = CellState.CompleteRed
                    });
                    continue;
                }

                var lines = 0;
                foreach (var pattern in patterns)
                {
                    if (lines > 0 && (lines >= MaxLinesReport
                        || !((pattern.State == CellState.CompleteGreen && AddGreenToReport > 0)
                             || (pattern.State == CellState.CompleteYellow && AddYellowToReport > 0))))
                    {
                        break;
                    }
                    var comment = GetStateTitle(pattern.State);
                    if (lines == 0)
                    {
                        var mixture = GetMixtureData(cell.PlateRow, cell.PlateColumn);
                        if (!string.IsNullOrWhiteSpace(mixture))
                        {
                            comment = comment + " " + mixture.Trim();
                        }
                    }
                    report.Rows.Add(new ReportRow
                    {
                        Cells = new[] { lines == 0 ? wellName : "", lines == 0 ? cell.Caption : "", pattern.PatternIdComplete, FormatScore(pattern.Total_Score), comment },
                        State = pattern.State
                    });
                    lines++;
                }
            }
            return report;
        }

        /// <summary>
        /// Splits a sample name into its group and antibiotic: "S12 AMC" is the AMC well of group
        /// "S12"; a name whose last word is none of Antibiotics ("S12") is the group's growth
        /// control and gives null.
        /// </summary>
        private static string GetAntibiotic(string sample, out string group)
        {
            group = (sample ?? "").Trim();
            var split = group.LastIndexOf(' ');
            if (split > 0)
            {
                var code = group.Substring(split + 1);
                var antibiotic = Antibiotics.FirstOrDefault(a => a.Equals(code, StringComparison.OrdinalIgnoreCase));
                if (antibiotic != null)
                {
                    group = group.Substring(0, split).TrimEnd();
                    return antibiotic;
                }
            }
            return null;
        }

        /// <summary>
        /// The resistance report: the sample wells grouped by their sample name, each group its
        /// growth control first (its best identification), then its antibiotic wells in the order
        /// of Antibiotics, each with the probability of the control's species in it
        /// (GetProbabilityForResist). The species still found (probability from New_BisYellow) is
        /// resistant, from above New_BisRed intermediate, below that susceptible. Without an
        /// identified control the antibiotic wells are invalid, without a control unknown.
        /// </summary>
        private static ReportModel GetResistanceReport()
        {
            var report = NewPlateReport(Resources.Resistance_Control);
            report.Columns = new[] { Resources.Resist_group, Resources.ID_title1, Resources.Sample, Resources.ID_title2, Resources.ID_title3, Resources.ID_title4 };

            var wells = new List<Tuple<PlateCellViewModel, string, string>>();
            foreach (var cell in GetReportSampleCells())
            {
                string group;
                var antibiotic = GetAntibiotic(cell.Sample ?? cell.Caption, out group);
                wells.Add(Tuple.Create(cell, group, antibiotic));
            }

            foreach (var group in wells.Select(w => w.Item2).Distinct().ToList())
            {
                var groupWells = wells.Where(w => w.Item2 == group).ToList();
                var controls = groupWells.Where(w => w.Item3 == null).ToList();
                string controlSpecies = null;
                foreach (var control in controls)
                {
                    var cell = control.Item1;
                    var best = GetBacteriaData(cell.PlateRow, cell.PlateColumn)
                        .OrderByDescending(p => p.Total_Score)
                        .FirstOrDefault();
                    var identified = best != null && best.State != CellState.CompleteRed;
                    if (identified && controlSpecies == null)
                    {
                        controlSpecies = RemovePlus(best.PatternId);
                    }
                    report.Rows.Add(new ReportRow
                    {
                        Cells = new[]
                        {
                            group,
                            new CellEventArgs(cell.PlateRow, cell.PlateColumn).WellName,
                            cell.Caption,
                            best != null ? best.PatternId : Resources.No_Data,
                            best != null ? FormatScore(best.Total_Score) : "",
                            identified ? Resources.Resistance_Control2 : Resources.Resistance_Control2 + ": " + Resources.Resist_invalid
                        },
                        State = best != null ? best.State : CellState.CompleteRed
                    });
                }

                foreach (var antibiotic in Antibiotics)
                {
                    foreach (var well in groupWells.Where(w => w.Item3 == antibiotic))
                    {
                        var cell = well.Item1;
                        var name = Resources.ResourceManager.GetString("Antibiotic_" + antibiotic, Resources.Culture) ?? antibiotic;
                        var species = "";
                        var score = "";
                        string result;
                        var state = CellState.NoData;
                        if (!controls.Any())
                        {
                            result = Resources.Resist_unknown;
                        }
                        else if (controlSpecies == null)
                        {
                            result = Resources.Resist_invalid;
                        }
                        else
                        {
                            var resistance = GetProbabilityForResist(cell.PlateRow, cell.PlateColumn, controlSpecies);
                            species = resistance.species;
                            score = FormatScore(resistance.probability);
                            if (resistance.probability >= New_BisYellow)
                            {
                                result = Resources.Resist_positive;
                                state = CellState.CompleteRed;
                            }
                            else if (resistance.probability > New_BisRed)
                            {
                                result = Resources.Resist_intermed;
                                state = CellState.CompleteYellow;
                            }
                            else
                            {
                                result = Resources.Resist_negative;
                                state = CellState.CompleteGreen;
                            }
                        }
                        report.Rows.Add(new ReportRow
                        {
                            Cells = new[] { group, new CellEventArgs(cell.PlateRow, cell.PlateColumn).WellName, cell.Caption, species, score, name + ": " + result },
                            State = state
                        });
                    }
                }
            }
            return report;
        }

        /// <summary>
        /// Writes the report as an HTML page into RInitParams.ReportDir and remembers it as
        /// current_html_filename: the laboratory's lines, the title, the header lines and the
        /// table, each row in its result colour.
        /// </summary>
        private static void WriteReportHtml(ReportModel report, string fileName)
        {
            Directory.CreateDirectory(RInitParams.ReportDir);
            current_html_filename = Path.Combine(RInitParams.ReportDir, fileName);

            var html = new StringBuilder();
            html.Append("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /></head><body>");
            html.Append("<p>").Append(string.Join("<br />", report.Letterhead.Select(WebUtility.HtmlEncode))).Append("</p>");
            html.Append("<h2>").Append(WebUtility.HtmlEncode(report.Title)).Append("</h2>");
            html.Append("<p>").Append(string.Join("<br />", report.Header.Select(h =>
                "<b>" + WebUtility.HtmlEncode(h.Key) + ":</b> " + WebUtility.HtmlEncode(h.Value)))).Append("</p>");
            html.Append("<table border=\"1\" width=\"100%\" cellpadding=\"2\"><tr>");
            foreach (var column in report.Columns)
            {
                html.Append("<th>").Append(WebUtility.HtmlEncode(column)).Append("</th>");
            }
            html.Append("</tr>");
            foreach (var row in report.Rows)
            {
                html.Append("<tr>");
                var colour = row.Colour.IsEmpty ? "" : string.Format(CultureInfo.InvariantCulture,
                    " bgcolor=\"#{0:X2}{1:X2}{2:X2}\"", row.Colour.R, row.Colour.G, row.Colour.B);
                foreach (var cell in row.Cells)
                {
                    html.Append("<td").Append(colour).Append(">").Append(WebUtility.HtmlEncode(cell)).Append("</td>");
                }
                html.Append("</tr>");
            }
            html.Append("</table></body></html>");
            File.WriteAllText(current_html_filename, html.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// The cluster wizard: the user picks sample wells of the active plate; their clustering is
        /// shown as a dendrogram in the cluster window.
        /// </summary>
        public static void OpenClusterWizard()
        {
            List<PlateCellViewModel> selected;
            using (var wizard = new ClusterWizard(GetReportSampleCells()))
            {
                if (wizard.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                selected = wizard.SelectedCells;
            }
            var root = ClusterCells(selected);
            using (var window = new ClusterWindow(root))
            {
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Clusters wells by their peaks (UPGMA): CompareCells scores each pair, ClusterScoreMax
        /// minus the score is their distance, and the two closest clusters join first, at the
        /// average distance between their wells, until one is left.
        /// </summary>
        public static ClusterNode ClusterCells(IList<PlateCellViewModel> cells)
        {
            var count = cells.Count;
            var distance = new double[count, count];
            for (var i = 0; i < count; i++)
            {
                for (var j = i + 1; j < count; j++)
                {
                    var score = CompareCells(cells[i].PlateRow, cells[i].PlateColumn, cells[j].PlateRow, cells[j].PlateColumn);
                    distance[i, j] = distance[j, i] = Math.Max(0.0, ClusterScoreMax - score);
                }
            }

            var clusters = cells.Select((c, i) => Tuple.Create(
                new ClusterNode { Name = new CellEventArgs(c.PlateRow, c.PlateColumn).WellName + " " + c.Caption },
                new List<int> { i })).ToList();
            while (clusters.Count > 1)
            {
                int first = 0, second = 1;
                var closest = double.MaxValue;
                for (var a = 0; a < clusters.Count; a++)
                {
                    for (var b = a + 1; b < clusters.Count; b++)
                    {
                        var average = clusters[a].Item2.SelectMany(i => clusters[b].Item2.Select(j => distance[i, j])).Average();
                        if (average < closest)
                        {
                            closest = average;
                            first = a;
                            second = b;
                        }
                    }
                }
                var joined = new ClusterNode { Left = clusters[first].Item1, Right = clusters[second].Item1, Distance = closest };
                var members = clusters[first].Item2.Concat(clusters[second].Item2).ToList();
                clusters.RemoveAt(second);
                clusters[first] = Tuple.Create(joined, members);
            }
            return clusters[0].Item1;
        }

        /// <summary>
        /// The about box: the program's version, when it was built, its copyright and how many
        /// species the loaded library holds.
        /// </summary>
        public static void AboutDialog()
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(DataFrontEnd).Assembly;
            var name = assembly.GetName();
            var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
            var text = Resources.About_version + " " + name.Version + Environment.NewLine
                + Resources.About_compiled + " " + File.GetLastWriteTime(assembly.Location).ToString("d", CultureInfo.CurrentCulture) + Environment.NewLine
                + Resources.About_copyright + " " + (copyright != null ? copyright.Copyright : "") + Environment.NewLine
                + Resources.About_species + " " + (_bacteria_ID != null ? _bacteria_ID.Count : 0);
            MessageBox.Show(text, name.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Lets the user pick one XML file of the folder; null when cancelled.</summary>
        public static string SelectXmlFileInDir(string directory)
        {
            using (var dialog = new OpenFileDialog { InitialDirectory = directory, Filter = Resources.FilterXmlFile })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }
    }
}
