using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using APICommon.Common;
using Mono.Data.Sqlite;
using log4net;

namespace Core
{
    /// <summary>
    /// This class represents a database connection manager class.
    /// It manages connections via a single instance of a SQLiteConnection that is shared across the entire application.
    /// This reduces the opportunity for locking :>  ^_^ 
    /// </summary>
    public class DatabaseManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Connections are kept per manager name in a static map, so every manager created with the
        /// same name shares one SqliteConnection for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, SqliteConnection> DatabaseConnections = new Dictionary<string, SqliteConnection>();

        private readonly string _managerName;
        private readonly string _dbConnectionString;
        /// <summary>
        /// Counts repair attempts over the life of this instance; it is only used in log messages.
        /// </summary>
        private int _dbFixAttemptCount ;
        private bool _fixingDatabase;

        private SqliteTransaction _activeTransaction;

        /// <summary>
        /// Static, so once any manager records corruption the flag stays set for all managers;
        /// nothing shown resets it.
        /// </summary>
        private static bool _corruptionFound;

        public SqliteConnection DatabaseConnection
        {
            // A failed open stores null, so the next access tries to connect again instead of
            // keeping a dead entry.
            get
            {
                // Add a new connection if necessary; the map is locked, as threads share it
                lock (DatabaseConnections)
                {
                    if (!DatabaseConnections.ContainsKey(_managerName) || DatabaseConnections[_managerName] == null)
                    {
                        LogWriter.Debug("Connecting to database [" + _dbConnectionString + "]");
                        DatabaseConnections[_managerName] = CreateConnection(_dbConnectionString);
                    }
                    return DatabaseConnections[_managerName];
                }
            }
        }

        public static bool CorruptionFound { get { return _corruptionFound; } }
        
        /// <summary>
        /// Whether to keep prepared statements persisted (in memory)
        /// Be good always true for managed runtime, but potentially bad for a C++ app
        /// </summary>
        private bool PersistPreparedStatements = true;
        private readonly Dictionary<string, SqliteCommand> _preparedStatements = new Dictionary<string, SqliteCommand>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inputFile"></param>
        /// <param name="managerName"></param>
        public DatabaseManager(string inputFile, string managerName)
        {
            _managerName = managerName;
            LogWriter.Debug("Instantiated manager Name[" + _managerName + "]");
            try
            {
                // BusyTimeout is 100 ms, so a locked database fails quickly rather than waiting;
                // cache=shared lets connections to the same file share one cache.
                _dbConnectionString = string.Format("URI=file:{0},Version=3,BusyTimeout=100,cache=shared", inputFile);
            }
            catch (SqliteException e)
            {
                if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                else
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating database connection"));
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating database connection"));
                throw;
            }
        }

        /// <summary>
        /// Create a database connection
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private static SqliteConnection CreateConnection(string connectionString)
        {
            try
            {
                var connection = new SqliteConnection(connectionString);
                connection.Open();
                return connection;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed connecting to database"));
            }
            return null; 
        }

        /// <summary>
        /// Disposes of the database connection (the manager class is not specific to database, so not for general use)
        /// (see disconnect..)
        /// </summary>
        private void RemoveConnection()
        {
            // Only drops the map entry; the connection object is not disposed here, so Cleanup
            // closes it first through Disconnect.
            lock (DatabaseConnections)
            {
                if (DatabaseConnections.ContainsKey(_managerName))
                {
                   DatabaseConnections.Remove(_managerName);
                }
            }
        }

        /// <summary>
        /// Disconnect from the database
        /// </summary>
        public void Disconnect()
        {
            if (DatabaseConnections.ContainsKey(_managerName) &&
                DatabaseConnections[_managerName] != null &&
                !(DatabaseConnections[_managerName].State == ConnectionState.Closed))
            {
                DatabaseConnections[_managerName].Close();
            }
        }

        /// <summary>
        /// Cleanup method to remove the current connection
        /// </summary>
        public void Cleanup()
        {
            // Order matters: closing needs the map entry, which RemoveConnection then deletes so
            // the next access opens a fresh connection. Prepared statements belong to the closed
            // connection, so they are disposed and cleared and are prepared again on the new one.
            Disconnect();
            RemoveConnection();
            lock (_preparedStatements)
            {
                foreach (var command in _preparedStatements.Values) command.Dispose();
                _preparedStatements.Clear();
            }
        }

