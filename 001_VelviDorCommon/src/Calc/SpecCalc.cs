using System;

namespace Velvidor.Common.Calc
{
    /// <summary>The spectral libraries and the dispatch of a calculation to RSimul.</summary>
    public class SpecCalc
    {
        public static SpectralLib currentLib;
        public static SpectralLib spectralLib;
        public static SpectralLib userLib;
        public static SpectralLib proteinLib;

        public bool StartCalculation(string[] parameters) { throw new NotImplementedException(); }
    }

    public class BacteriaName
    {
        public string Genus { get; set; }
        public string Species { get; set; }
    }
}
