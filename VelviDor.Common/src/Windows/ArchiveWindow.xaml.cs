/*
 * Loads the plate list from DB.PlatesLight once, when the window is built. ShowPlates then filters
 * that in-memory list by the two date pickers whenever a filter handler runs, so plates saved
 * while the window is open appear only after it is reopened. DataFrontEnd.ArchiveWindowOpen is set
 * at the end of construction and cleared in OnClosed, so it brackets the window's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Models;

namespace VelviDor.Common.Windows
{
    /// <summary>
    /// The archived plates, newest first, filtered by the date they were last changed. Opening a
    /// plate raises PlateSelected and leaves the window open; closing it raises ArchiveEvent.
    /// </summary>
    public partial class ArchiveWindow : Window
    {
        private readonly List<PlateModel> _plates;

        public ArchiveWindow()
        {
            InitializeComponent();

            try
            {
                // A failed load is logged and leaves an empty list, so the window still opens and
                // the filter simply shows nothing.
                _plates = DB.PlatesLight.ToList();
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                _plates = new List<PlateModel>();
            }
            ShowPlates();

            DataFrontEnd.ArchiveWindowOpen = true;
        }

        public event EventHandler<PlateSelectedEventArgs> PlateSelected;

        public static event EventHandler ArchiveEvent;

        private void ShowPlates()
        {
            // Either bound may be unset, and an unset bound does not limit the list. Only dates
            // are compared, so both ends are inclusive: with From and To on the same day, every
            // plate changed on that day, at any hour, is listed.
            var from = FromDate.SelectedDate;
            var to = ToDate.SelectedDate;
            PlateList.ItemsSource = _plates
                .Where(p => (!from.HasValue || p.Changed.Date >= from.Value.Date)
                            && (!to.HasValue || p.Changed.Date <= to.Value.Date))
                .ToList();
        }

        private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowPlates();
        }

        private void OnLastWeek(object sender, RoutedEventArgs e)
        {
            // Eight calendar days in all, because ShowPlates compares dates inclusively: today and
            // the seven days before it.
            FromDate.SelectedDate = DateTime.Today.AddDays(-7);
            ToDate.SelectedDate = DateTime.Today;
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            // With no plate selected or no listener, nothing happens, and the window stays open in
            // every case.
            var plate = PlateList.SelectedItem as PlateModel;
            var handler = PlateSelected;
            if (plate != null && handler != null)
            {
                handler(this, new PlateSelectedEventArgs { PlateId = plate.PlateId });
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // ArchiveEvent is static, so its subscribers hear the close of any archive window.
            DataFrontEnd.ArchiveWindowOpen = false;
            var handler = ArchiveEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
