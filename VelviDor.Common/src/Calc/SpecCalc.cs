using System;
using System.Globalization;
using System.Threading;

namespace Velvidor.Common.Calc
{
    /// <summary>The spectral libraries and the dispatch of a calculation to RSimul.</summary>
    public class SpecCalc
    {
        public static SpectralLib currentLib;
        public static SpectralLib spectralLib;
        public static SpectralLib userLib;
        public static SpectralLib proteinLib;

        /// <summary>
        /// parameters[0] names the calculation: "calibration" (calibrant masses file, spectrum,
        /// output constants file) or "identification" (parameters file). The result files are
        /// written with a point as decimal separator, so the calculation runs with en-US
        /// formatting and the caller's culture is restored afterwards. Returns false when the
        /// identification refuses the spectrum or the calculation is unknown.
        /// </summary>
        public bool StartCalculation(string[] parameters)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                switch (parameters[0])
                {
                    case "calibration":
                        RSimul.RCalibrate(parameters[1], parameters[2], parameters[3], false);
                        return true;
                    case "identification":
                        return RSimul.RIdent(parameters[1]);
                    default:
                        return false;
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }

    public class BacteriaName
    {
        public string Genus { get; set; }
        public string Species { get; set; }
    }
}
