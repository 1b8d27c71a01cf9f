// Stand-in for the hardware protection key (the USB dongle and its vendor library) that
// Helper.GetHardwareStatus asks for the instrument id. No key can be had here: this stand-in
// always answers that no key is present, so the program shows its message and shuts down.
namespace HardwareKey
{
    public static class ProtectionKey
    {
        /// <summary>Asks the key for the instrument id it holds; false when no key answers.</summary>
        public static bool TryReadInstrumentId(out string instrumentId)
        {
            instrumentId = null;
            return false;
        }
    }
}
