using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace VelviDor.Common.Helpers
{
    public static class UIHelper
    {
        public static class LibWrapper
        {
            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);
        }

        public static string ApplicationInfo
        {
            get { throw new NotImplementedException(); }
        }

        public static void ShowErrorMessage(string message)
        {
            throw new NotImplementedException();
        }

        public static void ShowInfoMessage(string message)
        {
            throw new NotImplementedException();
        }

        public static void ShowWarningMessage(string message)
        {
            throw new NotImplementedException();
        }

        public static bool UserConfirmed(string message)
        {
            throw new NotImplementedException();
        }

        public static void ShowHelpByKeyword(string keyword)
        {
            throw new NotImplementedException();
        }

        public static void ShowStopAcquMessage()
        {
            throw new NotImplementedException();
        }

        public static void InsertControlToGrid(Grid grid, UIElement control, int row, int column)
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            throw new NotImplementedException();
        }
    }
}
