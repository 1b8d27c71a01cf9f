using System;
using System.Collections.Generic;
using System.Windows;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>Libraries, calibration constants, mass tolerance and Bruker flex data.</summary>
    public static partial class DataFrontEnd
    {
        private static Dictionary<string, Point[]> _peakList;
        public static string ActiveSubdirectory { get; set; }
        public static string calibrator_name;
        public static List<Tuple<string, double>> SAIcalibfile_calib_coeff_before = new List<Tuple<string, double>>();
        public static List<Tuple<string, double>> SAIcalibfile_calib_coeff_after = new List<Tuple<string, double>>();

        public static List<Tuple<string, double>> ReadCalibConst() { throw new NotImplementedException(); }
        public static double CalcDELTA(double mass) { throw new NotImplementedException(); }
        private static void LoadDes() { throw new NotImplementedException(); }
        public static void ConvertfromTexttoEncrypt(string inputFile, string outputFile) { throw new NotImplementedException(); }

        public static void ConvertBrukerDirectory_new() { throw new NotImplementedException(); }
        private static bool PrepareFlexParameters() { throw new NotImplementedException(); }
    }
}
