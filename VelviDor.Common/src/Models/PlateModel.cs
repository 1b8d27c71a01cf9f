/*
 * Holds one stored plate with its description, method, last change, result folder, archive file
 * and wells.
 */
using System;
using System.Collections.Generic;

namespace VelviDor.Common.Models
{
    /// <summary>A plate as stored in the dynamic database.</summary>
    public class PlateModel
    {
        public long PlateId { get; set; }
        public string Description { get; set; }
        public string Method { get; set; }
        public DateTime Changed { get; set; }
        public string DeviceResultFolder { get; set; }
        public string ArchiveFileName { get; set; }
        /// <summary>
        /// The plate's wells, each with its own row, column, sample and state.
        /// </summary>
        public IList<PlateCellModel> PlateCells { get; set; }
    }
}
