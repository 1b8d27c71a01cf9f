using System;
using System.Collections.Generic;
using VelviDor.Common.Models;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>The plate cycle: its start and state, the instrument process and the working folders.</summary>
    public static partial class DataFrontEnd
    {
        private static bool _recalc;
        private static string _eGroup;
        private static List<CellEventArgs> _cellList = new List<CellEventArgs>();
        private static List<CellEventArgs> _cellFullList = new List<CellEventArgs>();
        private static CellEventArgs _cellDeviceIdent;
        private static AlgoSpectrum _algoSpectrum;
        private static string _rOutput;
        private static bool SavedCalibratorUsed;
        private static string SavedCalibrantWellName = "00";

        private static EventHandler cu;
        private static EventHandler ct;
        private static EventHandler<CellEventArgs> cv;

        public static DateTime lastsampletime = DateTime.Now;
        public static string ID_instrument;
        public static bool DoWriteCurrentCalibrator { get; set; }

        public static event EventHandler PlateAnalysisComplete;

        public static event EventHandler AbortPlateAnalysis
        {
            add { cu += value; }
            remove { cu -= value; }
        }

        public static event EventHandler AutoRestartPlate
        {
            add { ct += value; }
            remove { ct -= value; }
        }

        private static void OnCellEvent(CellEventArgs args) { throw new NotImplementedException(); }
        private static void OnPlateAnalisisComplete() { throw new NotImplementedException(); }
        private static bool PrepareDeviceParameters() { throw new NotImplementedException(); }
        private static void RestoreCalibration() { throw new NotImplementedException(); }

        private static bool SetAutoRestart()
        {
            return RestartSAI > 0;
        }

        public static void RunSAI() { throw new NotImplementedException(); }
        public static void KillSAI() { throw new NotImplementedException(); }
        public static void RemoveLockFile() { throw new NotImplementedException(); }
        public static void SetInitCalibratorStatus() { throw new NotImplementedException(); }
        public static void CreateAndCleanDirectory(string path) { throw new NotImplementedException(); }
        public static void ClearRUNDIR() { throw new NotImplementedException(); }
        public static void RemoveFilesInDir(string directory, string searchPattern) { throw new NotImplementedException(); }
        public static void CloseRWindow() { throw new NotImplementedException(); }
        public static void CloseVideoSource() { throw new NotImplementedException(); }
        public static void FillRandomOffsetPositions() { throw new NotImplementedException(); }
        public static int GetSampleCellsCount() { throw new NotImplementedException(); }
    }
}
