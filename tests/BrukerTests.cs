using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Velvidor.Common.Calc;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>Bruker flex data: raw fid/acqu spectra, a run folder turned into a plate, the reference spectra base.</summary>
    [Collection("Serial")]
    public class BrukerTests : IDisposable
    {
        // A linear-mode calibration: t = ML2 + sqrt(1e12 / ML1) * sqrt(m) + ML3 * m (ns).
        private const double Ml1 = 3.6e7, Ml2 = 5.0, Ml3 = -1e-4;

        private readonly string _root = Path.Combine(Path.GetTempPath(), "bruker-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        private static double TimeOfFlight(double mass, double ml3)
        {
            return Ml2 + Math.Sqrt(1e12 / Ml1) * Math.Sqrt(mass) + ml3 * mass;
        }

        /// <summary>
        /// A Bruker well folder (well/1/1SLin/fid and acqu) whose point 0 lies at mass 4000 and
        /// point 1000 at mass 9000; intensities 1000 * sin(i / 50), so some are negative.
        /// </summary>
        private static string WriteFlexWell(string wellDir, double ml3 = Ml3, bool bigEndian = false, int points = 1200)
        {
            var raw = Directory.CreateDirectory(Path.Combine(wellDir, "1", "1SLin")).FullName;
            double delay = TimeOfFlight(4000, ml3);
            double dw = (TimeOfFlight(9000, ml3) - delay) / 1000;
            File.WriteAllLines(Path.Combine(raw, "acqu"), new[]
            {
                "##TITLE= XMASS Parameter file", "##JCAMPDX= 5.0",
                "##$BYTORDA= " + (bigEndian ? 1 : 0), "##$CMT1= <sample>",
                "##$DELAY= " + delay.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "##$DW= " + dw.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "##$ML1= 36000000", "##$ML2= 5", "##$ML3= " + ml3.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                "##$TD= " + points, "##END="
            });
            var bytes = new List<byte>();
            for (int i = 0; i < points + 10; i++)
            {
                var b = BitConverter.GetBytes(Intensity(i));
                bytes.AddRange(bigEndian ? b.Reverse() : b);
            }
            File.WriteAllBytes(Path.Combine(raw, "fid"), bytes.ToArray());
            return wellDir;
        }

        private static int Intensity(int i)
        {
            return (int)Math.Round(1000 * Math.Sin(i / 50.0));
        }

        [Fact]
        public void FidAndAcquReadBackWithTheCalibratedMasses()
        {
            foreach (var ml3 in new[] { Ml3, 0.0 })
            {
                foreach (var bigEndian in new[] { false, true })
                {
                    var raw = Path.Combine(WriteFlexWell(Path.Combine(_root, "w" + ml3 + bigEndian)), "1", "1SLin");
                    var points = Spectrum.LoadFidAcqu(Path.Combine(raw, "fid"), Path.Combine(raw, "acqu")).get_mass_intens();

                    Assert.Equal(1200, points.Count);
                    Assert.Equal(4000, points[0].Item1, 6);
                    Assert.Equal(9000, points[1000].Item1, 6);
                    Assert.Equal(Enumerable.Range(0, 1200).Select(i => (double)Intensity(i)), points.Select(p => p.Item2));
                    Assert.True(points.Zip(points.Skip(1), (a, b) => b.Item1 > a.Item1).All(x => x));
                }
            }
        }

        /// <summary>RSimul (internal) converts a well's raw data folder into the instrument's XML.</summary>
        private static void LoadBrukerSpectrum(string rawDir, string xml)
        {
            typeof(DataFrontEnd).Assembly.GetType("Velvidor.Common.Calc.RSimul")
                .GetMethod("LoadBrukerSpectrum").Invoke(null, new object[] { rawDir, xml });
        }

        [Fact]
        public void BrukerSpectrumIsWrittenAsTheInstrumentXmlAndAMissingOneAsZeroes()
        {
            var well = WriteFlexWell(Path.Combine(_root, "0_C5"));
            var xml = Path.Combine(_root, "C05.xml");
            LoadBrukerSpectrum(Path.Combine(well, "1"), xml);

            var read = Spectrum.LoadXml(xml, 0).get_mass_intens();
            Assert.Equal(1200, read.Count);
            Assert.Equal(9000, read[1000].Item1, 3);
            Assert.Equal(Intensity(1000), read[1000].Item2);

            var missing = Path.Combine(_root, "C06.xml");
            LoadBrukerSpectrum(Path.Combine(_root, "0_C6", "1"), missing);
            var zeroes = Spectrum.LoadXml(missing, 0).get_mass_intens();
            Assert.Equal(15000, zeroes.Count);
            Assert.Equal(3000, zeroes[0].Item1);
            Assert.All(zeroes, p => Assert.Equal(0, p.Item2));
        }

        [Fact]
        public void RunFolderBecomesAPlateTemplateWithOneSamplePerWell()
        {
            var run = Path.Combine(_root, "Run 17");
            WriteFlexWell(Path.Combine(run, "0_B12"), points: 10);
            WriteFlexWell(Path.Combine(run, "0_A1"), points: 10);
            WriteFlexWell(Path.Combine(run, "1_A1"), points: 10);   // a second folder of A1
            WriteFlexWell(Path.Combine(run, "0_J1"), points: 10);   // row 10: off the plate
            Directory.CreateDirectory(Path.Combine(run, "0_C3", "1", "1SLin"));   // no data
            Directory.CreateDirectory(Path.Combine(run, "notes"));
            var before = DataFrontEnd.path_to_converted;
            try
            {
                // The dialog leads to the conversion of the folder chosen; closed, it changes nothing.
                using (var closer = new DialogCloser())
                {
                    DataFrontEnd.ConvertBrukerDirectory_new();
                    Assert.NotEmpty(closer.Captions);
                }
                Assert.Equal(before, DataFrontEnd.path_to_converted);

                typeof(DataFrontEnd).GetMethod("ConvertBrukerDirectory", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { run });

                Assert.Equal(run, DataFrontEnd.path_to_converted);
                PlateModel1 plate;
                using (var stream = File.OpenRead(Path.Combine(run, "converted.xml")))
                {
                    plate = (PlateModel1)new XmlSerializer(typeof(PlateModel1)).Deserialize(stream);
                }
                Assert.Equal("Run 17", plate.PlateTitle);
                Assert.Equal(new[] { "1 1 0_A1 False Editable", "2 12 0_B12 False Editable" },
                    plate.PlateCellsforXml.Select(c => string.Join(" ", c.PlateRow, c.PlateColumn, c.Sample, c.IsCalibrator, c.CellState)));
            }
            finally
            {
                DataFrontEnd.path_to_converted = before;
            }
        }

        /// <summary>
        /// Bruker reference spectra (MSP XML) in C:\Tmp become the text base br_db.txt, named by
        /// genus and species with the LIS id from ID.txt or a running LT number.
        /// </summary>
        [Fact]
        public void ReferenceSpectraBecomeTheTextBase()
        {
            // Under Mono "C:\Tmp" is a relative name: LoadBrukerSpectraBase finds the folder
            // "C:\Tmp" in the working folder but (MONO_IOMAP) lists its files from "C:/Tmp"; Mono
            // cannot remove the first, an empty folder named with a backslash, so it stays. On
            // Windows both are C:\Tmp.
            var cwd = Directory.GetCurrentDirectory();
            var tmp = Path.Combine(cwd, "C:\\Tmp");
            var drive = Path.Combine(cwd, "C:");
            var madeDrive = drive.StartsWith(cwd, StringComparison.Ordinal) && !Directory.Exists(drive);
            var written = new[] { "ID.txt", "new_base_species.txt", "not_found.txt", "br_db_strains.txt", "br_db.txt" };
            Assert.All(written.Concat(new[] { tmp }), f => Assert.False(File.Exists(f) || Directory.Exists(f), f));
            try
            {
                Directory.CreateDirectory("C:\\Tmp");
                Directory.CreateDirectory(tmp);
                WriteMsp(Path.Combine(tmp, "1.xml"), "Escherichia coli DSM 1103 THL",
                    Tuple.Create(4364.7, 0.0534), Tuple.Create(5096.2, 0.456), Tuple.Create(6255.4, 1.2), Tuple.Create(7274.5, 0.0004));
                WriteMsp(Path.Combine(tmp, "2.xml"), "Klebsiella sp[1] B", Tuple.Create(3000.2, 0.5));
                File.WriteAllLines("ID.txt", new[] { "species\tID", "Escherichia coli\tLT0123", "Proteus mirabilis\tLT0456" });

                DataFrontEnd.LoadBrukerSpectraBase();

                const string coli = "Escherichia coli LT0123";
                Assert.Equal(new[]
                    {
                        Tuple.Create(4365.0, 5.3, coli), Tuple.Create(5096.0, 46.0, coli), Tuple.Create(6255.0, 100.0, coli),
                        Tuple.Create(7274.0, 0.1, coli), Tuple.Create(3000.0, 50.0, "Klebsiella sp LT4016")
                    },
                    File.ReadAllLines("br_db.txt").Select(l => l.Split('\t'))
                        .Select(p => Tuple.Create(Helper.ToDouble(p[0]), Helper.ToDouble(p[1]), p[2])));
                Assert.Equal(new[] { "Proteus mirabilis\tLT0456" }, File.ReadAllLines("not_found.txt"));
            }
            finally
            {
                DataFrontEnd.CloseProgressBar();
                foreach (var file in written.Where(File.Exists))
                {
                    File.Delete(file);
                }
                if (Directory.Exists(tmp))
                {
                    Directory.Delete(tmp, true);
                }
                if (madeDrive)
                {
                    Directory.Delete(drive, true);
                }
            }
        }

        private static void WriteMsp(string path, string name, params Tuple<double, double>[] peaks)
        {
            File.WriteAllText(path, "<ClinProtSpectra><ClinProtSpectrum name=\"" + name + "\"><mainSpectrumPeaklist><peaks>"
                + string.Concat(peaks.Select(p => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "<Peak mass=\"{0}\" relativeIntensity=\"{1}\"/>", p.Item1, p.Item2)))
                + "</peaks></mainSpectrumPeaklist></ClinProtSpectrum></ClinProtSpectra>");
        }
    }
}
