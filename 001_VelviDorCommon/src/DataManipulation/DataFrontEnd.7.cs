using System;
using VelviDor.Common.Windows;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>DataFrontEnd's own dialogs: progress, reports, cluster wizard, about, file picker.</summary>
    public static partial class DataFrontEnd
    {
        /// <summary>Opens the progress window unless it is open already.</summary>
        public static void ShowProgressBar()
        {
            if (progress_bar != null) return;
            progress_bar = new Progress();
            progress_bar.Show();
            progress_bar.Refresh();
        }

        public static void SetLimitsProgressBar(int minimum, int maximum)
        {
            if (progress_bar != null) progress_bar.set_progress_limits(minimum, maximum);
        }

        /// <summary>Moves the open progress window one step on; nothing happens when none is open.</summary>
        public static void IncreasePositionProgressBar()
        {
            if (progress_bar == null) return;
            progress_bar.set_progress_position(progress_bar.Position + 1);
        }

        public static void CloseProgressBar()
        {
            if (progress_bar == null) return;
            progress_bar.Close();
            progress_bar = null;
        }

        public static void OpenReportDialog(ReportType reportType) { throw new NotImplementedException(); }
        public static void CreateID_report() { throw new NotImplementedException(); }
        public static void OpenClusterWizard() { throw new NotImplementedException(); }
        public static void AboutDialog() { throw new NotImplementedException(); }
        public static string SelectXmlFileInDir(string directory) { throw new NotImplementedException(); }
    }
}
