using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>Tests that change the program's static state run one at a time.</summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection
    {
    }

    /// <summary>
    /// Closes every Windows Forms window (message box, dialog) that opens while it lives, so a test
    /// that reaches one does not hang; remembers the captions of the windows it closed.
    /// </summary>
    public sealed class DialogCloser : IDisposable
    {
        private readonly System.Threading.Timer _timer;
        private readonly List<string> _captions = new List<string>();

        public DialogCloser(int periodMs = 200)
        {
            _timer = new System.Threading.Timer(state => CloseOpenForms(), null, periodMs, periodMs);
        }

        public IList<string> Captions
        {
            get { lock (_captions) return _captions.ToList(); }
        }

        private void CloseOpenForms()
        {
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            foreach (var form in forms)
            {
                try
                {
                    form.BeginInvoke((Action)(() =>
                    {
                        lock (_captions) _captions.Add(form.Text);
                        form.Close();
                    }));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
