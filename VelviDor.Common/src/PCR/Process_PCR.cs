using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using VelviDor.Common.DataManipulation;

namespace VelviDor.Common.PCR
{
    /// <summary>Processing of one PCR amplification curve.</summary>
    public class Process_PCR
    {
        /// <summary>Cycles on each side of a cycle in the smoothing window.</summary>
        private const int SmoothHalfWidth = 2;

        /// <summary>Degree of the polynomial fitted in each smoothing window.</summary>
        private const int SmoothDegree = 2;

        /// <summary>Fewest leading cycles the baseline line is fitted to.</summary>
        private const int MinBaselineCycles = 3;

        /// <summary>
        /// The curve is taken to rise from the first cycle where the smoothed curve stands above
        /// its first value by this share of its whole rise.
        /// </summary>
        private const double BaselineRiseShare = 0.05;

        /// <summary>
        /// Cycles left out before that point: the amplification, about doubling each cycle, is
        /// already under way in them, though still below that share.
        /// </summary>
        private const int BaselineMarginCycles = 3;

        /// <summary>Points a cycle of the extended lists (600 points over 60 cycles).</summary>
        public const int ExtendedPointsPerCycle = 10;

        /// <summary>
        /// Processes one curve, one intensity a cycle, and leaves the results in DataFrontEnd, each
        /// indexed from the first cycle (index 0):
        /// smooth - the curve smoothed by a local polynomial fit;
        /// extrapolation - the straight baseline fitted to the leading cycles, before the curve
        /// rises, extrapolated over all cycles;
        /// derivative, second_derivative - first and second derivative of the smoothed curve at
        /// each cycle;
        /// derivative_mean - the first derivative averaged with its neighbouring cycles;
        /// extended_curve, extended_derivative1..3 - the smoothed curve and its first, second and
        /// third derivative at ExtendedPointsPerCycle points a cycle, point j at index j / ExtendedPointsPerCycle.
        /// The intensities themselves are replaced by the curve minus its baseline.
        /// Returns false, with all lists empty, for a curve shorter than the smoothing window or
        /// a flat one (all intensities equal).
        /// </summary>
        public bool process_PCR(List<double> intensities)
        {
            DataFrontEnd.smooth = new List<double>();
            DataFrontEnd.extrapolation = new List<double>();
            DataFrontEnd.derivative = new List<double>();
            DataFrontEnd.derivative_mean = new List<double>();
            DataFrontEnd.second_derivative = new List<double>();
            DataFrontEnd.extended_curve = new List<double>();
            DataFrontEnd.extended_derivative1 = new List<double>();
            DataFrontEnd.extended_derivative2 = new List<double>();
            DataFrontEnd.extended_derivative3 = new List<double>();

            int n = intensities.Count;
            if (n < 2 * SmoothHalfWidth + 1) return false;
            if (intensities.Max() == intensities.Min()) return false;

            double[] cycles = Enumerable.Range(0, n).Select(i => (double)i).ToArray();
            double[] smooth = Smooth(cycles, intensities.ToArray());
            double rise = smooth.Max() - smooth.Min();

            // baseline: the leading cycles, some cycles before the curve starts to rise
            int baseline_end = 0;
            while (baseline_end < n && smooth[baseline_end] - smooth[0] <= BaselineRiseShare * rise) baseline_end++;
            baseline_end = Math.Max(baseline_end - BaselineMarginCycles, MinBaselineCycles);
            var line = Fit.Line(cycles.Take(baseline_end).ToArray(), intensities.Take(baseline_end).ToArray());

            CubicSpline spline = CubicSpline.InterpolateNaturalSorted(cycles, smooth);

            for (int i = 0; i < n; i++)
            {
                double base_i = line.Item1 + line.Item2 * i;
                DataFrontEnd.smooth.Add(smooth[i]);
                DataFrontEnd.extrapolation.Add(base_i);
                DataFrontEnd.derivative.Add(spline.Differentiate(i));
                DataFrontEnd.second_derivative.Add(spline.Differentiate2(i));
                intensities[i] = intensities[i] - base_i;
            }

            for (int i = 0; i < n; i++)
            {
                int from = Math.Max(0, i - 1);
                int to = Math.Min(n - 1, i + 1);
                double sum = 0;
                for (int k = from; k <= to; k++) sum += DataFrontEnd.derivative[k];
                DataFrontEnd.derivative_mean.Add(sum / (to - from + 1));
            }

            int n_ext = n * ExtendedPointsPerCycle;
            double step = 1.0 / ExtendedPointsPerCycle;
            for (int j = 0; j < n_ext; j++)
            {
                double t = j * step;
                DataFrontEnd.extended_curve.Add(spline.Interpolate(t));
                DataFrontEnd.extended_derivative1.Add(spline.Differentiate(t));
                DataFrontEnd.extended_derivative2.Add(spline.Differentiate2(t));
            }

            // third derivative: difference of the second derivative between neighbouring points
            List<double> d2 = DataFrontEnd.extended_derivative2;
            for (int j = 0; j < n_ext; j++)
            {
                int from = Math.Max(0, j - 1);
                int to = Math.Min(n_ext - 1, j + 1);
                DataFrontEnd.extended_derivative3.Add((d2[to] - d2[from]) / ((to - from) * step));
            }

            return true;
        }

        /// <summary>
        /// Savitzky-Golay smoothing: a polynomial is fitted to the window of cycles around each
        /// cycle (shifted inwards at the ends of the curve) and taken at that cycle.
        /// </summary>
        private static double[] Smooth(double[] cycles, double[] values)
        {
            int n = values.Length;
            int width = 2 * SmoothHalfWidth + 1;
            var result = new double[n];
            for (int i = 0; i < n; i++)
            {
                int start = Math.Min(Math.Max(0, i - SmoothHalfWidth), n - width);
                double[] x = new double[width];
                double[] y = new double[width];
                for (int k = 0; k < width; k++)
                {
                    // centred on the cycle, so the fit stays well conditioned at high cycles
                    x[k] = cycles[start + k] - cycles[i];
                    y[k] = values[start + k];
                }
                result[i] = Fit.Polynomial(x, y, SmoothDegree)[0];
            }
            return result;
        }
    }
}
