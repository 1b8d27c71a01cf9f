using System;
using System.Collections.Generic;

namespace Velvidor.Common.Calc
{
    /// <summary>A mass spectrum: points of mass and intensity.</summary>
    public class Spectrum
    {
        public static Spectrum LoadXml(string path, double minMass) { throw new NotImplementedException(); }
        public static Spectrum LoadFidAcqu(string fidFile, string acquFile) { throw new NotImplementedException(); }
        public static Spectrum LoadTxt(string path) { throw new NotImplementedException(); }
        public void SaveSpectrumXml(string path) { throw new NotImplementedException(); }
        public void add_one_point(double mass, double intensity, bool b1, bool b2) { throw new NotImplementedException(); }
        public void processSpectrum(int p, double noise) { throw new NotImplementedException(); }
        public void processSpectrum2(int p, double noise) { throw new NotImplementedException(); }
        public Spectrum processSpectrum_test(int p) { throw new NotImplementedException(); }
        public Spectrum CutSpectrum(double minMass, double maxMass) { throw new NotImplementedException(); }
        public void peakPicking(int peakWidth, double minMass, List<double> calibrationConstants) { throw new NotImplementedException(); }
        public void peakPickingOriginalSAI(int peakCount) { throw new NotImplementedException(); }
        public void selectIsolatedPeaks(double windowSize) { throw new NotImplementedException(); }
        public List<Tuple<double, double>> calcResolution(Spectrum spectrum, double windowSize) { throw new NotImplementedException(); }
        public int GetCount() { throw new NotImplementedException(); }
        public Tuple<double, double> GetMaximumIntensity() { throw new NotImplementedException(); }
        public double GetMaximumMass() { throw new NotImplementedException(); }
        public List<Tuple<double, double>> get_mass_intens() { throw new NotImplementedException(); }
        public List<Tuple<double, double>> get_mass_intens(int last) { throw new NotImplementedException(); }
    }
}
