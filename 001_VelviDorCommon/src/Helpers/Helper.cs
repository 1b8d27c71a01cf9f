using System;
using System.Collections.Generic;
using System.Globalization;
using VelviDor.Common.Controls;

namespace VelviDor.Common.Helpers
{
    public static class Helper
    {
        public static readonly char[] TabCharArray = { '\t' };
        public static readonly char[] SpaceCharArray = { ' ' };
        public static readonly char[] NewLineCharArray = { '\r', '\n' };
        public static readonly string HyphenString = "-";
        public static readonly string ProtLibMark = "+";

        /// <summary>Parses a number written as the data files write it, with a point as separator.</summary>
        public static double ToDouble(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static void SetAppCulture()
        {
            throw new NotImplementedException();
        }

        public static void ShutdownIfAlreadyRunning()
        {
            throw new NotImplementedException();
        }

        public static void GetHardwareStatus()
        {
            throw new NotImplementedException();
        }

        public static void FillDummySamples(IEnumerable<PlateCellView> cells)
        {
            throw new NotImplementedException();
        }
    }
}
