using VelviDor.Common.DataManipulation;
using VelviDor.Common.Models;

namespace VelviDor.Common.ViewModels
{
    public class PlateCellViewModel
    {
        public int PlateRow { get; set; }
        public int PlateColumn { get; set; }
        public CellState CellState { get; set; }
        public bool IsCalibrator { get; set; }
        public CalibrationTypeModel CalibrationType { get; set; }
        public string Sample { get; set; }
        public string Caption { get; set; }
        public bool IsCellSelected { get; set; }
    }
}
