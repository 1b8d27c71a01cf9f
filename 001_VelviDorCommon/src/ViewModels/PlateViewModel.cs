using System;
using System.Collections.ObjectModel;
using VelviDor.Common.Models;

namespace VelviDor.Common.ViewModels
{
    public class PlateViewModel
    {
        public static PlateViewModel ActivePlate { get; private set; }
        public static PlateViewModel New { get { throw new NotImplementedException(); } }
        public static void SetPlateActive(long? plateId) { throw new NotImplementedException(); }
        public static void StopAnalysis() { throw new NotImplementedException(); }
        public static bool IsCurrentCalibratorExpired() { throw new NotImplementedException(); }
        public static bool IsCurrentCalibratorValid() { throw new NotImplementedException(); }
        public static DateTime WhenCurrentCalibratorExpired() { throw new NotImplementedException(); }

        public PlateModel Plate { get; private set; }
        public string Description { get; set; }
        public DateTime Changed { get; set; }
        public ObservableCollection<PlateCellViewModel> Cells { get; private set; }
        public bool IsPlateReady { get; set; }
        public bool IsModified { get; set; }

        public void SaveToDb(bool saveCells) { throw new NotImplementedException(); }
        public bool AnalysisFinished() { throw new NotImplementedException(); }
        public bool RunPlate() { throw new NotImplementedException(); }
        public void Process(bool recalc) { throw new NotImplementedException(); }
        public void SavePlatetoXml() { throw new NotImplementedException(); }
        public PlateModel1 LoadPlateFromXml() { throw new NotImplementedException(); }
        public PlateModel1 LoadPlateFromXml(string fileName) { throw new NotImplementedException(); }
        public PlateModel1 LoadPlateFromFile(string fileName) { throw new NotImplementedException(); }
    }
}
