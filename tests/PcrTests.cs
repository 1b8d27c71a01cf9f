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
                var extended = lines[3].Select(l => l.Split('\t').Select(double.Parse).ToArray()).ToList();
                var ext = extended[Mid * k];
                Assert.Equal(5, ext.Length);
                Assert.Equal(Mid, ext[0], 6);
                Assert.Equal(rows[Mid][3], ext[1], 6);
                // The first derivative peaks at the midpoint, where the second falls through zero
                // and the third is negative.
                Assert.Equal(Mid, rows.FindIndex(r => r[6] == rows.Max(x => x[6])));
                Assert.True(rows[Mid - 1][7] > 0);
                Assert.True(rows[Mid + 1][7] < 0);
                Assert.InRange(rows[Mid][7], -5, 5);
                Assert.Equal(Mid * k, extended.FindIndex(r => r[2] == extended.Max(x => x[2])));
                Assert.True(ext[4] < 0);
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
