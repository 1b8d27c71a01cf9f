using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;

namespace Velvidor.Common.Calc
{
    /// <summary>
    /// A mass spectrum: points of mass and intensity, in ascending mass. A profile spectrum is
    /// processed (smoothing, baseline removal, noise estimate) and then reduced to its peaks in
    /// place; the libraries hold peak lists with intensities on a 0..100 scale.
    /// </summary>
    public class Spectrum
    {
        /// <summary>The element of the instrument's XML whose text holds one "mass TAB intensity" line per point.</summary>
        private const string DataElement = "continuumDataMassIntensityPair";

        /// <summary>
        /// Half-width, in points, of the window of the baseline: the lower envelope of the signal
        /// over 201 points, wider than the foot of any peak.
        /// </summary>
        private const int BaselineHalfWindow = 100;

        private List<double> masses = new List<double>();
        private List<double> intensities = new List<double>();

        /// <summary>Level a peak must exceed: the noise floor plus the noise factor times the noise. Set by the processing.</summary>
        private double noiseThreshold;

        /// <summary>The points are picked peaks rather than a profile.</summary>
        public bool IsPeakList { get; private set; }

        /// <summary>The intensities are on the 0..100 scale of the libraries.</summary>
        public bool IsNormalised { get; private set; }

        /// <summary>
        /// Reads the instrument's XML (in RInitParams.AppEncoding), keeping the points from minMass
        /// on. Lines without a mass and an intensity, such as the empty ones around the data, are
        /// passed over.
        /// </summary>
        public static Spectrum LoadXml(string path, double minMass)
        {
            var spectrum = new Spectrum();
            var settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment
            };
            using (var streamReader = new StreamReader(path, Encoding.GetEncoding(RInitParams.AppEncoding)))
            using (var reader = XmlReader.Create(streamReader, settings))
            {
                if (!reader.ReadToFollowing(DataElement))
                {
                    return spectrum;
                }
                var text = reader.ReadElementContentAsString();
                foreach (var line in text.Split(Helper.NewLineCharArray, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = line.Split(Helper.TabCharArray);
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    var mass = Helper.ToDouble(parts[0]);
                    if (mass >= minMass)
                    {
                        spectrum.add_one_point(mass, Helper.ToDouble(parts[1]), false, false);
                    }
                }
            }
            return spectrum;
        }

        /// <summary>
        /// Reads a Bruker flex acquisition. The fid file holds the raw intensities as 32-bit
        /// integers, little-endian or, when BYTORDA is 1, big-endian; point i was recorded at the
        /// time of flight DELAY + i * DW (ns), for TD points. The acqu file gives these values and
        /// the calibration constants ML1, ML2, ML3 as JCAMP-DX "##$NAME= value" lines. A time of
        /// flight t belongs to the mass m with t = ML2 + sqrt(10^12 / ML1) * sqrt(m) + ML3 * m,
        /// the flex quadratic calibration; sqrt(m) is its positive root.
        /// </summary>
        public static Spectrum LoadFidAcqu(string fidFile, string acquFile)
        {
            var parameters = ReadAcquParameters(acquFile);
            double a = parameters["ML3"];
            double b = Math.Sqrt(1e12 / parameters["ML1"]);
            double t0 = parameters["ML2"];
            double delay = parameters["DELAY"];
            double dw = parameters["DW"];
            bool bigEndian = parameters["BYTORDA"] == 1;

            var data = File.ReadAllBytes(fidFile);
            int count = Math.Min((int)parameters["TD"], data.Length / 4);
            var spectrum = new Spectrum();
            for (int i = 0; i < count; i++)
            {
                int o = 4 * i;
                int raw = bigEndian
                    ? (data[o] << 24) | (data[o + 1] << 16) | (data[o + 2] << 8) | data[o + 3]
                    : data[o] | (data[o + 1] << 8) | (data[o + 2] << 16) | (data[o + 3] << 24);
                double c = t0 - (delay + i * dw);
                double root = a == 0 ? -c / b : (-b + Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
                spectrum.add_one_point(root * root, raw, false, false);
            }
            return spectrum;
        }

        /// <summary>
        /// The numeric "##$NAME= value" parameters of a JCAMP-DX parameter file, by name; text
        /// values ("&lt;...&gt;") and the other lines are passed over.
        /// </summary>
        private static Dictionary<string, double> ReadAcquParameters(string acquFile)
        {
            var parameters = new Dictionary<string, double>();
            foreach (var line in File.ReadLines(acquFile))
            {
                if (!line.StartsWith("##$", StringComparison.Ordinal))
                {
                    continue;
                }
                var parts = line.Substring(3).Split(new[] { '=' }, 2);
                double value;
                if (parts.Length == 2 && double.TryParse(parts[1].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value))
                {
                    parameters[parts[0].Trim()] = value;
                }
            }
            return parameters;
        }

        /// <summary>
        /// Reads a text spectrum, one "mass TAB intensity" line per point; lines that do not hold
        /// two numbers (a header) are passed over.
        /// </summary>
        public static Spectrum LoadTxt(string path)
        {
            var spectrum = new Spectrum();
            foreach (var line in File.ReadLines(path))
            {
                var parts = line.Split(Helper.TabCharArray);
                double mass, intensity;
                if (parts.Length >= 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out mass)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out intensity))
                {
                    spectrum.add_one_point(mass, intensity, false, false);
                }
            }
            return spectrum;
        }

