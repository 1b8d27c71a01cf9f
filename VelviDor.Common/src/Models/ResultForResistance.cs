namespace VelviDor.Common.Models
{
    /// <summary>Resistance of a well against its control for one species.</summary>
    public class ResultForResistance
    {
        public string species;
        public double probability;
        public double max_peak_intens;
        public double max_peak_mass;
    }
}
