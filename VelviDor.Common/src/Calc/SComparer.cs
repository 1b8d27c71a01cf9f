/*
 * Scores how well two mass spectra match and derives a polynomial mass calibration. CompAngle
 * merges the peaks of both spectra into one mass-sorted list and pairs peaks from opposite spectra
 * that lie within a mass tolerance. It builds two aligned intensity vectors and turns their cosine
 * and the matched fractions into a log score, and CompSpSl repeats this for every library entry.
 * For calibration, LoadCalibMasses reads reference masses, CalcCalibConstants pairs each with its
 * nearest spectrum peak and fits observed to reference mass through lmFit, and
 * calc_calibByConstants applies the ascending-power coefficients, the same order
 * LoadCalibConstants returns. Tolerances and the DELTA_score and DELTA_wrong values live in static
 * DataManipulation.DataFrontEnd state, which these methods read and write.
 */
#region USING

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

using VelviDor.Common;
using VelviDor.Common.Helpers;
using DataManipulation = VelviDor.Common.DataManipulation;


#endregion

namespace Velvidor.Common.Calc
{
    internal class SComparer
    {
        /// <summary>
        /// Immutable peak record holding mass, intensity, its position in the source list and
        /// whether it came from the query side, which is what lets the merged lists below tell the
        /// two sources apart.
        /// </summary>
        private class Peak
        {
            private readonly double mass;
            private readonly double intensity;
            private readonly int id;
            private readonly bool query;

            /// <summary>
            /// Default peak with zero mass and intensity, marked as not a query.
            /// </summary>
            public Peak()
            {
                mass = 0.0;
                intensity = 0.0;
                id = 0;
                query = false;
            }

            public Peak(double _mass, double _intensity, int _id, bool _query)
            {
                intensity = _intensity;
                mass = _mass;
                id = _id;
                query = _query;
            }

            /// <summary>
            /// Copies all four fields from another peak.
            /// </summary>
            public Peak(Peak peak)
            {
                id = peak.id;
                intensity = peak.intensity;
                mass = peak.mass;
                query = peak.query;
            }

            public int get_id()
            {
                return id;
            }

            public bool isQuery()
            {
                return query;
            }

            public double get_mass()
            {
                return mass;
            }

            public double get_intensity()
            {
                return intensity;
            }
        };

        private const int MINCALIBPEAKS = 3;

        /// <summary>
        /// Builds peaks from a spectrum's mass-intensity pairs; each id is the pair's index in
        /// get_mass_intens order.
        /// </summary>
        private static List<Peak> getPeaks(Spectrum sp, bool _isQuery)
        {
            List<Peak> peaks = new List<Peak>(0);

            peaks.AddRange(sp.get_mass_intens().Select((point, i) => new Peak(point.Item1, point.Item2, i, _isQuery)));

            return peaks;
        }

        /// <summary>
        /// Reference masses carry no intensity, so each peak gets intensity 1.0; only mass and the
        /// query flag matter to the matching in CalcCalibConstants.
        /// </summary>
        private static List<Peak> getPeaks(List<double> masses, bool _isQuery)
        {
            List<Peak> peaks = new List<Peak>(0);

            peaks.AddRange(masses.Select((t, i) => new Peak(t, 1.0, i, _isQuery)));

            return peaks;
        }

        /// <summary>
        /// Cosine of the angle between the two vectors over their common length, the dot product
        /// divided by the product of the norms. Empty input or a zero-norm vector returns 0.
        /// Example: {1,0} and {1,1} give 1 / sqrt(1*2) ≈ 0.707.
        /// </summary>
        private static double sangle(List<double> v1, List<double> v2)
        {
            int csize = Math.Min(v1.Count, v2.Count);

            if (csize == 0)
            {
                return 0.0;
            }

            double sum1 = 0;
            double sum2 = 0;
            double sum12 = 0;
            for (int i = 0; i < csize; i++)
            {
                sum1 += v1[i] * v1[i];
                sum2 += v2[i] * v2[i];
                sum12 += v1[i] * v2[i];
            }
            if ((sum1 * sum2) == 0.0)
            {
                return 0.0;
            }

            return sum12 / Math.Sqrt(sum1 * sum2);
        }

