namespace VelviDor.Common.Helpers
{
    public static class Protected
    {
        /// <summary>The instrument id read from the hardware key.</summary>
        public static string id_value;
    }
}
