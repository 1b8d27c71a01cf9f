using System;
using System.Collections.Generic;

namespace Velvidor.Common.Calc
{
    /// <summary>A library of named spectra.</summary>
    public class SpectralLib
    {
        private readonly Dictionary<string, Spectrum> slib = new Dictionary<string, Spectrum>();

        public Dictionary<string, Spectrum> get_slib()
        {
            return slib;
        }

        public int get_size()
        {
            return slib.Count;
        }

        /// <summary>A name added again (the library loaded once more) gets the new spectrum.</summary>
        public void add_spectrum(string name, Spectrum spectrum)
        {
            slib[name] = spectrum;
        }
    }
}
