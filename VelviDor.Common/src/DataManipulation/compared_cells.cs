namespace VelviDor.Common.DataManipulation
{
    /// <summary>Two wells compared, with the angle between their spectra.</summary>
    public struct compared_cells
    {
        public int r1;
        public int c1;
        public int r2;
        public int c2;
        public int cell1_number;
        public int cell2_number;
        public double angle;
    }
}
