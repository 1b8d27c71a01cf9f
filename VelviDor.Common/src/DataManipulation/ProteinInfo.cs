using System.Collections.Generic;
using System.Windows;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>A strain of the protein library with its protein masses.</summary>
    public class ProteinInfo
    {
        public string Genus { get; set; }
        public string Species { get; set; }
        public string Strain { get; set; }
        public List<Point> mass = new List<Point>();
    }
}
