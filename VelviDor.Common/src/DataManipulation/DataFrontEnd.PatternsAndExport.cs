/*
 * Builds and exports spectral pattern data for the static DataFrontEnd class. It loads a
 * tab-separated user archive into per-name peak arrays and the user spectral library, resolves a
 * pattern id to its peaks, and reads raw well spectra from XML. A batch path reads vendor XML
 * spectra from a fixed folder, renames and numbers strains, matches species against the ID.txt
 * list that CreateBacteriaIDforLIS writes, and emits several text files. Report paths render an
 * HTML-like file into an A4 PDF and write plate results as XML. The methods share static class
 * state such as _bacteriaList, _user_bacteriaList, _bacteria_ID, converted_MSP, the timer and the
 * progress bar.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.Text;
using System.Linq;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;
using VelviDor.Common.ViewModels;
using System.Windows.Media;
using Velvidor.Common.Calc;
using System.Data.SQLite;
using System.Xml;
using System.Globalization;
using System.Xml.Linq;
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.pipeline;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline.html;
using iTextSharp.tool.xml.pipeline.css;

namespace VelviDor.Common.DataManipulation {

  /// <summary>
  /// Функции анализа данных.
  /// </summary>
  public static partial class DataFrontEnd {

    //конвертация базы данных из текстового файла в базу данных пользователя 
    public static Dictionary<string, System.Windows.Point[]> GetUserDatabase() {
      // Reads the user archive, one tab-separated "X, Y, name" row per line, groups points by name
      // sorted by X, and registers each group as a spectrum in SpecCalc.userLib, which is created
      // here if absent. Returns null when the archive file is missing or yields no readable row.
      List<BacteriaDataPoint> _user_data_points;

      _user_data_points = new List<BacteriaDataPoint>();
      if (Velvidor.Common.Calc.SpecCalc.userLib == null)
        Velvidor.Common.Calc.SpecCalc.userLib = new Velvidor.Common.Calc.SpectralLib();
      var userDbPath = Path.Combine(RInitParams.WorkingDir, RInitParams.BisUserPatternArchive);
      string line;
      string[] items;
      if (File.Exists(userDbPath)) {
        try {
          using (var tr = new StreamReader(userDbPath)) {
            line = tr.ReadLine();
            while (line != null) {
              items = line.Split(VelviDor.Common.Helpers.Helper.TabCharArray);
              // A line with fewer than three columns or an unparsable number throws here and ends
              // reading; rows read before it are kept.
              try {
                _user_data_points.Add(new BacteriaDataPoint {
                  X = VelviDor.Common.Helpers.Helper.ToDouble(items[0]),
                  Y = VelviDor.Common.Helpers.Helper.ToDouble(items[1]),
                  Bacteria = items[2]
                });
                line = tr.ReadLine();
              } catch {
                break;
              }
            }
          }
        } catch (Exception ex) {
          // A failure opening or reading the file closes the progress bar and is logged and shown;
          // the method then goes on with the rows read before the failure.
          CloseProgressBar();
          Log.LogError(ex, Properties.Resources.MsgDbBacteriaExtractError.Replace("#", Environment.NewLine));
          UIHelper.ShowErrorMessage(Properties.Resources.MsgDbBacteriaExtractError.Replace("#", Environment.NewLine) + ex.Message);
        }
      } else {
        return null;
      }
      Velvidor.Common.Calc.Spectrum spectrum;
      var userBacteriaList = new Dictionary<string, Point[]>();
      var _points = new List<Point>();
      string _current = null;

      // Sorting by name, then X, makes each name's points contiguous, so one pass can cut a group
      // where the name changes; rows a@2, b@1, a@1 give a: X 1, 2 and b: X 1.
      foreach (var bacteriaData in _user_data_points
         .OrderBy(bacteriaData => bacteriaData.Bacteria)
         .ThenBy(bacteriaData => bacteriaData.X)) {
        if (_current == null)
          _current = bacteriaData.Bacteria;

        if (_current != bacteriaData.Bacteria) {
          userBacteriaList.Add(_current, _points.ToArray());
          _points.Clear();
          _current = bacteriaData.Bacteria;
        }

        _points.Add(new Point {
          X = bacteriaData.X,
          Y = bacteriaData.Y
        });
      } // foreach bacteriaData 
      // The last group is added after the loop. With no rows _current is still null, Add throws on
      // the null key, and the method returns null.
      try {
        userBacteriaList.Add(_current, _points.ToArray());
      } catch {
        return null;
      }

      foreach (var keyValuePair in userBacteriaList) {
        spectrum = new Velvidor.Common.Calc.Spectrum();
        foreach (var peak in keyValuePair.Value) {
          spectrum.add_one_point(peak.X, peak.Y, true, true);
        }
        SpecCalc.userLib.add_spectrum(keyValuePair.Key, spectrum);
      }
      return userBacteriaList;
    } // GetUserDatabase() 


    /// <summary>
    /// Removes a leading and a trailing Helper.ProtLibMark character. An empty string would fail on
    /// the index, so callers guard the length.
    /// </summary>
    public static string RemovePlus(string patternId)
    {
      string s = patternId;
      int length = s.Length;
      if (s[0].Equals(Helper.ProtLibMark[0]))
      {
        s = s.Substring(1, length - 1);  
      }
      length = s.Length;
      if (s[length - 1].Equals(Helper.ProtLibMark[0]))
      {
        s = s.Substring(0, length - 1);
      }
      return s; 
    }
    public static IEnumerable<Point> GetPatternPeaks(string patternId) {
      // Temporarily (trim tailing and unwonted +) 
      if (patternId.Length > 0)
      {
        // An empty id skips trimming because RemovePlus indexes the first character.
        patternId = RemovePlus(patternId); 
      }
    
      try {
        // The user dictionary is used only when user_database is set and the user library exists;
        // an id missing from the chosen dictionary throws KeyNotFoundException, which shows the
        // recalculate message and returns null.
        if (user_database && (Velvidor.Common.Calc.SpecCalc.userLib != null)) {
          return _user_bacteriaList[patternId];
        } else {
          return _bacteriaList[patternId];
        }     
      } catch (Exception) {
        UIHelper.ShowErrorMessage(Properties.Resources.MsgRecalculate);
        return null;
      } //try catch 
    } // GetPatternPeaks


    /// <summary>
    /// Writes ID.txt in the working directory: a header line, then for each species (first two
    /// space-separated words of a _bacteriaList key) the third word of its first key. Only a change
    /// from the previous key starts a new species, so keys of one species must come together; a
    /// species that reappears later throws on Add. Example: keys "A b 7", "A b 9", "C d 3" write "A
    /// b\t7" and "C d\t3".
    /// </summary>
    public static void CreateBacteriaIDforLIS() {
      string speciesName, id, prev;
      string[] items;
      prev = ""; 
      
      var speciesIds = new Dictionary<string, string>();
      
      foreach (var _bacteriaData in _bacteriaList)
      {
        // A key with fewer than three words throws IndexOutOfRangeException here, which is not
        // caught.
        items = _bacteriaData.Key.Split(Helper.SpaceCharArray);
        speciesName = items[0] + " " + items[1];
        id = items[2];
        if (!speciesName.Equals(prev))
        {
          speciesIds.Add(speciesName, id);
          prev = speciesName; 
        }
      }
      using (var writer = new StreamWriter("ID.txt"))
      {
        // LoadBrukerSpectraBase skips this header when it reads ID.txt back.
        writer.WriteLine("Вид" + "\t" + "ID");
        foreach (var _data in speciesIds)
        {
          writer.WriteLine("{0}\t{1}", _data.Key, _data.Value);
        }
      }
    }


      /// <summary>
      /// Flattens _user_bacteriaList into one row per point, orders rows by X, then Y, then name,
      /// writes them tab-separated to user_arranged.txt in the working directory and passes that
      /// file to ConvertfromTexttoEncrypt to produce user_arranged.db. The X, Y, name layout
      /// matches what GetUserDatabase parses.
      /// </summary>
      public static void FromUserDbArrangeEncode() {
      List<BacteriaDataPoint> _user_data_points;
      _user_data_points = new List<BacteriaDataPoint>();

      foreach (var keyValuePair in _user_bacteriaList) {
        foreach (var peak in keyValuePair.Value) {
          _user_data_points.Add(new BacteriaDataPoint {
            X = peak.X,
            Y = peak.Y,
            Bacteria = keyValuePair.Key
          });
        }
      } 

       var _sortedData = from bacteriaData in _user_data_points
                        orderby bacteriaData.X, bacteriaData.Y, bacteriaData.Bacteria
                        select bacteriaData;

      using (var writer = new StreamWriter("user_arranged.txt")) {
        foreach (var _data in _sortedData) {
          writer.WriteLine("{0}\t{1}\t{2}", _data.X, _data.Y, _data.Bacteria);
        }
      }

      ConvertfromTexttoEncrypt("user_arranged.txt", "user_arranged.db"); 
    }


    /// <summary>
    /// Parses every file in C:\Tmp as a vendor spectrum and sorts the records by genus, species and
    /// strain. It counts duplicate strain keys, gives each record a sequential LT id, and gives the
    /// first record of each species listed in ID.txt that file's id. Results go to
    /// new_base_species.txt, not_found.txt, br_db_strains.txt and br_db.txt in the working
    /// directory. The progress bar is reset before each stage with a fixed 6000-step limit.
    /// </summary>
    public static void LoadBrukerSpectraBase() {
      var sourceDir = new DirectoryInfo("C:\\Tmp");
      var records = new List<ProteinInfo>();
      ProteinInfo parsed;

      if (sourceDir.Exists)  {
        foreach (var fi in sourceDir.GetFiles()) {
          IncreasePositionProgressBar();
          System.Windows.Forms.Application.DoEvents();

          // A file that could not be parsed gives null and is left out.
          parsed = GetBrukerSpectrumData(fi.FullName); 
          // Each call fills a fresh converted_MSP object, so the list holds separate records even
          // though the field is shared.
          if (parsed != null)
            records.Add(parsed);
        } 
      }

      var DB_Sorted = from rec in records
                    select rec;

      // DB_Sorted is deferred: each enumeration, Count or ElementAt re-runs the ordering over
      // records, while changes to Strain land on the same ProteinInfo objects.
      DB_Sorted = from rec in DB_Sorted
                  orderby rec.Genus, rec.Species, rec.Strain
                  select rec;

      CloseProgressBar(); 
      ShowProgressBar();
      SetLimitsProgressBar(0, 6000); 
      int count = DB_Sorted.Count(); 
     
      var strainKeys = new List<string>();
      string strainKey;
      // The keys are built once, from the order at this point; every ElementAt call re-runs the
      // ordering.
      for (int i = 0; i < count; i++)
      {
        strainKey = DB_Sorted.ElementAt(i).Genus + DB_Sorted.ElementAt(i).Species + DB_Sorted.ElementAt(i).Strain;
        strainKeys.Add(strainKey); 
        IncreasePositionProgressBar();
        System.Windows.Forms.Application.DoEvents();
      }

      CloseProgressBar(); 
      ShowProgressBar();
      SetLimitsProgressBar(0, 6000);

      int duplicateCount = 0;
      // Compares all pairs of keys: each equal pair appends "-j" to the later record's strain and
      // counts once, so a key shared by k records adds k(k-1)/2 to duplicateCount.
      for (int i = 0; i < count-1; i++) {
        IncreasePositionProgressBar();
        System.Windows.Forms.Application.DoEvents(); 

        for (int j = i + 1; j < count; j++) {
          if (strainKeys.ElementAt(i).Equals( strainKeys.ElementAt(j)) == true) {
            DB_Sorted.ElementAt(j).Strain = DB_Sorted.ElementAt(j).Strain + "-" + j.ToString();
            duplicateCount = duplicateCount + 1; 
          }
        }
      }

      int nextId;
      // Starting number for the ids. Strain is overwritten for every record, replacing the
      // suffixes added above; "X4" writes at least four upper-case hex digits, so 16405 gives
      // "LT4015" and the next record "LT4016".
      nextId = 16405; 

      /* Assign sequential unique ID numbers to all spectra */
      foreach (var entry in DB_Sorted) {
        entry.Strain = String.Format(CultureInfo.InvariantCulture, "LT{0:X4}", nextId);
        nextId = nextId + 1; 
      }

      var bacteria_ID = new Dictionary<string, string>();

      // Records arrive in genus-species order, so comparing with the previous species name keeps
      // the first LT id of each species, giving bacteria_ID one entry per species.
      string current = "";
      string speciesName; 
      foreach (var pr in DB_Sorted)
      {
        speciesName = pr.Genus + " " + pr.Species;
        if (speciesName.Equals(current) == false)
        {
          bacteria_ID.Add(speciesName, pr.Strain);
          current = speciesName;
        }
      }

      var br_species = bacteria_ID.Keys;

      // 1) save only species and strain in new File
      using (var writer = new StreamWriter("new_base_species.txt"))
      {
        foreach (var bac in br_species)
        {
          writer.WriteLine("{0}", bac);
        }
      }

      var bacteria_ID_from_file = new Dictionary<string, string>();

      // A missing ID.txt only shows a message; execution continues to the reader below.
      if (File.Exists("ID.txt") == false)
        UIHelper.ShowErrorMessage("ID.txt not found!");

      using (var tr = new StreamReader("ID.txt"))
      {
        string line;
        string[] items;
        // Skips the header line that CreateBacteriaIDforLIS writes.
        line = tr.ReadLine();

        line = tr.ReadLine();
        while (line != null)
        {
          // Reading stops at the first line without a second tab-separated column, or with a
          // species already read, since Add then throws; earlier lines stay.
          items = line.Split(Helper.TabCharArray);
          try
          {
            bacteria_ID_from_file.Add(items[0], items[1]);
            line = tr.ReadLine();
          }
          catch
          {
            break;
          }
        }
      }

      var LIS_bac_id = bacteria_ID_from_file.Keys;

      // Species listed in ID.txt but absent from the converted spectra are written with their ids
      // to not_found.txt.
      var notMatched = LIS_bac_id.Except(br_species);
      var matched = LIS_bac_id.Intersect(br_species);

      using (var writer = new StreamWriter("not_found.txt"))
      {
        foreach (var bac in notMatched)
        {
          writer.WriteLine("{0}\t{1}", bac, bacteria_ID_from_file[bac]);
        }
      }


      string species, lisId;

      // Removing each matched species after its first use means only the first record of that
      // species in the current order takes the ID.txt id. Example: records LT4015 and LT4016 of "A
      // b" with ID.txt entry "A b\t7" end as strains 7 and LT4016.
      foreach (var entry in DB_Sorted)
      {
        species = entry.Genus + " " + entry.Species;
        if (bacteria_ID_from_file.TryGetValue(species, out lisId))
        {
          entry.Strain = lisId;
          bacteria_ID_from_file.Remove(species);
          //на данном отрезке цикла каждый раз удаляем вытащенные из общего состава значения
        }
      }

      var DBS = from rec in DB_Sorted
                select rec;

      // Sorted again because Strain values changed; br_db_strains.txt then lists "Genus
      // Species\tStrain" per record.
      DBS = from rec in DBS
                orderby rec.Genus, rec.Species, rec.Strain
                select rec;

      using (var writer = new StreamWriter("br_db_strains.txt"))
      {
        foreach (var entry in DBS)
          writer.WriteLine("{0} {1}\t{2}", entry.Genus, entry.Species, entry.Strain);
      }

      // save txt file
      using (var writer = new StreamWriter("br_db.txt")) {
        // One line per peak in the mass, intensity, name layout that GetUserDatabase reads, with
        // the name built from genus, species and strain.
        foreach (var entry in DBS) {
          string name = entry.Genus + " " + entry.Species + " " + entry.Strain;

          foreach (var x in entry.mass) {
            writer.WriteLine("{0}\t{1}\t{2}", x.X, x.Y, name);
          }
        }
        writer.Close(); 
      }
    } // LoadBrukerSpectraBase()


    /// <summary>
    /// Parses one vendor XML spectrum. It fills and returns the shared static converted_MSP, so
    /// each call replaces the previous result; a file that cannot be parsed gives null.
    /// </summary>
    public static ProteinInfo GetBrukerSpectrumData(string fileName) {
      // Assigning a new object first keeps records returned earlier apart from this one.
      converted_MSP = new ProteinInfo();
      try {
        var xDoc = XElement.Load(fileName);
        if (xDoc == null || xDoc.IsEmpty) 
          return null;

        var gpSpectrumCollection = xDoc.Elements().FirstOrDefault();
        // The first child element must carry a name attribute; a missing element or attribute
        // throws and gives null through the catch.
        var spectrumName = gpSpectrumCollection.Attribute("name").Value; 

        // The name is split on spaces: word one is the genus, word two the species, and all later
        // words are joined with leading underscores into the strain, so "A b c d" gives genus "A",
        // species "b", strain "_c_d". A one-word name throws on parts[1] and returns null.
        var parts = spectrumName.Split(Helper.SpaceCharArray);
        converted_MSP.Strain = "";
        for (int j = 2; j < parts.Length; j++) {
          converted_MSP.Strain = converted_MSP.Strain + "_" + parts[j];
        }

        // "ZZZ" stays only where the split word is empty, as with two adjacent spaces.
        converted_MSP.Species = "ZZZ";
        converted_MSP.Genus = "ZZZ";
        if (parts[0] != null && parts[0].Length > 0)
          converted_MSP.Genus = parts[0];
        if (parts[1] != null && parts[1].Length > 0)
          converted_MSP.Species = parts[1];  

        // A species starting with "sp[" collapses to "sp"; the length test keeps Substring in
        // range.
        if (converted_MSP.Species.Length > 2) {
          if (converted_MSP.Species.Substring(0, 3).Equals("sp["))
            converted_MSP.Species = "sp";
        }

        // The renames below map fixed genus and species spellings to other names; each applies
        // only on an exact, case-sensitive match.
        if (converted_MSP.Genus.Equals("Moraxella_sg_Branhamella") || converted_MSP.Genus.Equals("Moraxella_sg_Moraxella"))
          converted_MSP.Genus = "Moraxella";

        if (converted_MSP.Genus.Equals("Corynebacterium") && converted_MSP.Species.Equals("lipophile_group_F1"))
          converted_MSP.Species = "lipophile";

        if (converted_MSP.Genus.Equals("Issatchenkia") && converted_MSP.Species.Equals("orientalis")) {
          converted_MSP.Genus = "Pichia";
          converted_MSP.Species = "kudriavzevii";
        }

        if (converted_MSP.Genus.Equals("Issatchenkia") && converted_MSP.Species.Equals("terricola"))
          converted_MSP.Genus = "Pichia";

        if (converted_MSP.Species.Equals("equi_ssp_equi"))
          converted_MSP.Species = "equi(subsp:equi)";

        if (converted_MSP.Species.Equals("equi_ssp_ruminatorum"))
          converted_MSP.Species = "equi(subsp:ruminatorum)";

        if (converted_MSP.Species.Equals("equi_ssp_zooepidemicus"))
          converted_MSP.Species = "equi(subsp:zooepidemicus)";

        if (converted_MSP.Species.Equals("salivarius_ssp_thermophilus"))
          converted_MSP.Species = "salivarius(subsp:thermophilus)";

        // Peaks come from every child of each peaks element under mainSpectrumPeaklist; a child
        // without mass or relativeIntensity makes the whole file give null.
        var children = xDoc.Descendants("mainSpectrumPeaklist");
        var peaks    = children.Descendants("peaks");

        foreach (var peak in peaks.Elements())
        {
          var mass   = Helper.ToDouble(peak.Attribute("mass").Value); // m/z (i.e. mass)
          var relativeIntensity     = Helper.ToDouble(peak.Attribute("relativeIntensity").Value);

          // Intensity is scaled by 100 and mass rounded to a whole number; intensity keeps one
          // decimal below 10 and none from 10 up, then is clamped to 0.1–100. Example: mass 4365.7
          // with relative 0.0423 gives (4366, 4.2); relative 0.35 gives 35; relative 0.0004 gives
          // 0.04, rounds to 0 and is raised to 0.1.
          relativeIntensity = relativeIntensity * 100;
          var roundedMass    = Math.Round(mass, 0);             // rounded m/z (i.e. mass)
          double intens;
          if (relativeIntensity < 10)
            intens = Math.Round(relativeIntensity, 1);
          else
            intens = Math.Round(relativeIntensity, 0);
          if (intens < 0.1)
            intens = 0.1;
          if (intens > 100)
            intens = 100;

          converted_MSP.mass.Add(new System.Windows.Point(roundedMass, intens));
        }
      } // try 
      catch
      {
        return null;
      }

      return converted_MSP; 
    } // GetBrukerSpectrumData 


    /// <summary>
    /// Reads the continuous spectrum of one plate well from
    /// PathToActiveFolder/ActiveSubdirectory/&lt;well&gt;/&lt;well&gt;.xml. Returns null if the
    /// file is missing, reading fails or no continuumDataMassIntensityPair element occurs.
    /// </summary>
    public static IEnumerable<Point> GetRawSpectrumData(int plateRow, int plateColumn) {
      var peaks = new List<Point>();
      bool _continuumDataMassIntensityPair = false;
     
      // Fragment conformance lets the reader accept content without a single root; CloseInput
      // closes the StreamReader along with the reader.
      var settings = new XmlReaderSettings {
        ConformanceLevel = ConformanceLevel.Fragment,
        CloseInput = true
      };
      var folderName = new CellEventArgs(plateRow, plateColumn).WellName;
      var fileName = Path.Combine(PathHelper.PathToActiveFolder,
                                  ActiveSubdirectory,
                                  folderName,
                                  folderName + ".xml");

      if (!File.Exists(fileName))
        return null; 

      using (var reader = XmlReader.Create(new StreamReader(fileName, Encoding.GetEncoding(RInitParams.AppEncoding)), settings)) {
        try {
          while (reader.Read()) {
            if ((reader.NodeType == XmlNodeType.Element) &&
                 (reader.Name == "continuumDataMassIntensityPair")) {
              _continuumDataMassIntensityPair = true;
            } // if (reader.NodeType == XmlNodeType.Element) 

            if (reader.NodeType == XmlNodeType.Text) {
              if (_continuumDataMassIntensityPair) {
                  var lines = reader.Value.Split(Helper.NewLineCharArray);
                for (var i = 1; i < lines.Length - 2; i++) {
                  var columns = lines[i].Split(Helper.TabCharArray);
                  peaks.Add(new System.Windows.Point(Helper.ToDouble(columns[0]),
                                          Helper.ToDouble(columns[1])));
                }
                break;
              } //if (_continuumDataMassIntensityPair)
            } //if (reader.NodeType == XmlNodeType.Text)
          } //while (reader.Read())
        } catch (Exception) {
          return null;
        } //try-catch
      }

      // If the element was found but no text followed, an empty list is returned rather than null.
      return _continuumDataMassIntensityPair ? peaks : null;
    } // GetRawSpectrumData


    /// <summary>
    /// Stop analysis if its really being performed.
    /// </summary>
    public static void StopAnalysis() {
      // Clearing the field makes a second call skip this block; the stop flag is set whether or
      // not a timer ran.
      if (_timer != null) {
        _timer.Stop();
        _timer.Dispose();
        _timer = null;
      }
      StopButtonPressed = true;
    } //StopAnalysis()


    /// <summary>
    /// Save PDF report.
    /// </summary>
    /// <param name="input_file">Path to input file</param> 
    /// <param name="output_file">Path to output file</param>
    public static void CreatePDF(string input_file, string output_file) {

      // Both paths are relative to MainDir. Any existing output is deleted first; File.Delete does
      // nothing when the file is absent.
      var inputPath = Path.Combine(RInitParams.MainDir, input_file);
      var fileName          = Path.Combine(RInitParams.MainDir, output_file);
      File.Delete(fileName);

      //Создаем объект документа - A4 
      var doc = new Document(PageSize.A4, 10, 10, 20, 20);
      
      // русские буквы видны в pdf-файле
      string arial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "ARIAL.TTF");
      // Arial is registered so that Cyrillic text renders in the PDF; a system without the file
      // (the Fonts folder under Mono) writes the PDF with the built-in fonts.
      if (File.Exists(arial))
        FontFactory.Register(arial);

      //Связываем поток с файловым потоком 
      var output = new FileStream(fileName, FileMode.Create);
      // Binds the document to the file stream, so content added after Open is written to that
      // file.
      PdfWriter writer = PdfWriter.GetInstance(doc, output); 

      //Открываем документ 
      doc.Open();

      // ---------transfer README (or other) TXT info ----------

      HtmlPipelineContext htmlPipelineContext = new HtmlPipelineContext(null);
      // The chain runs CSS resolution, then HTML tag handling, then writing elements into doc, so
      // the input is treated as HTML with default CSS.
      htmlPipelineContext.SetTagFactory(iTextSharp.tool.xml.html.Tags.GetHtmlTagProcessorFactory());
      // HTML

      ICSSResolver cssResolver = XMLWorkerHelper.GetInstance().GetDefaultCssResolver(true);
      // Pipelines
      IPipeline pipeline =
        new CssResolverPipeline(cssResolver,
        new HtmlPipeline(htmlPipelineContext,
        new PdfWriterPipeline(doc, writer)));
      // XML Worker
      XMLWorker worker = new XMLWorker(pipeline, true);
      XMLParser parser = new XMLParser(true, worker, System.Text.Encoding.Unicode);
      try
      {
        using (var input = File.OpenText(inputPath))
          parser.Parse(input);
        // The document is closed only after a successful parse. On error the file is closed and
        // removed, and the error is logged and shown.
        doc.Close();
      }
      catch (Exception ex)
      {
        Log.LogError(ex);
        // Closing the stream releases the file so it can be deleted.
        output.Close();
        File.Delete(fileName);
        UIHelper.ShowErrorMessage(ex.Message);
      }
    } // CreatePDF


    /// <summary>
    /// Writes the active plate's results as XML. A Result root carries the plate description, with
    /// one Cell per captioned, non-calibrator well. Each Cell holds up to MaxLinesXMLReport Species
    /// children from GetBacteriaData.
    /// </summary>
    public static void CreateXML(string xmlFileName)
    {
      // A path with no directory part, such as "a.xml", gives an empty directory name, fails the
      // existence test and writes nothing.
      if (xmlFileName.Length < 3)
        return;
      var fileDir = Path.GetDirectoryName(xmlFileName);
      // если указанного в пути каталога не существует - выходим
      if (!Directory.Exists(fileDir))
        return;

      using (var xml = XmlWriter.Create(xmlFileName)) {
        xml.WriteStartDocument();
        xml.WriteStartElement("Result");
        xml.WriteAttributeString("PlateTitle", PlateViewModel.ActivePlate.Description);
        foreach (var cell in PlateViewModel.ActivePlate.Cells) {
          if ((cell.Caption == null) || cell.IsCalibrator || (cell.Caption.Length <= 0))
            continue;
          xml.WriteStartElement("Cell");
          xml.WriteAttributeString("PlateColumn", cell.PlateColumn.ToString());
          xml.WriteAttributeString("PlateRow", cell.PlateRow.ToString());
          xml.WriteAttributeString("Sample", cell.Caption);


          var bacteriaData = GetBacteriaData(cell.PlateRow,
                                             cell.PlateColumn);

          int _count = 0;

          foreach (var _bacteriaModel in bacteriaData) {
            _count = _count + 1;
            // The counter rises before the test, so at most MaxLinesXMLReport entries are written;
            // with a limit of 3, the fourth entry breaks.
            if (_count > MaxLinesXMLReport)
              break; 

            xml.WriteStartElement("Species");
            string patternId;
            patternId = _bacteriaModel.PatternId;

            // RemovePlus needs a non-empty id, and the split below needs at least two words to
            // form the species name.
            patternId = RemovePlus(patternId);

            var items = patternId.Split(Helper.SpaceCharArray);
            string speciesName = items[0] + " " + items[1];
            // CompleteGreen maps to Green, CompleteYellow to Yellow and every other state to Red.
            var stateStr = _bacteriaModel.State == CellState.CompleteGreen ? "Green"
                : _bacteriaModel.State == CellState.CompleteYellow ? "Yellow"
                : "Red";
            xml.WriteAttributeString("State", stateStr);
            // Invariant culture keeps the decimal point the same whatever the system locale.
            xml.WriteAttributeString("Score", _bacteriaModel.Total_Score.ToString(CultureInfo.InvariantCulture));
            // The species must be a key of _bacteria_ID; otherwise KeyNotFoundException escapes
            // the method.
            xml.WriteAttributeString("ID", _bacteria_ID[speciesName]);
            xml.WriteAttributeString("Name", speciesName);
            xml.WriteEndElement();


          }
          xml.WriteEndElement();
 }
        xml.WriteEndElement();
        xml.WriteEndDocument();
        xml.Flush();
      }
    } // CreateXML 

  }
}