        /// <summary>
        /// Dot product over the common length divided by the magnitudes m1 and m2, so the caller
        /// supplies the norms, for example from vecMod, instead of having them recomputed; empty
        /// input returns 0.
        /// </summary>
        private static double nsangle(List<double> v1, List<double> v2, double m1, double m2)
        {
            int csize = Math.Min(v1.Count, v2.Count);

            if (csize == 0)
            {
                return 0.0;
            }

            double sum12 = 0;
            for (int i = 0; i < csize; i++)
            {
                sum12 += v1[i] * v2[i];
            }

            return sum12 / m1/ m2;
        }

        /// <summary>
        /// Euclidean length of the vector; {3,4} gives 5.
        /// </summary>
        private static double vecMod(List<double> vec)
        {
            double sum = vec.Sum(t => t * t);
            return Math.Sqrt(sum);
        }

        /// <summary>
        /// Returns log10(1000 * cosine * pairs/|sp1| * pairs/|sp2|), so the score rises with
        /// intensity similarity and with the share of each spectrum's peaks that were paired.
        /// Example: 10 and 20 peaks, 8 pairs and cosine 0.9 give log10(1000*0.9*0.8*0.4) ≈ 2.46.
        /// With no pairs the argument is 0 and Math.Log10 returns negative infinity.
        /// </summary>
        public static double CompAngle(Spectrum sp1, Spectrum sp2, bool cluster_anal)
        {
            // sp1 is flagged as query and sp2 is not, so after merging each peak still knows which
            // spectrum it belongs to.
            List<Peak> Lp1 = getPeaks(sp1, true);

            List<Peak> Lp2 = getPeaks(sp2, false);

            List<Peak> ListComp = Lp1.Concat(Lp2).ToList();

            // Sorting by mass places candidate partners right after a peak, so the inner loop only
            // scans forward until the mass window is passed.
            ListComp = ListComp.OrderBy(o => o.get_mass()).ToList();

            // isMatched marks peaks already paired, whether as the k or the i of a pair, so they
            // are not added again as unique peaks.
            List<bool> isMatched = new List<bool>(new bool[ListComp.Count]);

            List<double> queryVector = new List<double>();
            List<double> stateVector = new List<double>();
            int num_comp = 0;

            for (int k = 0; k < ListComp.Count; k++)
            {
                // Only peaks after k are scanned; a pair with an earlier peak was already recorded
                // when that earlier peak was k.
                int i = k + 1;
                double m = ListComp[k].get_mass();
                double delta = DataManipulation.DataFrontEnd.CalcDELTA(m);
                if (cluster_anal)
                {
                    // Cluster analysis widens the window by 40 percent, so a delta of 0.5 becomes
                    // 0.7.
                    delta = delta * 1.4;
                }
                // compare peaks within delta window
                while ((i < ListComp.Count) && (ListComp[i].get_mass() <= (ListComp[k].get_mass() + delta)))
                {
                    // compare only peaks from different spectra
                    if (ListComp[i].isQuery() != ListComp[k].isQuery())
                    {
                        // A peak can pair with several partners in the window, and each pair adds
                        // one entry to both vectors and one to num_comp.
                        isMatched[k] = true;
                        isMatched[i] = true;

                        int idQuery = k;
                        if (ListComp[i].isQuery())
                        {
                            idQuery = i;
                        }
                        queryVector.Add(ListComp[idQuery].get_intensity()); // for vector of query
                        // k + i - idQuery picks the other peak of the pair: with idQuery = k it
                        // yields i, and with idQuery = i it yields k.
                        stateVector.Add(ListComp[k + i - idQuery].get_intensity()); // for vector of state
                        num_comp++;
                    }
                    i++;
                }

                //case when unique peak
                if (!isMatched[k])
                {
                    // A peak with no partner still enters the vectors against a 0 on the other
                    // side, so unmatched intensity lowers the cosine.
                    if (ListComp[k].isQuery())
                    {
                        queryVector.Add(ListComp[k].get_intensity());
                        stateVector.Add(0.0);
                    }
                    else
                    {
                        queryVector.Add(0.0);
                        stateVector.Add(ListComp[k].get_intensity());
                    }
                }
            }
            
            return Math.Log10(1000 * sangle(queryVector, stateVector) * num_comp / Lp1.Count * num_comp / Lp2.Count);
        }
        
