/*
 * Loads the current settings into the controls when the window opens and writes back only what
 * differs when OK is clicked. The sources are AppSettings, DataFrontEnd's static flags,
 * RInitParams and the static database. Browsing only fills the text box, so nothing reaches the
 * settings until OnOk runs. OnOk raises the two public flags for the archive and the direction,
 * which callers read after ShowDialog returns.
 */
using System;
using System.Globalization;
using System.Windows;
using VelviDor.Common.DataManipulation;

namespace VelviDor.Common.Windows
{
    /// <summary>
    /// The user's settings: archive folder, plate tab direction, library choices, automatic
    /// restart, and the calibrator's serial and expiry from the static database. OK applies them;
    /// archiveChanged and directionChanged tell the caller what it must redisplay.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public bool archiveChanged;
        public bool directionChanged;

        /// <summary>
        /// The archive path as it was at opening. OnOk compares the text box against it, so a path
        /// differing only in case or a trailing separator still counts as changed.
        /// </summary>
        private readonly string _pathToArchive;

        public SettingsWindow()
        {
            InitializeComponent();

            _pathToArchive = AppSettings.PathToArchive;
            ArchivePathBox.Text = _pathToArchive;

            LeftToRightButton.IsChecked = AppSettings.PlateTabDirection == PlateTabDirection.LeftToRight;
            // Any direction other than LeftToRight checks UpToDown, so exactly one of the two
            // buttons starts checked.
            UpToDownButton.IsChecked = AppSettings.PlateTabDirection != PlateTabDirection.LeftToRight;

            UserDbButton.IsChecked = DataFrontEnd.user_database;
            SpectralDbButton.IsChecked = !DataFrontEnd.user_database;
            ProteinBox.IsChecked = DataFrontEnd.protein_database;
            SkipStrainsBox.IsChecked = DataFrontEnd.skip_strains;
            // Only the exact string "1" checks the box; any other stored value leaves it
            // unchecked.
            OrderByAlphabetBox.IsChecked = RInitParams.OrderByAlphabet.Equals("1");
            AutoRestartBox.IsChecked = DataFrontEnd.auto_restart_enabled;

            CalibratorSerialText.Text = DB.GetCalibratorParamFromStaticDB("calser");
            var expiry = DB.GetCalibratorParamFromStaticDB("calexp");
            DateTime expiryDate;
            // An expiry not in exactly this two-digit day, month, four-digit year form is shown as
            // stored, without the expired note. The comparison is strict, so a calibrator expiring
            // today is not marked.
            if (DateTime.TryParseExact(expiry, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate)
                && expiryDate < DateTime.Today)
            {
                expiry += "  " + Properties.Resources.SettingsWindow_Expired;
            }
            CalibratorExpiryText.Text = expiry;
        }

        private void OnBrowseArchive(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = ArchivePathBox.Text })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ArchivePathBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (ArchivePathBox.Text != _pathToArchive)
            {
                AppSettings.PathToArchive = ArchivePathBox.Text;
                archiveChanged = true;
            }

            // IsChecked is a nullable bool, so only true selects LeftToRight; unchecked or null
            // both give UpToDown.
            var direction = LeftToRightButton.IsChecked == true ? PlateTabDirection.LeftToRight : PlateTabDirection.UpToDown;
            if (direction != AppSettings.PlateTabDirection)
            {
                AppSettings.PlateTabDirection = direction;
                directionChanged = true;
            }

            // These three flags are assigned every time, changed or not, and are not persisted
            // here.
            DataFrontEnd.user_database = UserDbButton.IsChecked == true;
            DataFrontEnd.protein_database = ProteinBox.IsChecked == true;
            DataFrontEnd.skip_strains = SkipStrainsBox.IsChecked == true;

            // The two settings kept in the program's configuration are written back there.
            var orderByAlphabet = OrderByAlphabetBox.IsChecked == true ? "1" : "0";
            if (orderByAlphabet != RInitParams.OrderByAlphabet)
            {
                RInitParams.OrderByAlphabet = orderByAlphabet;
                RInitParams.SetAppParamString("OrderByAlphabet", orderByAlphabet);
            }

            var autoRestart = AutoRestartBox.IsChecked == true;
            if (autoRestart != DataFrontEnd.auto_restart_enabled)
            {
                DataFrontEnd.auto_restart_enabled = autoRestart;
                // Enabling keeps a positive RestartSAI or raises 0 to 1, so 3 stays 3; disabling
                // stores 0.
                DataFrontEnd.RestartSAI = autoRestart ? Math.Max(DataFrontEnd.RestartSAI, 1) : 0;
                RInitParams.SetAppParamString("RestartSAI", DataFrontEnd.RestartSAI.ToString(CultureInfo.InvariantCulture));
            }

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
