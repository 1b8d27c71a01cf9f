/*
 * Loads and prepares the reference data behind bacteria identification. It reads a well's score
 * file into ranked, colour-coded patterns, and decrypts the spectral and protein libraries with
 * des into peak dictionaries and SpecCalc libraries. It also loads the synonym, exclusion, complex
 * and tag tables, and unpacks archived plates into an active working folder. LoadLibraries fills
 * the shared static lists that the other methods read, and SetPlateActive calls it before it sets
 * ActiveSubdirectory. GetBacteriaDataID reads ActiveSubdirectory and the _synonyms and _fcmz
 * tables. The statistics and compare methods write tab-separated text files into the current
 * working directory.
 */
using Velvidor.Common.Calc;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace VelviDor.Common.DataManipulation
{
    public static partial class DataFrontEnd
    {
        /// <summary>
        /// Идентификаторы бактерий
        /// </summary>
        /// <param name="plateRow"></param>
        /// <param name="plateColumn"></param>
        /// <returns></returns>
        public static IEnumerable<Pattern> GetBacteriaDataID(int plateRow, int plateColumn)
        {
            // Builds the score file path as active folder, then ActiveSubdirectory (set by
            // CreateActiveSubdirectory), then the well name, then the score file name. If that
            // file is absent, an empty list is returned rather than null.
            var cellEventArgs = new CellEventArgs(plateRow, plateColumn);
            string wellName = cellEventArgs.WellName;
            var bacteriaFilename = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName, RInitParams.BisOutScore);
            var result = new List<Pattern>();
            if (!File.Exists(bacteriaFilename))
            {
                return result;
            }
            using (StreamReader sr = new StreamReader(bacteriaFilename))
            {
                // Discards the header row. A file holding only a header gives an empty list.
                sr.ReadLine();
                var line = sr.ReadLine();
                while (line != null)
                {
                    var parts = line.Split(Helper.TabCharArray);
                    // Any malformed line, such as a missing column, an unparsable number or an id
                    // of one word, stops reading. Rows already added are kept and
                    // the rest of the file is ignored.
                    try
                    {
                        // Column 1 is the spectral score. It drives both the colour state and the
                        // mapped probability. Column 2, the protein score, is optional and stays 0
                        // when absent.
                        double scoreSpec = Helper.ToDouble(parts[1]);
                        double probability = GetProbability(scoreSpec);
                        double scoreProt = 0;
                        if (parts.Length > 2)
                            scoreProt = Helper.ToDouble(parts[2]);
                        // The state is chosen by two checks that run in order, so the later one
                        // wins. A score at or below BisRed stays red. A score above BisRed becomes
                        // yellow, and a score at or above BisYellow is then promoted to green. For
                        // example, with BisRed = 1 and BisYellow = 2, a score of 1.5 is yellow and
                        // 2.0 is green.
                        var state = CellState.CompleteRed;
                        if (scoreSpec > BisRed)
                        {
                                state = CellState.CompleteYellow;
                        }
                        if (scoreSpec >= BisYellow)
                        {
                                state = CellState.CompleteGreen;
                        }
                        // Strips quotes and keeps only the first two words as the genus and
                        // species key. That key is used for the synonym lookup, the tag lookup and
                        // duplicate detection. Any third word is treated as the strain.
                        var patternIdWithoutStrain = parts[0].Replace("\"", "");
                        var idParts = patternIdWithoutStrain.Split(Helper.SpaceCharArray);
                        patternIdWithoutStrain = idParts[0] + " " + idParts[1];
                        string newname = patternIdWithoutStrain;
                        string synonym;
                        // The synonym goes between the species and the strain, so "G s 12" with
                        // the synonym "X" becomes "G s (X)  12".
                        if (_synonyms!=null && _synonyms.Count>0)
                        if (_synonyms.TryGetValue(patternIdWithoutStrain, out synonym))
                            newname = newname + " (" + synonym + ") ";

                        if (idParts.Length > 2)
                            newname = newname + " " + idParts[2];
                        string fcmz_val;
                        // The else binds to the inner if, so "[------]" is appended only when tags
                        // are loaded and shown but this species has no tag. When the display flag
                        // is not "1", nothing is appended.
                        if (_fcmz!=null && _fcmz.Count>0 && RInitParams.Display_fcmz.Equals("1")==true )
                            if (_fcmz.TryGetValue(patternIdWithoutStrain, out fcmz_val))
                                newname = newname + " [" + fcmz_val + "] ";
                            else
                                newname += "[------]";

                        // Total_Score adds the mapped spectral probability to the raw protein
                        // score. Score keeps the unmapped spectral value, and State is based on
                        // that unmapped value.
                        Pattern pattern = new Pattern
                        {
                            PatternId = newname,
                            PatternIdComplete = newname,
                            Score = scoreSpec,
                            Spec_Score= probability,
                            Protein_Score=scoreProt,
                            Total_Score=probability+scoreProt,
                            State = state
                        };

                        // When strains are skipped, only the first row seen for each species is
                        // kept. The comparison is case-insensitive and joins genus and species
                        // without a space. For example, "Genus species" and "genus Species 7"
                        // count as one species, and the second row is dropped.
                        if (skip_strains==true)
                        {
                            idParts = pattern.PatternId.Split(Helper.SpaceCharArray);
                            var genusSpecies = idParts[0] + idParts[1];
                            var genusSpeciesLower = genusSpecies.ToLower();
                            bool exists = false;
                            foreach (Pattern res_pat in result)
                            {
                                string existingId = res_pat.PatternId.ToLower();
                                string[] existingParts = existingId.Split(Helper.SpaceCharArray);
                                var existingGenusSpecies = existingParts[0] + existingParts[1];
                                if (genusSpeciesLower.Equals(existingGenusSpecies))
                                {
                                    exists = true;
                                    break;
                                }
                            }
                            if (exists == false) result.Add(pattern);
                        }
                        else
                            result.Add(pattern);
                        // The next line is read inside the try, so a parse failure leaves line
                        // unchanged and the catch's break is the only way out of the loop.
                        line = sr.ReadLine();
                    }
                    catch
                    { break; }

                }
            }
            return result;
        }

        public static double GetProbability(double score)
        {
            // Maps a raw score onto a three-segment piecewise-linear scale. [0, BisRed] maps to
            // [0, New_BisRed], (BisRed, BisYellow] maps to (New_BisRed, New_BisYellow], and above
            // that maps toward New_BisGreenMax. Negative and NaN scores are treated as 0, and
            // scores above BisGreenMax are capped. For example, with BisRed = 1, BisYellow = 2,
            // New_BisRed = 0.5 and New_BisYellow = 0.8, a score of 1.5 gives 0.5 + round(0.5 × 0.3
            // / 1, 2) = 0.65.
            double probability = 0;
            if (score < 0 || double.IsNaN(score))
                score = 0;
            if (score > BisGreenMax)
                score = BisGreenMax;
            


            if (score <= BisRed)
            {
                probability = Math.Round(score * New_BisRed / BisRed, 2);
            }
            else if (score <= BisYellow)
            {
                probability = New_BisRed + Math.Round((score - BisRed) * (New_BisYellow - New_BisRed) / (BisYellow - BisRed), 2);
            }
            else
            {
                probability = New_BisYellow + Math.Round((score - BisYellow) * (New_BisGreenMax - New_BisYellow) / (BisGreenMax - BisYellow), 2);
                if (probability > BisGreenMax)
                    probability = BisGreenMax;
            }
            // Each segment rounds its own increment to two decimals. This final rounding keeps
            // sums such as New_BisRed plus the increment at two decimals as well.
            probability = Math.Round(probability, 2);
            return probability;
        }

        /// <summary>
        /// Протеины расчет очков
        /// </summary>
        /// <param name="bac_name"></param>
        /// <returns></returns>
        private static double GetProtBaseScore (string bac_name)
        {
            // Returns 0.05 when the name contains the protein-library marker, and 0 otherwise.
            double score = 0;
            if (bac_name.Contains(Helper.ProtLibMark))
                score = 0.05;
            return score;
        }

        private static string CreateActiveSubdirectory(string archiveFilename, bool analysisFinished)
        {
            // The whole active folder is wiped when an analysis has finished or no archive name is
            // given, so results from any earlier plate are removed. An unfinished plate that has a
            // name keeps the existing contents.
            string pathToActiveFolder = PathHelper.PathToActiveFolder;
            if (analysisFinished || string.IsNullOrEmpty(archiveFilename))
                PathHelper.TryDeleteDirectory(pathToActiveFolder);
            // A missing archive name gets a fresh GUID folder, so each unnamed plate works in its
            // own empty directory. This sets the shared ActiveSubdirectory that GetBacteriaDataID
            // later reads.
            ActiveSubdirectory = string.IsNullOrEmpty(archiveFilename) ? Guid.NewGuid().ToString() : archiveFilename;
            var activeProjectPath = Path.Combine(pathToActiveFolder, ActiveSubdirectory);
            PathHelper.CreateDirectory(activeProjectPath);
            return activeProjectPath;
        }

        /// <summary>
        /// The plate has been archived.
        /// </summary>
        /// <param name="archiveFileDescriptor">The archive file descriptor.</param>
        /// <returns>
        ///   <c>true</c> if [is plate archived] [the specified archive file descriptor]; otherwise, <c>false</c>.
        /// </returns>
        public static bool CheckPlateHasBeenArchived(string archiveFileDescriptor)
        {
            // Uses the same "<descriptor>.zip" path under the archive folder that SetPlateActive
            // extracts from.
            var archiveFilename = Path.Combine(AppSettings.PathToArchive, archiveFileDescriptor + ".zip");
            return File.Exists(archiveFilename);
        }

        public static bool LoadLibraries(bool force_reload)
        {
            // Each stage advances the progress bar and pumps the message loop so the window can
            // repaint while the libraries load.
            IncreasePositionProgressBar();
            System.Windows.Forms.Application.DoEvents();

            // The spectral library is loaded once and cached. force_reload rebuilds it and the
            // user database. A null result means the key or the file failed, so loading stops and
            // reports false.
            if (_bacteriaList == null || force_reload)
            {
                _bacteriaList = LoadSpectralLibrary();
                if (_bacteriaList == null)
                {
                    CloseProgressBar();
                    // '#' in this resource text marks a line break. Here it is removed, while the
                    // loaders replace it with Environment.NewLine.
                    UIHelper.ShowErrorMessage(Resources.MsgDbBacteriaMissing.Replace("#", ""));
                    return false;
                }
                _bacteria_ID = GetBacIDs(_bacteriaList);
            }

            IncreasePositionProgressBar();
            System.Windows.Forms.Application.DoEvents();
            if (_user_bacteriaList == null || force_reload)
            {
                _user_bacteriaList = GetUserDatabase();
            }
            IncreasePositionProgressBar();
            System.Windows.Forms.Application.DoEvents();

            // The protein library is loaded only when it has not been loaded yet, so force_reload
            // does not refresh it.
            if (_proteinlist == null)
            {
                _proteinlist = LoadProteinLibrary();
            }
            IncreasePositionProgressBar();
            System.Windows.Forms.Application.DoEvents();

            // user_database chooses the library that SpecCalc matches against. An empty or null
            // chosen library fails the whole load, even though the spectral list loaded.
            if (user_database == true)
            {
                SpecCalc.currentLib = SpecCalc.userLib;
            }
            else
            {
                SpecCalc.currentLib = SpecCalc.spectralLib;
            }

            if (SpecCalc.currentLib == null || SpecCalc.currentLib.get_size() < 1)
            {
                CloseProgressBar();
                UIHelper.ShowErrorMessage(Resources.MsgDbBacteriaMissing.Replace("#", ""));
                return false;
            }

            return true;
        }
        public static void SetPlateActive(string archiveFileDescriptor, bool analysisFinished)
        {
            // Makes sure the libraries are present before any plate work. The peak cache is then
            // emptied so that no earlier plate's peaks remain.
            LoadLibraries(false);

            if (_peakList == null)
            {
                _peakList = new Dictionary<string, Point[]>();
            }
            else
            {
                _peakList.Clear();
            }

            #region Extraction from archive

            // A null descriptor is passed as "", which gives a GUID folder and a wiped active
            // folder.
            var activeProjectPath = CreateActiveSubdirectory(archiveFileDescriptor ?? "", analysisFinished);
            // Only a finished plate with a name is restored from its archive. Other plates keep
            // just the freshly created folder.
            if (!analysisFinished)
                return;
            if (string.IsNullOrEmpty(archiveFileDescriptor))
                return;
            var archiveFilename = Path.Combine(AppSettings.PathToArchive, archiveFileDescriptor + ".zip");
            if (File.Exists(archiveFilename))
            {
                try
                {
                    using (ZipFile zipFile = ZipFile.Read(archiveFilename))
                    {
                        // Existing files in the active folder are overwritten without prompting.
                        zipFile.ExtractAll(activeProjectPath, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
                catch (Exception ex)
                {
                    // When the run button has been pressed, extraction problems are swallowed
                    // without a log or a message. Otherwise they are logged and shown.
                    if (button_run_pressed==false)
                    {
                        Log.LogError(ex, Resources.MsgExtractionError + archiveFilename);
                        UIHelper.ShowErrorMessage(Resources.MsgExtractionError + ex.Message);
                    }
                }
            }
            else
            {
                if (button_run_pressed==false)
                {
                    Log.LogError(Resources.MsgArchiveMissing + archiveFilename);

                    UIHelper.ShowErrorMessage(Resources.MsgArchiveMissing);
                }
            }

            #endregion
        }


        private static Dictionary<string, Point[]> LoadSpectralLibrary()
        {
            // Reads the encrypted spectral library and builds one peak array per bacterium name.
            // It registers each array as a Spectrum in SpecCalc.spectralLib. It returns null when
            // the key cannot be set up or the file is missing.
            string archFileName = RInitParams.BisPatternArchive;
            var spectrumData = new List<BacteriaDataPoint>();
            try
            {
                // LoadDes prepares the des key used to decrypt the library files. Any failure
                // returns null without a message, and LoadLibraries then reports the missing
                // database.
                LoadDes();
            }
            catch 
            {
                // if file corrupted - CryptographicException
                // donot show anything while downloading data
                return null;
            }

            // An existing spectralLib is reused, so spectra are added to whatever it already
            // holds.
            if (SpecCalc.spectralLib == null)
            {
                SpecCalc.spectralLib = new SpectralLib();
            }

            var archiveFullName = Path.Combine(RInitParams.WorkingDir, archFileName);
            if (File.Exists(archiveFullName))
            {
                try
                {
                    using (FileStream fileStreamIn = new FileStream(archiveFullName, FileMode.Open, FileAccess.Read))
                    {
                        ICryptoTransform transform = des.CreateDecryptor();
                        using (var cryptoStreamIn = new CryptoStream(fileStreamIn, transform, CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cryptoStreamIn))
                            {
                                // Each decrypted line holds X, Y and the bacterium name, separated
                                // by tabs, with no header row. The first malformed line ends
                                // reading, and the points before it are kept.
                                var line = sr.ReadLine();
                                while (line != null)
                                {
                                    var parts = line.Split(Helper.TabCharArray);
                                    try
                                    {
                                        var point = new BacteriaDataPoint
                                        {
                                            X = Helper.ToDouble(parts[0]),
                                            Y = Helper.ToDouble(parts[1]),
                                            Bacteria = parts[2]
                                        };
                                        spectrumData.Add(point);
                                        line = sr.ReadLine();
                                    }
                                    catch
                                    { break; }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read or decryption failure is reported, but the points parsed so far are
                    // still grouped and returned.
                    CloseProgressBar();
                    Log.LogError(ex, Resources.MsgDbBacteriaExtractError.Replace("#", Environment.NewLine));
                    UIHelper.ShowErrorMessage(Resources.MsgDbBacteriaExtractError.Replace("#", Environment.NewLine) + ex.Message);
                }
            }
            else
            {
                CloseProgressBar();
                Log.LogError(Resources.MsgDbBacteriaMissing.Replace("#", Environment.NewLine), archiveFullName);

                UIHelper.ShowErrorMessage(Resources.MsgDbBacteriaMissing.Replace("#", Environment.NewLine));
                return null;
            }
            var peakList = new Dictionary<string, Point[]>();

            string bacteria = null;
            var spectrumPoints = new List<Point>();
            // Sorting by name and then by X puts each bacterium's points together in ascending X
            // order, and the loop cuts the list at each change of name. For example, rows (A, 2),
            // (B, 1) and (A, 1) give A → [1, 2] and B → [1].
            foreach (var data in spectrumData.OrderBy(bacteriaData => bacteriaData.Bacteria).ThenBy(bacteriaData => bacteriaData.X))
            {
                if (bacteria == null)
                {
                    bacteria = data.Bacteria;
                }
                if (bacteria != data.Bacteria)
                {
                    peakList.Add(bacteria, spectrumPoints.ToArray());
                    spectrumPoints.Clear();
                    bacteria = data.Bacteria;
                }
                spectrumPoints.Add(new Point { X = data.X, Y = data.Y });
            }
            // Adds the last open group. Without this the final bacterium would be lost, and empty
            // input leaves the dictionary empty.
            if (bacteria != null)
                peakList.Add(bacteria, spectrumPoints.ToArray());

            foreach (var spectrum in peakList)
            {
                Spectrum spec = new Spectrum();
                foreach (Point point in spectrum.Value)
                {
                    // Each grouped point is added to a new Spectrum in ascending X order. The
                    // spectrum is then stored under the bacterium name.
                    spec.add_one_point(point.X, point.Y, true, true);
                }
                SpecCalc.spectralLib.add_spectrum(spectrum.Key, spec);
            }

            return peakList;
        }

        private static Dictionary<string, string> GetBacIDs(Dictionary<string, Point[]> result)
        {
            // Maps "genus species" to the strain (third word) of the first key seen for that
            // species. Only a change from the previous key's species starts a new entry.
            Dictionary<string, string> bacIds = new Dictionary<string, string>();

            string lastGenusSpecies = "";
            foreach (KeyValuePair<string, Point[]> bact in result)
            {
                try
                {
                    // A key with fewer than three words, or a species repeated after another
                    // species so that Add throws, ends the scan. The entries gathered so far are
                    // kept.
                    var parts = bact.Key.Split(Helper.SpaceCharArray);
                    string genusSpecies = parts[0] + " " + parts[1];
                    string strain = parts[2];
                    if (!genusSpecies.Equals(lastGenusSpecies))
                        {
                            bacIds.Add(genusSpecies, strain);
                            lastGenusSpecies = genusSpecies;
                        }
                }
                catch { break; }
            }
            return bacIds;
        }

        public static void LoadSynonymsExclusions()
        {
            // All three tables are replaced on every call. A missing file therefore leaves an
            // empty collection, not null or the previous contents.
            _synonyms = new Dictionary<string, string>();
            var synonymsFile = Path.Combine(RInitParams.WorkingDir, synfn);
            if (File.Exists(synonymsFile))
            {
                using (StreamReader sr = new StreamReader(synonymsFile))
                {
                    // Each of these three files starts with a header row that is skipped. Columns
                    // are separated by tabs.
                    sr.ReadLine();
                    var line = sr.ReadLine();
                    while (line != null)
                    {
                        try
                        {
                            var parts = line.Split(Helper.TabCharArray);
                            // Maps the first column to the second. A line with one column, or a
                            // repeated first column, stops reading the synonyms.
                            _synonyms.Add(parts[0], parts[1]);
                            line = sr.ReadLine();
                        }
                        catch
                        { sr.Close(); break; }

                    }
                }
            }

            new_exclude = new List<List<string>>();
            var exclusionFile = Path.Combine(RInitParams.WorkingDir, exclude);
            if (File.Exists(exclusionFile))
            {
                using (StreamReader sr = new StreamReader(exclusionFile))
                {
                    sr.ReadLine();
                    var line = sr.ReadLine();
                    while (line != null)
                    {
                        try
                        {
                            var parts = line.Split(Helper.TabCharArray);
                            // Each exclusion line is kept whole as a list of its columns, in file
                            // order.
                            List<string> strlist = new List<string>(parts);
                            new_exclude.Add(strlist);
                            line = sr.ReadLine();
                        }
                        catch
                        { sr.Close(); break; }
                    }
                }
            }

            list_complex = new List<List<string>>();
            var complexFile = Path.Combine(RInitParams.WorkingDir, complex);
            if (File.Exists(complexFile))
            {
                using (StreamReader sr = new StreamReader(complexFile))
                {
                    sr.ReadLine();
                    var line = sr.ReadLine();
                    while (line != null)
                    {
                        try
                        {
                            var parts = line.Split(Helper.TabCharArray);
                            // Complex lines are kept the same way as exclusions, with all columns
                            // in order.
                            List<string> strlist = new List<string>(parts);
                            list_complex.Add(strlist);
                            line = sr.ReadLine();
                        }
                        catch
                        { sr.Close(); break; }
                    }
                }
            }
        }

        public static void LoadFCMZ()
        {
            // The tag table is rebuilt on each call. A missing file leaves it empty, and
            // GetBacteriaDataID then adds no tags.
            _fcmz = new Dictionary<string, string>();
            var fcmzFile = Path.Combine(RInitParams.WorkingDir, fcmz);
            if (File.Exists(fcmzFile))
            {
                using (FileStream fileStreamIn = new FileStream(fcmzFile, FileMode.Open, FileAccess.Read))
                {
                    // Uses the des key as left by an earlier LoadDes call, such as the one made by
                    // the library loaders. If des is still null, this line throws.
                    ICryptoTransform transform = des.CreateDecryptor();
                    using (var cryptoStreamIn = new CryptoStream(fileStreamIn, transform, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cryptoStreamIn))
                        {
                            var line = sr.ReadLine();
                            while (line != null)
                            {
                                try
                                {
                                    var parts = line.Split(Helper.TabCharArray);
                                    // The columns are genus, species and tag, with no header row.
                                    // The trimmed "genus species" key matches the two-word key
                                    // built in GetBacteriaDataID. A short line or a repeated key
                                    // stops reading.
                                    string tag = parts[2].Trim();
                                    _fcmz.Add(parts[0].Trim() + " " + parts[1].Trim(), tag);
                                    line = sr.ReadLine();
                                }
                                catch
                                { fileStreamIn.Close(); break; }
                            }
                        }
                    }
                }
            }
        }

        private static void PrintRecordsDB(Dictionary<string, Point[]> result)
        {
            // Writes "genus species<TAB>strain" for each library key to bacto.txt in the current
            // directory. Any key with fewer than three words throws.
            using (StreamWriter sw=new StreamWriter("bacto.txt"))
            {
                foreach (KeyValuePair<string, Point[]> bact in result)
                {
                     string genus = bact.Key.Split(Helper.SpaceCharArray)[0];
                     string species = bact.Key.Split(Helper.SpaceCharArray)[1];
                     string strain = bact.Key.Split(Helper.SpaceCharArray)[2];
                     sw.WriteLine("{0}\t{1}",genus+" "+species,strain);
                }
            }
        }

        private static Dictionary<string, int> PrintGenusStatDB(Dictionary<string, Point[]> result, bool b_print)
        {
            // Counts runs of equal genus in enumeration order. For example, keys "A x 1", "A y 2"
            // and "B z 3" give A = 2 and B = 1. An empty dictionary makes First() throw, and a
            // genus that reappears after another makes Add throw.
            string runGenus = null;
            Dictionary<string, int> stat_list = new Dictionary<string, int>();
            int count = 0;
            var genus = result.First().Key.Split(Helper.SpaceCharArray)[0];
            runGenus = genus;
            foreach (KeyValuePair<string, Point[]> bact in result)
            {
                genus = bact.Key.Split(Helper.SpaceCharArray)[0];
                if (runGenus != genus)
                {
                    stat_list.Add(runGenus, count);
                    count = 1;
                    runGenus = genus;
                }
                else
                {
                    count++;
                }
            }
            // Adds the run still open after the loop. At that point runGenus already holds the
            // last key's genus.
            genus = result.Last().Key.Split(Helper.SpaceCharArray)[0];
            runGenus = genus;
            stat_list.Add(runGenus, count);
            if (b_print)
            {
                // When printing is requested, writes the genus counts to bacto1.txt under a header
                // row.
                using (StreamWriter sw = new StreamWriter("bacto1.txt"))
                {
                    sw.WriteLine("Род\tКоличество");
                    foreach (var stat in stat_list)
                    {
                        sw.WriteLine("{0}\t{1}", stat.Key, stat.Value);
                    }
                }
            }
            return stat_list;
        }

        /// <summary>
        /// Same run counting as PrintGenusStatDB, but keyed on "genus-species".
        /// </summary>
        private static Dictionary<string, int> PrintSpeciesStatDB(Dictionary<string, Point[]> result, bool b_print)
        {
            // Run counts are keyed as "genus-species", so "A x 1" and "A x 2" count as one species
            // with a count of 2.
            string runGenusSpecies = null;
            Dictionary<string, int> stat_list = new Dictionary<string, int>();
            int count = 0;
            var genus = result.First().Key.Split(Helper.SpaceCharArray)[0];
            var species = result.First().Key.Split(Helper.SpaceCharArray)[1];
            var genusSpecies = genus + "-" + species;
            runGenusSpecies = genusSpecies;
            foreach (KeyValuePair<string, Point[]> bact in result)
            {
                genus = bact.Key.Split(Helper.SpaceCharArray)[0];
                species = bact.Key.Split(Helper.SpaceCharArray)[1];
                genusSpecies = genus + "-" + species;
                if (runGenusSpecies != genusSpecies)
                {
                    stat_list.Add(runGenusSpecies, count);
                    count = 1;
                    runGenusSpecies = genusSpecies;
                }
                else
                {
                    count++;
                }
            }
            genus = result.Last().Key.Split(Helper.SpaceCharArray)[0];
            species = result.Last().Key.Split(Helper.SpaceCharArray)[1];
            genusSpecies = genus + "-" + species;
            runGenusSpecies = genusSpecies;
            stat_list.Add(runGenusSpecies, count);
            if (b_print)
            {
                // When printing is requested, writes the species counts to bacto2.txt under a
                // header row.
                using (StreamWriter sw = new StreamWriter("bacto2.txt"))
                {
                    sw.WriteLine("Вид\tКоличество");
                    foreach (var stat in stat_list)
                    {
                        sw.WriteLine("{0}\t{1}", stat.Key, stat.Value);
                    }
                }
            }
            return stat_list;
        }

        /// <summary>
        /// Same loading steps as LoadSpectralLibrary, but for the protein library. A failure of
        /// LoadDes propagates here, and a missing file returns an empty dictionary instead of null.
        /// </summary>
        private static Dictionary<string, Point[]> LoadProteinLibrary()
        {
            string archFileName = RInitParams.BisProtArchive;
            var spectrumData = new List<BacteriaDataPoint>();
            // Prepares des for decryption. Unlike the spectral loader, any exception here reaches
            // the caller.
            LoadDes();

            // An existing proteinLib is reused, and its spectra are added to.
            if (SpecCalc.proteinLib == null)
            {
                SpecCalc.proteinLib = new SpectralLib();
            }

            var archiveFullName = Path.Combine(RInitParams.WorkingDir, archFileName);
            if (File.Exists(archiveFullName))
            {
                try
                {
                    using (FileStream fileStreamIn = new FileStream(archiveFullName, FileMode.Open, FileAccess.Read))
                    {
                        ICryptoTransform transform = des.CreateDecryptor();
                        using (var cryptoStreamIn = new CryptoStream(fileStreamIn, transform, CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cryptoStreamIn))
                            {
                                // Each decrypted line holds X, Y and the name, separated by tabs.
                                // The first malformed line ends reading, and the points before it
                                // are kept.
                                var line = sr.ReadLine();
                                while (line != null)
                                {
                                    var parts = line.Split(Helper.TabCharArray);
                                    try
                                    {
                                        var point = new BacteriaDataPoint
                                        {
                                            X = Helper.ToDouble(parts[0]),
                                            Y = Helper.ToDouble(parts[1]),
                                            Bacteria = parts[2]
                                        };
                                        spectrumData.Add(point);
                                        line = sr.ReadLine();
                                    }
                                    catch
                                    { break; }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CloseProgressBar();
                    Log.LogError(ex, Resources.MsgDbBacteriaExtractError.Replace("#", Environment.NewLine));
                    UIHelper.ShowErrorMessage(Resources.MsgDbBacteriaExtractError.Replace("#", Environment.NewLine) + ex.Message);
                }
            }
            else
            {
                CloseProgressBar();
                Log.LogError(Resources.MsgDbBacteriaMissing.Replace("#", Environment.NewLine), archiveFullName);

                UIHelper.ShowErrorMessage(Resources.MsgDbBacteriaMissing.Replace("#", Environment.NewLine));
            }
            var peakList = new Dictionary<string, Point[]>();

            string bacteria = null;
            var spectrumPoints = new List<Point>();
            // Groups points by name in ascending X order, the same way as the spectral library.
            foreach (var data in spectrumData.OrderBy(bacteriaData => bacteriaData.Bacteria).ThenBy(bacteriaData => bacteriaData.X))
            {
                if (bacteria == null)
                {
                    bacteria = data.Bacteria;
                }
                if (bacteria != data.Bacteria)
                {
                    peakList.Add(bacteria, spectrumPoints.ToArray());
                    spectrumPoints.Clear();
                    bacteria = data.Bacteria;
                }
                spectrumPoints.Add(new Point { X = data.X, Y = data.Y });
            }
            if (bacteria != null)
                peakList.Add(bacteria, spectrumPoints.ToArray());

            foreach (var spectrum in peakList)
            {
                Spectrum spec = new Spectrum();
                foreach (Point point in spectrum.Value)
                {
                    spec.add_one_point(point.X, point.Y, true, true);
                }
                // The grouped protein spectra go into SpecCalc.proteinLib, not spectralLib.
                SpecCalc.proteinLib.add_spectrum(spectrum.Key, spec);
            }

            return peakList;
        }

        public static void CompareDatabase ()
        {
            // Compares the spectral and protein libraries by genus and by species, ignoring case.
            // Both lists must already be loaded and non-empty, or the statistics calls throw.
            int count1 = 0;
            int count2 = 0;
            int count3 = 0;
            int count4 = 0;
            Dictionary<string, int> bacteriaGenera = new Dictionary<string, int>();
            bacteriaGenera = PrintGenusStatDB(_bacteriaList, false);
            Dictionary<string, int> proteinGenera = new Dictionary<string, int>();
            proteinGenera = PrintGenusStatDB(_proteinlist, false);
            Dictionary<string, int> bacteriaSpecies = new Dictionary<string, int>();
            bacteriaSpecies = PrintSpeciesStatDB(_bacteriaList, false);
            Dictionary<string, int> proteinSpecies = new Dictionary<string, int>();
            proteinSpecies = PrintSpeciesStatDB(_proteinlist, false);
            // count1 counts spectral genera that also occur among protein genera. count2 counts
            // the same match from the protein side.
            foreach (var item in bacteriaGenera)
            {
                foreach (var item1 in proteinGenera)
                {
                    if (item.Key.ToLower().Equals(item1.Key.ToLower()))
                    {
                        count1++;
                        break;
                    }
                }
            }
            foreach (var item1 in proteinGenera)
            {
                foreach (var item in bacteriaGenera)
                {
                    if (item.Key.ToLower().Equals(item1.Key.ToLower()))
                    {
                        count2++;
                        break;
                    }
                }
            }

            // Writes lowercased "genus-species" names one per line as plain text. overlap.xls gets
            // names found in both libraries, and nonoverlap-bact.xls gets spectral-only names.
            // count3 counts the shared species.
            using (StreamWriter sw = new StreamWriter("overlap.xls"))
            {
                using (StreamWriter sw1 = new StreamWriter("nonoverlap-bact.xls"))
                {
                    foreach (var it in bacteriaSpecies)
                    {
                        bool found = false;
                        foreach (var it1 in proteinSpecies)
                        {
                            if (it.Key.ToLower().Equals(it1.Key.ToLower()))
                            {
                                sw.WriteLine("{0}", it1.Key.ToLower());
                                count3++;
                                found = true;
                                break;
                            }
                        }
                        if (found == false) sw1.WriteLine("{0}", it.Key.ToLower());
                    }
                }
                // nonoverlap-prot.xls gets protein-only species. count4 counts the protein species
                // that are also in the spectral library.
                using (StreamWriter sw1 = new StreamWriter("nonoverlap-prot.xls"))
                {
                    foreach (var it1 in proteinSpecies)
                    {
                        bool found = false;
                        foreach (var it in bacteriaSpecies)
                        {
                            if (it.Key.ToLower().Equals(it1.Key.ToLower()))
                            {
                                count4++;
                                found = true;
                                break;
                            }
                        }
                        if (found == false) sw1.WriteLine("{0}", it1.Key.ToLower());
                    }
                }
            }

        }
    }
}
