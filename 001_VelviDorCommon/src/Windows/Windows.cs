using System;
using System.Windows;

namespace VelviDor.Common.Windows
{
    public class PlateSelectedEventArgs : EventArgs
    {
        public long? PlateId { get; set; }
    }

    public partial class ArchiveWindow : Window
    {
        public event EventHandler<PlateSelectedEventArgs> PlateSelected;
        public static event EventHandler ArchiveEvent;
    }

    public partial class SettingsWindow : Window
    {
        public bool archiveChanged;
        public bool directionChanged;
    }

    public partial class ResistanceWindow : Window
    {
    }

    public partial class ErrorsList : Window
    {
    }

    public partial class DebugInfoConsole : Window
    {
        public static bool IsDebugEnabled { get; set; }
        public static DebugInfoConsole Instance { get { throw new NotImplementedException(); } }
        public event DependencyPropertyChangedEventHandler PopulateConsoleButtonState;
        public void WriteLine(string text) { throw new NotImplementedException(); }
    }

    /// <summary>The progress window shown while libraries and archives load.</summary>
    public class Progress : System.Windows.Forms.Form
    {
        public void set_progress_limits(int minimum, int maximum) { throw new NotImplementedException(); }
        public void set_progress_position(int position) { throw new NotImplementedException(); }
    }
}
