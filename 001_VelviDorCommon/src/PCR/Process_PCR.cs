using System;
using System.Collections.Generic;

namespace VelviDor.Common.PCR
{
    /// <summary>Processing of one PCR amplification curve.</summary>
    public class Process_PCR
    {
        public bool process_PCR(List<double> intensities) { throw new NotImplementedException(); }
    }
}
