namespace VelviDor.Common.Helpers
{
    public static class Protected
    {
        /// <summary>The instrument id read from the hardware key by Helper.GetHardwareStatus; null without a key.</summary>
        public static string id_value;
    }
}
