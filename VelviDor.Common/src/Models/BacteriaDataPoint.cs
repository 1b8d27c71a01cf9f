namespace VelviDor.Common.Models
{
    /// <summary>A peak (mass X, intensity Y) of a named library spectrum.</summary>
    public class BacteriaDataPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Bacteria { get; set; }
    }
}
