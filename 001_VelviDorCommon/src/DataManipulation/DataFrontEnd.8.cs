using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>Libraries, calibration constants, mass tolerance and Bruker flex data.</summary>
    public static partial class DataFrontEnd
    {
        /// <summary>
        /// The key file of the libraries in the working folder: the 8 bytes of the DES key
        /// followed by the 8 bytes of its initialisation vector.
        /// </summary>
        private const string DesKeyFile = "deskey";

        private static Dictionary<string, Point[]> _peakList;
        public static string ActiveSubdirectory { get; set; }
        public static string calibrator_name;
        public static List<Tuple<string, double>> SAIcalibfile_calib_coeff_before = new List<Tuple<string, double>>();
        public static List<Tuple<string, double>> SAIcalibfile_calib_coeff_after = new List<Tuple<string, double>>();

        /// <summary>
        /// Reads the instrument's calibration coefficients from RInitParams.SAIcalibfile, one
        /// "name=value" line each, in file order; lines without a numeric value are passed over.
        /// </summary>
        public static List<Tuple<string, double>> ReadCalibConst()
        {
            var coefficients = new List<Tuple<string, double>>();
            foreach (var line in File.ReadLines(RInitParams.SAIcalibfile))
            {
                var parts = line.Split(new[] { '=' }, 2);
                double value;
                if (parts.Length == 2 && double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    coefficients.Add(Tuple.Create(parts[0].Trim(), value));
                }
            }
            return coefficients;
        }

        /// <summary>
        /// Mass tolerance for matching a peak at the given mass: BaseDelta up to DELTAMASS1,
        /// growing by DELTA1 per dalton up to DELTAMASS2 and by DELTA2 per dalton above it, all
        /// scaled by DELTA_SCALE. With the defaults: 4.2 at 3000, 7.14 at 7000, 7.67 at 12000.
        /// </summary>
        public static double CalcDELTA(double mass)
        {
            double delta = BaseDelta;
            if (mass > DELTAMASS1)
            {
                delta += DELTA1 * (Math.Min(mass, DELTAMASS2) - DELTAMASS1);
            }
            if (mass > DELTAMASS2)
            {
                delta += DELTA2 * (mass - DELTAMASS2);
            }
            return delta * DELTA_SCALE;
        }

        /// <summary>
        /// Sets up the DES provider of the libraries from the key file. A damaged key file (not
        /// the 16 bytes of key and vector, or a weak key) throws CryptographicException.
        /// </summary>
        private static void LoadDes()
        {
            var keyPath = Path.Combine(RInitParams.WorkingDir, DesKeyFile);
            byte[] keyData = File.ReadAllBytes(keyPath);
            if (keyData.Length != 16)
            {
                throw new CryptographicException("Damaged key file: " + keyPath);
            }
            var provider = new DESCryptoServiceProvider();
            provider.Key = keyData.Take(8).ToArray();
            provider.IV = keyData.Skip(8).ToArray();
            des = provider;
        }

        /// <summary>
        /// Writes the text file (library lines "mass TAB intensity TAB name") DES-encrypted to
        /// outputFile, as the library loaders read it.
        /// </summary>
        public static void ConvertfromTexttoEncrypt(string inputFile, string outputFile)
        {
            LoadDes();
            using (var reader = new StreamReader(inputFile))
            using (var fileStreamOut = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            using (var cryptoStreamOut = new CryptoStream(fileStreamOut, des.CreateEncryptor(), CryptoStreamMode.Write))
            using (var writer = new StreamWriter(cryptoStreamOut))
            {
                var line = reader.ReadLine();
                while (line != null)
                {
                    writer.WriteLine(line);
                    line = reader.ReadLine();
                }
            }
        }

        public static void ConvertBrukerDirectory_new() { throw new NotImplementedException(); }
        private static bool PrepareFlexParameters() { throw new NotImplementedException(); }
    }
}
