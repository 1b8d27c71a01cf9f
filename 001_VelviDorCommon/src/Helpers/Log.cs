using System;

namespace VelviDor.Common.Helpers
{
    public static class Log
    {
        public static void LogError(Exception exception)
        {
            throw new NotImplementedException();
        }

        public static void LogError(string message)
        {
            throw new NotImplementedException();
        }

        public static void LogError(Exception exception, string comment)
        {
            throw new NotImplementedException();
        }

        public static void LogError(string message, string comment)
        {
            throw new NotImplementedException();
        }
    }
}
