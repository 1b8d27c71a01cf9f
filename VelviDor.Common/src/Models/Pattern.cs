using VelviDor.Common.DataManipulation;

namespace VelviDor.Common.Models
{
    /// <summary>One identification row of a well: a library pattern with its scores.</summary>
    public class Pattern
    {
        public string PatternId { get; set; }
        public string PatternIdComplete { get; set; }
        public double Score { get; set; }
        public double Spec_Score { get; set; }
        public double Protein_Score { get; set; }
        public double Total_Score { get; set; }
        public CellState State { get; set; }
    }
}
