using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.PCR;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>Processing of PCR amplification curves (process_PCR leaves its lists in DataFrontEnd).</summary>
    [Collection("Serial")]
    public class PcrTests
    {
        private const int Cycles = 45;
        private const int Mid = 25;

        /// <summary>Baseline 100 rising by 1000 around index Mid.</summary>
        private static List<double> Sigmoid()
        {
            return Enumerable.Range(0, Cycles).Select(i => 100 + 1000 / (1 + Math.Exp(-(i - Mid) / 1.5))).ToList();
        }

        private static int IndexOfMax(List<double> list)
        {
            return list.IndexOf(list.Max());
        }

        [Fact]
        public void SigmoidCurveIsSmoothedDifferentiatedAndExtended()
        {
            var input = Sigmoid();
            var curve = new List<double>(input);

            Assert.True(new Process_PCR().process_PCR(curve));

            Assert.Equal(Cycles, DataFrontEnd.smooth.Count);
            for (int i = 0; i < Cycles; i++) Assert.InRange(DataFrontEnd.smooth[i] - input[i], -5, 5);
            // the baseline is the flat start at 100, and the curve is left without it
            Assert.InRange(DataFrontEnd.extrapolation[0], 98, 102);
            Assert.InRange(DataFrontEnd.extrapolation[Cycles - 1], 95, 110);
            Assert.Equal(input[Cycles - 1] - DataFrontEnd.extrapolation[Cycles - 1], curve[Cycles - 1], 6);

            Assert.Equal(Mid, IndexOfMax(DataFrontEnd.derivative));
            Assert.Equal(Mid, IndexOfMax(DataFrontEnd.derivative_mean));
            Assert.True(DataFrontEnd.second_derivative[Mid - 1] > 0);
            Assert.True(DataFrontEnd.second_derivative[Mid + 1] < 0);
            Assert.InRange(DataFrontEnd.second_derivative[Mid], -5, 5);

            int k = Process_PCR.ExtendedPointsPerCycle;
            foreach (var list in new[] { DataFrontEnd.extended_curve, DataFrontEnd.extended_derivative1,
                                         DataFrontEnd.extended_derivative2, DataFrontEnd.extended_derivative3 })
            {
                Assert.Equal(Cycles * k, list.Count);
            }
            // point j lies at index j / k: the curve and its derivative match the per-cycle values there
            Assert.Equal(DataFrontEnd.smooth[Mid], DataFrontEnd.extended_curve[Mid * k], 6);
            Assert.Equal(Mid * k, IndexOfMax(DataFrontEnd.extended_derivative1));
            // the third derivative is negative at the midpoint, where the second falls through zero
            Assert.True(DataFrontEnd.extended_derivative3[Mid * k] < 0);
        }

        [Fact]
        public void TooShortOrFlatCurveIsNotProcessed()
        {
            Assert.False(new Process_PCR().process_PCR(Sigmoid().Skip(Mid - 2).Take(4).ToList()));
            Assert.Empty(DataFrontEnd.smooth);

            Assert.True(new Process_PCR().process_PCR(Sigmoid()));
            Assert.False(new Process_PCR().process_PCR(Enumerable.Repeat(250.0, Cycles).ToList()));
            // nothing is left over from the curve before
            Assert.Empty(DataFrontEnd.derivative);
            Assert.Empty(DataFrontEnd.extended_curve);
        }

        [Fact]
        public void PlateTableIsWrittenCurveByCurve()
        {
            // The program lists C:\TMP\ and C:\TEMP\ and writes there. Under Mono these are relative:
            // listing reads the backslashes as part of the name, writing (MONO_IOMAP) as separators.
            var dirs = new[] { @"C:\TMP\", @"C:\TEMP\", "C:/", "C:/TMP/", "C:/TEMP/" };
            var made = dirs.Skip(2).Where(d => !Directory.Exists(d)).Reverse().ToList();
            foreach (var d in dirs) Directory.CreateDirectory(d);
            string table = Path.Combine(Path.GetTempPath(), "pcr_plate.txt");
            var sigmoid = Sigmoid();
            // column 0 flat, column 1 the sigmoid
            File.WriteAllLines(table, sigmoid.Select(v => "250\t" + v.ToString("R", CultureInfo.InvariantCulture)));
            var written = new List<string>();
            try
            {
                typeof(DataFrontEnd).Assembly.GetType("Velvidor.Common.Calc.RSimul")
                    .GetMethod("Process_PCR_Plate_96x60").Invoke(null, new object[] { table });

                string tag = ((int)DataFrontEnd.derivative[0]).ToString();
                written.AddRange(new[] { @"C:\TMP\pcr_plate.txt0-0.xls", @"C:\TEMP\sp_intens0-0.xls",
                    @"C:\TMP\pcr_plate.txt1-" + tag + ".xls", @"C:\TEMP\sp_intens1-" + tag + ".xls" });
                var lines = written.Select(f => File.ReadAllLines(f)).ToList();

                Assert.Empty(lines[0]);
                Assert.Empty(lines[1]);

                Assert.Equal(Cycles, lines[2].Length);
                var rows = lines[2].Select(l => l.Split('\t').Select(double.Parse).ToArray()).ToList();
                Assert.All(rows, r => Assert.Equal(8, r.Length));
                Assert.Equal(Mid + 1, rows[Mid][0]);
                Assert.Equal(sigmoid[Mid], rows[Mid][1], 6);
                Assert.Equal(sigmoid[Mid] - rows[Mid][4], rows[Mid][2], 6);
                Assert.InRange(rows[Mid][3] - sigmoid[Mid], -5, 5);
                Assert.Equal(Mid, rows.FindIndex(r => r[5] == rows.Max(x => x[5])));

                int k = Process_PCR.ExtendedPointsPerCycle;
                Assert.Equal(Cycles * k, lines[3].Length);
                var ext = lines[3][Mid * k].Split('\t').Select(double.Parse).ToArray();
                Assert.Equal(5, ext.Length);
                Assert.Equal(Mid, ext[0], 6);
                Assert.Equal(rows[Mid][3], ext[1], 6);
            }
            finally
            {
                File.Delete(table);
                written.ForEach(f => File.Delete(f.Replace('\\', '/')));
                // Mono deletes C:\TMP\ as C:/TMP/: the two empty directories named with backslashes stay
                made.ForEach(d => Directory.Delete(d, true));
            }
        }
    }
}
