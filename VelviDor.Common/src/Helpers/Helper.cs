using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using HardwareKey;
using VelviDor.Common.Controls;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Properties;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.Helpers
{
    public static class Helper
    {
        public static readonly char[] TabCharArray = { '\t' };
        public static readonly char[] SpaceCharArray = { ' ' };
        public static readonly char[] NewLineCharArray = { '\r', '\n' };
        public static readonly string HyphenString = "-";
        public static readonly string ProtLibMark = "+";

        /// <summary>The program's texts are English and its numbers are written with a point.</summary>
        private const string AppCultureName = "en-US";

        /// <summary>Held while the program runs, so a second copy finds it taken.</summary>
        private static Mutex _singleInstanceMutex;

        /// <summary>Parses a number written as the data files write it, with a point as separator.</summary>
        public static double ToDouble(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Sets the program's culture on the calling thread and on threads started later.</summary>
        public static void SetAppCulture()
        {
            var culture = CultureInfo.GetCultureInfo(AppCultureName);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        /// <summary>
        /// A second copy of the program tells the user that one is already running and exits.
        /// </summary>
        public static void ShutdownIfAlreadyRunning()
        {
            bool createdNew;
            _singleInstanceMutex = new Mutex(true, "VelviDor.Id.SingleInstance", out createdNew);
            if (createdNew)
            {
                return;
            }

            UIHelper.ShowInfoMessage(Resources.MsgAppAlreadyLaunched);
            Environment.Exit(0);
        }

        /// <summary>
        /// Asks the hardware protection key for the instrument id. Without a key the program
        /// shows the key-check message and shuts down.
        /// </summary>
        public static void GetHardwareStatus()
        {
            string instrumentId;
            if (!ProtectionKey.TryReadInstrumentId(out instrumentId))
            {
                Protected.id_value = null;
                Log.LogError(Resources.MsgHaspKeyCheckFailed);
                UIHelper.ShowMessage(Resources.MsgHaspKeyCheckFailed, Resources.CaptionKeyCheck,
                    System.Windows.Forms.MessageBoxIcon.Stop);
                Environment.Exit(1);
            }

            Protected.id_value = instrumentId;
        }

        /// <summary>
        /// Debug aid: gives every empty well of the plate that is not a calibrator its well name
        /// as sample, so a plate can be run on test spectra without typing. The cell views show
        /// their PlateCellViewModel (DataContext).
        /// </summary>
        public static void FillDummySamples(IEnumerable<PlateCellView> cells)
        {
            foreach (var cell in cells)
            {
                var cellViewModel = cell.DataContext as PlateCellViewModel;
                if (cellViewModel == null || cellViewModel.IsCalibrator || !string.IsNullOrEmpty(cellViewModel.Sample))
                {
                    continue;
                }

                cellViewModel.Sample = new CellEventArgs(cellViewModel.PlateRow, cellViewModel.PlateColumn).WellName;
            }
        }
    }
}
