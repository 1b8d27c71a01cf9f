using System;
using VelviDor.Common.Windows;

namespace VelviDor.Common.DataManipulation
{
    /// <summary>DataFrontEnd's own dialogs: progress, reports, cluster wizard, about, file picker.</summary>
    public static partial class DataFrontEnd
    {
        public static void ShowProgressBar() { throw new NotImplementedException(); }

        public static void SetLimitsProgressBar(int minimum, int maximum)
        {
            if (progress_bar != null) progress_bar.set_progress_limits(minimum, maximum);
        }

        public static void IncreasePositionProgressBar() { if (progress_bar == null) return; throw new NotImplementedException(); }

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