        /// <summary>
        /// Scores sp against every library spectrum with CompAngle, keyed by the library's id;
        /// since the keys come from the library dictionary, Add meets no duplicates. ElementAt
        /// walks the dictionary from its start on each call.
        /// </summary>
        public static Dictionary<string, double> CompSpSl(Spectrum sp, SpectralLib sl, bool cluster_anal)
        {
            Dictionary<string, double> scores = new Dictionary<string, double>();

            Dictionary<string, Spectrum> library = sl.get_slib();
            
            for (int i = 0; i < library.Count;i++)
            {
                string db_id = library.ElementAt(i).Key;
                double compAngle = CompAngle(sp, library.ElementAt(i).Value, cluster_anal);
                scores.Add(db_id, compAngle);
            }

            return scores;
        }

        /// <summary>
        /// Reads a tab-separated file whose first line is a header and whose second column holds
        /// each reference mass, returning the masses in file order.
        /// </summary>
        public static List<double> LoadCalibMasses(string cmasses_path)
        {
            List<double> refmass = new List<double>();
            try
            {
                using (StreamReader sr = new StreamReader(cmasses_path))
                {
                    // head
                    sr.ReadLine();

                    string line;
                    // body
                    while ((line = sr.ReadLine()) != null)
                    {
                        var split = line.Split(Helper.TabCharArray);
                        string prefix = split[0].Length < 2 ? split[0] : split[0].Substring(0, 2);
                        // Rows whose first column starts with "**", and rows without a mass such as
                        // a blank line, are excluded. The mass is the second column, parsed with a
                        // '.' decimal separator.
                        if (!prefix.Equals("**") && split.Length > 1)
                        {
                            refmass.Add(Convert.ToDouble(split[1], new CultureInfo("en-US")));
                        }
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // I/O errors pass through unchanged, while any other failure, such as a mass that
                // does not parse, is wrapped in a single parse exception.
                throw;
            }
            catch (Exception e)
            {
                throw new Exception("Couldn't parse calibrant masses.", e);
            }

            return refmass;
        }

        /// <summary>
        /// Returns the coefficients in ascending power, the order calc_calibByConstants expects.
        /// When the mode flags are off, {0,1,0} is returned, which maps x to x unchanged.
        /// </summary>
        public static List<double> LoadCalibConstants(string cconst_path)
        {
            // The file is read only when CreateXmlForSAI is "1" and Method_Olig is off; otherwise
            // the identity coefficients below are returned.
            if (DataManipulation.DataFrontEnd.CreateXmlForSAI.Equals("1") && !(DataManipulation.DataFrontEnd.Method_Olig))
            {
                List<double> consts = new List<double>();
                if (!File.Exists(cconst_path))
                {
                    // A missing file yields {0,0,0}, which calc_calibByConstants maps every mass
                    // to 0, the same list CalcCalibConstants returns when calibration fails.
                    return new List<double> { 0, 0, 0 };
                }
                using (StreamReader sr = new StreamReader(cconst_path))
                {
                    // head
                    string line = sr.ReadLine();
                    if (line == null)
                    {
                        // An empty file, or one with only the header, yields an empty list, for
                        // which calc_calibByConstants returns 0 at any x.
                        return consts;
                    }
                    // body
                    line = sr.ReadLine();  //constants
                    if (line == null)
                    {
                        return consts;
                    }
                    var split = line.Split(Helper.TabCharArray);
                    try
                    {
                        // The file lists coefficients from the highest power down, so they are
                        // reversed: a line "a b c" becomes {c, b, a}, meaning c + b*x + a*x². An
                        // all-zero line yields an empty list.
                        if ((split[0] == "0") && (split[1] == "0") && (split[2] == "0"))
                        {
                            return consts;
                        }
                        consts = new List<double>
                        {
                            Helper.ToDouble(split[2]),
                            Helper.ToDouble(split[1]),
                            Helper.ToDouble(split[0])
                        };
                        // DELTA_score is reset before the optional third line is read, so a value
                        // from an earlier file does not remain when that line is absent or empty.
                        DataManipulation.DataFrontEnd.DELTA_score = 0;
                        line = sr.ReadLine();   //score
                        if (line != null && line.Length > 0)
                        {
                            DataManipulation.DataFrontEnd.DELTA_score = Helper.ToDouble(line);
                        }
                        return consts;
                    }
                    catch
                    {
                        // Fewer than three columns or an unparsable value lands here; consts is
                        // then empty, or, when only the score line failed, it already holds the
                        // coefficients while DELTA_score stays 0.
                        return consts;
                    }
                }
            }
            else
            {
                return new List<double> { 0, 1, 0 };
            }
        }
        /// <summary>
        /// Least-squares polynomial fit of y on x by thin QR decomposition of the Vandermonde
        /// matrix, whose column j holds x^j, so the coefficients come back in ascending power. Q is
        /// rebuilt as V·R⁻¹ and the solution is R⁻¹·Qᵀ·y. Example: degree 1 with points (1,2) and
        /// (2,4) returns {0, 2}. R is invertible only with at least degree+1 distinct x values.
        /// </summary>
        private static List<double> lmFit(double[] x, double[] y, int degree)
        {
            var vandermonde = new DenseMatrix(x.Length, degree + 1);
            int i, j;
            for (i = 0; i < vandermonde.RowCount; i++)
            {
                for (j = 0; j <= degree; j++)
                {
                    vandermonde[i, j] = Math.Pow(x[i], j);
                }
            }
            var Y = new DenseVector(y).ToColumnMatrix();
            var qr = vandermonde.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
            var r = qr.R.SubMatrix(0, degree + 1, 0, degree + 1);
            var q = vandermonde.Multiply(r.Inverse());
            var coefficients = (r.Inverse()).Multiply((q.TransposeThisAndMultiply(Y)));
            return coefficients.Column(0).ToList(); 
        }

        /// <summary>
        /// Evaluates the sum of cconst[i]·x^i. Example: {0,1,0} returns x unchanged, {2,1} at x=100
        /// gives 102, and an empty list gives 0.
        /// </summary>
        public static double calc_calibByConstants(double x, List<double> cconst)
        {
            double result = 0;
            for (int i = 0; i < cconst.Count; i++)
            {
                result += Math.Pow(x, i) * cconst[i];
            }
            return result;
        }

        /// <summary>
        /// Pairs each reference mass with the nearest spectrum peak inside an error window and fits
        /// a polynomial of the given degree mapping observed to reference masses. Returns {0,0,0}
        /// when the spectrum has under 10 peaks, when 4 or fewer references are matched, or when a
        /// key calibrant is missing. When peaks_calib is longer than one character, a fit report is
        /// written to peaks_calib + ".cal" and DataFrontEnd.DELTA_wrong is updated.
        /// </summary>
        public static List<double> CalcCalibConstants(Spectrum sp, List<double> refmass, double erDa, int degree, double max_mass, string peaks_calib)
        {
            // get peaks data
            List<Peak> Lpcalib = getPeaks(sp, true);
            if (Lpcalib.Count < 10)
            {
                return new List<double> { 0, 0, 0 };
            }
            
            bool keyCalibrantsFound = true;

            // Reference masses enter as non-query peaks, so in the merged list the spectrum peaks
            // are the query ones.
            List<Peak> Lptarget = getPeaks(refmass, false);
            
            List<Peak> ListComp = Lpcalib.Concat(Lptarget).ToList();

            ListComp = ListComp.OrderBy(o => o.get_mass()).ToList();

            // list for Xs and Ys of constants (regression)
            List<double> ms = new List<double>();
            List<double> observed = new List<double>();
            // for each reference mass find the closest spectrum peak within the error window
            for (int k = 0; k < ListComp.Count; k++)
            {
                // Only reference masses drive the search; spectrum peaks are just candidates.
                if (ListComp[k].isQuery())
                {
                    continue;
                }

                int i1 = k - 1;
                double m = ListComp[k].get_mass();
                double delta = erDa;
                // The window widens for heavy masses: with erDa 10, a mass of 12000 gets 35 and
                // one of 16000 gets 65, since both steps apply above 15000.
                if (m > 10000)
                {
                    delta = delta + 25;
                }
                if (m > 15000)
                {
                    delta = delta + 30;
                }
                
                bool left_found = false;
                // Walking outward from k in the sorted list, the first spectrum peak met on each
                // side is the nearest on that side; other reference masses in between are skipped.
                while ((i1 >= 0) && ((m - ListComp[i1].get_mass()) <= delta))
                {
                    if (ListComp[i1].isQuery())
                    {
                        left_found = true;
                        break;
                    }
                    i1--;
                }

                int i2 = k + 1;
                bool right_found = false;
                while (i2 < ListComp.Count && ((ListComp[i2].get_mass() - m) <= delta))
                {
                    if (ListComp[i2].isQuery())
                    {
                        right_found = true;
                        break;
                    }
                    i2++;
                }

                if (!left_found && !right_found)
                {
                    // An unmatched reference between 5500 and 9800, or above 11000 when max_mass
                    // exceeds 13000, counts as a missing key calibrant; its mass is logged and no
                    // fit is returned.
                    if (m > 5500 && m < 9800)
                    {
                        keyCalibrantsFound = false;
                        Log.LogError(m.ToString());
                    }
                    if (m > 11000 && max_mass > 13000)
                    {
                        keyCalibrantsFound = false;
                        Log.LogError(m.ToString());
                    }
                }
                if (left_found || right_found)
                {
                    ms.Add(m);
                    if (left_found && !right_found)
                    {
                        observed.Add(ListComp[i1].get_mass());
                    }
                    else
                    {
                        if (!left_found)
                        {
                            observed.Add(ListComp[i2].get_mass());
                        }
                        else
                        {
                            // With candidates on both sides the closer one is used, and on equal
                            // distance the left peak wins because the comparison is strict.
                            observed.Add(ListComp[i2].get_mass() - m < m - ListComp[i1].get_mass() ? ListComp[i2].get_mass() : ListComp[i1].get_mass());
                        }
                    }
                }
            }

            // More than 4 pairs, that is at least 5, are needed before fitting.
            if (observed.Count > 4)
            {
                if (keyCalibrantsFound)
                {
                    // Observed masses are x and reference masses are y, so the coefficients
                    // convert a measured mass into a calibrated one.
                    List<double> lm = lmFit(observed.ToArray(), ms.ToArray(), degree);

                    if (observed.Count != ms.Count)
                    {
                        Log.LogError("wrong number of calibration peaks");
                        return new List<double> { 0, 0, 0 };
                    }

                    if (peaks_calib.Length > 1)
                    {
                        // DELTA_wrong is cleared first and set only below, so it reflects this fit
                        // alone.
                        DataManipulation.DataFrontEnd.DELTA_wrong = false;
                        int negative = 0, positive = 0;

                        using (StreamWriter sw = new StreamWriter(peaks_calib + ".cal"))
                        {
                            sw.WriteLine("ref\t\t\torig\t\trecalc\t\tPPMorig\t\tPPMrecalc");

                            for (int j = 0; j < observed.Count; j++)
                            {
                                double recalc = calc_calibByConstants(observed[j], lm);
                                // Errors in parts per million: reference 10000 and observed 9999
                                // give 1e6/10000·1 = 100 ppm, and ppm_recalc measures the same
                                // against the recalibrated mass.
                                double ppm_orig = 1000000 / ms[j] * (ms[j] - observed[j]);
                                double ppm_recalc = 1000000 / recalc * (ms[j] - recalc);
                                sw.WriteLine("{0}\t\t{1:F1}\t\t{2:F1}\t\t{3:F1}\t\t{4:F1}", ms[j], observed[j], recalc, ppm_orig, ppm_recalc);
                                if (ppm_recalc > DataManipulation.DataFrontEnd.DELTA_wrong_limit)
                                {
                                    positive++;
                                }
                                if (ppm_recalc < (-DataManipulation.DataFrontEnd.DELTA_wrong_limit))
                                {
                                    negative++;
                                }
                            }
                        }
                        // The calibration is flagged as wrong only when recalibrated residuals
                        // exceed DELTA_wrong_limit in both directions; errors all on one side
                        // leave it false.
                        if ((positive > 0) && (negative > 0))
                        {
                            DataManipulation.DataFrontEnd.DELTA_wrong = true;
                        }

                    }
                    
                    return lm;
                }
            }

            return new List<double> { 0, 0, 0 };
        }
    }
}
