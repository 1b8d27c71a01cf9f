using System.Collections.Generic;
using System.Drawing;
using VelviDor.Common.DataManipulation;

namespace VelviDor.Common.Models
{
    /// <summary>
    /// A plate report (identification or resistance) as the report window shows it and its HTML
    /// file holds it: the header lines, the column titles and one row per result line.
    /// </summary>
    public class ReportModel
    {
        public ReportModel()
        {
            Letterhead = new List<string>();
            Header = new List<KeyValuePair<string, string>>();
            Rows = new List<ReportRow>();
        }

        public string Title { get; set; }
        /// <summary>The laboratory's lines above the title.</summary>
        public List<string> Letterhead { get; private set; }
        /// <summary>Label and value lines below the title (plate, calibrator).</summary>
        public List<KeyValuePair<string, string>> Header { get; private set; }
        public string[] Columns { get; set; }
        public List<ReportRow> Rows { get; private set; }
    }

    /// <summary>
    /// One line of a report. State colours it: CompleteGreen, CompleteYellow or CompleteRed; any
    /// other state leaves it uncoloured.
    /// </summary>
    public class ReportRow
    {
        public string[] Cells { get; set; }
        public CellState State { get; set; }

        /// <summary>The row's background: Color.Empty when the state gives no colour.</summary>
        public Color Colour
        {
            get
            {
                switch (State)
                {
                    case CellState.CompleteGreen:
                        return Color.FromArgb(144, 238, 144);
                    case CellState.CompleteYellow:
                        return Color.FromArgb(255, 255, 128);
                    case CellState.CompleteRed:
                        return Color.FromArgb(255, 128, 128);
                    default:
                        return Color.Empty;
                }
            }
        }
    }

    /// <summary>
    /// A node of the cluster dendrogram: a leaf is one well (named by well and caption), an inner
    /// node joins Left and Right at Distance.
    /// </summary>
    public class ClusterNode
    {
        public string Name { get; set; }
        public ClusterNode Left { get; set; }
        public ClusterNode Right { get; set; }
        public double Distance { get; set; }

        public bool IsLeaf
        {
            get { return Left == null; }
        }

        /// <summary>The leaves under this node, in the order the dendrogram draws them.</summary>
        public IEnumerable<ClusterNode> Leaves
        {
            get
            {
                if (IsLeaf)
                {
                    yield return this;
                    yield break;
                }
                foreach (var leaf in Left.Leaves)
                    yield return leaf;
                foreach (var leaf in Right.Leaves)
                    yield return leaf;
            }
        }
    }
}
