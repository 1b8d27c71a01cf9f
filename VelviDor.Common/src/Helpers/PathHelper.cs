using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using VelviDor.Common.Properties;

namespace VelviDor.Common.Helpers
{
    /// <summary>
    /// The program's folders and file operations that log their failure instead of throwing, as
    /// the acquisition cycle calls them from its timer.
    /// </summary>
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

        /// <summary>Creates the folder (and its parents) unless it exists; false when it cannot be made.</summary>
        public static bool CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (PathTooLongException e)
            {
                Log.LogError(e, FormatMessage(Resources.MsgPathTooLongTemplate, path));
            }
            catch (ArgumentException e)
            {
                Log.LogError(e, FormatMessage(Resources.MsgInvalidPathTemplate, path));
            }
            catch (NotSupportedException e)
            {
                Log.LogError(e, FormatMessage(Resources.MsgInvalidPathTemplate, path));
            }
            catch (IOException e)
            {
                Log.LogError(e, Resources.MsgFailedToCreateFolder + " " + path);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.LogError(e, Resources.MsgFailedToCreateFolder + " " + path);
            }
            return false;
        }

        /// <summary>Deletes the file if it exists; a failure is logged.</summary>
        public static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (DirectoryNotFoundException)
            {
                // No folder, no file: nothing to delete, as for a missing file.
            }
            catch (PathTooLongException e)
            {
                Log.LogError(e, FormatMessage(Resources.MsgPathTooLongTemplate, path));
            }
            catch (ArgumentException e)
            {
                Log.LogError(e, FormatMessage(Resources.MsgInvalidPathTemplate, path));
            }
            catch (NotSupportedException e)
            {
                Log.LogError(e, FormatMessage(Resources.MsgInvalidPathTemplate, path));
            }
            catch (IOException e)
            {
                Log.LogError(e, Resources.MsgFailedToDeleteFileIsBusy + " " + path);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.LogError(e, Resources.MsgSecurityIssueDeletingFile + " " + path);
            }
            catch (SecurityException e)
            {
                Log.LogError(e, Resources.MsgSecurityIssueDeletingFile + " " + path);
            }
        }

        /// <summary>Deletes the folder with all it holds, if it exists; a failure is logged.</summary>
        public static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (IOException e)
            {
                Log.LogError(e, path);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.LogError(e, path);
            }
        }

        /// <summary>Each character that a file name may not hold becomes an underscore.</summary>
        public static string ReplaceForbiddenSymbolsInFileName(string fileName)
        {
            var forbidden = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(c => forbidden.Contains(c) ? '_' : c).ToArray());
        }

        private static string FormatMessage(string template, string path)
        {
            return string.Format(CultureInfo.CurrentCulture, template, path);
        }
    }
}
