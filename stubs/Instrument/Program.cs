// Stand-in for the instrument software (the SAI MALDI acquisition program) that
// DataFrontEnd.RunSAI starts through the SAIexefile/SAIexeparams settings. Like the instrument it
// creates its lock file, picks up each exchange file that DataFrontEnd.PrepareDeviceParameters
// writes into RUNDIR1, "acquires" the wells it lists by copying the spectrum file
// <spectra folder>/<well>.xml to <output folder>/<group>/<well>/<well>.xml, where DataFrontEnd
// looks for it (RInitParams.SpectraFromSAI), and then removes the exchange file.
//
// Usage: Instrument.exe <spectra folder> <exchange folder (RUNDIR1)> <output folder (SpectraFromSAI)> <lock file>
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace VelviDor.Instrument
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: Instrument.exe <spectra folder> <exchange folder> <output folder> <lock file>");
                return 1;
            }
            var spectraFolder = LocalPath(args[0]);
            var exchangeFolder = LocalPath(args[1]);
            var outputFolder = LocalPath(args[2]);
            var lockFile = LocalPath(args[3]);

            var lockFolder = Path.GetDirectoryName(Path.GetFullPath(lockFile));
            Directory.CreateDirectory(lockFolder);
            File.WriteAllText(lockFile, "");

            while (true)
            {
                if (Directory.Exists(exchangeFolder))
                {
                    foreach (var exchangeFile in Directory.GetFiles(exchangeFolder, "*.xml"))
                    {
                        Acquire(exchangeFile, spectraFolder, outputFolder);
                    }
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Acquires the wells of one exchange file. A file that cannot be read yet (moved away for a
        /// moment, or still being written) is taken on the next round.
        /// </summary>
        private static void Acquire(string exchangeFile, string spectraFolder, string outputFolder)
        {
            XDocument exchange;
            try
            {
                exchange = XDocument.Load(exchangeFile);
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                return;
            }

            var group = (string)exchange.Root.Attribute("Group");
            foreach (var well in exchange.Root.Elements("Well"))
            {
                var name = (string)well.Attribute("Name");
                var source = Path.Combine(spectraFolder, name + ".xml");
                if (!File.Exists(source))
                {
                    Console.Error.WriteLine("No spectrum for well " + name + ": " + source);
                    continue;
                }
                var wellFolder = Path.Combine(outputFolder, group, name);
                var target = Path.Combine(wellFolder, name + ".xml");
                if (File.Exists(target))
                {
                    // Acquired already: the exchange file was read again after DoCycle moved it away and back.
                    continue;
                }
                Directory.CreateDirectory(wellFolder);
                var part = Path.Combine(wellFolder, name + ".part");
                File.Copy(source, part, true);
                File.Move(part, target);
            }
            File.Delete(exchangeFile);
        }

        /// <summary>Settings are written with Windows separators; elsewhere they become the local one.</summary>
        private static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
