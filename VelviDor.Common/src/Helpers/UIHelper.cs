using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Properties;
using Forms = System.Windows.Forms;

namespace VelviDor.Common.Helpers
{
    /// <summary>
    /// Message boxes (Windows Forms, as DataFrontEnd opens its own dialogs) and small helpers for
    /// the WPF main window.
    /// </summary>
    public static class UIHelper
    {
        public static class LibWrapper
        {
            [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
            private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

            /// <summary>
            /// Brings the window to the front. Where there is no user32 (Mono on Linux) nothing
            /// happens and false is returned.
            /// </summary>
            public static bool SetForegroundWindow(IntPtr hWnd)
            {
                try
                {
                    return NativeSetForegroundWindow(hWnd);
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        /// <summary>Caption of the information and warning boxes.</summary>
        private const string ProgramName = "VelviDor";

        /// <summary>The help file beside the program.</summary>
        private const string HelpFileName = "VelviDor.chm";

        /// <summary>The program's name and version, for the tooltip of the application icon.</summary>
        public static string ApplicationInfo
        {
            get
            {
                var assemblyName = (Assembly.GetEntryAssembly() ?? typeof(UIHelper).Assembly).GetName();
                return string.Format(CultureInfo.CurrentCulture, Resources.ApplicationInfoTemplate,
                    assemblyName.Name + " " + assemblyName.Version);
            }
        }

        internal static Forms.DialogResult ShowMessage(string message, string caption, Forms.MessageBoxIcon icon,
            Forms.MessageBoxButtons buttons = Forms.MessageBoxButtons.OK)
        {
            return Forms.MessageBox.Show(message, caption, buttons, icon);
        }

        public static void ShowErrorMessage(string message)
        {
            ShowMessage(message, Resources.CaptionError, Forms.MessageBoxIcon.Error);
        }

        public static void ShowInfoMessage(string message)
        {
            ShowMessage(message, ProgramName, Forms.MessageBoxIcon.Information);
        }

        public static void ShowWarningMessage(string message)
        {
            ShowMessage(message, ProgramName, Forms.MessageBoxIcon.Warning);
        }

        /// <summary>Asks a yes/no question; true when the user answers yes.</summary>
        public static bool UserConfirmed(string message)
        {
            return ShowMessage(message, Resources.CaptionConfirmationDialog, Forms.MessageBoxIcon.Question,
                       Forms.MessageBoxButtons.YesNo) == Forms.DialogResult.Yes;
        }

        public static void ShowHelpByKeyword(string keyword)
        {
            Forms.Help.ShowHelp(null, PathHelper.PathToExe + HelpFileName, Forms.HelpNavigator.KeywordIndex, keyword);
        }

        /// <summary>
        /// Asks whether to stop the running acquisition and sets DataFrontEnd.StopAcquAction:
        /// 2 (yes) stops and finishes the wells that are ready, 1 (no) stops without processing,
        /// 0 (cancel) goes on.
        /// </summary>
        public static void ShowStopAcquMessage()
        {
            var answer = ShowMessage(Resources.MsgConfirmAcquisitionStop, Resources.CaptionConfirmationDialog,
                Forms.MessageBoxIcon.Question, Forms.MessageBoxButtons.YesNoCancel);
            DataFrontEnd.StopAcquAction = answer == Forms.DialogResult.Yes ? 2
                : answer == Forms.DialogResult.No ? 1
                : 0;
        }

        public static void InsertControlToGrid(Grid grid, UIElement control, int row, int column)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            grid.Children.Add(control);
        }

        /// <summary>Every descendant of type T in the visual tree below parent, depth first.</summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var found = child as T;
                if (found != null)
                {
                    yield return found;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
