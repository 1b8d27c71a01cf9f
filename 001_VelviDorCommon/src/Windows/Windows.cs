using System;

namespace VelviDor.Common.Windows
{
    public class PlateSelectedEventArgs : EventArgs
    {
        public long? PlateId { get; set; }
    }

    /// <summary>The progress window shown while libraries and archives load.</summary>
    public class Progress : System.Windows.Forms.Form
    {
        public void set_progress_limits(int minimum, int maximum) { throw new NotImplementedException(); }
        public void set_progress_position(int position) { throw new NotImplementedException(); }
    }
}
