/*
 * Loads and compares per-well spectrum data from files under the active folder and builds text
 * reports from the species spectra held in _bacteriaList. Each well is named through
 * CellEventArgs, and its files sit in a subfolder of that name under ActiveSubdirectory. Peak
 * lists are cached in _peakList, so the comparison methods built on GetPeaksData read each well's
 * peak file only once. CompareNames, which matches genus and species by the first two words of a
 * name, is used throughout to match species. The batch methods write their results to fixed file
 * names in the current working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Velvidor.Common.Calc;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.Properties;
using VelviDor.Common.Windows;

namespace VelviDor.Common.DataManipulation
{
	public static partial class DataFrontEnd
	{

		/// <summary>
		/// Gets the peaks data for a single well.
		/// </summary>
		/// <param name="plateRow">The plate row.</param>
		/// <param name="plateColumn">The plate column.</param>
		/// <returns>An enumerbale collection of peak points.</returns>
		public static IEnumerable<Point> GetPeaksData(int plateRow, int plateColumn)
		{
			var wellArgs = new CellEventArgs(plateRow, plateColumn);
			var wellName = wellArgs.WellName;

			// The cache is keyed by well name and holds whatever was read, including an empty
			// array when the file was missing, so a peak file created later is not seen until
			// _peakList is cleared.
			if (_peakList.ContainsKey(wellName))
			{
				return _peakList[wellName];
			}

			var path = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName, RInitParams.BisOutPeaks);
			
			// ToArray makes the points concrete before caching, so later callers share one array
			// instead of a deferred enumeration.
			var points = GetPointsFromFile(path).ToArray();

			_peakList.Add(wellName, points);
			
			return points;
		}

		public static Spectrum GetProcessedSpectrumData(int plateRow, int plateColumn)
		{
			var wellArgs = new CellEventArgs(plateRow, plateColumn);
			var wellName = wellArgs.WellName;

			var path = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName, wellName + ".xml");
			// The well's XML file is named after the well itself, for example A1/A1.xml inside the
			// active subdirectory.
			var spectrum = Spectrum.LoadXml(path, 3000.0);
			spectrum.processSpectrum(3, 2.0);

			return spectrum;
		}
		public static Spectrum GetProcessedSpectrumDataAndCut(int plateRow, int plateColumn, double min_sp, double max_sp)
		{
			var wellArgs = new CellEventArgs(plateRow, plateColumn);
			var wellName = wellArgs.WellName;

			var path = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName, wellName + ".xml");
			var spectrum = Spectrum.LoadXml(path, 3000.0);
			// Cutting happens before processSpectrum, so processing sees only the range from
			// min_sp to max_sp; the result replaces the loaded spectrum.
			spectrum = spectrum.CutSpectrum(min_sp, max_sp);
			spectrum.processSpectrum(3, 2.3);

			return spectrum;
		}

		/// <summary>
		/// Gets the spectrum points data.
		/// </summary>
		/// <param name="plateRow">The plate row.</param>
		/// <param name="plateColumn">The plate column.</param>
		/// <returns></returns>
		public static IEnumerable<Point> GetSpectrumPointsData(int plateRow, int plateColumn)
		{
			var wellArgs = new CellEventArgs(plateRow, plateColumn);
			var wellName = wellArgs.WellName;
			
			var path = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName, RInitParams.BisOutSpectrum);
			// Unlike GetPeaksData this result is not cached, and every call rereads the file.
			return GetPointsFromFile(path);
		}
		/// <summary>
		/// Gets the points from file.
		/// </summary>
		/// <param name="pointsFileName">Name of the points file.</param>
		/// <returns></returns>
		private static IEnumerable<Point> GetPointsFromFile(string pointsFileName)
		{
			// A missing file gives an empty list instead of an exception.
			var points = new List<Point>();

			if (File.Exists(pointsFileName))
			{
				using (var reader = new StreamReader(pointsFileName))
				{
					// The first line is a header and is discarded unread.
					reader.ReadLine();

					var line = reader.ReadLine();

					while (line != null)
					{
						// Only the first two tab-separated fields are used; extra columns are
						// ignored.
						var lineSplit = line.Split(Helper.TabCharArray);
						try
						{
							var pointX = Helper.ToDouble(lineSplit[0]);
							var pointY = Helper.ToDouble(lineSplit[1]);
							points.Add(new Point(pointX, pointY));
							line = reader.ReadLine();
						}
						catch
						{
							break;
						}
					}
				}
			}
			return points;
		}

		/// <summary>
		/// Compare two samples
		/// </summary>
		/// <param name="row1">Row of sample I</param>
		/// <param name="column1">Column of sample I</param>
		/// <param name="row2">Row of sample II</param>
		/// <param name="column2">Column of sample II</param>
		/// <returns>double compare result</returns>
		public static double CompareCells(int row1, int column1, int row2, int column2)
		{
			var spec1 = new Spectrum();
			var spec2 = new Spectrum();
		var peaks1 = GetPeaksData(row1, column1).ToArray();
				
                    // Peaks are added in ascending X order, whatever order the file had.
                    foreach (var point in peaks1.OrderBy(point => point.X))
						   {
                                spec1.add_one_point(point.X, point.Y, true, true);
                            }
                  var peaks2 = GetPeaksData(row2, column2).ToArray();

				 foreach (var point in peaks2.OrderBy(point => point.X))
						   {
                                spec2.add_one_point(point.X, point.Y, true, true);
                            }

					// A negative or NaN angle is reported as 0.0, so callers always get a value of
					// zero or more.
					var angle = SComparer.CompAngle(spec1, spec2, true);
                    if ((angle < 0.0) || (double.IsNaN(angle)))
                        angle = 0.0;
                    return angle;
	
		}

		public static double CompareCellsResist(int row1, int column1, int row2, int column2)
		{
			var spec1 = new Spectrum();
			var spec2 = new Spectrum();

            var peaks1 = GetPeaksData(row1, column1).ToArray();

            foreach (var point in peaks1.OrderBy(point => point.X))
            {
                // Both bounds are exclusive: a peak exactly at Anti_Resist_Mass_Minimum or
                // Anti_Resist_Mass_Maximum is dropped from both spectra.
                if (point.X > Anti_Resist_Mass_Minimum && point.X < Anti_Resist_Mass_Maximum)
                {
                    spec1.add_one_point(point.X, point.Y, true, true);
                }
            }
            var peaks2 = GetPeaksData(row2, column2).ToArray();

            foreach (var point in peaks2.OrderBy(point => point.X))
            {
                if (point.X > Anti_Resist_Mass_Minimum && point.X < Anti_Resist_Mass_Maximum)
                {
                    spec2.add_one_point(point.X, point.Y, true, true);
                }
            }
			
            var angle = SComparer.CompAngle(spec1, spec2, true);
            if ((angle < 0.0) || (double.IsNaN(angle)))
                angle = 0.0;
            return angle;
		}

		public static double CompareCellsResistNew(int row1, int column1, int row2, int column2)
		{
			// Here the spectra come from the raw XML, cut to the resistance window and processed,
			// and not from the cached peak files.
			var spec1 = GetProcessedSpectrumDataAndCut(row1, column1, Anti_Resist_Mass_Minimum, Anti_Resist_Mass_Maximum);
			var spec2 = GetProcessedSpectrumDataAndCut(row2, column2, Anti_Resist_Mass_Minimum, Anti_Resist_Mass_Maximum);
            spec1.peakPickingOriginalSAI(70);
		    // The second spectrum is picked down to as many peaks as the first one kept, so spec1
		    // must be picked first; if spec1 keeps 40 peaks, spec2 is limited to 40 as well.
		    spec2.peakPickingOriginalSAI(spec1.GetCount());
			var angle = SComparer.CompAngle(spec1, spec2, true);
            if ((angle < 0.0) || (double.IsNaN(angle)))
                angle = 0.0;
            return angle;
		}

		/// <summary>
		/// Gets the probability for resistance.
		/// </summary>
		/// <param name="row1">The row1.</param>
		/// <param name="column1">The column1.</param>
		/// <param name="control_name">Name of the control.</param>
		/// <returns></returns>
		public static ResultForResistance GetProbabilityForResist(int row1, int column1, string control_name)
		{
			var res = new ResultForResistance();
			// The well's spectrum is loaded and processed three times from disk: once in full for
			// identification, then twice for two cut ranges.
			var spec = GetProcessedSpectrumData(row1, column1);
			var resultFilePath = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, RInitParams.BisCalibratorOutput);
            var info = RSimul.RIdentResist(spec, control_name, resultFilePath);
			res.species = info.Key;
			res.probability = DataFrontEnd.GetProbability(info.Value);
			// The lower range runs from 3000.0 up to Anti_Resist_Mass_Minimum and serves as the
			// reference for the intensity ratio.
			spec = DataFrontEnd.GetProcessedSpectrumDataAndCut(row1, column1, 3000.00, Anti_Resist_Mass_Minimum);
			var max_first = spec.GetMaximumIntensity();
            spec = DataFrontEnd.GetProcessedSpectrumDataAndCut(row1, column1, Anti_Resist_Mass_Minimum, Anti_Resist_Mass_Maximum);
			var max_second = spec.GetMaximumIntensity();
			// The ratio is the highest intensity inside the resistance window over the highest one
			// below it; for example 500 over 2000 gives 0.25. A zero reference maximum gives an
			// infinite or NaN ratio under double division.
			res.max_peak_intens = max_second.Item2 / max_first.Item2;
			res.max_peak_mass = max_second.Item1;
			return res;

		}

		/// <summary>
		/// Compare that strains are the same
		/// </summary>
		/// <param name="name1">Name 1.</param>
		/// <param name="name2">Name 2.</param>
		/// <returns></returns>
		public static bool CompareNames(string name1, string name2)
		{
			bool res = false;
			
			// Both names are lowercased and split on spaces, and only words 0 and 1 are compared,
			// so "Escherichia coli K12" matches "escherichia Coli". A one-word name throws
			// IndexOutOfRangeException, and a null name throws NullReferenceException.
			var genus = name1.ToLower().Split(Helper.SpaceCharArray)[0];
			var species =  name1.ToLower().Split(Helper.SpaceCharArray)[1];

			var genus2 = name2.ToLower().Split(Helper.SpaceCharArray)[0];
			var species2 = name2.ToLower().Split(Helper.SpaceCharArray)[1];

			if (genus.Equals(genus2) && species.Equals(species2))
				res = true;
			return res;
		}
		
		/// <summary>
		/// Finds the absend in data base
		/// </summary>
		public static void FindAbsentInDataBase()
		{
			string file = "";

			using (OpenFileDialog browser = new OpenFileDialog())
			{
				// Cancelling the dialog returns without writing anything.
				if (browser.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;
				file = browser.FileName;
			}

			var neededSpecies = new List<string>();
			using (var sr = new StreamReader(file)) {
            string line;
            while ((line = sr.ReadLine()) != null) 
            {
                // Lines of zero or one character are skipped. The others are lowercased and their
                // hyphens become spaces before the duplicate check, so "e-coli" and "e coli" count
                // as one entry.
                if (line.Length > 1)
                {
                    line = line.ToLower();
                    line = line.Replace("-", " ");
                    bool isNew = true;
                    // Deduplication is a linear scan, so the cost grows with the square of the
                    // number of lines.
                    foreach (var sp in neededSpecies)
                    {

                        if (sp.Equals(line))
                        {
                            isNew = false;
                        }
                    }
                    if (isNew)
                    {
                        neededSpecies.Add(line);
                    }


                }


            }
			}
				var removed = new List<string>();
		foreach (var sp in neededSpecies)
		{
			bool found = false;
			// A wanted species counts as found as soon as any database key shares its genus and
			// species; strain words are ignored.
			foreach (var bact in _bacteriaList)
			{
				var name = bact.Key;
				if (CompareNames(sp, name))
				{
					found = true;
					break;

				}
			}
			if (!found)
			{
				removed.Add(sp);
			}
		}
		// The unmatched names go to removed.txt in the current working directory, one per line, in
		// the order they first appeared in the input.
		using (var wr = new StreamWriter("removed.txt"))
		{
			foreach (var sp in removed)
			{
				wr.WriteLine("{0}", sp);
			}
		}
		}

	/// <summary>
	/// We have the list of needed species and the full data base and we just have to extrac the needed species from the data base and reorder
	/// </summary>

		public static void ReduceAndReorderDataBase()
		{
			string file = "";

			using (OpenFileDialog browser = new OpenFileDialog())
			{
				if (browser.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;
				file = browser.FileName;
			}

			var neededSpecies = new List<string>();
			using (var sr = new StreamReader(file))
			{
			string line;
			while ((line = sr.ReadLine()) != null)
			{

					// Blank lines and lines of one character are skipped, as FindAbsentInDataBase
					// skips them. A one-word line makes CompareNames throw later.
					if (line.Length <= 1)
						continue;
					line = line.ToLower();
					// The duplicate check here runs before hyphens are replaced, so "e-coli" and
					// "e coli" stay as two entries; both map to the same bacteria, and the break
					// below keeps points from being added twice.
					bool isNew = true;
					foreach (var sp in neededSpecies)
					{
						
						if (sp.Equals(line))
						{
							isNew = false;
						}
					}
					if (isNew)
					{
						neededSpecies.Add(line);

                   }
			}
			}

			var list = new List<BacteriaDataPoint>();
			foreach (var bacteria in _bacteriaList)
			{
				foreach (var sp in neededSpecies)
				{
					// Hyphens are turned into spaces only for matching, so the wanted-list entry
					// is compared in the same form as in FindAbsentInDataBase.
					var sp1 = sp.Replace("-", " ");
					if (CompareNames(sp1,bacteria.Key))
					{
						foreach (var point in bacteria.Value)
						{
							list.Add(new BacteriaDataPoint() {X = point.X,Y = point.Y,Bacteria = bacteria.Key});
						}
						// The break ends the scan once a wanted name matches, so each database
						// entry adds its points at most once.
						break;
					}		
				}

			}
			using (var sw = new StreamWriter("spdb_clin-vet.txt"))
			{
				// Points from all the kept species are merged and sorted by X, then Y, then name,
				// so entries that share a mass sit next to each other in the output.
				var ordered = list.OrderBy(bacteriaData => bacteriaData.X).ThenBy((bacteriaData) => bacteriaData.Y).ThenBy((bacteriaData) => bacteriaData.Bacteria);
				foreach (var point in ordered)
				{
					sw.WriteLine("{0}\t{1}\t{2}",point.X, point.Y, point.Bacteria);
				}
			}
		}

		/// <summary>
		/// Compares the specs.
		/// </summary>
		/// <param name="comparedList">The list.</param>
		public static void CompareSpecs(Dictionary<string, Point[]> comparedList)
		{
			// The 1-based count of processed reference species, which drives the progress bar.
			var number = 0;
            // Index n counts a species whose own entry ranked n-th by angle. Index 0 is never
            // used, and 3999 counts species not found in comparedList.
            var positionFrequency = new int[4000];
        var spec1 = new List<string>();
        var spec23 = new List<string>();
        var protein = new List<string>();
        var mres_list = new List<KeyValuePair<string,double>>();
		var result_array = new Dictionary<string, System.Windows.Point[]>();

        for (int i = 0; i < positionFrequency.Count();i++ )
            positionFrequency[i] = 0;

        progress_bar.set_progress_limits(0, _bacteriaList.Count);
			using (StreamWriter sw = new StreamWriter("overlap_compare.xls"))
			{
				using (StreamWriter sw_uniq = new StreamWriter("uniq_compare.xls"))
				{
                    // For each reference species, the code checks whether comparedList holds the
                    // same genus and species. If it does, every entry of comparedList is ranked by
                    // angle against the reference, and the 1-based rank of the first matching
                    // entry is recorded.
                    foreach (var basic_species in _bacteriaList)
                    {
                        number++;
                        var old_spec = new Spectrum();
                        var occur_position = 0;
						foreach (var point in basic_species.Value)
						{

							old_spec.add_one_point(point.X, point.Y, true, true);
						}
                        bool old_species_found = false;
                        foreach (var second_spec in comparedList)
                        {
                            
                            var sameName = CompareNames(basic_species.Key, second_spec.Key);
                            // The OR keeps the flag set once a match is found, and the break stops
                            // at the first one.
                            old_species_found = old_species_found | sameName;
                            if (old_species_found)
                                break;
                        }
						var angle_array = new Dictionary<string, double>();
						// Angles are only computed when the species is present, because the rank
						// is meaningless otherwise; absent species leave angle_array empty.
						if (old_species_found)
						{

							foreach (var second_spec in comparedList)
							{
                                var new_spec = new Spectrum();
                                foreach (var point in second_spec.Value)
                                {
                                    new_spec.add_one_point(point.X, point.Y, true, true);
                                }
                                var angle = SComparer.CompAngle(old_spec, new_spec, false);
								angle_array.Add(second_spec.Key, angle);
						}
						}
						var mres_list_temp = angle_array.ToList();
                        
						// The sort is by descending angle, so the most similar entry is at
						// position 1.
						mres_list_temp.Sort((x, y) => y.Value.CompareTo(x.Value));
                        mres_list = mres_list_temp;
                        progress_bar.set_progress_position(number);
		               if (old_species_found)
                        {
                            KeyValuePair<string, double> cur_spec = new KeyValuePair<string, double>();
                            foreach (var spec in mres_list_temp)
                            {
                                // occur_position ends as the 1-based rank of the first same-named
                                // entry. For example, with angles B 0.95 and A 0.90 against
                                // reference A, the order is B then A, so the rank is 2.
                                occur_position++;
                                if (CompareNames(basic_species.Key, spec.Key))
                                {
                                    cur_spec = spec;
                                    break;
                                }
                            }
                               
                           
                            // The rank is at least 1 here, because a matching entry exists in
                            // comparedList and therefore in the ranked list.
                            positionFrequency[occur_position]++;
                            if (occur_position == 1)
                                spec1.Add(cur_spec.Key);
                            // Only rank 2 passes this test, even though the list and its file are
                            // named for ranks 2 to 3.
                            if (occur_position > 1 && occur_position < 3)
                                spec23.Add(cur_spec.Key);
                            // Species ranked 1 or 2 are added to protein as "genus species",
                            // deduplicated by CompareNames.
                            if (occur_position > 0 && occur_position<3)
                            {
                                var prot = cur_spec.Key;
                                var alreadyListed = false;
                                foreach (var pr in protein)
                                {
                                    if (CompareNames(prot, pr))
                                    {
                                        alreadyListed = true;
                                        break;
                                    }
                                }
                                if (!alreadyListed)
                                {
                                    var genus = prot.ToLower().Split(Helper.SpaceCharArray)[0];
                                    var species = prot.ToLower().Split(Helper.SpaceCharArray)[1];
                                    protein.Add(genus + " " + species);
                                }
                                }

                        }
						else
							positionFrequency[3999]++;
						//now write samples:
						
						if (old_species_found)
						{
							// Each line of overlap_compare.xls is the reference name followed by
							// up to the ten best-ranked names, tab-separated.
							sw.Write("{0}", basic_species.Key);
							for (var i = 0; i < Math.Min(10, mres_list.Count); i++)
								sw.Write("\t{0}", mres_list[i].Key);
							sw.Write("\n");
						}
					}
				}
			}
			//Adding protein convert and store: 
			var num_protein = 0;
			using (var sw = new StreamWriter("prot.txt"))
			{
				
					foreach (var species in protein)
					{
						// Every comparedList entry whose genus and species match a listed protein
						// species has all its points written, so several strains of one species
						// all go in.
						foreach (var sample in comparedList)
						{
							if (CompareNames(species, sample.Key))
							{
							 num_protein++;
								foreach (var point in sample.Value)
								{
									sw.WriteLine("{0}\t{1}\t{2}",point.X, point.Y, sample.Key);
								}
							}
						}
					}
				
			}
			// prot.txt is complete and closed before ConvertfromTexttoEncrypt receives it along
			// with "prdb".
			ConvertfromTexttoEncrypt("prot.txt", "prdb");
			using (StreamWriter sw = new StreamWriter("stat_compare.xls"))
				{
                    // The buckets add up rank counts: "2 to 3" sums indices 2 and 3, and so on.
                    // The ">300" bucket sums indices 301 to 1998, while 3999 holds the species
                    // that were not found.
                    int bucketCount = positionFrequency[1];
                    sw.WriteLine("{0}\t{1}","1 to 1",bucketCount);
                    bucketCount = 0;
                    for (var j = 2; j < 4; j++)
                        bucketCount+=positionFrequency[j];
                    sw.WriteLine("{0}\t{1}", "2 to 3", bucketCount);
                    bucketCount = 0;
                    for (var j = 4; j < 6; j++)
                        bucketCount += positionFrequency[j];
                    sw.WriteLine("{0}\t{1}", "4 to 5", bucketCount);
                    bucketCount = 0;
                    for (var j = 6; j < 11; j++)
                        bucketCount += positionFrequency[j];
                    sw.WriteLine("{0}\t{1}", "6 to 10", bucketCount);
                    bucketCount = 0;
                    for (var j = 11; j < 21; j++)
                        bucketCount += positionFrequency[j];
                    sw.WriteLine("{0}\t{1}", "11 to 20", bucketCount);
                    bucketCount = 0;
                    for (var j = 21; j < 101; j++)
                        bucketCount += positionFrequency[j];
                    sw.WriteLine("{0}\t{1}", "21 to 100", bucketCount);
                    bucketCount = 0;
                    for (var j = 101; j < 301; j++)
                        bucketCount += positionFrequency[j];
                    sw.WriteLine("{0}\t{1}", "101 to 300", bucketCount);
                    bucketCount = 0;
                    for (var j = 301; j < 1999; j++)
                        bucketCount += positionFrequency[j];
                    sw.WriteLine("{0}\t{1}", ">300", bucketCount);
                    sw.WriteLine("{0}\t{1}", "not found", positionFrequency[3999]);
                }

			// position_1.txt lists the comparedList names that ranked first, and position_23.txt
			// those that ranked second, in reference order.
			using (StreamWriter sw = new StreamWriter("position_1.txt"))
			{
				foreach (var sp in spec1)
				{
					sw.WriteLine("{0}",sp);
				}
			}
			using (StreamWriter sw = new StreamWriter("position_23.txt"))
			{
				foreach (var sp in spec23)
				{
					sw.WriteLine("{0}", sp);
				}
			}
		}
		
        /// <summary>
        /// Compares all cells on the plate
        /// </summary>
        public static void CompareAllCells()
        {
            var row1 = 0;
            var column1 = 0;
            var row2 = 0;
            var column2 = 0;
       
            // The array is indexed from 1, so index 0 of both dimensions is never used; rows 1 to
            // 8 and columns 1 to 12 fit.
            Spectrum[,] spec_list = new Spectrum[9, 13];
            IEnumerable<System.Windows.Point> peaks = null;
            double angle;
            compared_cells comp;
            comp = new compared_cells();
            var results = new List<compared_cells>();
            row1 = 1;
            for (; row1 <= RowsCount; row1++)
            {
                column1 = 1;
                for (; column1 <= ColumnsCount; column1++)
                {
                    spec_list[row1, column1] = new Spectrum();
                   // The peaks come through GetPeaksData, so any wells already cached are not
                   // reread.
                   var peaks1 = GetPeaksData(row1,column1).ToArray();
 
                    foreach (var point in peaks1.OrderBy(point => point.X))
                           {
                                spec_list[row1,column1].add_one_point(point.X, point.Y, true, true);
                            }
                }
            }
            row1 = 1;
            for (; row1 <= RowsCount; row1++)
            {
                column1 = 1;
                for (; column1 <= ColumnsCount; column1++)
                {
                    row2 = 1;
                    // Every ordered pair is compared, including each well with itself and both
                    // orders of every pair.
                    for (; row2 <= RowsCount; row2++)
                    {
                        column2 = 1;
                        for (; column2 <= ColumnsCount; column2++)
                        {
                            angle = SComparer.CompAngle(spec_list[row1,column1], spec_list[row2,column2], true);
                            if ((double.IsNaN(angle)) || (double.IsInfinity(angle)))
                                angle = -10.0;
                            comp.r1 = row1;
                            comp.c1 = column1;
                            comp.r2 = row2;
                            comp.c2 = column2;
                            // The well number is 1-based and row-major with 12 columns, so row 2,
                            // column 3 gives (2-1)*12+3 = 15.
                            comp.cell1_number = (row1-1)*12+column1;
                            comp.cell2_number = (row2-1)*12+column2;
                            comp.angle = angle;
                            results.Add(comp);
                        }
                    }
                }
            }
            using (StreamWriter sw = new StreamWriter("cells_compare.txt"))
            {
                foreach (var comparison in results)
                {
                    // The output is tab-separated: both rows and columns, both well numbers, then
                    // the angle with two decimals.
                    sw.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6:F2}",comparison.r1,comparison.c1,comparison.r2,comparison.c2,comparison.cell1_number,comparison.cell2_number,comparison.angle);
                }
                    
            }

        }
		/// <summary>
		/// Gets the mixture data.
		/// </summary>
		/// <param name="plateRow">The plate row.</param>
		/// <param name="plateColumn">The plate column.</param>
		/// <returns></returns>
		public static string GetMixtureData(int plateRow, int plateColumn)
		{
			string warning = "";
			// number starts at 1 and grows by one for each line after the header, so number > 1
			// means the mixture file has at least one data row; a header and two rows give 3.
			int number = 1;
			var wellArgs = new CellEventArgs(plateRow, plateColumn);
			var wellName = wellArgs.WellName;
			var path = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName);
			var mixtures = Path.Combine(path, RInitParams.BisOutMixture);
			var mixtures_agar = Path.Combine(path, RInitParams.BisOutMixtureAgar);

		   

			if (File.Exists(mixtures))
			{
				using (var reader = new StreamReader(mixtures))
				{
					reader.ReadLine();
					while (reader.ReadLine() != null)
					{
						number++;
					}
				}
			}
			// The warning also requires MixtureWarning to be positive, so setting it to zero or
			// below turns the warning off.
			if ((number > 1) && (MixtureWarning > 0.0))
			{
				warning = Resources.Mixture_Warning;
			}

		string agarMessage = "";
		
		if (File.Exists(mixtures_agar))
		{
			using (var reader = new StreamReader(mixtures_agar))
           {
				 // Only the first line of the agar file is used. If the file is empty, ReadLine
				 // returns null, and adding null to a string leaves just the warning.
				 agarMessage = reader.ReadLine();
			}
		}

			return warning + agarMessage;
		}

		public static IEnumerable<Models.Pattern> LoadPeakTable(int plateRow, int plateColumn)
		{
			var peaks = GetPeaksData(plateRow, plateColumn).ToArray();
			var result = new List<Models.Pattern>();
			
			// An empty peak list returns an empty result instead of null.
			if (peaks.Length < 1)
			{
				return result;
			}

			foreach (var point in peaks)
			{
					// Each peak becomes a row whose id is its mass as text, with its intensity
					// divided by 100 as Spec_Score; an intensity of 85 gives 0.85. All other
					// scores are zero and the state is green.
					var pattern = new Models.Pattern
					{
						PatternId = point.X.ToString(),
						PatternIdComplete = "",
						Score = 0.0,
						Spec_Score = point.Y/100.0,
						Protein_Score = 0.0,
						Total_Score = 0.0,
						State = CellState.CompleteGreen
					};

					result.Add(pattern);
				}
				return result;
            }
			/// <summary>
		/// Gets the bacteria data from Velvidor _Result file
		/// </summary>
		/// <param name="plateRow">The plate row.</param>
		/// <param name="plateColumn">The plate column.</param>
		/// <returns></returns>

public static IEnumerable<Models.Pattern> GetBacteriaData(int plateRow, int plateColumn)
		{
			var wellArgs = new CellEventArgs(plateRow, plateColumn);
			var wellName = wellArgs.WellName;
			var path = Path.Combine(PathHelper.PathToActiveFolder, ActiveSubdirectory, wellName,
				RInitParams.BisOutScore);

			var patterns = new List<Models.Pattern>();

			if (!File.Exists(path))
			{
				return patterns;
			}

		using (var reader = new StreamReader(path))
		{
			reader.ReadLine(); //omit first line
			var line = reader.ReadLine();

					while (line != null)
					{
						// Each line holds a name, a score and an optional protein score, separated
						// by tabs. A line with no second field, or one that fails to parse, ends
						// reading through the catch, and the patterns read so far are returned.
						var lineSplit = line.Split(Helper.TabCharArray);

						try
						{
							var score = Helper.ToDouble(lineSplit[1]);
							var probability = GetProbability(score);
							double protein;
							if (lineSplit.Length > 2)
							{
								protein = Helper.ToDouble(lineSplit[2]);
							}
							else
							{
								protein = 0.0;
							}

						// The state starts red, becomes yellow above BisRed and green at or above
						// BisYellow, and the later test wins. With thresholds of 1.7 and 2.0, a
						// score of 1.9 is yellow and 2.0 is green.
						CellState state = CellState.CompleteRed;

						if (score > BisRed)
						{
							state = CellState.CompleteYellow;
						}

						if (score >= BisYellow)
						{
							state = CellState.CompleteGreen;
						}

							// Quotes are stripped from the name; the plain name goes to PatternId,
							// and the synonym-enriched one to PatternIdComplete.
							var pattern_id = lineSplit[0].Replace("\"","");
							//adding synonyms
							var pattern_id_include = lineSplit[0].Replace("\"", "");



							if ((_synonyms != null) && (_synonyms.Count > 0) )
							{
								var words = pattern_id_include.Split(Helper.SpaceCharArray);
								// The synonym lookup needs genus and species; only the third word,
								// the strain where there is one, is kept after the synonym. One word
								// throws, which ends reading through the catch.
								var genus_species = words[0] + " " + words[1];
								string synonym;
								// With a synonym found, "genus species strain" becomes "genus
								// species(synonym) strain". Only the third word is kept, so any
								// further words are dropped.
								if(_synonyms.TryGetValue(genus_species,out synonym))
								pattern_id_include = genus_species + "(" + synonym + ")" + (words.Length > 2 ? " " + words[2] : "");
								
							}
						var pattern = new Models.Pattern
							{
								PatternId = pattern_id,
								PatternIdComplete = pattern_id_include,
								Score = score,
								Spec_Score = probability,
								Protein_Score = protein,
								Total_Score = probability + protein,
								State = state
							};
						// With skip_strains set, only the first row of each genus and species is
						// kept, so the file's order decides which strain is shown.
						if (!skip_strains)
						{
							patterns.Add(pattern);
						}
						else
						{
							//remove duplicates
							var id_words = pattern.PatternId.Split(Helper.SpaceCharArray);
							// The two words are joined without a space and lowercased, and then
							// compared with the existing rows joined the same way. A one-word
							// PatternId throws here, which also ends reading.
							var id_pair = id_words[0] + id_words[1];
							var id_pair_lower = id_pair.ToLower();
							var duplicate = false;
							foreach (var pat in patterns)
							{
								var pat_id = pat.PatternId.ToLower();
								var pat_words = pat_id.Split(Helper.SpaceCharArray);
								var pat_pair = pat_words[0] + pat_words[1];
								if (id_pair_lower.Equals(pat_pair))
								{
									duplicate = true;
									break;
								}
							}
							if (!duplicate)
							{
								patterns.Add(pattern);
							}
						}
						line = reader.ReadLine();


							
						}
						catch
						{
							break;
						}
					}
			}
			return patterns;
		}
}
}
