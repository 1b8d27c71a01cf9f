using System.Collections.Generic;

namespace VelviDor.Common.Models
{
    /// <summary>The plate template (LIS import, saved plate, repeat template), read and written as XML.</summary>
    public class PlateModel1
    {
        public string PlateTitle { get; set; }
        public List<PlateCellModel> PlateCellsforXml { get; set; }
    }
}
