using VelviDor.Common.DataManipulation;

namespace VelviDor.Common.Models
{
    /// <summary>One well of a plate, as stored in the database and in the plate template XML.</summary>
    public class PlateCellModel
    {
        public long CellId { get; set; }
        public long PlateId { get; set; }
        public int PlateRow { get; set; }
        public int PlateColumn { get; set; }
        public bool IsCalibrator { get; set; }
        public string Sample { get; set; }
        public CellState CellState { get; set; }
        public CalibrationTypeModel CalibrationType { get; set; }
    }
}