        /// <summary>
        /// Logs a database corruption and sets a flag 
        /// </summary>
        /// <param name="e"></param>
        static void HandleCorruption(Exception e)
        {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "SQLite Database corruption found"));
            _corruptionFound = true;
        }

        /// <summary>
        /// Starts a new transaction, wraps given command in a transaction
        /// </summary>
        public bool StartTransaction()
        {
            // Only one transaction per manager instance is tracked; every later command run
            // through this manager attaches to it until commit or rollback.
            if (!DataAccessManager.IsInitialised)
            {
                LogWriter.Warn("Terminating, DataAccessManager not initialised");
                return false;
            }
            if (_activeTransaction == null)
            {
                // All database work locks on the shared connection object, so managers with the
                // same name serialise against each other.
                lock (DatabaseConnection)
                {
                    LogWriter.Info("Started Transaction");
                    _activeTransaction = DatabaseConnection.BeginTransaction();
                    return true;
                }
            }
            LogWriter.Error("Cannot start a transaction when one is already active, commit existing transactions first");
            return false;
        }

        /// <summary>
        /// Commits the current transaction
        /// </summary>
        /// <returns>true if committed, false if no transaction to commit or the commit failed</returns>
        public bool CommitTransaction()
        {
            if (_activeTransaction != null)
            {
                lock (DatabaseConnection)
                {
                    LogWriter.Info("Committed Transaction");
                    var committed = false;
                    try
                    {
                        // A failed commit is logged and false is returned.
                        _activeTransaction.Commit();
                        committed = true;
                    }
                    catch (SqliteException e)
                    {
                        if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                        else
                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed committing transaction"));
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error("Failed committing transaction: " + ErrorHandler.ExtractExceptionInfo(e));
                    }
                    // A failed commit leaves the transaction open on the connection; disposing
                    // rolls it back. Then it is cleared, so a new transaction can always be
                    // started after a commit attempt.
                    _activeTransaction.Dispose();
                    _activeTransaction = null;
                    return committed;
                }
            }

            LogWriter.Error("No active transaction to commit");
            return false;
        }

        /// <summary>
        /// Rolls back the current transaction, if any transactions are active
        /// </summary>
        /// <returns>true is rolled back, false if no transactions to roll back</returns>
        public bool RollbackTransaction()
        {
            if (_activeTransaction != null)
            {
                lock (DatabaseConnection)
                {
                    LogWriter.Info("Rolled back Transaction");
                    // An exception from Rollback leaves the transaction field set, so a later
                    // StartTransaction will refuse until a rollback or commit completes.
                    _activeTransaction.Rollback();
                    _activeTransaction = null;
                    return true;
                }
            }
            LogWriter.Error("No active transaction to rollback");
            return false;
        }

        /// <summary>
        /// Executes the given sql statement and returns the result as a DataTable
        /// NB Does not return complex types (i.e. BLOB, images etc), for that use ExecutePreparedScalar
        /// </summary>
        /// <param name="sql">the sql to execute</param>
        /// <returns>DataTable containing the results</returns>
        public DataTable GetDataTable(string sql, bool overrideInitialisationCheck = false)
        {
            LogWriter.Info(string.Format("GetDataTable[{0}][{1}]", Thread.CurrentThread.ManagedThreadId, sql));
            var dt = new DataTable();
            if (!DataAccessManager.IsInitialised && !overrideInitialisationCheck)
            {
                LogWriter.Warn("Terminating, DataAccessManager not initialised");
                return dt;
            }
            var command = new SqliteCommand();
            try
            {
                lock (DatabaseConnection)
                {
                    command = new SqliteCommand(sql, DatabaseConnection);
                    if (_activeTransaction != null)
                    {
                        command.Transaction = _activeTransaction;
                    }
                    FillDatatable(command, dt);
                }
            }
            catch (SqliteException e)
            {
                // Rethrown, so a failed query is not taken for an empty or partial result.
                if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                else
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                throw;
            } finally
            {
               // The placeholder command created before the try is replaced inside the lock, so
               // only the last created command is disposed.
               command.Dispose();
            }
            LogWriter.Info("Rows Returned[" + dt.Rows.Count + "]");
            return dt;
        }

        /// <summary>
        /// Executes the SqliteCommand and fills the given datatable with the results
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dt"></param>
        private static void FillDatatable(SqliteCommand command, DataTable dt)
        {
            SqliteDataReader rdr = null;
            try
            {
                rdr = command.ExecuteReader();
                int fCount = rdr.FieldCount;
                // Columns are built from the reader's field types and names, so column order in
                // the DataTable always matches the select list; a later index i refers to the same
                // column in both.
                for (int i = 0; i < rdr.FieldCount; i++)
                {


                    var column = new DataColumn
                    {
                        DataType = rdr.GetFieldType(i),
                        ColumnName = rdr.GetName(i)
                    };
                    dt.Columns.Add(column);
                }

                while (rdr.Read())
                {
                    DataRow row = dt.NewRow();
                    for (int i = 0; i < fCount; i++)
                    {
                        // NULL values are skipped, so those cells keep the column default (DBNull)
                        // rather than a typed zero or empty value.
                        if (!rdr.IsDBNull(i))
                        {
                            // Only the listed field types are copied; a column of any other type
                            // (for example a byte array) is left as DBNull in every row, which is
                            // why BLOB data must be read another way.
                            if (rdr.GetFieldType(i) == typeof(string))
                                row[dt.Columns[i].ColumnName] = rdr.GetString(i);
                            else if (rdr.GetFieldType(i) == typeof(Int16))
                                row[dt.Columns[i].ColumnName] = rdr.GetInt16(i);
                            else if (rdr.GetFieldType(i) == typeof(Int32))
                                row[dt.Columns[i].ColumnName] = rdr.GetInt32(i);
                            else if (rdr.GetFieldType(i) == typeof(long))
                                row[dt.Columns[i].ColumnName] = rdr.GetInt64(i);
                            else if (rdr.GetFieldType(i) == typeof(bool))
                                row[dt.Columns[i].ColumnName] = SafeCastToBoolean(rdr.GetValue(i));
                            else if (rdr.GetFieldType(i) == typeof(byte))
                                row[dt.Columns[i].ColumnName] = rdr.GetByte(i);
                            else if (rdr.GetFieldType(i) == typeof(char))
                                row[dt.Columns[i].ColumnName] = rdr.GetChar(i);
                            else if (rdr.GetFieldType(i) == typeof(DateTime))
                                row[dt.Columns[i].ColumnName] = rdr.GetDateTime(i);
                            else if (rdr.GetFieldType(i) == typeof(decimal))
                                row[dt.Columns[i].ColumnName] = rdr.GetDecimal(i);
                            else if (rdr.GetFieldType(i) == typeof(double))
                                row[dt.Columns[i].ColumnName] = rdr.GetDouble(i);
                            else if (rdr.GetFieldType(i) == typeof(float))
                                row[dt.Columns[i].ColumnName] = rdr.GetFloat(i);
                            else if (rdr.GetFieldType(i) == typeof(Guid))
                                row[dt.Columns[i].ColumnName] = rdr.GetGuid(i);
                        }
                    }

                    dt.Rows.Add(row);
                }
                // EndLoadData is called without BeginLoadData; rows were already added one by one
                // above.
                dt.EndLoadData();
                rdr.Close();
                rdr.Dispose();
            }
            catch (SqliteException e)
            {
                if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                else LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                throw;
            }
            finally
            {
                // Also closes the reader after an error, so it does not hold the connection.
                if (rdr != null) rdr.Dispose();
            }
        }
        
        /// <summary>
        /// Executes the sql command returning the number of rows effected
        /// </summary>
        /// <param name="sql"></param>
        /// <returns>the number of rows effected, or -1 if the statement failed</returns>
        public int ExecuteNonQuery(string sql, bool ignoreInitialisedState = false)
        {
            LogWriter.Info(string.Format("ExecuteNonQuery[{0}][{1}]", Thread.CurrentThread.ManagedThreadId, sql));
            if (!ignoreInitialisedState && !DataAccessManager.IsInitialised)
            {
                LogWriter.Warn(string.Format("Terminating, DataAccessManager not initialised SQL[{0}]", sql));
                return 0;
            }
            int result = 0;
            int retried = 0;
            var retry = true;
            while (retry)
            {
                if (retried > 0)
                {
                    LogWriter.Warn(string.Format("Retrying [{0}] times NonQuery [{1}]", retried, sql));
                }
                try
                {
                    retry = false;
                    lock (DatabaseConnection)
                    {
                        var command = new SqliteCommand(sql, DatabaseConnection);
                        if (_activeTransaction != null)
                        {
                            command.Transaction = _activeTransaction;
                        }
                        result = command.ExecuteNonQuery();
                        command.Dispose();
                    }
                    LogWriter.Info("Rows effected[" + result + "]");
                }
                catch (Exception e)
                {
                    // Only one repair and retry is made per call; a second failure of the same
                    // kind, or any other failure, is logged and the method returns -1, so a
                    // failure is not taken for 0 rows.
                    result = -1;
                    if (CheckExceptionForCorruptImage(e) && retried < 1)
                    {
                        LogWriter.Error(string.Format("Corrupt Database File found while performing NonQuery [{0}]", sql));
                        TryFixDatabase();
                        retried += 1;
                        retry = true;
                    } else 
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed performing NonQuery [{0}]", sql)));
                }
            }
            return result;
        }

        internal bool IsDatabaseIntegrityOk()
        {
            //Returns "ok" or a list of problems with index and table entries (issues with DB allocation)
            DataTable checkDt;
            try
            {
                checkDt = GetDataTable("pragma integrity_check", true);
            }
            catch (SqliteException)
            {
                // A file that cannot even be checked is not ok
                return false;
            }

            // A healthy database returns exactly one row with the text ok; anything else is a list
            // of problems, each logged.
            if (checkDt.Rows.Count == 1 && ((string)checkDt.Rows[0][0]).Equals("ok"))
                return true;

            foreach (DataRow row in checkDt.Rows)
                LogWriter.Error(string.Format("DB Integrity Problem: {0}", row[0]));

            return false;

        }

        /// <summary>
        /// Matches only SQLite's corruption error (database disk image is malformed), which
        /// triggers one repair and retry in the callers.
        /// </summary>
        private static bool CheckExceptionForCorruptImage(Exception exception)
        {
            var sqliteException = exception as SqliteException;

            return sqliteException != null && sqliteException.ErrorCode == SQLiteErrorCode.Corrupt;

        }

        /// <summary>
        /// Runs REINDEX through ExecuteNonQuery, so if the REINDEX itself fails in the same way it
        /// gets its own single retry before giving up.
        /// </summary>
        internal void TryFixDatabase()
        {
            if (_fixingDatabase) return;
            _fixingDatabase = true;
            _dbFixAttemptCount += 1;
            LogWriter.Warn(string.Format("Trying to fix the database Attempt[{0}]..",_dbFixAttemptCount));
            // The pause gives other users of the shared connection a moment before the rebuild is
            // attempted.
            Thread.Sleep(500);
            ExecuteNonQuery("REINDEX");
            _fixingDatabase = false;
        }

        /// <summary>
        /// Executes the prepared sql command with the given unique key returning the number of rows effected
        /// </summary>
        /// <param name="key"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public int ExecutePreparedNonQuery(string key, Dictionary<string,object> parameters)
        {
            LogWriter.Info(string.Format("ExecutePreparedNonQuery[{0}][{1}][{2}]", Thread.CurrentThread.ManagedThreadId, key, _preparedStatements.ContainsKey(key) ? _preparedStatements[key].CommandText : null));
            if (!DataAccessManager.IsInitialised)
            {
                LogWriter.Warn("Terminating, DataAccessManager not initialised");
                return 0;
            }
            int result = 0;
            try
            {
                lock (DatabaseConnection)
                {
                    LogParameters(parameters);
                    // Parameters are cleared and re-added on every call, so values never leak
                    // between calls that share the same prepared command.
                    AddParametersToCommand(key, parameters);
                    if (_activeTransaction != null)
                    {
                        LogWriter.Debug(string.Format("Using transaction [{0}]",_activeTransaction.ToString()));
                        // A prepared command keeps the last transaction assigned to it; when no
                        // transaction is active that stale reference is only warned about, not
                        // removed.
                        _preparedStatements[key].Transaction = _activeTransaction;
                    } 
                    else if (_preparedStatements[key].Transaction != null)
                    {
                        LogWriter.Warn(string.Format("No active transaction and prepared statement has transaction associated [{0}]", key));
                    }

                    if (_preparedStatements.ContainsKey(key))
                    {
                        int retried = 0;
                        var retry = true;
                        while (retry)
                        {
                            if (retried > 0)
                            {
                                LogWriter.Warn(string.Format("Retrying [{0}] times PreparedNonQuery [{1}][{2}]", retried, key, _preparedStatements[key].CommandText));
                            }
                            try
                            {
                                retry = false;
                                result = _preparedStatements[key].ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                if (CheckExceptionForCorruptImage(e) && retried < 1)
                                {
                                    LogWriter.Error(string.Format("Corrupt Database File found while executing PreparedNonQuery [{0}][{1}]", key, _preparedStatements[key].CommandText));
                                    TryFixDatabase();
                                    retried += 1;
                                    retry = true;
                                }
                                else
                                    throw;
                            }
                        }
                       
                    }
                    LogWriter.Info("Rows affected[" + result + "]");
                    return result;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed executing PreparedNonQuery[{0}]", key)));
            }

            // Any error that escapes the retry loop is logged and reported as 0 rows.
            return 0;
        }

        private static void LogParameters(Dictionary<string,object> parameters)
        {
            foreach (var key in parameters.Keys)
            {
                if (parameters[key] != null)
                 LogWriter.Debug("\t Key[" + key + "] " + StringHelper.LargeStringDebugSnippet("Value: ", parameters[key].ToString()));
                else LogWriter.Debug(string.Format("\t Key[{0}] Value[{1}]",key,parameters[key]));
            }
        }
        
        /// <summary>
        /// Executes the sql command and returns the first string value of the first row
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public string ExecuteScalar(string sql, bool ignoreInitialisedState = false)
        {
            LogWriter.Info(string.Format("ExecuteScalar[{0}][{1}]", Thread.CurrentThread.ManagedThreadId, sql));
            if (!ignoreInitialisedState && !DataAccessManager.IsInitialised)
            {
                LogWriter.Warn(string.Format("Terminating, DataAccessManager not initialised SQL[{0}]", sql));
                return "";
            }

            int retried = 0;
            bool retry = true;
            while (retry)
            {
                if (retried > 0)
                {
                    LogWriter.Warn(string.Format("Retrying [{0}] times Scalar [{1}]", retried, sql));
                }
                try
                {
                    retry = false;
                    lock (DatabaseConnection)
                    {
                        var command = new SqliteCommand(sql, DatabaseConnection);
                        if (_activeTransaction != null)
                        {
                            command.Transaction = _activeTransaction;
                        }
                        command.CommandText = sql;
                        var value = command.ExecuteScalar();
                        command.Dispose();
                        if (value != null)
                        {
                            LogWriter.Info("Result [" + value + "]");
                            return value.ToString();
                        }
                    }
                }
                catch (Exception e)
                {
                    if (CheckExceptionForCorruptImage(e) && retried < 1)
                    {
                        LogWriter.Error(string.Format("Corrupt Database File found while executing Scalar [{0}]", sql));
                        TryFixDatabase();
                        retried += 1;
                        retry = true;
                    }
                    else
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed executing Scalar [{0}]", sql)));
                }
            }
            LogWriter.Info("Result [NULL]");
            return "";
        }

        /// <summary>
        /// Unlike the prepared non-query, failures other than a single retried corruption are
        /// rethrown to the caller; an unknown key also throws.
        /// </summary>
        public string ExecutePreparedScalar(string key, Dictionary<string, object> parameters)
        {
            LogWriter.Info(string.Format("ExecutePreparedScalar[{0}][{1}][{2}]", Thread.CurrentThread.ManagedThreadId, key, _preparedStatements[key].CommandText));
            if (!DataAccessManager.IsInitialised)
            {
                LogWriter.Warn("Terminating, DataAccessManager not initialised");
                return "";
            }
            lock (DatabaseConnection)
            {
                LogParameters(parameters);
                AddParametersToCommand(key, parameters);
                if (_activeTransaction != null)
                {
                    _preparedStatements[key].Transaction = _activeTransaction;
                }
                object value = null;
                int retried = 0;
                bool retry = true;
                while (retry)
                {
                    if (retried > 0)
                    {
                        LogWriter.Warn(string.Format("Retrying [{0}] times PreparedScalar [{1}][{2}]", retried, key, _preparedStatements[key].CommandText));
                    }
                    try
                    {
                        retry = false;
                        value = _preparedStatements[key].ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        if (CheckExceptionForCorruptImage(e) && retried < 1)
                        {
                            LogWriter.Error(string.Format("Corrupt Database File found while executing PreparedScalar [{0}][{1}]", key, _preparedStatements[key].CommandText));
                            TryFixDatabase();
                            retried += 1;
                            retry = true;
                        }
                        else
                            throw;
                    }
                }
                if (value != null)
                {
                    LogWriter.Info("Result [" + value + "]");
                    return value.ToString();
                }
            }
            LogWriter.Info("Result [NULL]");
            return "";
        }

        /// <summary>
        /// Executes the given sql statement as a prepared statements
        /// </summary>
        /// <param name="key"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public bool PrepareStatement(string key, string sql)
        {
            // With persistence on, a key that was prepared once is reused and the new sql is
            // ignored, so a key must always map to the same statement text.
            if(PersistPreparedStatements && _preparedStatements.ContainsKey(key))
            {
                return true;
            }
            bool retry = false;
            int count = 0;
            while (true)
            {
                count ++;
                // Locks the dictionary for the check-and-add so two threads cannot prepare the
                // same key at once.
                lock (_preparedStatements)
                {
                    if (!_preparedStatements.ContainsKey(key))
                    {
                        retry = false;
                        try
                        {
                            SqliteCommand command;
                            lock (DatabaseConnection)
                            {
                                command = new SqliteCommand(sql, DatabaseConnection);
                                command.Prepare();
                            }
                            _preparedStatements.Add(key, command);
                            LogWriter.Debug(string.Format("Prepared statement[{0}][{1}]", key,sql));
                            return true;
                        }
                        catch (SqliteException e)
                        {
                            // A failed prepare is logged and the loop ends without retry,
                            // returning false.
                            if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                            else
                                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, String.Format("Exception has occurred within PrepareStatement([{0}][{1}]) at _preparedStatements.Add", key, sql)));
                        }
                    }
                    else
                    {
                        // Seen only when the key is present but the early return did not take it
                        // (persistence off); up to three attempts 500 ms apart are made, then
                        // false is returned.
                        LogWriter.Warn(string.Format("Prepared statement [{0}][{1}] already exists Attempt[{2}]", key, sql, count));
                        retry = true;
                    }
                }
                if (retry && count < 3)
                {
                    retry = true;
                    Thread.Sleep(500);
                }
                else
                {
                    retry = false;
                    break;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Clears prepared statements and disposes of them to free the resources used.
        /// If we are ignoring them based on the PersistPreparedStatement setting, do not clear or dispose!
        /// </summary>
        /// <param name="statementKeysToClear"></param>
        public void ClearPreparedStatements(string[] statementKeysToClear)
        {
            // While persistence is on, nothing is cleared or disposed, so statements live as long
            // as the manager.
            if (PersistPreparedStatements)
                return;
            foreach (string stmtKey in statementKeysToClear)
            {
                lock (_preparedStatements)
                {
                    if (_preparedStatements.ContainsKey(stmtKey))
                    {
                        _preparedStatements[stmtKey].Dispose();
                        _preparedStatements.Remove(stmtKey);
                        LogWriter.Info("Cleared prepared statement [" + stmtKey + "]");
                    }
                    else
                    {
                        LogWriter.Warn("Cannot clear prepared statement [" + stmtKey + "] as it doesn't exist");
                    }
                }
            }
        }
        
        /// <summary>
        /// Adds the parameters to a prepared statement, converting them to database values
        /// </summary> 
        /// <param name="key"></param>
        /// <param name="parameters"></param>
        private void AddParametersToCommand(string key, Dictionary<string, object> parameters)
        {
            _preparedStatements[key].Parameters.Clear();
            foreach (var entry in parameters)
            {
                // Keys are given without the @ prefix, which is added here; a key {"id", 5} binds
                // to @id in the statement.
                _preparedStatements[key].Parameters.AddWithValue("@" + entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Deletes a row from the given table, using the where clause provided
        /// </summary>
        /// <param name="tableName">Table to delete from</param>
        /// <param name="where">Where clause</param>
        /// <returns>true on successful deletion, false otherwise</returns>
        public bool Delete(string tableName, string @where)
        {
            LogWriter.Info("Delete[" + tableName + "][" + @where + "]");
            if (!DataAccessManager.IsInitialised)
            {
                LogWriter.Warn("Terminating, DataAccessManager not initialised");
                return false;
            }

            bool success = true;
            try
            {
                // ExecuteNonQuery logs its own failures and does not throw them; it returns -1.
                success = ExecuteNonQuery(string.Format("delete from {0} where {1};", tableName, @where)) >= 0;
            }
            catch (SqliteException e)
            {
                if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                else
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                success = false;
            }
            catch (Exception e)
            {
                LogWriter.Error(e.Message);
                success = false;
            }
            LogWriter.Info("Result [" + success + "]");
            return success;
        }

        /// <summary>
        /// Clears all records from all tables
        /// </summary>
        /// <returns>true if succesful, false otherwise</returns>
        public bool ClearDb()
        {
            LogWriter.Info("ClearDB");
            if (!DataAccessManager.IsInitialised)
            {
                LogWriter.Warn("Terminating, DataAccessManager not initialised");
                return false;
            }

            try
            {
                // Table names come from SQLITE_MASTER in name order; each is cleared through
                // ClearTable, whose errors are logged rather than stopping the loop, and make the
                // result false.
                var cleared = true;
                foreach (DataRow row in GetDataTable("select NAME from SQLITE_MASTER where type='table' order by NAME;").Rows)
                {
                    cleared &= ClearTable(row["NAME"].ToString());
                }
                return cleared;
            }
            catch (SqliteException e)
            {
                if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                else
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes all rows from the given table
        /// </summary>
        /// <param name="table">table to have all rows deleted</param>
        /// <returns>true is succesful, false otherwise</returns>
        public bool ClearTable(string table)
        {
            LogWriter.Info("ClearTable[" + table + "]");
            if (!DataAccessManager.IsInitialised)
            {
                LogWriter.Warn("Terminating, DataAccessManager not initialised");
                return false;
            }

            try
            {
                // As with Delete, failures inside ExecuteNonQuery are logged there and give -1.
                return ExecuteNonQuery(string.Format("delete from {0};", table)) >= 0;
            }
            catch (SqliteException e)
            {
                if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt)) HandleCorruption(e);
                else
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a list of string within quotes to be used in a huge IN clause e.g. '1','2','3'..n
        /// </summary>
        /// <param name="stringList"></param>
        /// <returns></returns>
        public static string BuildStringListForDb(string[] stringList)
        {
            string returnString = "";
            for (int i = 0; i < stringList.Length; i++)
            {
                if (i > 0) returnString += ",";
                returnString += "'" + EscapeStringForDb(stringList[i]) + "'";
            }
            return returnString;
        }

        /// <summary>
        /// Builds a list of string within quotes (from enum list) to be used in a huge IN clause e.g. '1','2','3'..n
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static string BuildStringListForDb(List<Enum> list)
        {
            return BuildStringListForDb(list.Select(s => s.ToString()).ToArray());
        }

        /// <summary>
        /// Escapes single quotes from a string
        /// </summary>
        /// <param name="stringToEscape"></param>
        /// <returns></returns>
        public static string EscapeStringForDb(string stringToEscape)
        {
            // Doubling the quote is SQLite's escape inside a string literal: O'Brien becomes
            // O''Brien. A null input throws.
            return stringToEscape.Replace("'", "''");
        }

        /// <summary>
        /// Returns the datetime in a string format suitable for a sqlite timestamp datatype
        /// </summary>
        /// <param name="dateTimeToConvert"></param>
        /// <returns></returns>
        public static string DateTimeToStringForDB(DateTime dateTimeToConvert)
        {
            // The quoted separators keep the output independent of culture, for example 2020-01-02
            // 13:04:05; milliseconds are dropped.
            return dateTimeToConvert.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
        }

        /// <summary>
        /// Returns the next available Id to be associated with a new table row.
        /// If it can find a 'hole' it will be used, if not a new max Id+1 will be used
        /// </summary>
        /// <param name="table">table the Id will be associated with</param>
        /// <param name="column">Id column in the table column</param>
        /// <returns>Int Id</returns>
        public int GetNextId(string table, string column)
        {
            // Selects the min - 1 id that doesnt already exist
            string minString = ExecuteScalar("select min(" + column + ")-1 from " + table + " where (" + column + "-1) not in (select " + column + " from " + table + ") and " + column + " > 0;");
            if (minString != null && !minString.Equals(""))
            {
                return int.Parse(minString,CultureInfo.InvariantCulture);
            }
            // If there are no holes use the max+1 Id
            string maxString = ExecuteScalar("select max(" + column + ")+1 from " + table + ";");
            // With no gap, uses max+1, e.g. ids 0,1,2 give 3. An empty table makes max null, which
            // ExecuteScalar returns as an empty string, so 0 is returned.
            if (maxString != null && !maxString.Equals(""))
            {
                return int.Parse(maxString,CultureInfo.InvariantCulture);
            }
            // Its the first id in an empty table
            return 0; 
        }

        /// <summary>
        /// Safely casts a database REAL type to an integer.
        /// Supports real to int better than Convert.ToInt32 does
        /// </summary>
        /// <param name="objectToCast"></param>
        /// <returns></returns>
        public static int SafeCastToInt(object objectToCast)
        {
            if (objectToCast != null && !(objectToCast is DBNull))
            {
                return Convert.ToInt32(objectToCast);
            }
            return 0;
        }

        /// <summary>
        /// Safely casts a database CHAR type to a string.
        /// Saves litterring with DBNull checks everywhere in code
        /// </summary>
        /// <param name="objectToCast"></param>
        /// <returns></returns>
        public static string SafeCastToString(object objectToCast)
        {
            // Any non-string value throws InvalidCastException; null and DBNull give null.
            if (objectToCast != null && !(objectToCast is DBNull))
            {
                return (string)objectToCast;
            }
            return null;
        }

        /// <summary>
        /// Safely casts a database TIMESTAMP to a datetime
        /// </summary>
        /// <param name="objectToCast"></param>
        /// <returns></returns>
        public static DateTime SafeCastToDateTime(object objectToCast)
        {
            if (objectToCast != null && !(objectToCast is DBNull))
            {
                // Only an actual DateTime value is accepted; a stored text timestamp throws
                // InvalidCastException. Null and DBNull give DateTime.MinValue.
                return (DateTime)objectToCast;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Safely casts an object to a bool
        /// </summary>
        /// <param name="objectToCast"></param>
        /// <returns></returns>
        public static bool SafeCastToBoolean(object objectToCast)
        {
            if (objectToCast != null && !(objectToCast is DBNull))
            {
                var str = objectToCast.ToString();
                if (objectToCast is bool) return (bool) objectToCast;
                // Integers are true only when positive, so -1 gives false; strings must be true or
                // false in any case or Boolean.Parse throws. Any other type gives false.
                if (objectToCast is long)
                {
                    if ((long) objectToCast > 0) return true;
                    return false;
                }
                if (objectToCast is string)
                {
                    return Boolean.Parse(str);
                }
            }
            return false;
        }


    }
}
