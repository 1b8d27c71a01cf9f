/*
 * Reads and writes three application settings through DB's named string parameters, converting
 * each to a typed value. PathToArchive falls back to a "Default Archive" folder next to the
 * executable, creates it and stores it, so later reads come straight from the database. If the
 * folder cannot be created, it logs, shows an error and returns null. ActivePlateId and
 * PlateTabDirection turn SQLite errors into a fallback result instead of throwing.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using VelviDor.Common.Helpers;
using VelviDor.Common.Properties;

namespace VelviDor.Common {

    public static class AppSettings {
        private const string PathToArchiveSettingsName = "path_to_archive";
        private const string PlateTabDirectionSettingsName = "plate_tab_direction";
        private const string ActivePlateIdSettingsName = "active_plate_id";

        public static string PathToArchive {
            get {
                var settingValue = DB.GetAppParameterValue(PathToArchiveSettingsName);
                if (!string.IsNullOrEmpty(settingValue))
                    return settingValue;

                settingValue = Path.Combine(PathHelper.PathToExe, @"Default Archive");

                if (!PathHelper.CreateDirectory(settingValue)) {
                    Log.LogError(Resources.MsgNoArchiveFolder);
                    UIHelper.ShowErrorMessage(Resources.MsgNoArchiveFolder);
                    return null;
                }

                // Saving the default here means the next read finds a stored value and skips
                // creating the directory again.
                PathToArchive = settingValue;
                return settingValue;
            }
            set { DB.SetAppParameterValue(PathToArchiveSettingsName, value); }
        }

        public static long? ActivePlateId {
            get {
                try {
                    var settingValue = DB.GetAppParameterValue(ActivePlateIdSettingsName);
                    // Both write and read use the current culture. A null set writes Nullable's
                    // empty ToString result, which reads back as null here.
                    return string.IsNullOrEmpty(settingValue)
                        ? null
                        : (long?)long.Parse(settingValue, CultureInfo.CurrentCulture);
                } catch (SQLiteException) {
                    return null;
                }
            }
            set { DB.SetAppParameterValue(ActivePlateIdSettingsName, value.ToString()); }
        }

        /// <summary>
        /// Unknown means nothing is cached. Only a successful setter fills this, so until then
        /// every get queries the database.
        /// </summary>
        private static PlateTabDirection _plateTabDirection = PlateTabDirection.Unknown;

        public static PlateTabDirection PlateTabDirection {
            get {
                try {
                    return _plateTabDirection != PlateTabDirection.Unknown
                        ? _plateTabDirection
                        : DB.GetAppParameterValue(PlateTabDirectionSettingsName) == "left_to_right"
                            ? VelviDor.Common.PlateTabDirection.LeftToRight
                            : VelviDor.Common.PlateTabDirection.UpToDown;
                } catch (SQLiteException e) {
                    Log.LogError(e);
                    return VelviDor.Common.PlateTabDirection.LeftToRight;
                }
            }
            set {
                try {
                    DB.SetAppParameterValue(PlateTabDirectionSettingsName,
                        value == VelviDor.Common.PlateTabDirection.LeftToRight ? "left_to_right" : "up_to_down");
                    // The cache is updated only after the write succeeds. A failed write is logged
                    // and swallowed, leaving the previous cached value.
                    _plateTabDirection = value;
                } catch (Exception e) {
                    Log.LogError(e);
                }
            }
        }
    }
}
