using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;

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

        /// <summary>The plate template ConvertBrukerDirectory writes into the Bruker run folder.</summary>
        private const string ConvertedFileName = "converted.xml";

        /// <summary>
        /// The spot at the end of a Bruker well folder's name: the row letter and the column
        /// without a leading zero, as in "0_A1" or "0_H12".
        /// </summary>
        private static readonly Regex BrukerSpot = new Regex("([A-Z])([1-9][0-9]?)$");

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

        /// <summary>
        /// Asks for a Bruker flex run folder and converts it (ConvertBrukerDirectory). Cancelled,
        /// nothing changes.
        /// </summary>
        public static void SelectAndConvertBrukerDirectory()
        {
            using (var browser = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (browser.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                ConvertBrukerDirectory(browser.SelectedPath);
            }
        }

        /// <summary>
        /// Writes ConvertedFileName into the run folder: the plate template named after the folder
        /// with one sample, named after its folder, in each well the run holds; path_to_converted
        /// is then the run folder, from which PrepareFlexParameters takes the wells' data.
        /// </summary>
        private static void ConvertBrukerDirectory(string runDirectory)
        {
            var model = new PlateModel1
            {
                PlateTitle = new DirectoryInfo(runDirectory).Name,
                PlateCellsforXml = FindBrukerWells(runDirectory)
                    .OrderBy(w => w.Key.Item1).ThenBy(w => w.Key.Item2)
                    .Select(w => new PlateCellModel
                    {
                        PlateRow = w.Key.Item1,
                        PlateColumn = w.Key.Item2,
                        IsCalibrator = false,
                        Sample = Path.GetFileName(w.Value),
                        CellState = CellState.Editable
                    }).ToList()
            };

            var serializer = new XmlSerializer(typeof(PlateModel1));
            using (var fs = new FileStream(Path.Combine(runDirectory, ConvertedFileName), FileMode.Create))
            {
                serializer.Serialize(fs, model);
            }
            path_to_converted = runDirectory;
        }

        /// <summary>
        /// The well folders of a Bruker run folder, by (row, column): folders whose name ends with
        /// the spot of the well on the target, "0_A1" for row 1 and column 1, and whose
        /// 1/1SLin holds fid and acqu. Spots off the plate are passed over; of several folders of
        /// one well the first by name counts.
        /// </summary>
        private static Dictionary<Tuple<int, int>, string> FindBrukerWells(string runDirectory)
        {
            var wells = new Dictionary<Tuple<int, int>, string>();
            foreach (var dir in Directory.GetDirectories(runDirectory).OrderBy(d => d, StringComparer.Ordinal))
            {
                var match = BrukerSpot.Match(Path.GetFileName(dir));
                var raw = Path.Combine(dir, "1", "1SLin");
                if (!match.Success || !File.Exists(Path.Combine(raw, "fid")) || !File.Exists(Path.Combine(raw, "acqu")))
                {
                    continue;
                }
                var well = Tuple.Create(match.Groups[1].Value[0] - 'A' + 1,
                    int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
                if (well.Item1 <= RowsCount && well.Item2 <= ColumnsCount && !wells.ContainsKey(well))
                {
                    wells.Add(well, dir);
                }
            }
            return wells;
        }

        /// <summary>
        /// Makes the wells of _cellList ready for ProcessDeviceFiles: each well's folder of the
        /// Bruker run in path_to_converted is copied, under its own name, into
        /// SpectraFromSAI/_eGroup/well/, where FindResultFileNameFlex finds it. False when the run
        /// folder is unknown or gone, holds no data for one of the wells, or cannot be copied.
        /// </summary>
        private static bool PrepareFlexParameters()
        {
            if (_cellList.Count == 0)
            {
                return true;
            }
            if (string.IsNullOrEmpty(path_to_converted) || !Directory.Exists(path_to_converted))
            {
                Log.LogError(string.Format(CultureInfo.CurrentCulture, Resources.MsgFolderDoesNotExistTemplate,
                    path_to_converted));
                return false;
            }

            var wells = FindBrukerWells(path_to_converted);
            try
            {
                foreach (var cell in _cellList)
                {
                    string source;
                    if (!wells.TryGetValue(Tuple.Create(cell.PlateRow, cell.PlateColumn), out source))
                    {
                        Log.LogError(string.Format(CultureInfo.CurrentCulture, Resources.MsgFolderDoesNotExistTemplate,
                            Path.Combine(path_to_converted, "*" + cell.WellName)));
                        return false;
                    }
                    CopyDirectory(source, Path.Combine(RInitParams.SpectraFromSAI, _eGroup, cell.WellName,
                        Path.GetFileName(source)));
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.LogError(ex);
                return false;
            }
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }
    }
}
