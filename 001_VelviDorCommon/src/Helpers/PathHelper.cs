using System;
using System.IO;

namespace VelviDor.Common.Helpers
{
    public static class PathHelper
    {
        /// <summary>The program's folder, ending with a separator.</summary>
        public static string PathToExe
        {
            get { return GetPathToExe(); }
        }

        /// <summary>The working folder of the active run.</summary>
        public static string PathToActiveFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "VelviDor"); }
        }

        public static string GetPathToExe()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            return dir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? dir
                : dir + Path.DirectorySeparatorChar;
        }

        public static bool CreateDirectory(string path)
        {
            throw new NotImplementedException();
        }

        public static void DeleteFile(string path)
        {
            throw new NotImplementedException();
        }

        public static void TryDeleteDirectory(string path)
        {
            throw new NotImplementedException();
        }

        public static string ReplaceForbiddenSymbolsInFileName(string fileName)
        {
            throw new NotImplementedException();
        }
    }
}
