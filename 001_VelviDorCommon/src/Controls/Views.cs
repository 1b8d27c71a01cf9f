using System;
using System.Windows.Controls;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.ViewModels;

namespace VelviDor.Common.Controls
{
    public partial class ResultView : UserControl
    {
        public void SelectFirstSpectrum() { throw new NotImplementedException(); }
        public void ClearSelection() { throw new NotImplementedException(); }
        public void ClearPatternSelection() { throw new NotImplementedException(); }
        public void SetActiveCell(int plateRow, int plateColumn) { throw new NotImplementedException(); }
    }

    public partial class PlateView : UserControl
    {
        public PlateViewModel ViewModel { get; set; }
        public event EventHandler<CellEventArgs> CellDoubleClick;
    }

    public partial class PlateCellView : UserControl
    {
    }
}
