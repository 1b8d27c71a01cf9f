/*
 * A calibration type that a plate well can carry: an id and a name.
 */
namespace VelviDor.Common.Models
{
    public class CalibrationTypeModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
