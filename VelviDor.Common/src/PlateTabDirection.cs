namespace VelviDor.Common
{
    /// <summary>Order in which the wells of a plate are walked.</summary>
    public enum PlateTabDirection
    {
        Unknown = 0,
        LeftToRight = 1,
        UpToDown = 2,
        /// <summary>Row by row, the same order as LeftToRight.</summary>
        Horizontal = LeftToRight
    }
}
