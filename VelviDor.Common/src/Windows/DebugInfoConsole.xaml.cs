using System;
using System.ComponentModel;
using System.Windows;

namespace VelviDor.Common.Windows
{
    /// <summary>
    /// The single debug console that Log writes to. Closing it only hides it, so it keeps its
    /// owner and its listeners; the owner's closing closes it for good.
    /// </summary>
    public partial class DebugInfoConsole : Window
    {
        private static DebugInfoConsole _instance;

        public DebugInfoConsole()
        {
            InitializeComponent();
        }

        public static bool IsDebugEnabled { get; set; }

        /// <summary>Created on the application's UI thread, whichever thread asks first.</summary>
        public static DebugInfoConsole Instance
        {
            get
            {
                if (_instance == null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (_instance == null)
                        {
                            _instance = new DebugInfoConsole();
                        }
                    }));
                }
                return _instance;
            }
        }

        /// <summary>Raised when the console is shown or hidden; NewValue is the new visibility (bool).</summary>
        public event DependencyPropertyChangedEventHandler PopulateConsoleButtonState;

        /// <summary>Appends a line; callable from any thread.</summary>
        public void WriteLine(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(WriteLine), text);
                return;
            }
            ConsoleText.AppendText(text + Environment.NewLine);
            ConsoleText.ScrollToEnd();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var handler = PopulateConsoleButtonState;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            e.Cancel = true;
            Hide();
        }
    }
}
