using System;
using System.Collections.Generic;

namespace Velvidor.Common.Calc
{
    /// <summary>A library of named spectra.</summary>
    public class SpectralLib
    {
        public Dictionary<string, Spectrum> get_slib() { throw new NotImplementedException(); }
        public int get_size() { throw new NotImplementedException(); }
        public void add_spectrum(string name, Spectrum spectrum) { throw new NotImplementedException(); }
    }
}
