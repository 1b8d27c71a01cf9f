/*
 * Reads and writes three SQLite database files: a static one holding calibration types and
 * technical information, a dynamic one holding plates, cells and application settings, and an
 * errors log. Each operation builds a fresh connection, opens it, and disposes it when done, so
 * calls share no connection state. Queries run through GetDataView, which fills a DataSet and, on
 * a database error, logs it and returns an empty view instead of throwing. A plate must be saved
 * before its cells, because new rows get their ids back through last_insert_rowid on the same
 * connection, and those ids are then copied onto the cells.
 */
namespace VelviDor.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Data.SQLite;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using VelviDor.Common.DataManipulation;
    using VelviDor.Common.Helpers;
    using VelviDor.Common.Models;
    using VelviDor.Common.Properties;

    /// <summary>
    /// Static class: callers hold no instance, and every database access uses a connection created
    /// for that one call.
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// Each get builds a new, unopened connection to the static database file. Its path is the
        /// executable folder path joined to the file name by plain string concatenation. The caller
        /// must open and dispose the connection.
        /// </summary>
        public static SQLiteConnection ConnectionToStaticDB
        {
            get
            {
                var dbFile = PathHelper.PathToExe + RInitParams.StaticDBFile;
                var builder = new SQLiteConnectionStringBuilder { DataSource = dbFile };
                return new SQLiteConnection(builder.ToString());
            }
        }

        /// <summary>
        /// Follows the same pattern for the errors log file, giving a new connection object on each
        /// access.
        /// </summary>
        private static SQLiteConnection ConnectionToErrorsDB
        {
            get
            {
                var dbFile = PathHelper.PathToExe + RInitParams.ErrorsDbFile;
                var builder = new SQLiteConnectionStringBuilder { DataSource = dbFile };
                return new SQLiteConnection(builder.ToString());
            }
        }

        /// <summary>
        /// Returns a new connection on every read, so two reads give two independent connections,
        /// and disposing one does not affect the other.
        /// </summary>
        private static SQLiteConnection ConnectionToDynamicDB
        {
            get
            {
                return GetConnectionToDynamicDB();
            }
        }

        private static SQLiteConnection GetConnection(string dbFile)
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = PathHelper.PathToExe + dbFile };
            return new SQLiteConnection(builder.ToString());
        }
        /// <summary>
        /// Builds the dynamic database connection from the executable folder path plus the
        /// configured file name, joined as strings.
        /// </summary>
        private static SQLiteConnection GetConnectionToDynamicDB()
        {
            var dbFile = PathHelper.PathToExe + RInitParams.DynamicDBFile;
            var builder = new SQLiteConnectionStringBuilder { DataSource = dbFile };

            return new SQLiteConnection(builder.ToString());
        }

        /// <summary>
        /// Points at a file with the same name as the dynamic database, but inside the archive
        /// folder from AppSettings. Path.Combine joins the two parts, so a missing trailing
        /// separator is handled.
        /// </summary>
        private static SQLiteConnection GetConnectionToArchive()
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = Path.Combine(AppSettings.PathToArchive, RInitParams.DynamicDBFile) };

            return new SQLiteConnection(builder.ToString());
        }

        /// <summary>
        /// Takes ownership of the connection: the using block disposes it after the query, so the
        /// caller must pass a connection it will not use again. An SQLiteException raised while
        /// opening is logged and yields an empty DataView.
        /// </summary>
        private static DataView GetDataView(SQLiteCommand command, SQLiteConnection connection)
        {
            try
            {
                // Disposing here closes the connection even though the return happens inside the
                // block.
                using (connection)
                {
                    connection.Open();
                    command.Connection = connection;
                    return GetDataView(command);
                }
            }
            catch (SQLiteException e)
            {
                Log.LogError(e);
                return new DataView();
            }
        }

        /// <summary>
        /// Runs an already connected command through SQLiteDataAdapter into a table named
        /// QueryResult and returns that table's default view. Any SystemException from Fill, which
        /// covers SQLite errors and invalid casts, is logged and becomes an empty DataView. Callers
        /// therefore cannot tell an error from a query with no rows.
        /// </summary>
        private static DataView GetDataView(SQLiteCommand connectedCommand)
        {            
            try
            {
                using (var ds = new DataSet())
                {
                    // The current culture governs string comparison and sorting inside the
                    // DataSet.
                    ds.Locale = CultureInfo.CurrentCulture;
                    using (var dataAdapter = new SQLiteDataAdapter(connectedCommand))
                    {
                        try
                        {
                            dataAdapter.Fill(ds, "QueryResult");
                        }
                        catch (SystemException e)
                        {
                            Log.LogError(e);
                            return new DataView();
                        }
                    }
                    // The view comes from the table that Fill created under the name given above.
                    return ds.Tables["QueryResult"].DefaultView;        
                }
                
            }
            catch (SQLiteException e)
            {
                Log.LogError(e);
                return new DataView();
            }
        }

        /// <summary>
        /// Wraps raw SQL text with no parameters in a command and passes it to the overload that
        /// opens and disposes the connection.
        /// </summary>
        private static DataView GetDataView(string queryText, SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(queryText))
            {
                return GetDataView(command, connection);
            }
        }

        /// <summary>
        /// Opens the given connection, runs the command as a scalar query and disposes the
        /// connection. The result is null whenever the first column of the first row is not a
        /// string, which includes a query with no rows and SQL NULL.
        /// </summary>
        private static string GetFirstValue(SQLiteCommand command, SQLiteConnection connection)
        {
            string firstValue;
            using (connection)
            {
                connection.Open();
                command.Connection = connection;
                firstValue = GetFirstValue<string>(command);                
            }
            return firstValue;
        }

        /// <summary>
        /// Returns the first column of the first row only when its boxed runtime type is T.
        /// Anything else gives default(T), for example 0 for a number type. That covers null,
        /// DBNull, and a number boxed as a different integer type.
        /// </summary>
        private static T GetFirstValue<T>(IDbCommand command)
        {
            var firstValue = command.ExecuteScalar();
            if( !(firstValue is T))
                return default(T);
            return (T)firstValue;
        }

        /// <summary>
        /// SQLite scopes last_insert_rowid to a connection. This must therefore be called on the
        /// same connection that ran the insert, before any other insert on it.
        /// </summary>
        private static long GetLastInsertRowId(SQLiteConnection conn)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "select last_insert_rowid()";
                return GetFirstValue<long>(command);
            }
        }

        /// <summary>
        /// Replaces null with an empty string and cuts text to at most 4000 characters. A
        /// 5000-character call stack keeps its first 4000 characters; a 12-character message is
        /// unchanged.
        /// </summary>
        private static string FitStringValue(string stringValue)
        {
            var result = stringValue ?? string.Empty;
            if (result.Length > 4000)
            {
                return result.Substring(0, 4000);
            }
            return result;
        }

        /// <summary>
        /// Opens and disposes the given connection around one non-query command. The parameters
        /// array may be empty or explicitly null; only a non-null array is added.
        /// </summary>
        private static void Execute(string commandText, SQLiteConnection connection, params SQLiteParameter[] parameters)
        {
            using (connection)
            {
                connection.Open();
                using (var command = new SQLiteCommand(commandText, connection))
                {
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads the whole errors table, newest first by descending error_id. NULL text columns
        /// become null strings, and an occurred value that is not a DateTime becomes
        /// DateTime.MinValue. Because GetDataView swallows database errors, a failed read gives an
        /// empty collection rather than an exception.
        /// </summary>
        public static Collection<ErrorDescription> Errors
        {
            get
            {
                const string errorsQuery =
                    @"select callstack, comment, message, function_name, inner_ex_message, occurred from errors order by error_id desc";

                var errors = new Collection<ErrorDescription>();

                using (var dataView = GetDataView(errorsQuery, ConnectionToErrorsDB))
                {
                    var convertedErrors = dataView.Cast<DataRowView>().Select(error => new ErrorDescription
                                                                                            {
                                                                                                CallStack = error["callstack"] as string,
                                                                                                ErrorComment = error["comment"] as string,
                                                                                                ErrorMessage = error["message"] as string,
                                                                                                FunctionName = error["function_name"] as string,
                                                                                                InnerExceptionMessage = error["inner_ex_message"] as string,
                                                                                                Occurred = error["occurred"] as DateTime? ?? DateTime.MinValue
                                                                                            });
                    // Enumerating here, inside the using block, runs the lazy Select while the
                    // view is still alive.
                    foreach (ErrorDescription description in convertedErrors)
                        {
                            errors.Add(description);
                        }
                }
                return errors;
            }
        }

        /// <summary>
        /// Empties the errors table in one statement; Execute opens and disposes the connection.
        /// </summary>
        public static void DeleteAllErrors()
        {
            Execute("delete from errors", ConnectionToErrorsDB);
        }

        /// <summary>
        /// Opens the file at the given path as it is, not relative to the executable folder, and
        /// reads version from the first row of Technical_Information. Any exception, such as a
        /// missing table, yields -1. A value not boxed as int yields 0 through GetFirstValue.
        /// </summary>
        public static long GetDbVersion(string pathToDbFile)
        {
            try
            {
                var builder = new SQLiteConnectionStringBuilder { DataSource = pathToDbFile };
                using (var conn = new SQLiteConnection(builder.ToString()))
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = @"select version from Technical_Information";                        
                        return GetFirstValue<int>(command);
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Changes an existing setting only; no row is ever inserted, so a name with no matching
        /// row changes nothing. The name match is case-insensitive through upper() on both sides. A
        /// null name is rejected before any connection is made.
        /// </summary>
        public static void SetAppParameterValue(string name, string value)
        {
            if( name == null)
                throw new ArgumentNullException("name");

            using (var conn = ConnectionToDynamicDB)
            {
                conn.Open();
                using (var command = conn.CreateCommand())
                {
                    // The colon-prefixed names are SQLite named parameters, bound below by name.
                    command.CommandText = @"update application_settings 
                                               set value = :value                                                    
                                             where upper(name) = upper(:name)";
                    command.Parameters.Add("name", DbType.String).Value = name;
                    command.Parameters.Add("value", DbType.String).Value = value;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Looks up a setting with the same case-insensitive match used by SetAppParameterValue.
        /// Returns null when no row matches or the stored value is not text.
        /// </summary>
        public static string GetAppParameterValue(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            using (var command = new SQLiteCommand("select value from application_settings where upper(name) = upper(:name)"))
            {
                command.Parameters.Add("name", DbType.String).Value = name;
                return GetFirstValue(command, ConnectionToDynamicDB);
            }
        }

        /// <summary>
        /// A PlateId above zero means the plate already exists and is updated. Zero or less means a
        /// new row is inserted and the generated id is written back into plate.PlateId. With
        /// saveCells true, the cells are saved afterwards in a separate connection and transaction,
        /// so they can carry the plate's id.
        /// </summary>
        public static void InsertOrUpdatePlate(PlateModel plate, bool saveCells)
        {
            if (plate == null)
                throw new ArgumentNullException("plate");

            using (var conn = ConnectionToDynamicDB)
            {
                using (var command = conn.CreateCommand())
                {
                    // Example: PlateId 7 updates the row with plate_id 7, while PlateId 0 inserts
                    // a new row.
                    bool isUpdating = plate.PlateId > 0;
                    if (isUpdating)
                    {
                        command.CommandText = 
                            @"update Plates 
                                 set description          = :description, 
                                     changed              = :changed, 
                                     device_result_folder = :device_result_folder, 
                                     archive_file_name = :archive_file_name, 
                                     method               = :method
                               where plate_id = :plate_id";
                        command.Parameters.Add("plate_id", DbType.Int64).Value = plate.PlateId;
                        // Only updates stamp changed with the local time; the insert does not set
                        // it.
                        command.Parameters.Add("changed", DbType.DateTime).Value = DateTime.Now;
                    }
                    else
                    {
                        command.CommandText = 
                            @"insert into Plates (description, method, device_result_folder, archive_file_name)
                            values (:description, :method, :device_result_folder, :archive_file_name)";
                    }
                    command.Parameters.Add("description", DbType.String).Value = plate.Description ?? string.Empty;
                    // A null method is stored as Micro, the same fallback GetPlate applies when
                    // reading.
                    command.Parameters.Add("method", DbType.String).Value = plate.Method ?? "Micro";
                    command.Parameters.Add("device_result_folder", DbType.String).Value = plate.DeviceResultFolder ?? string.Empty;
                    command.Parameters.Add("archive_file_name", DbType.String).Value = plate.ArchiveFileName ?? string.Empty;
                    // The connection is opened only now, after the command is built; the id lookup
                    // below needs this same open connection.
                    conn.Open();
                    command.ExecuteNonQuery();

                    if (!isUpdating)
                    {
                        // Read on the same connection right after the insert, as last_insert_rowid
                        // requires.
                        plate.PlateId = GetLastInsertRowId(conn);
                    }
                }
            }

            if (!saveCells)
            {
                return;
            }
            // Copies the plate id, possibly just generated, to each cell before saving, so the
            // cells of a newly inserted plate get a valid plate_id.
            foreach (var cell in plate.PlateCells)
            {
                cell.PlateId = plate.PlateId;
            }
            InsertOrUpdateCells(plate.PlateCells);
        }

        /// <summary>
        /// Saves all cells in one transaction on one connection, deciding per cell. A CellId above
        /// zero updates that row; otherwise a row is inserted and its new id is written back into
        /// CellId. If any command throws, the transaction is disposed without Commit and the whole
        /// batch is rolled back. A null sequence throws before connecting.
        /// </summary>
        public static void InsertOrUpdateCells(IEnumerable<PlateCellModel> cells)
        {
            if( cells == null)
                throw new ArgumentNullException("cells");

            using (var conn = ConnectionToDynamicDB)
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    // Both commands are built once with typed parameters; only their values change
                    // per cell, so each loop step is one statement execution.
                    using (var insertCommand = conn.CreateCommand())
                    {
                        insertCommand.CommandText =
                            @"insert into Cells (plate_id, row, column, calibration_type_id, is_calibrator, sample, cell_state_id)
                           values (:plate_id, :row, :column, :calibration_type_id, :is_calibrator, :sample, :cell_state_id)";
                        insertCommand.Parameters.Add("plate_id", DbType.Int32);
                        insertCommand.Parameters.Add("row", DbType.Int32);
                        insertCommand.Parameters.Add("column", DbType.Int32);
                        insertCommand.Parameters.Add("sample", DbType.String);
                        insertCommand.Parameters.Add("is_calibrator", DbType.Boolean);
                        insertCommand.Parameters.Add("cell_state_id", DbType.Int32);
                        insertCommand.Parameters.Add("calibration_type_id", DbType.Int32);

                        using (var updateCommand = conn.CreateCommand())
                        {
                            updateCommand.CommandText =
                                @"update Cells 
                                     set calibration_type_id = :calibration_type_id, 
                                         is_calibrator       = :is_calibrator, 
                                         sample              = :sample, 
                                         cell_state_id       = :cell_state_id
                                   where cell_id = :cell_id";
                            // The update has no plate_id, row or column parameters, so this method
                            // never changes an existing cell's position or owning plate.
                            updateCommand.Parameters.Add("cell_id", DbType.Int64);
                            updateCommand.Parameters.Add("sample", DbType.String);
                            updateCommand.Parameters.Add("is_calibrator", DbType.Boolean);
                            updateCommand.Parameters.Add("cell_state_id", DbType.Int32);
                            updateCommand.Parameters.Add("calibration_type_id", DbType.Int32);

                            foreach (var cell in cells)
                            {
                                var isUpdating = cell.CellId > 0;
                                // The parameters common to both commands are set by name below.
                                // This works because both commands define sample, is_calibrator,
                                // cell_state_id and calibration_type_id.
                                var command = isUpdating ? updateCommand : insertCommand;

                                if (isUpdating)
                                {
                                    command.Parameters["cell_id"].Value = cell.CellId;
                                }
                                else
                                {
                                    command.Parameters["plate_id"].Value = cell.PlateId;
                                    command.Parameters["row"].Value      = cell.PlateRow;
                                    command.Parameters["column"].Value   = cell.PlateColumn;
                                }
                                command.Parameters["sample"].Value        = cell.Sample ?? string.Empty;
                                command.Parameters["is_calibrator"].Value = cell.IsCalibrator;
                                // The enum is stored as its integer value, and GetPlateCells casts
                                // it back.
                                command.Parameters["cell_state_id"].Value = (int)cell.CellState;
                                // A cell without a calibration type stores SQL NULL, which
                                // GetPlateCells maps back to a null CalibrationType.
                                if (cell.CalibrationType == null)
                                {
                                    command.Parameters["calibration_type_id"].Value = DBNull.Value;
                                }
                                else
                                {
                                    command.Parameters["calibration_type_id"].Value = cell.CalibrationType.Id;    
                                }                                
                                command.ExecuteNonQuery();

                                // The new id must be read before the next insert on this
                                // connection replaces last_insert_rowid.
                                if (!isUpdating)
                                {
                                    cell.CellId = GetLastInsertRowId(conn);
                                }
                            }
                        }
                    }

                    // Commit runs only after every cell has been written without an exception.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Loads every plate, most recently changed first, together with all of its cells, while
        /// showing a progress bar. Each plate's cells come from a separate query in GetPlateCells,
        /// which also advances the bar by one.
        /// </summary>
        public static IEnumerable<PlateModel> PlatesLight
        {
            get
            {
                const string platesQuery = 
                    @"
select plate_id, 
       description, 
       changed,
       device_result_folder,
       archive_file_name,
       method
  from plates 
order by changed desc";

                using (var plateData = GetDataView(platesQuery, ConnectionToDynamicDB))
                {
                    DataFrontEnd.ShowProgressBar();
                    // The range is the plate count. With 3 plates it is 0 to 3, and the three
                    // GetPlateCells calls take the position to 3.
                    DataFrontEnd.SetLimitsProgressBar(0, plateData.Count);

                    // The final ToList runs every Select, including each cell query and progress
                    // step, before the bar is closed and the view disposed. A lazy result would
                    // run only after both.
                    var allPlates = plateData.Cast<DataRowView>()
                        .Select(plate => new
                        {
                            plate,
                            plateId = (long)plate["plate_id"]
                        })
                        .Select(entry => (new PlateModel
                        {
                            PlateId = entry.plateId,
                            Description = entry.plate["description"] as string,
                            Method = entry.plate["method"] as string,
                            Changed = (DateTime)entry.plate["changed"],
                            DeviceResultFolder = entry.plate["device_result_folder"] as string,
                            ArchiveFileName = entry.plate["archive_file_name"] as string,
                            PlateCells = GetPlateCells(entry.plateId).ToList()
                        }))
                    .ToList();

                    DataFrontEnd.CloseProgressBar();

                    return allPlates;
                }                
            }
        }

        /// <summary>
        /// Steps the progress bar and pumps pending window messages before querying, so the form
        /// repaints during a long PlatesLight load. Returns one plate's cells ordered by row, then
        /// column, as a list built before the view is disposed.
        /// </summary>
        private static IEnumerable<PlateCellModel> GetPlateCells(long plateId)
        {
            DataFrontEnd.IncreasePositionProgressBar();
            Application.DoEvents();

            const string cellsQuery =
            @"
select plate_id, 
       calibration_type_id, 
       cell_id,
       is_calibrator,
       sample,
       cell_state_id,
       row,
       column
  from cells
 where plate_id = :plate_id
 order by row, column";

            using (var command = new SQLiteCommand(cellsQuery))
            {
                command.Parameters.Add("plate_id", DbType.Int64).Value = plateId;                
                using (var cellData = GetDataView(command, ConnectionToDynamicDB))
                {
                    var cells = cellData.Cast<DataRowView>()
                        .Select(cell => new PlateCellModel
                                        {
                                            PlateId = (int)cell["plate_id"],
                                            CalibrationType = cell["calibration_type_id"] == DBNull.Value ? null : CalibrationTypes.FirstOrDefault(t => t.Id == (int)cell["calibration_type_id"]),
                                            CellId = (long)cell["cell_id"],
                                            IsCalibrator = (bool)cell["is_calibrator"],
                                            Sample = cell["sample"] as string,
                                            CellState = (CellState)((int)cell["cell_state_id"]),
                                            PlateColumn = (int)cell["column"],
                                            PlateRow = (int)cell["row"]
                                        });
                    return cells.ToList();
                }                
            }
        }        
        
        /// <summary>
        /// Each read queries the static database again and returns a new list ordered by id. The
        /// entry with id 1 is replaced by one named from the localized resources; all other names
        /// come from the database as stored.
        /// </summary>
        public static List<CalibrationTypeModel> CalibrationTypes
        {
            get
            {
                const string calibrationTypesQuery =
                    @"select calibration_type_id, name from Calibration_Types order by calibration_type_id";

                using (var calibrationTypesData = GetDataView(calibrationTypesQuery, ConnectionToStaticDB))
                {
                    var convertedCalTypes = calibrationTypesData.Cast<DataRowView>().Select(calibrationType => new CalibrationTypeModel
                                                                                                            {
                                                                                                                Id = (int)calibrationType["calibration_type_id"],
                                                                                                                Name = (string)calibrationType["name"]
                                                                                                            }).ToList();
                    var calTypes = new List<CalibrationTypeModel>();

                    foreach (var cal in convertedCalTypes)
                    {
                        if (cal.Id == 1)
                        {
                            calTypes.Add(new CalibrationTypeModel { Id = 1, Name = Resources.BacStandard });
                        }
                        else
                        {
                            calTypes.Add(cal);
                        }
                    }

                    return calTypes;
                }
            }
        }

        /// <summary>
        /// The current calibrator is kept as two application settings: the type id as
        /// invariant-culture text, and the time as text in the form dd.MM.yyyy HH:mm:ss. The getter
        /// returns null unless the id matches a known calibration type and the date parses in
        /// exactly that format.
        /// </summary>
        public static Tuple<CalibrationTypeModel, DateTime> CurrentCalibrator
        {
            get
            {
                var typeId = GetAppParameterValue("current_calibrator_type");
                // Ids are compared as invariant strings, so a stored value 3 matches type id 3,
                // but 03 does not.
                var type = CalibrationTypes.FirstOrDefault(t => t.Id.ToString(CultureInfo.InvariantCulture).Equals(typeId));

                var dateValue = GetAppParameterValue("current_calibrator_date");
                DateTime date;
                // TryParseExact rejects any other layout, so the setter below must write the same
                // pattern.
                var isConverted = DateTime.TryParseExact(dateValue, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

                if (type == null || !isConverted)
                    return null;
                return new Tuple<CalibrationTypeModel, DateTime>(type, date);
            }
            set
            {
                // A null value passes null for both settings. The two settings are written through
                // separate connections, type first and date second, not in one transaction.
                var currentCalibratorTypeValue = value == null ? null : value.Item1.Id.ToString(CultureInfo.InvariantCulture);
                var currentCalibratorDateValue = value == null ? null : value.Item2.ToString(@"dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                SetAppParameterValue("current_calibrator_type", currentCalibratorTypeValue);
                SetAppParameterValue("current_calibrator_date", currentCalibratorDateValue);
            }
        }

        /// <summary>
        /// Inserts one entry into the errors log. Message, call stack, comment and inner message
        /// are capped at 4000 characters through FitStringValue; the function name only has null
        /// replaced by an empty string.
        /// </summary>
        public static void WriteErrorToDB(ErrorDescription error)
        {            
            using (var conn = ConnectionToErrorsDB)
            {
                conn.Open();
                using (
                    var command = new SQLiteCommand(
                        @"insert into errors (message, callstack, comment, function_name, inner_ex_message, occurred)
                                                         values (:message, :callstack, :comment, :function_name, :inner_ex_message, :occurred)",
                        conn)
                        )
                {
                    command.Parameters.Add("message", DbType.String).Value = FitStringValue(error.ErrorMessage);
                    command.Parameters.Add("callstack", DbType.String).Value = FitStringValue(error.CallStack);
                    command.Parameters.Add("comment", DbType.String).Value = FitStringValue(error.ErrorComment);
                    command.Parameters.Add("function_name", DbType.String).Value = error.FunctionName ?? string.Empty;
                    command.Parameters.Add("inner_ex_message", DbType.String).Value = FitStringValue(error.InnerExceptionMessage);
                    command.Parameters.Add("occurred", DbType.DateTime).Value = error.Occurred;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Loads one plate and its cells by id, or returns null when no row has that id. Each call
        /// also sets the shared DataFrontEnd.Method_Olig flag from the plate's method, so loading a
        /// plate changes state seen outside this class.
        /// </summary>
        private static PlateModel GetPlate(long plateId)
        {
            const string plateQuery =
                    @"select plate_id, description, changed, device_result_folder, archive_file_name, method
                           from plates 
                          where plate_id = :plate_id";
            using (var command = new SQLiteCommand(plateQuery))
            {
                command.Parameters.Add("plate_id", DbType.Int64).Value = plateId;
                using (var plateData = GetDataView(command, ConnectionToDynamicDB))
                {
                    if (plateData.Count == 0)
                        return null;
                    var plate = new PlateModel
                                    {
                                        PlateId = plateId,
                                        Description = plateData[0]["description"] as string,
                                        Method = plateData[0]["method"] as string,
                                        Changed = (DateTime)plateData[0]["changed"],
                                        DeviceResultFolder = plateData[0]["device_result_folder"] as string,
                                        ArchiveFileName = plateData[0]["archive_file_name"] as string,
                                        PlateCells = GetPlateCells(plateId).ToList()
                                    };

                    // A null method, or one shorter than three characters such as an empty string,
                    // falls back to Micro.
                    if (plate.Method == null || plate.Method.Length < 3)
                    {
                        plate.Method = "Micro";
                    }

                    // Clearing the flag first stops a plate without the marker from keeping the
                    // value set by the plate loaded before it.
                    DataFrontEnd.Method_Olig = false;

                    // The method text is checked for a Latin or a Cyrillic spelling of the marker;
                    // either one sets the flag.
                    if (plate.Method.Contains("Olig") || plate.Method.Contains("Олиг"))
                    {
                        DataFrontEnd.Method_Olig = true;
                    }

                    return plate;
                }
            }            
        }

        /// <summary>
        /// Returns null when AppSettings has no active plate id, and also when that id matches no
        /// row.
        /// </summary>
        public static PlateModel GetActivePlate()
        {            
            var activePlateId = AppSettings.ActivePlateId;
            return activePlateId.HasValue ? GetPlate(activePlateId.Value) : null;            
        }

        /// <summary>
        /// Does nothing for a null id. Cells are deleted before their plate, each statement on its
        /// own connection; the two deletes are not in one transaction.
        /// </summary>
        public static void DeletePlate(long? plateId)
        {
            if (!plateId.HasValue)
                return;

            var plateIdParam = new SQLiteParameter("plate_id", DbType.Int64) { Value = plateId.Value };
            Execute("delete from cells where plate_id = :plate_id", ConnectionToDynamicDB, plateIdParam);
            Execute("delete from plates where plate_id = :plate_id", ConnectionToDynamicDB, plateIdParam);
        }

        /// <summary>
        /// Removes the cell at the given row and column of the plate, matched by position rather
        /// than by cell id. A null plate id does nothing.
        /// </summary>
        public static void DeleteCell(long? plateId, int row, int column)
        {
            if (!plateId.HasValue)
                return;

            var plateIdParam = new SQLiteParameter("plate_id", DbType.Int64) { Value = plateId.Value };
            var rowParam = new SQLiteParameter("row", DbType.Int64) { Value = row };
            var columnParam = new SQLiteParameter("column", DbType.Int64) { Value = column };
            Execute("delete from cells where plate_id = :plate_id and row = :row and column = :column", ConnectionToDynamicDB, plateIdParam, rowParam, columnParam);
        }

        /// <summary>
        /// Reads the first row of Technical_Information and returns one column chosen by name:
        /// date_from, date_to, token, calib or lang. Any other name, including version, returns the
        /// version column, and version_date is never returned. Any exception, such as no row or a
        /// value GetString cannot return as text, gives null.
        /// </summary>
        public static string GetStringParamFromStaticDB(string field)
        {
            try
            {
                var sql = "select version, version_date, date_from, date_to, token, calib, lang from Technical_Information";

                using (var conn = ConnectionToStaticDB)
                using (var com = new SQLiteCommand(sql, conn))
                {
                    conn.Open();
                    using (var sqLiteDataReader = com.ExecuteReader())
                    {
                        int columnIndex;
                        switch (field)
                        {
                            case "date_from":
                                columnIndex = 2;
                                break;
                            case "date_to":
                                columnIndex = 3;
                                break;
                            case "token":
                                columnIndex = 4;
                                break;
                            case "calib":
                                columnIndex = 5;
                                break;
                            case "lang":
                                columnIndex = 6;
                                break;
                            default:
                                columnIndex = 0;
                                break;
                        }

                        // Only the first row is read. The result of Read is not checked, so an
                        // empty table fails in GetString and ends in the catch.
                        sqLiteDataReader.Read();
                        return sqLiteDataReader.GetString(columnIndex);
                    }
                }
                    
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the method column to plates in the dynamic database. If the statement fails, for
        /// example because the column already exists, try_to_execute swallows the error, so the
        /// call can be repeated.
        /// </summary>
        public static void d_table_update()
        {
            try_to_execute("ALTER TABLE plates ADD COLUMN method VARCHAR");
        }

        /// <summary>
        /// Runs one statement on the dynamic database and ignores any error the statement raises.
        /// Opening the connection sits outside the try, so a failure to open still propagates.
        /// </summary>
        public static void try_to_execute(string query)
        {
            using (var conn = ConnectionToDynamicDB)
            {
                conn.Open();
                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = query;
                        command.ExecuteNonQuery();
                    }
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Reads the first row of Technical_Information and returns calser or calexp by name; any
        /// other name returns calser. Any exception gives null.
        /// </summary>
        public static string GetCalibratorParamFromStaticDB(string field)
        {
            try
            {
                var sql = "select calser, calexp from Technical_Information";

                using (var conn = ConnectionToStaticDB)
                {
                    using (var com = new SQLiteCommand(sql, conn))
                    {
                        conn.Open();
                        using (var sqLiteDataReader = com.ExecuteReader())
                        {
                            int columnIndex;
                            switch (field)
                            {
                                case "calser":
                                    columnIndex = 0;
                                    break;
                                case "calexp":
                                    columnIndex = 1;
                                    break;
                                default:
                                    columnIndex = 0;
                                    break;
                            }

                            sqLiteDataReader.Read();
                            return sqLiteDataReader.GetString(columnIndex);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            } 
        }

        /// <summary>
        /// For every row of Technical_Information, writes the calexp bytes to a file named logo,
        /// then the calser text, then .bmp. The file goes in the current working directory and
        /// replaces any existing file of that name.
        /// </summary>
        public static void GetProtocolFromStaticDB()
        {
            var sql = "select calser, calexp from Technical_Information";
            var conn = ConnectionToStaticDB;
            var command = new SQLiteCommand(sql, conn);

            var bufferSize = 100;
            var buffer = new byte[bufferSize];
            long bytesRead;
            long startIndex = 0;
            var name = "";
            conn.Open();
            // SequentialAccess streams the columns, so they must be read in order: the name in
            // column 0 before the bytes in column 1.
            var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                name = reader.GetString(0);
                var stream = new FileStream($"logo{name}.bmp", FileMode.Create, FileAccess.Write);
                var writer = new BinaryWriter(stream);
                startIndex = 0;
                // GetBytes copies up to 100 bytes starting at startIndex and returns how many it
                // copied.
                bytesRead = reader.GetBytes(1, startIndex, buffer, 0, bufferSize);


                // A full chunk means more may follow. For 250 bytes the reads return 100, 100 and
                // 50: the two full chunks are written here and the 50 below. With exactly 200
                // bytes, the last call returns 0 and nothing more is written.
                while (bytesRead == bufferSize)
                {
                    writer.Write(buffer);
                    writer.Flush();
                    startIndex += bufferSize;
                    bytesRead = reader.GetBytes(1, startIndex, buffer, 0, bufferSize);
                }

                // Writes only the bytes of the final, partial chunk.
                writer.Write(buffer, 0, (int)bytesRead);
                writer.Flush();
                writer.Close();
                stream.Close();
            }
            reader.Close();
            conn.Close();
        }
    }
}
