/*
 * Defines event data carrying an optional plate id and a small Windows Forms progress dialog built
 * entirely in code. Callers set the range with set_progress_limits before moving the bar with
 * set_progress_position. Both methods keep Value inside the range, since ProgressBar throws on an
 * out-of-range value.
 */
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
        private readonly System.Windows.Forms.ProgressBar _progressBar;

        public Progress()
        {
            Text = Properties.Resources.Msg_Loading;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            // With no control box and a fixed dialog border, the user can neither close nor resize
            // the form from its title bar.
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(320, 70);

            var label = new System.Windows.Forms.Label
            {
                Text = Properties.Resources.MsgWait,
                Location = new System.Drawing.Point(12, 10),
                AutoSize = true
            };
            _progressBar = new System.Windows.Forms.ProgressBar
            {
                Location = new System.Drawing.Point(12, 34),
                Size = new System.Drawing.Size(296, 22)
            };
            Controls.Add(label);
            Controls.Add(_progressBar);
        }

        /// <summary>The bar's position.</summary>
        public int Position
        {
            get { return _progressBar.Value; }
        }

        /// <summary>
        /// A maximum below the minimum is raised to it, so limits (10, 5) give the range 10..10.
        /// The value is reset to the minimum so an earlier position never falls outside the new
        /// range.
        /// </summary>
        public void set_progress_limits(int minimum, int maximum)
        {
            _progressBar.Minimum = minimum;
            _progressBar.Maximum = Math.Max(minimum, maximum);
            _progressBar.Value = minimum;
            _progressBar.Refresh();
        }

        /// <summary>Moves the bar; a position outside the limits stops at the nearest one.</summary>
        public void set_progress_position(int position)
        {
            // With limits 0..100, a position of 150 becomes 100 and -5 becomes 0. Refresh repaints
            // at once rather than waiting for the message loop.
            _progressBar.Value = Math.Min(Math.Max(position, _progressBar.Minimum), _progressBar.Maximum);
            _progressBar.Refresh();
        }
    }
}