        /// <summary>
        /// Writes the instrument's XML in RInitParams.AppEncoding. The data lines follow an empty
        /// first line and precede an empty last line, the layout GetRawSpectrumData reads.
        /// </summary>
        public void SaveSpectrumXml(string path)
        {
            var encoding = Encoding.GetEncoding(RInitParams.AppEncoding);
            using (var writer = new StreamWriter(path, false, encoding))
            {
                writer.NewLine = "\n";
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"{0}\"?>", encoding.WebName);
                writer.WriteLine("<spectrum>");
                writer.WriteLine("<{0}>", DataElement);
                for (int i = 0; i < masses.Count; i++)
                {
                    writer.WriteLine("{0}\t{1}", masses[i].ToString("0.####", CultureInfo.InvariantCulture),
                        intensities[i].ToString("0.####", CultureInfo.InvariantCulture));
                }
                writer.WriteLine();
                writer.WriteLine("</{0}>", DataElement);
                writer.WriteLine("</spectrum>");
            }
        }

        /// <summary>
        /// Appends a point; points are added in ascending mass. isPeak marks a picked peak,
        /// normalised an intensity on the 0..100 scale of the libraries.
        /// </summary>
        public void add_one_point(double mass, double intensity, bool isPeak, bool normalised)
        {
            masses.Add(mass);
            intensities.Add(intensity);
            IsPeakList = isPeak;
            IsNormalised = normalised;
        }

        /// <summary>
        /// Smooths the spectrum (moving average over 2p+1 points), removes the baseline and sets
        /// the level peaks must exceed: the noise floor left after the baseline plus noise times
        /// the noise of the raw signal.
        /// </summary>
        public void processSpectrum(int p, double noise)
        {
            double sigma = EstimateNoise(intensities);
            intensities = Smooth(intensities, p);
            var baseline = SlidingExtreme(SlidingExtreme(intensities, BaselineHalfWindow, true), BaselineHalfWindow, false);
            for (int i = 0; i < intensities.Count; i++)
            {
                intensities[i] -= baseline[i];
            }
            noiseThreshold = Median(intensities) + noise * sigma;
        }

        /// <summary>
        /// Processes the spectrum as processSpectrum does and then clears the points at or below
        /// the noise level, leaving the signal alone.
        /// </summary>
        public void processSpectrum2(int p, double noise)
        {
            processSpectrum(p, noise);
            for (int i = 0; i < intensities.Count; i++)
            {
                if (intensities[i] <= noiseThreshold)
                {
                    intensities[i] = 0;
                }
            }
        }

        /// <summary>
        /// Returns a processed copy (processSpectrum2 with the configured noise value) and leaves
        /// this spectrum raw, so both can be printed side by side.
        /// </summary>
        public Spectrum processSpectrum_test(int p)
        {
            var copy = CutSpectrum(double.MinValue, double.MaxValue);
            copy.processSpectrum2(p, DataFrontEnd.noise_value);
            return copy;
        }

        /// <summary>A new spectrum holding the points from minMass to maxMass.</summary>
        public Spectrum CutSpectrum(double minMass, double maxMass)
        {
            var cut = new Spectrum();
            for (int i = 0; i < masses.Count; i++)
            {
                if (masses[i] >= minMass && masses[i] <= maxMass)
                {
                    cut.add_one_point(masses[i], intensities[i], IsPeakList, IsNormalised);
                }
            }
            cut.IsPeakList = IsPeakList;
            cut.IsNormalised = IsNormalised;
            cut.noiseThreshold = noiseThreshold;
            return cut;
        }

        /// <summary>
        /// Reduces the spectrum to its peaks: points from minMass on, above the noise level, that
        /// are the highest within peakWidth points around them. The apex mass is refined over its
        /// two neighbours, recalibrated with the constants (ascending powers, see
        /// SComparer.calc_calibByConstants), and the intensities are scaled so the strongest peak
        /// is 100.
        /// </summary>
        public void peakPicking(int peakWidth, double minMass, List<double> calibrationConstants)
        {
            int half = peakWidth / 2;
            var found = new List<Tuple<double, double>>();
            for (int i = 0; i < masses.Count; i++)
            {
                if (masses[i] < minMass || intensities[i] <= noiseThreshold || !IsWindowMaximum(i, half))
                {
                    continue;
                }
                found.Add(Tuple.Create(ApexMass(i), intensities[i]));
            }

            double top = found.Count > 0 ? found.Max(peak => peak.Item2) : 0;
            masses.Clear();
            intensities.Clear();
            foreach (var peak in found)
            {
                add_one_point(SComparer.calc_calibByConstants(peak.Item1, calibrationConstants), peak.Item2 * 100 / top, true, true);
            }
            IsPeakList = true;
            IsNormalised = true;
        }

        /// <summary>
        /// Reduces the spectrum to its peakCount strongest local maxima above the noise level, in
        /// ascending mass, with their masses and intensities as they are.
        /// </summary>
        public void peakPickingOriginalSAI(int peakCount)
        {
            var found = new List<int>();
            for (int i = 1; i < masses.Count - 1; i++)
            {
                if (intensities[i] > noiseThreshold && intensities[i] > intensities[i - 1] && intensities[i] >= intensities[i + 1])
                {
                    found.Add(i);
                }
            }
            var kept = found.OrderByDescending(i => intensities[i]).Take(peakCount).OrderBy(i => i).ToList();
            masses = kept.Select(i => masses[i]).ToList();
            intensities = kept.Select(i => intensities[i]).ToList();
            IsPeakList = true;
        }

        /// <summary>Keeps only the peaks with no other peak closer than windowSize in mass.</summary>
        public void selectIsolatedPeaks(double windowSize)
        {
            var kept = new List<int>();
            for (int i = 0; i < masses.Count; i++)
            {
                bool leftFree = i == 0 || masses[i] - masses[i - 1] > windowSize;
                bool rightFree = i == masses.Count - 1 || masses[i + 1] - masses[i] > windowSize;
                if (leftFree && rightFree)
                {
                    kept.Add(i);
                }
            }
            masses = kept.Select(i => masses[i]).ToList();
            intensities = kept.Select(i => intensities[i]).ToList();
        }

        /// <summary>
        /// Resolution of each peak of this spectrum, measured on the profile spectrum within
        /// windowSize around the peak: mass over the width at half height of the highest point
        /// there. Peaks whose half height is not crossed on both sides inside the window are left
        /// out.
        /// </summary>
        public List<Tuple<double, double>> calcResolution(Spectrum spectrum, double windowSize)
        {
            var result = new List<Tuple<double, double>>();
            var m = spectrum.masses;
            var y = spectrum.intensities;
            foreach (var peakMass in masses)
            {
                int lo = m.FindIndex(x => x >= peakMass - windowSize / 2);
                int hi = m.FindLastIndex(x => x <= peakMass + windowSize / 2);
                if (lo < 0 || hi < lo)
                {
                    continue;
                }
                int apex = lo;
                for (int i = lo; i <= hi; i++)
                {
                    if (y[i] > y[apex])
                    {
                        apex = i;
                    }
                }
                double halfHeight = y[apex] / 2;
                int left = apex;
                while (left > lo && y[left] > halfHeight)
                {
                    left--;
                }
                int right = apex;
                while (right < hi && y[right] > halfHeight)
                {
                    right++;
                }
                if (y[left] > halfHeight || y[right] > halfHeight || halfHeight <= 0)
                {
                    continue;
                }
                double leftMass = Crossing(m[left], y[left], m[left + 1], y[left + 1], halfHeight);
                double rightMass = Crossing(m[right - 1], y[right - 1], m[right], y[right], halfHeight);
                result.Add(Tuple.Create(peakMass, peakMass / (rightMass - leftMass)));
            }
            return result;
        }

        public int GetCount()
        {
            return masses.Count;
        }

        /// <summary>The highest point as (mass, intensity); (0, 0) for an empty spectrum.</summary>
        public Tuple<double, double> GetMaximumIntensity()
        {
            var max = Tuple.Create(0.0, 0.0);
            for (int i = 0; i < masses.Count; i++)
            {
                if (i == 0 || intensities[i] > max.Item2)
                {
                    max = Tuple.Create(masses[i], intensities[i]);
                }
            }
            return max;
        }

        /// <summary>The largest mass of the spectrum (its upper end); 0 for an empty spectrum.</summary>
        public double GetMaximumMass()
        {
            return masses.Count > 0 ? masses.Max() : 0;
        }

        public List<Tuple<double, double>> get_mass_intens()
        {
            return get_mass_intens(masses.Count);
        }

        /// <summary>The first <paramref name="last"/> points as (mass, intensity).</summary>
        public List<Tuple<double, double>> get_mass_intens(int last)
        {
            var points = new List<Tuple<double, double>>();
            for (int i = 0; i < Math.Min(last, masses.Count); i++)
            {
                points.Add(Tuple.Create(masses[i], intensities[i]));
            }
            return points;
        }

        /// <summary>True when no point within half points on either side is higher (a plateau counts at its first point).</summary>
        private bool IsWindowMaximum(int i, int half)
        {
            int from = Math.Max(0, i - half);
            int to = Math.Min(masses.Count - 1, i + half);
            for (int j = from; j <= to; j++)
            {
                if (intensities[j] > intensities[i] || (j < i && intensities[j] == intensities[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Mass of the vertex of the parabola through the point and its two neighbours.</summary>
        private double ApexMass(int i)
        {
            if (i == 0 || i == masses.Count - 1)
            {
                return masses[i];
            }
            double y0 = intensities[i - 1], y1 = intensities[i], y2 = intensities[i + 1];
            double curvature = y0 - 2 * y1 + y2;
            if (curvature >= 0)
            {
                return masses[i];
            }
            double shift = 0.5 * (y0 - y2) / curvature;
            return shift > 0
                ? masses[i] + shift * (masses[i + 1] - masses[i])
                : masses[i] + shift * (masses[i] - masses[i - 1]);
        }

        private static double Crossing(double m1, double y1, double m2, double y2, double level)
        {
            return y1 == y2 ? m1 : m1 + (level - y1) * (m2 - m1) / (y2 - y1);
        }

        /// <summary>Moving average over 2p+1 points (fewer at the ends).</summary>
        private static List<double> Smooth(List<double> y, int p)
        {
            var result = new List<double>(y.Count);
            double sum = 0;
            int lo = 0, hi = -1;
            for (int i = 0; i < y.Count; i++)
            {
                int from = Math.Max(0, i - p);
                int to = Math.Min(y.Count - 1, i + p);
                while (hi < to)
                {
                    sum += y[++hi];
                }
                while (lo < from)
                {
                    sum -= y[lo++];
                }
                result.Add(sum / (hi - lo + 1));
            }
            return result;
        }

        /// <summary>Minimum (or maximum) over half points on either side of each point.</summary>
        private static List<double> SlidingExtreme(List<double> y, int half, bool minimum)
        {
            var result = new List<double>(y.Count);
            for (int i = 0; i < y.Count; i++)
            {
                int from = Math.Max(0, i - half);
                int to = Math.Min(y.Count - 1, i + half);
                double value = y[from];
                for (int j = from + 1; j <= to; j++)
                {
                    value = minimum ? Math.Min(value, y[j]) : Math.Max(value, y[j]);
                }
                result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Standard deviation of the noise from the differences of neighbouring points (median
        /// absolute difference over 0.6745·√2), which peaks and baseline barely touch.
        /// </summary>
        private static double EstimateNoise(List<double> y)
        {
            if (y.Count < 2)
            {
                return 0;
            }
            var differences = new List<double>(y.Count - 1);
            for (int i = 1; i < y.Count; i++)
            {
                differences.Add(Math.Abs(y[i] - y[i - 1]));
            }
            return Median(differences) / (0.6745 * Math.Sqrt(2));
        }

        private static double Median(List<double> values)
        {
            if (values.Count == 0)
            {
                return 0;
            }
            var sorted = values.OrderBy(v => v).ToList();
            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
        }
    }
}
