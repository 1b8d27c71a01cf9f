/*
 * Holds three WinForms windows built in code. ReportDlg shows a ReportModel as header lines above
 * a coloured table, and it exports or prints that report. ClusterWizard lets the user tick the
 * wells to cluster. ClusterWindow draws a ClusterNode tree as a dendrogram scaled to the root's
 * distance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.Windows
{
    /// <summary>
    /// The report window: the report's header lines above its table, coloured by result, with a
    /// File menu to export the report (HTML, PDF, and XML for the ID report), print it and exit.
    /// </summary>
    public class ReportDlg : Form
    {
        private readonly ReportModel _report;
        /// <summary>
        /// The already rendered report: HTML export copies this file as it stands, and PDF export
        /// hands it to DataFrontEnd.CreatePDF, so it must stay in place while the dialog is open.
        /// </summary>
        private readonly string _htmlFile;
        private readonly PrintDocument _printDocument = new PrintDocument();
        /// <summary>
        /// Index of the next printable line. It carries over between PrintPage calls, so each page
        /// starts where the last one stopped, and it is reset to 0 before printing and after the
        /// last page.
        /// </summary>
        private int _printLine;

        public ReportDlg(ReportModel report, string htmlFile, bool xmlExport)
        {
            _report = report;
            _htmlFile = htmlFile;
            Text = Resources.ReportWindow_Title;
            Size = new Size(900, 640);
            StartPosition = FormStartPosition.CenterScreen;

            var fileMenu = new MenuItem(Resources.ReportDlgFile);
            fileMenu.MenuItems.Add(Resources.ReportDlgExportHTML, (s, e) => ExportHtml());
            fileMenu.MenuItems.Add(Resources.ReportDlgExportPDF, (s, e) => ExportPdf());
            if (xmlExport)
            {
                // Only the chosen file name goes to DataFrontEnd.CreateXML, not this dialog's
                // report.
                fileMenu.MenuItems.Add(Resources.ReportDlgExportXML, (s, e) => ExportXml());
            }
            fileMenu.MenuItems.Add(Resources.ReportDlgPrint, (s, e) => Print());
            // In a WinForms menu, a "-" item is drawn as a separator.
            fileMenu.MenuItems.Add("-");
            fileMenu.MenuItems.Add(Resources.ReportDlgExit, (s, e) => Close());
            Menu = new MainMenu(new[] { fileMenu });

            var table = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            foreach (var column in report.Columns)
            {
                // Every column gets the same fixed width of 160 pixels, whatever its content.
                table.Columns.Add(column, 160);
            }
            foreach (var row in report.Rows)
            {
                // The first string of row.Cells becomes the item's text and the rest become its
                // subitems.
                var item = new ListViewItem(row.Cells);
                // An empty Colour marks a row without a result colour, and such a row keeps the
                // list's default background.
                if (!row.Colour.IsEmpty)
                {
                    item.BackColor = row.Colour;
                }
                table.Items.Add(item);
            }
            Controls.Add(table);

            var header = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(6),
                Text = string.Join(Environment.NewLine, HeaderLines())
            };
            // The header is added after the Fill table, so it is docked first and the table fills
            // the space below it instead of lying under it.
            Controls.Add(header);

            // Attached once here, so one PrintDocument and handler serve every print from this
            // dialog.
            _printDocument.PrintPage += PrintPage;
        }

        private IEnumerable<string> HeaderLines()
        {
            // The order is the letterhead lines, then the title, then one "key: value" line per
            // header entry. The label and the printout both use this order.
            foreach (var line in _report.Letterhead)
            {
                yield return line;
            }
            yield return _report.Title;
            foreach (var pair in _report.Header)
            {
                yield return pair.Key + ": " + pair.Value;
            }
        }

        private static string AskFileName(string filter)
        {
            using (var dialog = new SaveFileDialog { Filter = filter })
            {
                // Null means the user cancelled, and each export then does nothing.
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private void ExportHtml()
        {
            var fileName = AskFileName(Resources.FilterHtmlFile);
            if (fileName != null)
            {
                // Overwrite is on, so an existing file at the chosen path is replaced.
                File.Copy(_htmlFile, fileName, true);
            }
        }

        private void ExportPdf()
        {
            var fileName = AskFileName(Resources.FilterPdfFile);
            if (fileName != null)
            {
                DataFrontEnd.CreatePDF(_htmlFile, fileName);
            }
        }

        private void ExportXml()
        {
            var fileName = AskFileName(Resources.FilterXmlFile);
            if (fileName != null)
            {
                DataFrontEnd.CreateXML(fileName);
            }
        }

        private void Print()
        {
            using (var dialog = new PrintDialog { Document = _printDocument })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // Starts a new print at line one, even after an earlier print or a cancelled
                    // one.
                    _printLine = 0;
                    _printDocument.Print();
                }
            }
        }

        /// <summary>Prints the header lines, then the table a row a line, over as many pages as it takes.</summary>
        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            // Header lines become one-cell rows, followed by the column names as a row and then
            // the report rows. The list is rebuilt on every page, and only _printLine says where
            // to continue.
            var lines = HeaderLines().Select(l => new ReportRow { Cells = new[] { l } }).ToList();
            lines.Add(new ReportRow { Cells = _report.Columns });
            lines.AddRange(_report.Rows);

            using (var font = new Font(FontFamily.GenericSansSerif, 9))
            {
                // Each line takes the font height plus 2 units of spacing.
                var lineHeight = font.GetHeight(e.Graphics) + 2;
                var y = (float)e.MarginBounds.Top;
                for (; _printLine < lines.Count; _printLine++)
                {
                    // A line that would cross the bottom margin moves to the next page. The return
                    // skips the loop's increment, so that line opens the next page. For example,
                    // with margins 900 units tall and a line height of 16, 56 lines fit, because
                    // the 57th would end at 912.
                    if (y + lineHeight > e.MarginBounds.Bottom)
                    {
                        e.HasMorePages = true;
                        return;
                    }
                    var row = lines[_printLine];
                    // The cells share the width equally. A one-cell header line spans the full
                    // width, and a five-column row gives each cell a fifth of it.
                    var width = (float)e.MarginBounds.Width / row.Cells.Length;
                    if (!row.Colour.IsEmpty)
                    {
                        using (var brush = new SolidBrush(row.Colour))
                        {
                            e.Graphics.FillRectangle(brush, e.MarginBounds.Left, y, e.MarginBounds.Width, lineHeight);
                        }
                    }
                    for (var i = 0; i < row.Cells.Length; i++)
                    {
                        var cell = new RectangleF(e.MarginBounds.Left + i * width, y, width, lineHeight);
                        e.Graphics.DrawString(row.Cells[i], font, Brushes.Black, cell);
                    }
                    y += lineHeight;
                }
            }
            // The last page is done; the reset lets a later print start from the top again.
            e.HasMorePages = false;
            _printLine = 0;
        }
    }

    /// <summary>
    /// The cluster wizard: the user ticks the wells to cluster; Run closes it with OK when at
    /// least two are ticked.
    /// </summary>
    public class ClusterWizard : Form
    {
        private readonly CheckedListBox _wells = new CheckedListBox();
        /// <summary>
        /// Checkbox items are added in the same order as _cells, so checkbox index i is _cells[i],
        /// and SelectedCells relies on this.
        /// </summary>
        private readonly List<PlateCellViewModel> _cells;

        public ClusterWizard(IEnumerable<PlateCellViewModel> cells)
        {
            _cells = cells.ToList();
            Text = Resources.Cluster_Wizard_Title;
            Size = new Size(420, 520);
            StartPosition = FormStartPosition.CenterScreen;

            var title = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6), Text = Resources.Cluster_Wizard_Run2 };
            _wells.Dock = DockStyle.Fill;
            _wells.CheckOnClick = true;
            foreach (var cell in _cells)
            {
                _wells.Items.Add(new CellEventArgs(cell.PlateRow, cell.PlateColumn).WellName + "  " + cell.Caption);
            }

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = Resources.Button_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true };
            var run = new Button { Text = Resources.Cluster_Wizard_Run, AutoSize = true };
            run.Click += (s, e) =>
            {
                // With fewer than two wells ticked, Run does nothing and the wizard stays open.
                // Setting DialogResult is what closes the modal form.
                if (_wells.CheckedIndices.Count < 2)
                {
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            var selectAll = new Button { Text = Resources.Cluster_Wizard_Select_All, AutoSize = true };
            selectAll.Click += (s, e) => SetAllChecked(true);
            var deselectAll = new Button { Text = Resources.Cluster_Wizard_Deselect_All, AutoSize = true };
            deselectAll.Click += (s, e) => SetAllChecked(false);
            // Because the flow runs right to left, Cancel sits at the right edge, then Run,
            // Deselect all and Select all going left.
            buttons.Controls.AddRange(new Control[] { cancel, run, deselectAll, selectAll });

            Controls.Add(_wells);
            Controls.Add(title);
            Controls.Add(buttons);
            // Enter goes through Run's two-well check, and Escape cancels.
            AcceptButton = run;
            CancelButton = cancel;
        }

        /// <summary>The ticked wells, in plate order.</summary>
        public List<PlateCellViewModel> SelectedCells
        {
            // CheckedIndices ascend, so the result keeps the order in which the cells were passed
            // in.
            get { return _wells.CheckedIndices.Cast<int>().Select(i => _cells[i]).ToList(); }
        }

        private void SetAllChecked(bool isChecked)
        {
            for (var i = 0; i < _wells.Items.Count; i++)
            {
                _wells.SetItemChecked(i, isChecked);
            }
        }
    }

    /// <summary>
    /// The cluster window: the dendrogram of the clustered wells, one leaf a line on the left,
    /// joined at their distance on the x axis.
    /// </summary>
    public class ClusterWindow : Form
    {
        private const int LeafHeight = 24;
        private const int EdgeMargin = 40;
        private readonly ClusterNode _root;
        private readonly List<ClusterNode> _leaves;

        public ClusterWindow(ClusterNode root)
        {
            _root = root;
            _leaves = root.Leaves.ToList();
            Text = Resources.ClusterWindow_Title;
            StartPosition = FormStartPosition.CenterScreen;
            // Gives one 24-pixel band per leaf plus three margins (120 pixels), and at least 300.
            // For example, 20 leaves give 480 + 120 = 600.
            ClientSize = new Size(760, Math.Max(300, _leaves.Count * LeafHeight + 3 * EdgeMargin));
            DoubleBuffered = true;
            // Repainting on resize lets the distance scale follow the window's width.
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.Clear(Color.White);
            using (var font = new Font(FontFamily.GenericSansSerif, 9))
            using (var titleFont = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold))
            {
                g.DrawString(Resources.Title_dendrogram, titleFont, Brushes.Black, EdgeMargin, 8);

                // The label column is as wide as the longest leaf name, plus 10.
                var labelWidth = _leaves.Max(l => g.MeasureString(l.Name, font).Width) + 10;
                var left = EdgeMargin + labelWidth;
                var right = ClientSize.Width - EdgeMargin;
                var axisY = EdgeMargin + _leaves.Count * LeafHeight;
                // A root distance of 0 would divide by zero, so the scale falls back to 1. For
                // example, with left = 100, right = 720 and maxDistance = 2.0, a distance of 1.0
                // is drawn at x = 410.
                var maxDistance = _root.Distance > 0 ? _root.Distance : 1.0;
                // Leaves sit at distance 0 on the left; the root's join is at the right end.
                Func<double, float> x = d => (float)(left + d / maxDistance * (right - left));

                var positions = new Dictionary<ClusterNode, float>();
                for (var i = 0; i < _leaves.Count; i++)
                {
                    // Leaf i is centred in its band: i = 0 at y = 52, i = 1 at y = 76.
                    var y = EdgeMargin + i * LeafHeight + LeafHeight / 2f;
                    positions[_leaves[i]] = y;
                    g.DrawString(_leaves[i].Name, font, Brushes.Black, EdgeMargin, y - font.GetHeight(g) / 2);
                }
                // Leaf positions must already be set, because DrawNode looks them up when its
                // recursion reaches the leaves.
                DrawNode(g, _root, positions, x);

                g.DrawLine(Pens.Black, left, axisY, right, axisY);
                // Draws five ticks, at 0, 1/4, 1/2, 3/4 and all of maxDistance, each labelled with
                // two decimals.
                for (var t = 0; t <= 4; t++)
                {
                    var d = maxDistance * t / 4;
                    g.DrawLine(Pens.Black, x(d), axisY, x(d), axisY + 4);
                    g.DrawString(d.ToString("0.00"), font, Brushes.Black, x(d) - 12, axisY + 6);
                }
                g.DrawString(Resources.Title_xaxis_dendrogram, font, Brushes.Black, (left + right) / 2f - 20, axisY + 22);
            }
        }

        /// <summary>Draws a node's two branches and returns the y of its join.</summary>
        private static float DrawNode(Graphics g, ClusterNode node, Dictionary<ClusterNode, float> positions, Func<double, float> x)
        {
            if (node.IsLeaf)
            {
                // The recursion ends at the leaves, which return the y given to them in OnPaint.
                return positions[node];
            }
            var yLeft = DrawNode(g, node.Left, positions, x);
            var yRight = DrawNode(g, node.Right, positions, x);
            var xJoin = x(node.Distance);
            // Each branch runs horizontally from the child's own join distance to this node's
            // join. For example, a subcluster joined at 0.5 under a parent at 1.2 gets a branch
            // spanning 0.5 to 1.2, and a leaf's branch starts at 0.
            g.DrawLine(Pens.Blue, x(node.Left.Distance), yLeft, xJoin, yLeft);
            g.DrawLine(Pens.Blue, x(node.Right.Distance), yRight, xJoin, yRight);
            g.DrawLine(Pens.Blue, xJoin, yLeft, xJoin, yRight);
            // The join sits midway between the children, so the parent's branch meets the vertical
            // line at its centre. For example, leaves at 52 and 76 join at 64.
            return (yLeft + yRight) / 2;
        }
    }
}
