/*
 * Turns mass spectra into calibration constants, identification scores and report files, reading
 * and writing shared static settings and results in DataFrontEnd. RCalibrate fits a three-term
 * constant set from a calibrant spectrum and writes it as a tab-separated "a\tb\tc" file, which
 * LoadCalibConstants reads back in RCalibrate's own reuse check. RIdent and RIdentResist pick
 * peaks with such constants and rank them against SpecCalc.currentLib. RIdent also writes peak,
 * spectrum, mixture, warning and score files named in a parameter file. Each processing variant
 * runs on a Spectrum freshly loaded from disk, and status, scores and PCR curves pass between
 * calls through DataFrontEnd fields.
 */
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Velvidor.Common.Calc
{
    /// <summary>
    /// Contains only static members. Everything shared between calls lives in DataFrontEnd fields
    /// and in the static sub_string used by ContainsSubString.
    /// </summary>
    class RSimul
    {
        /// <summary>
        /// Ends in one of six ways. A neutral file is written for non-SAI or Method_Olig runs. A
        /// stored default constant file is reused. A skip, weak-spectrum or fit failure writes
        /// zeroed constants. Otherwise the fitted a, b, c are written with the DELTA score.
        /// outconsPath is written on every path, and default_prot_name is refreshed from it only
        /// outside info mode.
        /// </summary>
        public static void RCalibrate(string cmassesPath, string cspectraPath, string outconsPath, bool info_mode)
        {
            // Reset on entry. Only a successful non-info write for a file other than "00.xml" sets
            // it back to true.
            DataFrontEnd.DoWriteCurrentCalibrator = false;

            // The values written here, 0 1 0 and a score of 0, are the same triple as
            // neutral_constants below. Status_Calib is not cleared on this path, so a status left
            // by an earlier call survives.
            if ((!DataFrontEnd.CreateXmlForSAI.Equals("1")) || DataFrontEnd.Method_Olig)
            {
                using (StreamWriter st = new StreamWriter(outconsPath))
                {
                    st.WriteLine("a\tb\tc");
                    st.WriteLine("{0}\t{1}\t{2}", 0, 1, 0);
                    st.WriteLine("{0}", 0);

                }
                return;
            }

            // Every failure path appends a tag to this string. The final step treats any non-empty
            // value as failure and writes zeros instead of the fitted constants.
            DataFrontEnd.Status_Calib = "";

            // Stays null in info mode. Every File.Copy that targets it is guarded by !info_mode.
            string default_prot_name = null;
            if (!info_mode)
            {
                default_prot_name = Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory,
                        RInitParams.BisCalibratorOutput);
                if (File.Exists(default_prot_name))
                {
                    // calibrate in default protein locations, if at least one calibration protein was found
                    bool has_prot = true;
                    List<double> const_list = SComparer.LoadCalibConstants(default_prot_name);

                    // Only a file yielding exactly three constants that are not all zero is
                    // reused. A 0 0 0 row, as ClearCalibConst writes after a failure, falls
                    // through to a new calibration.
                    if (const_list.Count != 3)
                    {
                        has_prot = false;
                    }
                    if (has_prot)
                    {
                        if ((const_list[0] == 0) && (const_list[1] == 0) && (const_list[2] == 0))
                        {
                            has_prot = false;
                        }
                    }

                    if (has_prot)
                    {
                        // Overwrite is allowed, so any earlier output at outconsPath is replaced
                        // by the stored constants.
                        File.Copy(default_prot_name, outconsPath, true);
                        return;
                    }
                }
            }

            // These stay 0 unless CalcCalibConstants returns two or more values. If all three are
            // still equal, the check after the fit fails the calibration.
            double a = 0.0;
            double b = 0.0;
            double c = 0.0;

            // Passed to the first peak picking, so peaks are picked before any fitted constants
            // exist.
            List<double> neutral_constants = new List<double>( new double[] { 0, 1, 0 } );

            List<double> calibrant_masses = SComparer.LoadCalibMasses(cmassesPath);

            // Used for every processing pass in this method except the strain check. That check
            // switches to DataFrontEnd.noise_value.
            double noise_value = 4;

            int peak_width = 100;

            // START calibration

            Spectrum spectrum = Spectrum.LoadXml(cspectraPath, 3000);
            spectrum.processSpectrum2(3, noise_value);

            bool skip_calibration = true;

            // Used twice: to force recalibration for "00.xml" and to stop that file from setting
            // DoWriteCurrentCalibrator.
            string file_name = System.IO.Path.GetFileName(cspectraPath);

            // skip_calibration stays true only when every check below passes. The before and after
            // coefficient lists must match pair by pair, in the same order and count.
            // AutoCalibrateSAI must be longer than two characters. The calibrator name must be
            // non-null and must not contain "oli". Info mode and the file "00.xml" always force a
            // recalibration.
            if ((!info_mode) && (!file_name.Equals("00.xml")) && (RInitParams.SAIcalibfile.Length > 5))
            {
                // Re-reads the current coefficients so they can be compared with the list captured
                // before. A single differing Item1 or Item2 in any pair clears the flag.
                DataFrontEnd.SAIcalibfile_calib_coeff_after = DataFrontEnd.ReadCalibConst();

                if (DataFrontEnd.SAIcalibfile_calib_coeff_before.Count == DataFrontEnd.SAIcalibfile_calib_coeff_after.Count)
                {
                    for (int i = 0; i < DataFrontEnd.SAIcalibfile_calib_coeff_before.Count; i++)
                    {
                        if (DataFrontEnd.SAIcalibfile_calib_coeff_before[i].Item1 != DataFrontEnd.SAIcalibfile_calib_coeff_after[i].Item1)
                        {
                            skip_calibration = false;
                        }
                        if (DataFrontEnd.SAIcalibfile_calib_coeff_before[i].Item2 != DataFrontEnd.SAIcalibfile_calib_coeff_after[i].Item2)
                        {
                            skip_calibration = false;
                        }
                    }
                }
                else
                {
                    skip_calibration = false;
                }
            }
            else
            {
               skip_calibration = false;
            }


            if ((DataFrontEnd.AutoCalibrateSAI == null) || (DataFrontEnd.AutoCalibrateSAI.Length <= 2))
            {
                skip_calibration = false;
            }

            if (DataFrontEnd.calibrator_name == null)
            {
                skip_calibration = false;
            }
            else
            {
                if (DataFrontEnd.calibrator_name.Contains("oli")) skip_calibration = false;
            }

            // Writes zeros and the "no SAI calib" status. Copying them to the default file means
            // the reuse check will not accept them on the next call.
            if (skip_calibration)
            {
                DataFrontEnd.Status_Calib += "no SAI calib";
                ClearCalibConst(outconsPath);
                if (!info_mode)
                {
                    File.Copy(outconsPath, default_prot_name, true);
                }
                return;
            }


            // The processed spectrum is saved over cspectraPath. Each later LoadXml of that path
            // in this method reads the processed data, not the original input.
            spectrum = Spectrum.LoadXml(cspectraPath, 3000);
            spectrum.processSpectrum2(3, noise_value);
            spectrum.SaveSpectrumXml(cspectraPath);

            // The strength test looks only inside the min_mass_for_good to max_mass_for_good
            // window. It compares the maximum's Item2 against
            // Minimum_Level_of_Good_Spec_Calibration.
            spectrum = spectrum.CutSpectrum(DataFrontEnd.min_mass_for_good, DataFrontEnd.max_mass_for_good);
            Tuple<double, double> max_peak = spectrum.GetMaximumIntensity();

            if (max_peak.Item2 < DataFrontEnd.Minimum_Level_of_Good_Spec_Calibration)
            {
                DataFrontEnd.Status_Calib += "spectrum weak";
                ClearCalibConst(outconsPath);
                if (!info_mode)
                {
                    File.Copy(outconsPath, default_prot_name, true);
                }
                return;
            }


            // Reloaded because the spectrum above was replaced by its cut copy. This pass uses
            // processSpectrum rather than processSpectrum2.
            spectrum = Spectrum.LoadXml(cspectraPath, 3000);
            spectrum.processSpectrum(3, noise_value);

            // Taken before peak picking and handed to CalcCalibConstants as its starting position.
            double Initial_peak_Position = spectrum.GetMaximumMass();
            spectrum.peakPicking(peak_width, 3000, neutral_constants);

            List<Tuple<double, double>> matches = spectrum.get_mass_intens();

            string peaks_file_name = "";
            // In info mode peaks_file_name stays "" and no peak file is written. The empty path is
            // still passed to CalcCalibConstants.
            if (!info_mode) peaks_file_name = Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory, RInitParams.BisCalibratorPeaks);
            if (!info_mode)
            {
                // One tab-separated row per picked peak, below a "mass\tintensity" header.
                using (StreamWriter st = new StreamWriter(peaks_file_name))
                {
                    st.WriteLine("mass\tintensity");
                    foreach (Tuple<double, double> peak in matches)
                    {
                        st.WriteLine("{0}\t{1}", peak.Item1, peak.Item2);
                    }
                }
            }


            // The fit gets the picked spectrum, the calibrant masses, the fixed argument 10, the
            // configured maximum degree, the initial peak position and the peak file path.
            List<double> result = SComparer.CalcCalibConstants(spectrum, calibrant_masses, 10,
                DataFrontEnd.approximation_max_degree, Initial_peak_Position, peaks_file_name);

            // The fit returns lowest order first: result[0] goes to c, result[1] to b, result[2]
            // to a, and any further entries are ignored. For example, {5, 1.0002, 1e-8} gives c=5,
            // b=1.0002, a=1e-8. With two values a is 0; with fewer than two, all stay 0.
            if (result.Count >= 3)
            {
                a = result[2];
                b = result[1];
                c = result[0];
            }
            if (result.Count == 2)
            {
                a = 0;
                b = result[1];
                c = result[0];
            }
            // Catches an empty or one-value result, which leaves 0,0,0, and any fit whose three
            // values are equal. Unlike the other failure paths, this one returns without copying
            // outconsPath to default_prot_name.
            if ((c == b) && (b == a))
            {
                DataFrontEnd.Status_Calib += "CalcCalibConstants failed";
                ClearCalibConst(outconsPath);
                return;
            }
            // Reset so the third output line is 0 unless the strain check below finds a match.
            DataFrontEnd.DELTA_score = 0;

            // Given the entry check, CreateXmlForSAI is "1" whenever execution reaches this line.
            if (DataFrontEnd.CreateXmlForSAI.Equals("1"))
            {
                // A constant term c beyond Calibration_ConstLimit in either sign, or a raised
                // DELTA_wrong, adds "constant outlets". That status makes the final step write
                // zeros.
                if ((Math.Abs(c) > DataFrontEnd.Calibration_ConstLimit) || (DataFrontEnd.DELTA_wrong))
                {
                    Helper.SetAppCulture();
                    DataFrontEnd.Status_Calib += "constant outlets";
                }
                else
                {
                    if (RInitParams.BS_Strain != null)
                    {
                        // The strain check runs only for a BS_Strain longer than five characters.
                        // Shorter or null values keep DELTA_score at 0.
                        if (RInitParams.BS_Strain.Length > 5)
                        {
                            noise_value = DataFrontEnd.noise_value;
                            spectrum = Spectrum.LoadXml(cspectraPath, 3000);
                            spectrum.processSpectrum(3, noise_value);
                            // Unlike the calibration pass, this picking uses the freshly fitted
                            // constants in result. It also uses a peak width of 70 instead of 100.
                            spectrum.peakPicking(70, 3000, result);

                            Dictionary<string, double> scores;
                            try
                            {
                                scores = SComparer.CompSpSl(spectrum, SpecCalc.currentLib, false);
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Error while comparsion spectrum with library.", ex);
                            }

                            List<KeyValuePair<string, double>> sorted_scores = scores.ToList();
                            // Sorts by score, highest first, so the loop below meets the
                            // best-scoring library entry first.
                            sorted_scores.Sort((x, y) => y.Value.CompareTo(x.Value));

                            string strain_lower = RInitParams.BS_Strain.ToLower();
                            // The first entry whose lowercased name contains the lowercased strain
                            // sets DELTA_score and ends the loop. If it falls below
                            // Calibration_BisYellow, "bad ID" is appended as well. With no match,
                            // both the score and the status stay unchanged.
                            for (int i = 0; i < sorted_scores.Count; i++)
                            {
                                KeyValuePair<string, double> name_score = sorted_scores[i];
                                string name_lower = name_score.Key.ToLower();
                                if (name_lower.Contains(strain_lower))
                                {
                                    DataFrontEnd.DELTA_score = DataFrontEnd.GetProbability(sorted_scores[i].Value);
                                    if (DataFrontEnd.DELTA_score >= DataFrontEnd.Calibration_BisYellow) break;

                                    DataFrontEnd.Status_Calib += "bad ID";
                                    Helper.SetAppCulture();

                                    break;

                                }
                            }
                        }
                    }
                }
            }

            // Outside info mode, either zeros or the fitted constants end up in outconsPath, and
            // then in the default file. In info mode the fitted values are written even when
            // Status_Calib is non-empty.
            if (!info_mode)
            {
                if (DataFrontEnd.Status_Calib.Length > 0)
                {
                    ClearCalibConst(outconsPath);
                }
                else
                {
                    using (StreamWriter st = new StreamWriter(outconsPath))
                    {
                        st.WriteLine("a\tb\tc");
                        st.WriteLine("{0}\t{1}\t{2}", a, b, c);
                        st.WriteLine("{0}", DataFrontEnd.DELTA_score);
                    }
                    if (!file_name.Equals("00.xml")) DataFrontEnd.DoWriteCurrentCalibrator = true;
                }
                File.Copy(outconsPath, default_prot_name, true);
                return;
            }
            else
            {
                using (StreamWriter st = new StreamWriter(outconsPath))
                {
                    st.WriteLine("a\tb\tc");
                    st.WriteLine("{0}\t{1}\t{2}", a, b, c);
                    st.WriteLine("{0}", DataFrontEnd.DELTA_score);
                }

            }

        }

        /// <summary>
        /// Writes identical content to calibration_report.txt in the active folder and to
        /// outconsPath. The constants row is always 0 0 0, and the third line holds the
        /// Status_Calib text where a successful run writes the DELTA score.
        /// </summary>
        public static void ClearCalibConst(string outconsPath)
        {
            string default_error_name = Path.Combine(PathHelper.PathToActiveFolder, DataFrontEnd.ActiveSubdirectory,
                    "calibration_report.txt");
            using (StreamWriter st = new StreamWriter(default_error_name))
            {
                st.WriteLine("a\tb\tc");
                st.WriteLine("{0}\t{1}\t{2}", 0, 0, 0);
                st.WriteLine("{0}", DataFrontEnd.Status_Calib);
            }


            using (StreamWriter st = new StreamWriter(outconsPath))
            {
                st.WriteLine("a\tb\tc");
                st.WriteLine("{0}\t{1}\t{2}", 0, 0, 0);
                st.WriteLine("{0}", DataFrontEnd.Status_Calib);
            }
        }

        /// <summary>
        /// Carries the search text into ContainsSubString, which serves as the RemoveAll predicate.
        /// It must be assigned right before each RemoveAll, and every caller of this class shares
        /// it.
        /// </summary>
        private static string sub_string;

        /// <summary>
        /// Returns false only when the good-range spectrum is too weak and Method_Olig is off. By
        /// then only the ".res" file has been written. Returns true after writing all outputs.
        /// Throws on a missing parameter, an unloaded library or a comparison error.
        /// </summary>
        public static bool RIdent(string paramsPath)
        {
            Dictionary<string, string> @params;

            try
            {
                // Each non-blank line is split at the first '=' only, so values may themselves
                // contain '='. A line without '=' fails on parts[1]. A repeated key fails in
                // ToDictionary. Both failures are rethrown as the parse error; IOException passes
                // through unchanged. The file is read in AppEncoding, as WriteOptionFile writes it.
                @params = File.ReadLines(paramsPath, System.Text.Encoding.GetEncoding(RInitParams.AppEncoding))
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .ToDictionary(parts => parts[0], parts => parts[1]);
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Couldn't parse parameters from parameters file.", ex);
            }

            // All eight keys must be present, or an exception names the first one missing. Extra
            // keys are accepted.
            List<string> requiredParams = new List<string> { "cal_path", "input", "out_peaks", "out_spectrum", "out_scores", "out_mix", "top", "delta" };

            foreach (string param_i in requiredParams)
            {
                if (!@params.ContainsKey(param_i))
                {
                    throw new Exception("There is no \"" + param_i + "\" param in params file.");
                }
            }

            // Checked before any spectrum is loaded, so a missing library fails fast without
            // writing output files.
            if (SpecCalc.currentLib == null)
            {
                throw new Exception("Couldn't parse spectral library.");
            }
            List<double> calibrationConstants = SComparer.LoadCalibConstants(@params["cal_path"]);

            double noiseWindow = DataFrontEnd.noise_value;

            // Method_Olig widens the noise window four times, for example 5 becoming 20, and
            // lowers the loaded mass floor from 3000 to 2300.
            if (DataFrontEnd.Method_Olig) noiseWindow = noiseWindow * 4;

            Spectrum processedSpectrum;
            Spectrum goodRangeSpectrum;
            Spectrum prePickingSpectrum;

            float min_mass = 3000;
            if (DataFrontEnd.Method_Olig) min_mass = 2300;

            // The processing calls change the object they are called on. Each variant therefore
            // starts from its own load of the same input file.
            processedSpectrum = Spectrum.LoadXml(@params["input"], min_mass);
            processedSpectrum.processSpectrum2(3, noiseWindow);

            goodRangeSpectrum = Spectrum.LoadXml(@params["input"], min_mass);
            goodRangeSpectrum.processSpectrum2(3, noiseWindow);

            prePickingSpectrum = Spectrum.LoadXml(@params["input"], min_mass);

            int peakWidth = 70;
            prePickingSpectrum.processSpectrum(3, noiseWindow);
            // Peaks are picked with width 70 and thinned to isolated ones within a window of 100.
            // Their resolution is measured against processedSpectrum and written to out_peaks plus
            // ".res", one decimal per column.
            prePickingSpectrum.peakPickingOriginalSAI(peakWidth);

            double windowSize = 100;
            prePickingSpectrum.selectIsolatedPeaks(windowSize);

            List<Tuple<double, double>> res = prePickingSpectrum.calcResolution(processedSpectrum, windowSize);
            string fileResPath = @params["out_peaks"] + ".res";
            using (StreamWriter st = new StreamWriter(fileResPath))
            {
                st.WriteLine("mass\t\tresolution");
                foreach (Tuple<double, double> mRes in res)
                {
                    st.WriteLine("{0:F1}\t\t{1:F1}", mRes.Item1, mRes.Item2);
                }
            }

            // Reloaded because picking and isolation changed the earlier object. This fresh copy
            // is the one picked for library comparison.
            prePickingSpectrum = Spectrum.LoadXml(@params["input"], min_mass);
            prePickingSpectrum.processSpectrum(3, noiseWindow);
            goodRangeSpectrum = goodRangeSpectrum.CutSpectrum(DataFrontEnd.min_mass_for_good, DataFrontEnd.max_mass_for_good);

            Tuple<double, double> max_peak = goodRangeSpectrum.GetMaximumIntensity();

            // The weak-spectrum exit is skipped under Method_Olig, so oligo runs always go on to
            // write every report.
            if (max_peak.Item2 < DataFrontEnd.Minimum_Level_of_Good_Spec)
            {
                if (!DataFrontEnd.Method_Olig)
                {
                    return false;
                }
            }

            // Passes a quarter of the point count, for example 5000 for a 20000-point spectrum, to
            // get_mass_intens for the out_spectrum file.
            int last = processedSpectrum.GetCount() / 4;
            List<Tuple<double, double>> spectrumPoints = processedSpectrum.get_mass_intens(last);

            string fileSpecPath = @params["out_spectrum"];

            using (StreamWriter st = new StreamWriter(fileSpecPath))
            {
                st.WriteLine("mass\tintensity");
                foreach (Tuple<double, double> peak in spectrumPoints)
                {
                    st.WriteLine("{0}\t{1}", peak.Item1, peak.Item2);
                }
            }

            // This picking uses the constants loaded from cal_path. The resulting peaks feed the
            // peak file, both library comparisons and the culture-medium check below.
            prePickingSpectrum.peakPicking(peakWidth, min_mass, calibrationConstants);

            List<Tuple<double, double>> peaks = prePickingSpectrum.get_mass_intens();

            string filePeaksPath = @params["out_peaks"];

            using (StreamWriter st = new StreamWriter(filePeaksPath))
            {
                st.WriteLine("mass\tintensity");
                foreach (Tuple<double, double> peak in peaks)
                {
                    // Math.Round rounds halves to even, so 22.5 becomes 22. Under Method_Olig only
                    // peaks whose rounded intensity exceeds 22 are written: 22.4 is dropped and
                    // 22.6, which becomes 23, is kept.
                    int mass = (int)Math.Round(peak.Item1);
                    int intensity = (int)Math.Round(peak.Item2);

                    if (DataFrontEnd.Method_Olig)
                    {
                        if (intensity > 22)
                        {
                            st.WriteLine("{0:D}\t{1:D}", mass, intensity);
                        }
                    }
                    else
                    {

                        st.WriteLine("{0:D}\t{1:D}", mass, intensity);

                    }

                }
            }

            Dictionary<string, double> protein_scores = null;
            List<KeyValuePair<string, double>> sorted_protein_scores = null;

            // Protein scores are computed only when protein_database is set. Otherwise
            // sorted_protein_scores stays null, and it is read only under the same flag.
            if (DataFrontEnd.protein_database)
            {
                try
                {
                    protein_scores = SComparer.CompSpSl(prePickingSpectrum, SpecCalc.proteinLib, false);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error while comparsion spectrum with library.", ex);
                }
                sorted_protein_scores = protein_scores.ToList();
                sorted_protein_scores.Sort((x, y) => y.Value.CompareTo(x.Value));
            }

            Dictionary<string, double> scores;
            try
            {
                scores = SComparer.CompSpSl(prePickingSpectrum, SpecCalc.currentLib, false);
            }
            catch (Exception ex)
            {
                throw new Exception("Error while comparsion spectrum with library.", ex);
            }

            List<KeyValuePair<string, double>> sorted_scores = scores.ToList();
            sorted_scores.Sort((x, y) => y.Value.CompareTo(x.Value));

            string mixPath = @params["out_mix"];

            var green_count = 0; var yellow_count = 0;
            var used_strains = new List<BacteriaName>();
            var speciesNamesList = new List<string>();
            var genusList = new List<string>();

            // Classifies rows in descending score order. A probability of at least New_BisYellow
            // counts as green, a probability above New_BisRed counts as yellow, and the first at
            // or below New_BisRed stops the loop.
            for (int i = 0; i < sorted_scores.Count; ++i)
            {

                double probability = DataFrontEnd.GetProbability(sorted_scores[i].Value);

                if (probability >= DataFrontEnd.New_BisYellow)
                {
                    // Names are split on spaces, so each key needs at least two words. For
                    // example, "Escherichia coli K12" gives genus "escherichia" and species
                    // "coli", and the remaining words are ignored.
                    var genus = sorted_scores[i].Key.ToLower().Split(Helper.SpaceCharArray)[0];
                    string species = sorted_scores[i].Key.ToLower().Split(Helper.SpaceCharArray)[1];

                    used_strains.Add(new BacteriaName {Genus = genus, Species = species});
                    // A genus is listed once, and only from rows whose index is below
                    // MaxLinesReport.
                    if (!genusList.Contains(genus) && (i < DataFrontEnd.MaxLinesReport))
                    {
                        genusList.Add(genus);
                    }

                    green_count++;
                    speciesNamesList.Add(genus + " " + species);

                }

                else
                {
                    if (probability <= DataFrontEnd.New_BisRed) break;
                    yellow_count++;

                }
            }


            // The number of score rows depends on the settings. AddGreenToReport shows green rows
            // only. AddYellowToReport adds the yellow rows. Otherwise the report shows up to
            // MaxLinesReport rows. In the first two cases the count never exceeds sorted_scores.Count.
            int display_counter = 0;
            if (DataFrontEnd.AddGreenToReport > 0)
            {
                display_counter = green_count;
            }
            else
            {
                if (DataFrontEnd.AddYellowToReport > 0)
                {
                    display_counter = green_count + yellow_count;
                }
                else
                {
                    display_counter = Math.Min((int)DataFrontEnd.MaxLinesReport, sorted_scores.Count);
                }
            }

            // Runs only with more than two green species. Each exclusion set takes the first
            // MaxLinesReport green names. Every set member found exactly in that list removes all
            // names containing it. An emptied list marks the result as excluded, and the loop
            // stops.
            bool exclude_for_strains = false;
            if (speciesNamesList.Count > 2)
                foreach (var exclusion_set in DataFrontEnd.new_exclude)
                {
                    var mtop = new List<string>();

                    for (var row = 0; row < DataFrontEnd.MaxLinesReport; row++)
                    {
                        if (row < speciesNamesList.Count)
                        {
                            mtop.Add(speciesNamesList[row]);
                        }
                    }
                    foreach (var s in exclusion_set)
                    {
                        string s1 = s.ToLower();
                        if (mtop.Contains(s1))
                        {
                            sub_string = s1;
                            mtop.RemoveAll(ContainsSubString);
                        }
                    }

                    if (mtop.Count < 1)
                    {
                        exclude_for_strains = true;
                        break;
                    }
                }



            // Writes "empty" when fewer than two genera are listed or an exclusion set matched.
            // Otherwise it writes one line per genus, each followed by a tab and an empty field.
            using (StreamWriter st = new StreamWriter(mixPath))
            {
                if (genusList.Count < 2 || exclude_for_strains)
                {
                    st.WriteLine("empty");
                }
                else
                {
                    foreach (string genus in genusList)
                    {
                        st.WriteLine("{0}\t{1}", genus, "");
                    }
                }

            }

            string h_pylory_warning = "";

            // The starting distance is replaced by the first closer peak. If peaks is empty, the
            // distance never drops below the 40 and 50 limits, and no warning is set.
            double distance = 55555;
            double distance_peak_height = 0;
            double distance_peak_height2 = 0;
            double distance_peak_mass = 0;

            double h_pylory_double_peak_position = DataFrontEnd.CultureMediumPeakPosition;

            // Runs only when CultureMediumPeakPosition exceeds 10000. The thread culture is set
            // with SetAppCulture here, and it is reset to en-US at the end of this block.
            if (h_pylory_double_peak_position > 10000)
            {

                Helper.SetAppCulture();

                // Finds the picked peak nearest the configured position and keeps its mass and
                // height.
                foreach (var peaks_i in peaks)
                {
                    double distance_current = Math.Abs(h_pylory_double_peak_position - (peaks_i.Item1));
                    if (distance_current < distance)
                    {
                        distance_peak_height = peaks_i.Item2;
                        distance_peak_mass = peaks_i.Item1;
                        distance = distance_current;
                    }
                }
                // A peak within 40 of the position and higher than 80 is enough on its own for the
                // warning.
                if (Math.Abs(distance) < 40)
                {
                    if (distance_peak_height > 80)
                    { h_pylory_warning = Resources.Mixture_Warning1; }
                }

                // A peak within 50 starts a second search around half of that peak's mass. For
                // example, position 12000 with a nearest peak at 12030 of height 50 gets no first
                // warning. The second search centres on 6015. A peak at 6010 of height 90 then
                // gives distance 5 below 20, 50 above 35 and 90 above 70, so the warning is set.
                if (Math.Abs(distance) < 50)
                {
                    distance = 55555;
                    h_pylory_double_peak_position = distance_peak_mass / 2;

                    foreach (var peaks_i in peaks)
                    {
                        double distance_current = Math.Abs(h_pylory_double_peak_position - (peaks_i.Item1));
                        if (distance_current < distance)
                        {
                            distance_peak_height2 = peaks_i.Item2;
                            distance = distance_current;
                        }
                    }
                    if (Math.Abs(distance) < 20)
                    {
                        if (distance_peak_height > 35)
                        {
                            if (distance_peak_height2 > 70)
                                h_pylory_warning = Resources.Mixture_Warning1;
                        }
                    }
                }
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            }

            // ---------------------------------------- rotavirus
            string rotavirus_warning = "";
            // The top list holds the first MaxLinesReport green names, already lowercased. The
            // first subset with any member in that list sets a warning naming the subset's first
            // entry, and both loops stop there.
            if (DataFrontEnd.list_complex.Count > 0)
            {
                var top = new List<string>();
                for (var row = 0; row < DataFrontEnd.MaxLinesReport; row++)
                {
                    if (row < speciesNamesList.Count) top.Add(speciesNamesList[row]);
                }
                foreach (var subset in DataFrontEnd.list_complex)
                {
                    foreach (var s in subset)
                    {
                        var s1 = s.ToLower();
                        if (top.Contains(s1))
                        {
                            rotavirus_warning = Resources.Mixture_Warning2 + " " + subset.First() + "?";
                            break;
                        }
                    }
                    if (rotavirus_warning.Length > 0)
                    {
                        break;
                    }
                }
            }

            // The warnings file is the out_mix path with its extension changed to "agar". Its
            // single line starts with a space, and the two warnings are separated by a space.
            var warningsPath = @params["out_mix"];
            warningsPath = Path.ChangeExtension(warningsPath, "agar");

            // ----------------------------------------

            using (StreamWriter st = new StreamWriter(warningsPath))
            {
                st.WriteLine("{0}", " " + rotavirus_warning + " " + h_pylory_warning);
            }



            // Writes display_counter rows from the sorted scores. Each row holds the name, the
            // score and a protein bonus, both numbers with two decimals.
            string scorePath = @params["out_scores"];

            using (StreamWriter st = new StreamWriter(scorePath))
            {
                st.WriteLine("name\tscore");
                for (var i = 0; i < display_counter; i++)
                {
                    var current_score = sorted_scores[i].Value;
                    var protein_in_sl = 0.0;

                    // The bonus depends on where the same lowercased genus and species first
                    // appears in the protein ranking. Index 0 gives 0.05, 1–2 give 0.04, 3–4 give
                    // 0.03, 5–9 give 0.02 and 10–29 give 0.01. A match at index 7, for example,
                    // gives 0.02. Matches at 30 or beyond, or none, leave 0.
                    if (DataFrontEnd.protein_database)
                    {
                        var genus = sorted_scores[i].Key.Split(Helper.SpaceCharArray)[0];
                        var species = sorted_scores[i].Key.Split(Helper.SpaceCharArray)[1];

                        genus = genus.ToLower();
                        species = species.ToLower();

                        for (var j = 0; j < sorted_protein_scores.Count; j++)
                        {
                            var protein_genus = sorted_protein_scores[j].Key.Split(Helper.SpaceCharArray)[0];
                            var protein_species = sorted_protein_scores[j].Key.Split(Helper.SpaceCharArray)[1];

                            protein_genus = protein_genus.ToLower();
                            protein_species = protein_species.ToLower();

                            if (genus.Equals(protein_genus) && (species.Equals(protein_species)))
                            {
                                if (j == 0)
                                {
                                    protein_in_sl = 0.05;
                                    break;
                                }

                                if ((j > 0) && (j < 3))
                                {
                                    protein_in_sl = 0.04;
                                    break;
                                }

                                if ((j > 2) && (j < 5))
                                {
                                    protein_in_sl = 0.03;
                                    break;
                                }

                                if ((j > 4) && (j < 10))
                                {
                                    protein_in_sl = 0.02;
                                    break;
                                }

                                if ((j > 9) && (j < 30))
                                {
                                    protein_in_sl = 0.01;
                                    break;
                                }

                            }
                        }

                    }

                    st.WriteLine("{0}\t{1:F2}\t{2:F2}", sorted_scores[i].Key, current_score, protein_in_sl);

                }
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive substring test against the static sub_string, so removing "a b" also
        /// removes "a b c".
        /// </summary>
        static bool ContainsSubString(string s)
        {
            return s.ToLower().Contains(sub_string.ToLower());
        }


        /// <summary>
        /// Method calculates, identifies using spectral library and returnes resulting <key, value> pair.
        /// </summary>
        /// <param name="spectrum">Spectrum to process.</param>
        /// <param name="sample_name">If <param name="sample_name"> is null method returns pair with highest score.
        /// Otherwise method returns pair for given sample name.</param>
        /// <param name="cconst_file">Path where calibration constants are stored.</param>
        /// <returns>If <param name="sample_name"> is null method returns pair with highest score.
        /// Otherwise method returns pair for given sample name. Returns "" and 0 if peak picking fails or no name matches.</returns>
        public static KeyValuePair<string, double> RIdentResist(Spectrum spectrum, string sample_name, string cconst_file = "./Cconst.csv")
        {
            // The default path is relative to the current directory. A failure while picking peaks
            // is swallowed and returns ("", 0). A failure while comparing with the library is
            // wrapped and thrown.
            List<double> calibrationConstants = SComparer.LoadCalibConstants(cconst_file);
            try
            {
                spectrum.peakPicking(70, 3000, calibrationConstants);
            }
            catch (Exception)
            {
                return new KeyValuePair<string, double>("", 0);
            }

            Dictionary<string, double> scores;
            try
            {
                scores = SComparer.CompSpSl(spectrum, SpecCalc.currentLib, false);
            }
            catch (Exception ex)
            {
                throw new Exception("Error while comparsion spectrum with library.", ex);
            }

            List<KeyValuePair<string, double>> sorted_scores = scores.ToList();
            sorted_scores.Sort((x, y) => y.Value.CompareTo(x.Value));

            if (sample_name == null)
            {
                // Returns the highest-scoring entry. An empty score dictionary makes First throw
                // InvalidOperationException.
                return sorted_scores.First();
            }

            foreach (KeyValuePair<string, double> nameScore in sorted_scores)
            {
                // Walks the entries from best score down, so the best-scoring name that
                // CompareNames accepts is returned.
                if (DataFrontEnd.CompareNames(nameScore.Key, sample_name))
                {
                    return nameScore;
                }
            }

            return new KeyValuePair<string, double>("", 0);
        }

        /// <summary>
        /// Each input line is one cycle and each tab-separated column one filter, stored as
        /// spectral_data[column, line]. More than 96 columns or 60 lines overruns the array. Each
        /// column is processed separately, and two tab-separated curve files are written per
        /// column.
        /// </summary>
        public static void Process_PCR_Plate_96x60(string Path_to_spec)
        {
            // b - cycle number
            // c - filter number

            int maxc = 0;
            // Counts lines read and so ends as the number of cycles. maxc is overwritten by every
            // line and keeps the last line's column count.
            int maxb = 0;


            double[,] spectral_data = new double[96, 60];
            double value;

            var I = new List<double>();

            // read file
            double max_read = 0;
            using (var reader = new StreamReader(Path_to_spec))
            {

                maxb = 0;
                while (true)
                {
                    string inputLine;

                    inputLine = reader.ReadLine();

                    if (inputLine == null)
                    {
                        break;
                    }

                    var currentLine = inputLine.Split(Helper.TabCharArray);
                    maxc = currentLine.Length;

                    for (var c = 0; c < maxc; c++)
                    {
                        value = Helper.ToDouble(currentLine[c]);
                        spectral_data[c, maxb] = value;
                        if (Math.Abs(value) > max_read) max_read = Math.Abs(value);

                    }
                    maxb++;
                }
            }

            var file_name = Path.GetFileName(Path_to_spec);


            // Existing .xls* files in both temporary folders are deleted before new ones are
            // written. Both folders must exist, since Directory.GetFiles throws otherwise.
            string[] files = Directory.GetFiles(@"C:\TMP\", "*.xls*");
            foreach (string file in files)
            {
                File.Delete(file);
            }
            files = Directory.GetFiles(@"C:\TEMP\", "*.xls*");
            foreach (string file in files)
            {
                File.Delete(file);
            }

            for (int c = 0; c < maxc; c++)
            {
                I.Clear();
                // The maximum is signed and starts at the first cycle's value. A column whose
                // largest value has magnitude below 0.999, for example 0.5, is multiplied by
                // 32000. A column peaking at 1.2 is left unchanged.
                double column_max = spectral_data[c, 0];
                for (var b1 = 0; b1 < maxb; b1++)
                {
                    double intensity = spectral_data[c, b1];
                    if (intensity > column_max) column_max = intensity;
                }
                for (var b1 = 0; b1 < maxb; b1++)
                {
                    double intensity = spectral_data[c, b1];

                    if (Math.Abs(column_max) < 0.999) intensity = intensity * 32000;
                    I.Add(intensity);
                }

                DataFrontEnd.initial = new List<double>(I);
                var N = I.Count;


                var pcr = new VelviDor.Common.PCR.Process_PCR();
                var processed_ok = pcr.process_PCR(I);



                // Read after process_PCR for the current column, truncated to an integer and used
                // only in the output file names.
                int derivative_val = 0;

                if (DataFrontEnd.derivative.Count > 0)
                {
                    derivative_val = (int)DataFrontEnd.derivative[0];
                }

                // For example, input "plate.txt", column 3 and a derivative value of 12 give
                // C:\TMP\plate.txt3-12.xls.
                var path_curve = @"C:\TMP\" + file_name + c.ToString() + "-" + derivative_val.ToString() + ".xls";

                using (var writer = new StreamWriter(path_curve))
                {
                    // When processing fails, the file is still created but left empty.
                    if (processed_ok)
                    {
                        for (var i = 0; i < N; i++)
                        {
                            // smooth and extrapolation are indexed directly, so they need at least
                            // N entries. The three derivative lists go through GetListValue, which
                            // writes 0 past their end.
                            writer.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}",
                                     i + 1, DataFrontEnd.initial[i], I[i], DataFrontEnd.smooth[i], DataFrontEnd.extrapolation[i],

                                     GetListValue(DataFrontEnd.derivative_mean, i),

                                     GetListValue(DataFrontEnd.derivative, i),

                                     GetListValue(DataFrontEnd.second_derivative, i)
                                   );


                        }
                    }

                }

                // Unlike the first file, this name does not include the input file name. Only the
                // column and derivative value tell the files apart.
                path_curve = @"C:\TEMP\sp_intens" + c.ToString() + "-" + derivative_val.ToString() + ".xls";

                using (var writer = new StreamWriter(path_curve))
                {
                    if (processed_ok)
                    {
                        int extended_count = DataFrontEnd.extended_curve.Count;
                        // This maps extended-curve indices back to cycle numbers. For example, 600
                        // extended points over 60 cycles gives points_per_cycle = 10, so index 25 is written
                        // as 2.5.
                        double points_per_cycle = (double)extended_count / I.Count;
                        for (var i = 0; i < extended_count; i++)
                        {
                            double cycle = i / points_per_cycle;
                            writer.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}",
                                      cycle,
                                     DataFrontEnd.extended_curve[i],
                                     DataFrontEnd.extended_derivative1[i],
                                     DataFrontEnd.extended_derivative2[i],
                                     DataFrontEnd.extended_derivative3[i]
                                     );


                        }
                    }

                }
            }

        }

        /// <summary>
        /// Pads short lists. Any index at or past the end yields 0, while a negative index still
        /// throws from the list indexer.
        /// </summary>
        public static double GetListValue(List<double> list, int k)
        {

            if (k < list.Count)
            {
                return list[k];
            }
            else { return 0; }

        }

        /// <summary>
        /// Writes an empty spectrum instead of failing when the folder or its 1SLin fid and acqu
        /// files are missing, so a file always exists at xml_path_name afterwards. The saved
        /// spectrum is the one loaded without processing.
        /// </summary>
        public static void LoadBrukerSpectrum(string Path_to_spec, string xml_path_name)
        {
            if (!Directory.Exists(Path_to_spec))
            {
                SaveEmptySpectrum(xml_path_name);
                return;
            }

            Spectrum spect;

            // Paths are joined with backslashes, so Path_to_spec should not end with a separator.
            string FidFile = Path_to_spec + "\\1SLin\\fid";
            string AcquFile = Path_to_spec + "\\1SLin\\acqu";

            if ((!File.Exists(FidFile)) || (!File.Exists(AcquFile)))
            {
                SaveEmptySpectrum(xml_path_name);
                return;
            }

            spect = Spectrum.LoadFidAcqu(FidFile, AcquFile);
            Spectrum prePickingSpectrum = Spectrum.LoadFidAcqu(FidFile, AcquFile);
            prePickingSpectrum.processSpectrum2(3, 2);

            spect.SaveSpectrumXml(xml_path_name);
        }

        /// <summary>
        /// Writes 15000 zero-intensity points at integer masses 3000 through 17999.
        /// </summary>
        public static void SaveEmptySpectrum(string xml_path_name)
        {
            Spectrum spect = new Spectrum();

            for (int i = 3000; i < 18000; i++)
            {
                spect.add_one_point(i, 0, false, false);
            }
            spect.SaveSpectrumXml(xml_path_name);

        }

        /// <summary>
        /// processSpectrum_test returns a processed copy, so the raw spectrum stays available for
        /// side-by-side output.
        /// </summary>
        public static void Sp_test(string Path_to_spec)
        {
            Spectrum spect = Spectrum.LoadTxt(Path_to_spec);

            Spectrum spect_copy = spect.processSpectrum_test(3);
            Sp_print(spect, spect_copy);
        }

        /// <summary>
        /// Writes raw mass, processed intensity and raw intensity per point to a fixed file. The
        /// processed list is indexed by the raw loop, so it needs at least as many points.
        /// </summary>
        public static void Sp_print(Spectrum spectrum, Spectrum spectrum_copy)
        {
            var processed = spectrum_copy.get_mass_intens();
            var raw = spectrum.get_mass_intens();

            using (var writer = new StreamWriter(@"C:\TMP\sp_intens.txt"))
            {
                for (int count = raw.Count, i = 0; i < count; i++) writer.WriteLine("{0}\t{1}\t{2}", raw[i].Item1, processed[i].Item2, raw[i].Item2);
            }
        }


    }

}
