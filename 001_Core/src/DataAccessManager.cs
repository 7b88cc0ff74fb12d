/*
 * Stores and loads an app's local data in one SQLite file through a DatabaseManager: two track
 * lists (Playlist and Shortlist), a track history split into a title table and a per-artist table,
 * a queue of tracked actions whose payloads are XML chosen by action code, and named XML documents
 * in an ApplicationSettings table. The constructor checks integrity and creates any missing
 * tables. Most operations register a statement under a name, execute it with a name-to-value
 * dictionary and then clear it. Multi-row writes wrap this in a transaction, and settings saves
 * delete the group row before inserting it. Bulk loads and history walks report through events and
 * throw SyncException when a background stop is pending during a sync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

using Mono.Data.Sqlite;

using APICommon;
using APICommon.Common;
using APICommon.ActionTracking;
using APICommon.InAppMessaging;
using APICommon.TrackDatasourceConfig;

using Core.SyncLogic;

using log4net;

using Newtonsoft.Json;

using Action = APICommon.ActionTracking.Action;

namespace Core
{
	/// <summary>
	/// Owns one DatabaseManager for a single database file and sends its reads and writes through
	/// it. Prepared statements live in the manager under string names between prepare and clear, so
	/// a name must not be reused by two operations that are in flight at the same time.
	/// </summary>
	public class DataAccessManager
	{
		/// <summary>
		/// One logger shared by all instances, named after this class through reflection on the
		/// current method.
		/// </summary>
		private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Not readonly because ResetToNewDatabase swaps in a new manager for the same path; any
		/// reference handed out earlier by GetDatabaseManager keeps pointing at the old one.
		/// </summary>
		private DatabaseManager _databaseManager;
		/// <summary>
		/// The path given to the constructor; kept so a reset can rename the file and open a fresh
		/// database at the same path.
		/// </summary>
		private readonly string _databaseFile;

		/// <summary>
		/// Playlist schema. UNIQUE (Title, Artist) makes a second insert of the same pair fail.
		/// DateTimeAdded is filled with DateTime.Now.Ticks by the insert methods here, which is why
		/// it is an INTEGER and not a date. The other schemas are inline in InitialiseDataStore.
		/// </summary>
		public const string CreatePlaylistTableSql = "CREATE TABLE [Playlist] ([ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL,[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL,[Genres] TEXT NULL,[ReleaseDate] DATE  NULL,[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL,[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));";
		/// <summary>
		/// Same column set as Playlist. AddTrackToList and AddTracksToList build one insert from
		/// the table name for either list, so the two schemas must keep identical columns.
		/// </summary>
		public const string CreateShortlistTableSql = "CREATE TABLE [Shortlist] ([ID] INTEGER  NOT NULL PRIMARY KEY,[Title] VARCHAR(255)  NOT NULL,[Artist] VARCHAR(255)  NOT NULL,[Remixer] VARCHAR(255)  NULL,[PublishingLabel] VARCHAR(255)  NULL,[Genres] TEXT NULL,[ReleaseDate] DATE  NULL,[PreviewURL] VARCHAR(255)  NULL,[PreloadedPreviewURL] VARCHAR(255)  NULL,[CoverURL] VARCHAR(255)  NULL,[Listened] BOOLEAN  NULL,[Prices] TEXT NULL,[Sources] TEXT NULL,[DateTimeAdded] INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));";

		/// <summary>
		/// Static, so it is shared by every instance: it becomes true once any instance finishes
		/// InitialiseDataStore and is never set back to false here, even when a later instance
		/// fails its integrity check.
		/// </summary>
		internal static bool IsInitialised { get; private set; }

		private bool _databaseWasReset;
		/// <summary>
		/// Set to true by ResetToNewDatabase and never cleared, so it reports whether this instance
		/// has reset at any point.
		/// </summary>
		public bool DatabaseWasReset
		{
			get
			{
				return _databaseWasReset;
			}
		}

		private string _databaseResetPath = string.Empty;
		/// <summary>
		/// Empty until a reset; after that, the timestamped path that the old database file was
		/// moved to.
		/// </summary>
		public string DatabaseResetPath
		{
			get
			{
				return _databaseResetPath;
			}
		}

	    /// <summary>
	    /// Re-read from the stored schema on each access and not cached; see GetActionCodeLength.
	    /// </summary>
	    public int ActionCodeLength
	    {
            get { return GetActionCodeLength(); }
	    }

	    /// <summary>
	    /// Opens the database and creates any missing tables straight away. If the integrity check
	    /// fails, the manager is disconnected and no tables are created, but the object is still
	    /// constructed. The label passed with the path combines a fixed prefix with the path
	    /// itself.
	    /// </summary>
	    public DataAccessManager(string dbPath)
		{
			LogWriter.Debug("Setting up database manager");
			_databaseFile = dbPath;
			_databaseManager = new DatabaseManager(dbPath, "DataAccessManager" + dbPath);
			InitialiseDataStore();
		}

	    /// <summary>
	    /// Reads the CREATE statement that SQLite keeps for ActionTracking in sqlite_master and
	    /// extracts the length from "ActionCode VARCHAR(n)". For the schema created in
	    /// InitialiseDataStore this gives 20. If the captured text does not parse as an integer,
	    /// TryParse leaves len at 0, so 0 means the length could not be read.
	    /// </summary>
	    private int GetActionCodeLength()
	    {
	        var sql = _databaseManager.ExecuteScalar("select sql from sqlite_master where name = 'ActionTracking' and type='table'");
	        // The lazy group stops at the first closing parenthesis, so "ActionCode VARCHAR(20),
	        // Status VARCHAR(20)" yields "20" and not "20), Status VARCHAR(20".
	        var lengthStr = StringHelper.ExtractFromStringUsingRegex(sql, @"ActionCode VARCHAR\((.*?)\)");
            int len;
            int.TryParse(lengthStr, out len);
	        return len;
	    }

	    /// <summary>
	    /// Cleanup runs before the move so that the old manager lets go of the file first. The move
	    /// then frees the original path, and a new manager there gets an empty file in which
	    /// InitialiseDataStore creates all the tables.
	    /// </summary>
	    internal void ResetToNewDatabase()
		{
			_databaseWasReset = true;
			_databaseManager.Cleanup();
			_databaseManager = null;

			// The new name is the original path with a timestamp added by StringHelper;
			// DatabaseResetPath exposes it so the old data can still be found.
			_databaseResetPath = StringHelper.AppendTimeStampToFileName(_databaseFile);
			// File.Move throws if a file already exists at the target, and in that case the reset
			// stops before a new manager is created.
			System.IO.File.Move(_databaseFile, _databaseResetPath);

			// A fixed label, unlike the constructor's path-based one; the original path is reused.
			_databaseManager = new DatabaseManager(_databaseFile, "DataAccessManagerReset");
			InitialiseDataStore();
		}

		/// <summary>
		/// Looks up the XML stored under "TDSConfig_" + name in ApplicationSettings and
		/// deserializes it; for example, name "Foo" reads group "TDSConfig_Foo". Returns null when
		/// the row is missing or empty and also when deserialization throws, so only the log tells
		/// a missing config from an unreadable one.
		/// </summary>
		internal TrackDatasourceConfig LoadTrackDatasourceConfig(string name)
		{
			LogWriter.Debug("Loading TrackDatasourceConfig Name[" + name + "]");
			
			var configkey = TrackDataSourceConfigKeyPrefix + name;
			const string loadStmtName = "LoadTrackDatasourceConfig";
			// Prepared on each call and removed in the finally block, so a failing query still
			// leaves nothing registered under this name.
			_databaseManager.PrepareStatement(loadStmtName, "select SettingsForGroup from ApplicationSettings where SettingsGroupName = @SETTINGSGROUP;");
			string configData;
			try
			{
				var loadParameters = new Dictionary<string, object>
				{
					{"SETTINGSGROUP", configkey}
				};
				configData = _databaseManager.ExecutePreparedScalar(loadStmtName, loadParameters);
			}
			finally
			{
				_databaseManager.ClearPreparedStatements(new[] { loadStmtName });
			}

			TrackDatasourceConfig config;
			if (!string.IsNullOrEmpty(configData))
			{
				LogWriter.Debug("TrackDatasourceConfig are present in data store");

				try
				{
					config = SerializerHelper.DeserializeFromXml<TrackDatasourceConfig>(configData);
				}
				catch (Exception e)
				{
					LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed loading trackdatasource config [{0}]", name)));
					config = null;
				}
			}
			else
			{
				LogWriter.Debug("No TrackDatasourceConfig present in data store");
				return null;
			}

			return config;
		}

		/// <summary>
		/// Replaces the stored config for config.Name: inside one transaction it deletes the group
		/// row and then inserts it again, because SettingsGroupName is the primary key and a plain
		/// insert over an existing row would fail. If serialization yields null or an empty string,
		/// only an error is logged and nothing changes.
		/// </summary>
		internal void SaveTrackDatasourceConfig(TrackDatasourceConfig config)
		{
			LogWriter.Debug("Saving TrackDatasourceConfig Name[" + config.Name + "]");
			
			var configString = SerializerHelper.SerializeToXml(config);
			
			if (!string.IsNullOrEmpty(configString))
			{
				LogWriter.Debug("Storing TrackDatasourceConfig in data store");

				var configkey = TrackDataSourceConfigKeyPrefix + config.Name;
				_databaseManager.StartTransaction();
				
				// delete
				var deleteStmtName = string.Format("DeleteTrackDatasourceConfig{0}", configkey);
				_databaseManager.PrepareStatement(deleteStmtName, "delete from ApplicationSettings where SettingsGroupName = @SETTINGSGROUP;");
				var deleteParameters = new Dictionary<string, object>
				{
					{"SETTINGSGROUP", configkey}
				};
				_databaseManager.ExecutePreparedNonQuery(deleteStmtName, deleteParameters);
				
				// insert
				var stmtName = string.Format("InsertTrackDatasourceConfig{0}", configkey);
				// The split "@" + "SETTINGSVALUE" simply forms the @SETTINGSVALUE parameter name.
				_databaseManager.PrepareStatement(stmtName, "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values (@SETTINGSGROUP, @" + "SETTINGSVALUE);");
				var parameters = new Dictionary<string, object>
				{
					{"SETTINGSGROUP", configkey},
					{"SETTINGSVALUE", configString}
				};
				_databaseManager.ExecutePreparedNonQuery(stmtName, parameters);

				_databaseManager.CommitTransaction();
				_databaseManager.ClearPreparedStatements(new[] { deleteStmtName, stmtName });
				return;
			}
      
			LogWriter.Error("Failed serializing TrackDatasourceConfig object, cannot save them to data store");
		}




		/// <summary>
		/// Populates the history with the oldest track in the 
		/// database
		/// </summary>
		/// <returns></returns>
		public TrackHistoryItem GetOldestHistoryTrack()
		{
			// Takes the history row with the lowest ID (limit 1), so the loop below runs at most
			// once and the method returns null on an empty history. A second query then fetches
			// that row's artists by its numeric ID.
			LogWriter.Debug("Fetching oldest item from history..");
			TrackHistoryItem track = null;
			DataTable historyTracksTable = _databaseManager.GetDataTable("select id, title, dateadded from trackhistory order by id asc limit 1");
			
			LogWriter.Debug("Rows to load [" + historyTracksTable.Rows.Count + "]");
			foreach (DataRow row in historyTracksTable.Rows)
			{
				// Convert.ToDateTime parses the DateAdded text written through
				// DateTimeToStringForDB. A NULL there makes it throw, and nothing in this method
				// catches that.
				track = new TrackHistoryItem(
						Convert.ToInt64(row["ID"]),
						DatabaseManager.SafeCastToString(row["Title"]),
						Convert.ToDateTime(row["DateAdded"])
					);

				DataTable trackArtistsTable = _databaseManager.GetDataTable("select Artist from trackhistoryartists where id = " + track.Id);
				LogWriter.Debug("Rows to load [" + trackArtistsTable.Rows.Count + "]");
				foreach (DataRow artistRow in trackArtistsTable.Rows)
				{
					track.Artists.Add(DatabaseManager.SafeCastToString(artistRow["Artist"]));
				}
			}			
			return track;
		}

		/// <summary>
		/// Returns the current manager. After a ResetToNewDatabase, a reference taken earlier still
		/// points at the cleaned-up instance.
		/// </summary>
		public DatabaseManager GetDatabaseManager()
		{
			return _databaseManager;
		}

		/// <summary>
		/// Sets up the database
		/// </summary>
		private void InitialiseDataStore()
		{
			// Runs the integrity check first. Then, for each table, it asks sqlite_master for the
			// name and creates the table only when the lookup comes back as an empty string, so
			// repeated calls leave existing tables and their rows alone. An existing table is
			// never altered to match the SQL here.
			LogWriter.Debug("Initialising DataStore");

			// On failure the manager is disconnected and IsInitialised is not set by this call;
			// every later call on this instance goes to a disconnected manager.
			if (!_databaseManager.IsDatabaseIntegrityOk())
			{
				LogWriter.Error("Database integrity check failed, cancelling datastore initialisation");
				_databaseManager.Disconnect();
				return;	
			}

			// History
			if (_databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='TrackHistory';", true).Equals(""))
			{
				LogWriter.Debug("Creating TrackHistory store..");
				// TrackHistory.ID is an INTEGER PRIMARY KEY, so an insert that leaves out ID gets
				// the next rowid. TrackHistoryArtists has no key and holds one row per artist that
				// shares that ID.
				LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE TrackHistory (ID INTEGER NOT NULL, Title TEXT NOT NULL, DateAdded VARCHAR(23), PRIMARY KEY (ID), UNIQUE (ID));", true) + "]");
				LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE TrackHistoryArtists (ID INTEGER NOT NULL, Artist TEXT NOT NULL);", true) + "]");
			}
			else
			{
				LogWriter.Debug("TrackHistory table present");
			}

			// Playlist
			if (_databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='Playlist';", true).Equals(""))
			{
				LogWriter.Debug("Creating Playlist store..");
				LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery(CreatePlaylistTableSql, true) + "]");
			}
			else
			{
				LogWriter.Debug("Playlist table present");
			}

			// Shortlist
			if (_databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='Shortlist';", true).Equals(""))
			{
				LogWriter.Debug("Creating Shortlist store..");
				LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery(CreateShortlistTableSql, true) + "]");
			}
			else
			{
				LogWriter.Debug("Shortlist table present");
			}

			// ApplicationSettings
			if (_databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='ApplicationSettings';", true).Equals(""))
			{
				LogWriter.Debug("Creating ApplicationSettings store..");
				// One row per named group with SettingsGroupName as primary key, which is why
				// every save in this class deletes the group before inserting it.
				LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE [ApplicationSettings] ([SettingsGroupName] VARCHAR(50) NOT NULL PRIMARY KEY,[SettingsForGroup] TEXT NOT NULL)", true) + "]");
			}
			else
			{
				LogWriter.Debug("ApplicationSettings table present");
			}

			if (_databaseManager.ExecuteScalar("SELECT name FROM sqlite_master WHERE type='table' AND name='ActionTracking';", true).Equals(""))
			{
				LogWriter.Debug("Creating ActionTracking store..");
				// GetActionCodeLength reads the 20 from this statement. SQLite does not enforce
				// VARCHAR lengths, so longer codes are still stored.
				LogWriter.Debug("[" + _databaseManager.ExecuteNonQuery("CREATE TABLE ActionTracking (ID INTEGER NOT NULL, ActionDate DATE, ActionCode VARCHAR(20), Status VARCHAR(20), Data TEXT, PRIMARY KEY (ID), UNIQUE (ID));", true) + "]");
			}
			else
			{
				LogWriter.Debug("TrackHistory table present");
			}

			IsInitialised = true;
		}

		/// <summary>
		/// Registers a track action to be performed by TH4. Used for actions performed in the mobile app
		/// that we want it to act upon when checking for notifications.
		/// </summary>
		/// <param name="actionToSave">The action - called as actionID in SQL</param>
		/// <param name="isRetry">Has this save been retried - when a tailed attempt to save is made</param>
		/// <returns>The ID of the record just saved</returns>
		public int SaveAction(Action actionToSave, bool isRetry = false)
		{
            // Serializes the payload to XML using a cast chosen by the action code, inserts one
            // row and returns its rowid, or -1 when no row was inserted or the insert threw. On a
            // first failure it asks the manager to repair the database and then calls itself once
            // with isRetry set, so the recursion goes at most one level deep. An unlisted code
            // throws before any insert.
            LogWriter.Debug("Saving action " +
                                "Code[" + actionToSave.Code + "] " +
                                "Date[" + actionToSave.Date + "] " +
                                "Status[" + actionToSave.Status + "]" +
                                "");

			var outInsertedId = 0;
			_databaseManager.PrepareStatement("SaveAction", "insert into ActionTracking (ActionDate, ActionCode, Status, Data) values (@ActionDate, @ActionCode, @Status, @Data);");

			string actionDataString = null;
			// Each case casts Data with 'as', so a payload of the wrong type becomes null before
			// serialization instead of throwing InvalidCastException. Every code here needs a case
			// in CastActionDataFromDatabase that reads back the same type, or the stored row
			// cannot be loaded again.
			switch (actionToSave.Code)
			{
                case ActionCode.ActionAddToShortlist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DLL_Track);
					break;
				case ActionCode.ActionAddToTrackhunterCart:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<DLL_Track>);
					break;
				case ActionCode.ActionAddToStoreCart:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as AddToStoreCartData);
					break;
			    case ActionCode.ActionMarkInAppMessageRead:
			        actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as InAppMessageRead);
                    break;
                case ActionCode.ActionCustomEvent:
                    actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as string);
			        break;
				case ActionCode.ActionSyncAddMultipleToPlaylist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<DLL_Track>);
					break;
				case ActionCode.ActionSyncUpdateFilters:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<SyncUpdateFiltersAction>);
					break;
				case ActionCode.ActionSyncUpdateMultipleToShortlist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<DLL_Track>);
					break;
				case ActionCode.ActionSyncAddToShortlist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DLL_Track);
					break;
				case ActionCode.ActionSyncRemoveFromPlaylist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DLL_Track);
					break;
				case ActionCode.ActionSyncRemoveMultipleFromPlaylist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<DLL_Track>);
					break;
				case ActionCode.ActionSyncRemoveFromShortlist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DLL_Track);
					break;
				case ActionCode.ActionSyncRemoveMultipleFromShortlist:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<DLL_Track>);
					break;
				case ActionCode.ActionSyncMarkListened:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DLL_Track);
					break;
				case ActionCode.ActionSyncMarkManyListened:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<DLL_Track>);
					break;
				case ActionCode.ActionSyncMarkNotListened:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DLL_Track);
					break;
				case ActionCode.ActionSyncChangeSources:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DatasourceUserSettings);
					break;
				case ActionCode.ActionSyncAddHistory:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as List<TrackHistoryItem>);
					break;
				case ActionCode.ActionSyncCustomEvent:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as string);
					break;
				case ActionCode.ActionSyncLastFetchTimesChanged:
					actionDataString = SerializerHelper.SerializeToXml(actionToSave.Data as DatasourceFetchData);
					break;
				default:
					throw new Exception("Bad ActionCode[" + actionToSave.Code + "] on Save");
			}

            // Checked first so the snippet string is not built when debug logging is off.
            if (LogWriter.IsDebugEnabled)
            {
                LogWriter.Debug(StringHelper.LargeStringDebugSnippet("SerializedData", actionDataString));
            }
			

			var saveFailed = false;
			// Declared outside the try so the catch block can log the values that were sent.
			var parameters = new Dictionary<string, object>();
			try
			{
				parameters = new Dictionary<string, object>
					{
						{"ActionDate", DatabaseManager.DateTimeToStringForDB(actionToSave.Date)},
						{"ActionCode", actionToSave.Code.ToString()},
						{"Status", actionToSave.Status.ToString()},
						{"Data", actionDataString}
					};

				if (_databaseManager.ExecutePreparedNonQuery("SaveAction", parameters) > 0)
				{
					LogWriter.Debug("Action saved getting inserted ID");
					// last_insert_rowid() belongs to the connection, so it has to be read on the
					// same manager right after the insert. The text result is parsed with the
					// invariant culture.
					outInsertedId = Int32.Parse(_databaseManager.ExecuteScalar("select last_insert_rowid()"), CultureInfo.InvariantCulture);
				}
				else
				{
					outInsertedId = -1;
				}

				LogWriter.Debug("Inserted ID was [" + outInsertedId + "]");
				
			}
			catch (Exception se)
			{
				LogWriter.Error(
					APICommon.Common.ErrorHandler.ExtractExceptionInfo(
						se,
						"Failed saving action" +
						" Date[" + parameters["ActionDate"] + "]" +
						" Code[" + parameters["ActionCode"] + "]" +
						" Status[" + parameters["Status"] + "]" +
						" Data[" + parameters["Data"] + "]" +
						""
					)
				);
				outInsertedId = -1;
				saveFailed = true;

				// The repair is attempted only on the first failure; the retry below reuses the
				// same action object.
				if (!isRetry)
				{
					_databaseManager.TryFixDatabase();
				}
			}
			finally
			{
				// Cleared in finally so the retry can register "SaveAction" again under the same
				// name.
				_databaseManager.ClearPreparedStatements(new[] { "SaveAction" });
			}
			
			if (saveFailed && !isRetry)
			{
				return SaveAction(actionToSave, true);
			}
			else
			{
				return outInsertedId;
			}
		}

		/// <summary>
		/// Fetches a list of Actions from our action tracking table of a specific type and in a specific status
		/// </summary>
		/// <param name="code">The code representing the type to fetch</param>
		/// <param name="status"></param>
		/// <returns></returns>
		public List<Action> GetActions(ActionCode code, ActionStatus status)
		{
			// Selects the rows that match one code and one status, in no particular order, and
			// rebuilds each one through CastActionDataFromDatabase. Enum values go into the SQL as
			// their ToString names, the form SaveAction stores. A row whose payload fails to
			// rebuild is logged and marked ActivelyConsumed, so later fetches for an active status
			// skip it and CleanDeadActions deletes it.
			LogWriter.Debug("Loading Actions with Code[" + code + "]");
			var outList = new List<Action>();
			var loadActionsSql = "select * from ActionTracking " +
									"where ActionCode = '" + code + "' " +
									"and Status = '" + status.ToString() + "'"
				;

			LogWriter.Debug("Loading actions using SQL[" + loadActionsSql + "]..");
			var dbResults = _databaseManager.GetDataTable(loadActionsSql);
			LogWriter.Debug("Rows to load [" + dbResults.Rows.Count + "]");
			foreach (DataRow row in dbResults.Rows)
			{
				var id = Convert.ToInt64(row["ID"]);
				// The cast sits outside the try, so an ActionDate value that is not a DateTime
				// ends the whole fetch instead of just this row.
				var actionDate = (DateTime)row["ActionDate"];
				var actionStatus = (ActionStatus)Enum.Parse(typeof(ActionStatus), DatabaseManager.SafeCastToString(row["Status"]));

				try
				{
					// The code passed in chooses the payload type; the where clause guarantees it
					// equals the stored code.
					var action = CastActionDataFromDatabase(code, row["Data"], id, actionDate, actionStatus);
					LogWriter.Debug("Loaded action [" + action.ID + "][" + action.Code + "]");
					outList.Add(action);
				}
				catch(Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed casting action data from database"));
					MarkActionsConsumed(new List<long> { id }); // clear out the erronous data				
				}
			}

			return outList;
		}

		/// <summary>
		/// Fetches a list of Actions from our action tracking table of a specific type and in a specific status
		/// </summary>
		/// <param name="codes">The codes representing the types to fetch</param>
		/// <param name="status"></param>
		/// <param name="numberToFetch">Number of records to return - used to throttle fetching large amounts of data</param>
		/// <returns></returns>
		public List<Action> GetActions(List<ActionCode> codes, ActionStatus status, int numberToFetch)
		{
			// ToString gives the enum member names, which match what SaveAction wrote to the
			// ActionCode column.
			var codeStrings = (from s in codes select s.ToString()).ToArray();

			LogWriter.Debug("Loading Actions with Codes[" + StringHelper.StringArrayToString(codeStrings, ",") + "]");
			var outList = new List<Action>();
			// Like the single-code overload, but with an IN list and ordering by oldest ActionDate
			// first. For codes {A, B}, pending status and a limit of 10, the query ends "in (...)
			// and Status = '...' order by ActionDate asc limit 10".
			var loadActionsSql = "select * from ActionTracking " +
									"where ActionCode in (" + DatabaseManager.BuildStringListForDb(codeStrings) + ") " +
									"and Status = '" + status + "' " +
                                    "order by ActionDate asc"
				;

			// A numberToFetch of zero or less adds no limit and returns every matching row.
			if (numberToFetch > 0)
			{
				loadActionsSql += " limit " + numberToFetch;
			}

			LogWriter.Debug("Loading actions using SQL[" + loadActionsSql + "]..");
			var dbResults = _databaseManager.GetDataTable(loadActionsSql);
			LogWriter.Debug("Rows to load [" + dbResults.Rows.Count + "]");
			foreach (DataRow row in dbResults.Rows)
			{	
				var id = Convert.ToInt64(row["ID"]);
				var actionDate = (DateTime)row["ActionDate"];
				var actionStatus = (ActionStatus)Enum.Parse(typeof(ActionStatus), DatabaseManager.SafeCastToString(row["Status"]));
				// The stored code is parsed back here because a row can hold any of the requested
				// codes. Enum.Parse sits outside the try, so a name that is not an ActionCode
				// member ends the call instead of getting the row marked consumed.
				var actionCode = (ActionCode)Enum.Parse(typeof(ActionCode), DatabaseManager.SafeCastToString(row["ActionCode"]));

				try
				{
					LogWriter.Debug("Loading action ID[" + id + "] Date[" + actionDate + "] Status[" + actionStatus + "] Code[" + actionCode + "]");
				    Action action = CastActionDataFromDatabase(actionCode, row["Data"], id, actionDate, actionStatus);
					LogWriter.Debug("Loaded action [" + action.ID + "][" + action.Code + "]");
					outList.Add(action);
				}
				catch (Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed casting action data from database"));
					MarkActionsConsumed(new List<long> { id }); // clear out the erronous data				
				}
			}

			return outList;
		}

		/// <summary>
		/// Builds the Action object of the given code from its serialized data
		/// </summary>
		/// <param name="data"></param>
		/// <param name="actionCode"></param>
		/// <param name="actionStatus"></param>
		/// <param name="id"></param>
		/// <param name="actionDate"></param>
		/// <returns></returns>
		private static Action CastActionDataFromDatabase(ActionCode actionCode, Object data, long id, DateTime actionDate, ActionStatus actionStatus)
		{
		    // Reverses SaveAction's switch: each code names the type its XML was written as and
		    // the Action subclass to build from it. Any deserialization or enum parse failure is
		    // logged together with a snippet of the data and then rethrown, so the caller decides
		    // what happens to the row; both GetActions overloads mark it consumed.
		    string strData = DatabaseManager.SafeCastToString(data);
            if(LogWriter.IsDebugEnabled)
            {
                LogWriter.Debug("Casting data into Action object for code [" + actionCode + "] " + StringHelper.LargeStringDebugSnippet("ActionData", strData));
            }
			
			try
			{
				switch (actionCode)
				{
					case ActionCode.ActionAddToShortlist:
						var dllTrack = SerializerHelper.DeserializeFromXml<DLL_Track>(strData);
						return new ActionAddToShortlist(id, actionDate, actionStatus, dllTrack);
					case ActionCode.ActionAddToTrackhunterCart:
						var dllTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(strData);
						return new ActionAddToTrackhunterCart(id, actionDate, actionStatus, dllTracks);
					case ActionCode.ActionAddToStoreCart:
						var storeCartData = SerializerHelper.DeserializeFromXml<AddToStoreCartData>(strData);
						return new ActionAddToStoreCart(id, actionDate, actionStatus, storeCartData);
                    case ActionCode.ActionMarkInAppMessageRead:
					    var messageData = SerializerHelper.DeserializeFromXml<InAppMessageRead>(strData);
						// Only the Message and Action of the stored InAppMessageRead are carried
						// into the action object.
						return new ActionInAppMessageRead(id, actionDate, actionStatus, messageData.Message, messageData.Action);
                    case ActionCode.ActionCustomEvent:
						var customEventName = SerializerHelper.DeserializeFromXml<string>(strData);
						// The event is stored as its name. Enum.Parse here is case-sensitive and
						// throws for any name that is not a CustomEvent member.
						var customEvent = (CustomEvent)Enum.Parse(typeof(CustomEvent), customEventName);
                        return new ActionCustomEvent(id, actionDate, actionStatus, customEvent);
					case ActionCode.ActionSyncAddMultipleToPlaylist:
						dllTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(strData);
						return new ActionSyncAddMultipleToPlaylist(id, actionDate, actionStatus, dllTracks);
					case ActionCode.ActionSyncUpdateFilters:
						var syncUpdateActions = SerializerHelper.DeserializeFromXml<List<SyncUpdateFiltersAction>>(strData);
						return new ActionSyncUpdateFilters(id, actionDate, actionStatus, syncUpdateActions);						
					case ActionCode.ActionSyncUpdateMultipleToShortlist:
						dllTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(strData);
						return new ActionSyncUpdateMultipleToShortlist(id, actionDate, actionStatus, dllTracks);
					case ActionCode.ActionSyncAddToShortlist:
						dllTrack = SerializerHelper.DeserializeFromXml<DLL_Track>(strData);
						return new ActionSyncAddToShortlist(id, actionDate, actionStatus, dllTrack);
					case ActionCode.ActionSyncRemoveFromPlaylist:
						dllTrack = SerializerHelper.DeserializeFromXml<DLL_Track>(strData);
						return new ActionSyncRemoveFromPlaylist(id, actionDate, actionStatus, dllTrack);
					case ActionCode.ActionSyncRemoveMultipleFromPlaylist:
						dllTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(strData);
						return new ActionSyncRemoveMultipleFromPlaylist(id, actionDate, actionStatus, dllTracks);
					case ActionCode.ActionSyncRemoveFromShortlist:
						dllTrack = SerializerHelper.DeserializeFromXml<DLL_Track>(strData);
						return new ActionSyncRemoveFromShortlist(id, actionDate, actionStatus, dllTrack);
					case ActionCode.ActionSyncRemoveMultipleFromShortlist:
						dllTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(strData);
						return new ActionSyncRemoveMultipleFromShortlist(id, actionDate, actionStatus, dllTracks);
					case ActionCode.ActionSyncMarkListened:
						dllTrack = SerializerHelper.DeserializeFromXml<DLL_Track>(strData);
						return new ActionSyncMarkListened(id, actionDate, actionStatus, dllTrack);
					case ActionCode.ActionSyncMarkManyListened:
						dllTracks = SerializerHelper.DeserializeFromXml<List<DLL_Track>>(strData);
						return new ActionSyncMultiMarkListened(id, actionDate, actionStatus, dllTracks);
					case ActionCode.ActionSyncMarkNotListened:
						dllTrack = SerializerHelper.DeserializeFromXml<DLL_Track>(strData);
						return new ActionSyncMarkNotListened(id, actionDate, actionStatus, dllTrack);
					case ActionCode.ActionSyncChangeSources:
						var datsourceSettings = SerializerHelper.DeserializeFromXml<DatasourceUserSettings>(strData);
						return new ActionSyncChangeSources(id, actionDate, actionStatus, datsourceSettings);
					case ActionCode.ActionSyncAddHistory:
						var historyItems = SerializerHelper.DeserializeFromXml<List<TrackHistoryItem>>(strData);
						return new ActionSyncAddHistory(id, actionDate, actionStatus, historyItems);
					case ActionCode.ActionSyncCustomEvent:
						var eventName = SerializerHelper.DeserializeFromXml<string>(strData);
						// Unlike ActionCustomEvent, the sync variant keeps the raw string and does
						// not parse it into CustomEvent.
						return new ActionSyncCustomEvent(id, actionDate, actionStatus, eventName);
					case ActionCode.ActionSyncLastFetchTimesChanged:
						var lastFetchTimes = SerializerHelper.DeserializeFromXml<DatasourceFetchData>(strData);
						return new ActionSyncLastFetchTimesChanged(id, actionDate, actionStatus, lastFetchTimes);
					default:
						throw new Exception("Bad ActionCode[" + actionCode + "] on Load");
				}


			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed casting Action data ID[" + id + "] " +
						"Code[" + actionCode + "] " +
						"Date[" + actionDate + "]" +
						" Status[" + actionStatus + "]" +
						" " + StringHelper.LargeStringDebugSnippet("ActionData", strData)
				));
				// A bare throw keeps the original stack trace for the caller's own log.
				throw;
			}
		}

		/// <summary>
		/// Marks actions as marked with a non-active status - what you are doing here is saying 
		/// "I've performed YOU already, don't perform me again" - I cant get my head around the naming 
		/// 
		/// </summary>
		/// <param name="actionsToMark"></param>
		public int MarkActionsConsumed(List<Action> actionsToMark)
		{
			// Collects the IDs and delegates to the ID overload. The return value counts updated
			// rows, so IDs that are not in the table add nothing.
			var idList = new List<long>();

			foreach(var action in actionsToMark)
			{
				idList.Add(action.ID);
			}

			return MarkActionsConsumed(idList);
		}

		/// <summary>
		/// Marks actions as marked with a non-active status - what you are doing here is saying 
		/// "I've performed YOU already, don't perform me again" - I cant get my head around the naming 
		/// 
		/// </summary>
		/// <param name="actionsToMark"></param>
		public int MarkActionsConsumed(List<Int64> actionsToMark)
		{
			// Updates each ID with one prepared statement inside one transaction and adds up the
			// affected rows. A failing ID is logged and skipped, and the transaction still
			// commits, so the other IDs keep their update. For example, IDs {5, 9, 42} where 9
			// does not exist returns 2. An empty list commits an empty transaction and returns 0.
			var affectedRecords = 0;

			_databaseManager.StartTransaction();
			_databaseManager.PrepareStatement("MarkActionsConsumed", "update ActionTracking set Status = @Status where ID = @ID");

			foreach (var id in actionsToMark)
			{

				var parameters = new Dictionary<string, object>
					{
						{"ID", id},
						{"Status", ActionStatus.ActivelyConsumed.ToString()}
					};

				try
				{
					affectedRecords += _databaseManager.ExecutePreparedNonQuery("MarkActionsConsumed", parameters);
				}
				catch (Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed performing MarkActionsConsumed prepared statement ID[" + id + "]"));
				}
			}

			_databaseManager.CommitTransaction();
			_databaseManager.ClearPreparedStatements(new[] { "MarkActionsConsumed" });
			return affectedRecords;
		}

		/// <summary>
		/// Marks all sync actions as consumed - doesnt matter what the order we process sync actions in
		/// as we will always prefer LOCALDATA sync that TH4Data
		/// </summary>
		/// <returns>the number of matching records</returns>
		public int MarkSyncActionsConsumed()
		{
			// One update covers every row whose code begins with "ActionSync", whatever its
			// current status, so Expired sync rows also become ActivelyConsumed. On an error it
			// logs, commits anyway and returns 0.
			var affectedRecords = 0;

			_databaseManager.StartTransaction();
			_databaseManager.PrepareStatement("MarkSyncActionsConsumed", "update ActionTracking set Status = @Status where ActionCode like 'ActionSync%'");

			var parameters = new Dictionary<string, object>
					{
						{"Status", ActionStatus.ActivelyConsumed.ToString()}
					};

			try
			{
				affectedRecords = _databaseManager.ExecutePreparedNonQuery("MarkSyncActionsConsumed", parameters);
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed performing MarkSyncActionsConsumed"));
			}

			_databaseManager.CommitTransaction();
			_databaseManager.ClearPreparedStatements(new[] { "MarkSyncActionsConsumed" });
			return affectedRecords;
		}

        /// <summary>
        /// Removes dead action records from our actiontracking table
        /// </summary>
        public void CleanDeadActions()
		{
			// Deletes rows in either finished status (ActivelyConsumed or Expired) and keeps rows
			// in any other status. The statuses are written into the SQL by name, matching how
			// they are stored.
			var deleteSql = "delete from ActionTracking " +
							"where Status = '" + ActionStatus.ActivelyConsumed + "' " +
							"or Status = '" + ActionStatus.Expired + "';";
			
			_databaseManager.ExecuteNonQuery(deleteSql);

		}

		/// <summary>
		/// Processes actions of a particular type and expires all that are older than a particular date
		/// </summary>
		/// <param name="codes"></param>
		/// <param name="threshold"></param>
		public void ExpireActions(List<ActionCode> codes, DateTime threshold)
		{
			var codeStrings = (from s in codes select s.ToString()).ToArray();
			
			// Marks the given codes Expired when their ActionDate is earlier than the threshold;
			// rows that are already Expired are left out so they are not rewritten. The comparison
			// is text against text in the form DateTimeToStringForDB produces, so it orders by
			// time only as far as that form sorts chronologically. ActivelyConsumed rows older
			// than the threshold are switched to Expired too.
			var expireSql = "update ActionTracking " +
							"set Status = '" + ActionStatus.Expired + "' " +
							"where Status <> '" + ActionStatus.Expired + "' " +
							"and ActionDate < '" + DatabaseManager.DateTimeToStringForDB(threshold) + "' " +
							"and ActionCode in (" + DatabaseManager.BuildStringListForDb(codeStrings) + ");";

			_databaseManager.ExecuteNonQuery(expireSql);
		}


		/// <summary>
		/// Strips all actions with a particular name from the action database - used after action data has been made use of
		/// </summary>
		/// <param name="name"></param>
		public void CleanCustomEventActionsWithName(String name)
		{
			// The name goes through the same XML serializer that stores ActionCustomEvent
			// payloads. The Data column is compared for exact equality, so only rows whose
			// serialized text is identical are deleted, whatever their status.
			var eventName = SerializerHelper.SerializeToXml(name);
			var deleteSql = "delete from ActionTracking " +
							"where ActionCode = '" + ActionCode.ActionCustomEvent + "' " +
							"and Data = @Data;";

			_databaseManager.PrepareStatement("CleanCustomEventActionsWithName", deleteSql);
			try
			{
				var parameters = new Dictionary<string, object>
					{
						{"Data", eventName}
					};
				_databaseManager.ExecutePreparedNonQuery("CleanCustomEventActionsWithName", parameters);
			}
			finally
			{
				_databaseManager.ClearPreparedStatements(new[] { "CleanCustomEventActionsWithName" });
			}
		}

		/// <summary>
		/// Returns the last custom event logged in our actiontracking database
		/// </summary>
		/// <param name="customEvent"></param>
		public ActionCustomEvent GetLastCustomEventActionWithName(CustomEvent customEvent)
		{
			LogWriter.Debug("Loading latest CustomEventAction with Name[" + customEvent + "]");

			// Serializes the enum member's name in the same way, then takes the newest matching
			// row by ActionDate whatever its status. The loop returns on the first row, and null
			// comes back when nothing matches.
			var eventName = SerializerHelper.SerializeToXml(customEvent.ToString());
            
            var loadActionsSql = "select * from ActionTracking " +
                                 "where ActionCode = '" + ActionCode.ActionCustomEvent + "' " +
                                 "and Data = '" + eventName + "' " +
                                 "order by ActionDate desc limit 1";
            
			LogWriter.Debug("Loading actions using SQL[" + loadActionsSql + "]..");
			var dbResults = _databaseManager.GetDataTable(loadActionsSql);
			LogWriter.Debug("Rows to load [" + dbResults.Rows.Count + "]");
			foreach (DataRow row in dbResults.Rows)
			{
				var id = Convert.ToInt64(row["ID"]);
				var actionDate = (DateTime)row["ActionDate"];
				var actionStatus = (ActionStatus)Enum.Parse(typeof(ActionStatus), DatabaseManager.SafeCastToString(row["Status"]));
				var strData = DatabaseManager.SafeCastToString(row["Data"]);
				var name = SerializerHelper.DeserializeFromXml<String>(strData);
                var eventNameFromDb = (CustomEvent)Enum.Parse(typeof(CustomEvent), name);

				ActionCustomEvent action = new ActionCustomEvent(id, actionDate, actionStatus, eventNameFromDb);
				LogWriter.Debug("Loaded action [" + action.ID + "][" + action.Code + "]");
				return action;
			}

			return null;
		}

		/// <summary>
		/// Saves details of connected Facebook account in the SQLite DB in this directory
		/// 
		/// </summary>
		/// <param name="fbState"></param>
		public void SaveFacebookState(FacebookState fbState)
		{
			// A null state is ignored without logging. Otherwise the row under the fixed group
			// "FacebookState" is replaced with delete then insert inside one transaction.
			if (fbState != null)
			{
				LogWriter.Debug("Saving FacebookState");
				var configString = SerializerHelper.SerializeToXml(fbState);
				if (configString != null && !configString.Equals(""))
				{
					LogWriter.Debug("Storing FacebookState in data store");
					// start
					_databaseManager.StartTransaction();

					// delete
					_databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'FacebookState';");

					// insert
					_databaseManager.PrepareStatement("InsertFacebookState", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('FacebookState', @" + "SETTINGSVALUE);");
					var parameters = new Dictionary<string, object>
					{
						{"SETTINGSVALUE", configString}
					};
					_databaseManager.ExecutePreparedNonQuery("InsertFacebookState", parameters);

					// end
					_databaseManager.CommitTransaction();
					_databaseManager.ClearPreparedStatements(new[] { "InsertFacebookState" });
				}
				else
				{
					LogWriter.Error("Failed serializing FacebookState object, cannot save to data store");
				}
			}
		}

		public FacebookState LoadFacebookState()
		{
			LogWriter.Debug("Loading FacebookState");
			// A missing or empty row gives a new default FacebookState. A deserialization failure
			// is not caught here and reaches the caller.
			var configString = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'FacebookState';");
				
			FacebookState config;
			if (configString != null && !configString.Equals(""))
			{
				LogWriter.Debug("FacebookState is present in data store");
				config = SerializerHelper.DeserializeFromXml<FacebookState>(configString);
			}
			else
			{
				LogWriter.Debug("No FacebookState present in data store, returning a default FacebookState object");
				config = new FacebookState();
			}
			return config;
		}

		/// <summary>
		/// Gets a count of all the tracks currently in the history store
		/// </summary>
		/// <returns></returns>
		public int GetTrackHistoryCount()
		{
			// Title is NOT NULL, so COUNT(Title) counts every row. Any failure, including a
			// missing table, is logged and reported as 0.
			var sql = "select COUNT(Title) from TrackHistory;";
			try
			{
				return Int32.Parse(_databaseManager.ExecuteScalar(sql), CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				return 0;
			}
		}

		/// <summary>
		/// Tracks if a particular Track is in the history store already
		/// </summary>
		/// <param name="trackToFind"></param>
		/// <returns></returns>
		public bool TrackInHistory(DLL_Track trackToFind)
		{
			try
			{
				// Title and artists are normalised with the same transforms the history inserts
				// use, so lookups match what AddTracksToHistory and AddTrackToHistory stored.
				var title = TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToFind.Title);
				var artists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(trackToFind.Artist);

				// Counts joined rows where the title matches and any one of the track's artists
				// appears in the IN list, so a single shared artist is enough for a match. The
				// lower() calls on both sides and ToLower on the list make the comparison
				// case-insensitive; SQLite's built-in lower() folds only ASCII letters.
				var sql = "select COUNT(Title) from TrackHistory, TrackHistoryArtists where lower(Title) = lower(@Title) and lower(Artist) in (" + DatabaseManager.BuildStringListForDb(artists).ToLower() + ") and TrackHistory.ID = TrackHistoryArtists.ID;";
				var parameters = new Dictionary<string, object>
					{
						{"Title", title}
					};

				// The artists are in the SQL, and a prepared statement is kept by its name, so the name holds the SQL.
				var stmtName = "TrackInHistory" + sql;
				_databaseManager.PrepareStatement(stmtName, sql);
				try
				{
					return (Int32.Parse(_databaseManager.ExecutePreparedScalar(stmtName, parameters), CultureInfo.InvariantCulture) > 0);
				}
				finally
				{
					_databaseManager.ClearPreparedStatements(new[] { stmtName });
				}
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				// Any failure is reported as "not in history".
				return false;
			}
		}

		/// <summary>
		/// Gets the ID of a matching floating track in the history
		/// </summary>
		/// <param name="trackToFind"></param>
		/// <returns></returns>
		public int GetTrackHistoryId(DLL_Track trackToFind)
		{
			try
			{
				// Uses the same normalisation and join as TrackInHistory but returns an ID: the
				// first row SQLite yields, with no ordering, when several match.
				var title = TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToFind.Title);
				var artists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(trackToFind.Artist);

				var sql = "select TrackHistory.ID from TrackHistory, TrackHistoryArtists where lower(Title) = lower(@Title) and lower(Artist) in (" + DatabaseManager.BuildStringListForDb(artists).ToLower() + ") and TrackHistory.ID = TrackHistoryArtists.ID;";
				var parameters = new Dictionary<string, object>
					{
						{"Title", title}
					};

				// The artists are in the SQL, and a prepared statement is kept by its name, so the name holds the SQL.
				var stmtName = "GetTrackHistoryId" + sql;
				_databaseManager.PrepareStatement(stmtName, sql);
				try
				{
					return Int32.Parse(_databaseManager.ExecutePreparedScalar(stmtName, parameters), CultureInfo.InvariantCulture);
				}
				finally
				{
					_databaseManager.ClearPreparedStatements(new[] { stmtName });
				}
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				// When no row matches, the scalar result does not parse as an integer, so the
				// failure lands here and -1 is returned; RemoveTrackFromHistory relies on this.
				return -1;
			}
		}

		public bool AddHistoryItemsToHistory(List<TrackHistoryItem> historyItemsToAdd)
		{
			// Inserts history items with their own IDs inside one transaction. Artists come from
			// splitting each item's Artist string. An item whose ID already exists breaks the
			// primary key, is logged and makes the result false, but the loop continues and the
			// other items still commit.
			_databaseManager.StartTransaction();

			_databaseManager.PrepareStatement("InsertTracksToHistory", "insert into TrackHistory (ID, Title, DateAdded) values (@ID, @Title, @DateAdded);");
			_databaseManager.PrepareStatement("InsertTracksArtistsToHistory", "insert into TrackHistoryArtists (ID, Artist) values (@ID, @Artist);");

			var outResult = true;
			foreach (var trackToAdd in historyItemsToAdd)
			{
			    bool thisRecordAdded;
				try
				{
					string[] artists = TrackComparisonManager.GetListOfArtistsFromString(trackToAdd.Artist);
					var parameters = new Dictionary<string, object>
						{
							{"ID", trackToAdd.Id},
							{"Title", trackToAdd.Title},
							{"DateAdded", DatabaseManager.DateTimeToStringForDB(trackToAdd.DateAdded)}
						};

					// Artist rows are inserted only after their history row was accepted, so a
					// rejected duplicate adds no artist rows.
					if (_databaseManager.ExecutePreparedNonQuery("InsertTracksToHistory", parameters) > 0)
					{
						foreach(string artist in artists)
						{
							var artistParams = new Dictionary<string, object>
							{
								{"ID", trackToAdd.Id},
								{"Artist", artist}
							};
							_databaseManager.ExecutePreparedNonQuery("InsertTracksArtistsToHistory", artistParams);
						}

						thisRecordAdded = true;
					}
					else
					{
						thisRecordAdded = false;
					}
				}
				catch (Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
					thisRecordAdded = false;
				}

				if (!thisRecordAdded)
				{
					outResult = false;
				}
				// Raised once per item, whether it was added or not; listeners add up the 1s.
				RaiseBulkOperationProgressEvent(1,"");
			}

			_databaseManager.CommitTransaction();
			_databaseManager.ClearPreparedStatements(new[] { "InsertTracksToHistory", "InsertTracksArtistsToHistory" });
			return outResult;
		}
		
		/// <summary>
		/// Does nothing when there are no subscribers; the null-conditional reads the delegate
		/// once.
		/// </summary>
		internal void RaiseBulkOperationProgressEvent(int progress, string message)
		{
			BulkOperationProgressEvent?.Invoke(progress, message);
		}

		/// <summary>
		/// Adds a list of tracks to the track history store
		/// </summary>
		/// <param name="tracksToAdd"></param>
		public bool AddTracksToHistory(List<DLL_Track> tracksToAdd)
		{
			// Unlike AddHistoryItemsToHistory, lets SQLite assign each ID and stamps DateAdded
			// with the local time now. Title and artists are normalised with the history
			// transforms used by TrackInHistory and GetTrackHistoryId. The whole batch commits as
			// one transaction, and a failing track only turns the result false.
			_databaseManager.StartTransaction();

			_databaseManager.PrepareStatement("InsertTracksToHistory", "insert into TrackHistory (Title, DateAdded) values (@Title, @DateAdded);");
			_databaseManager.PrepareStatement("InsertTracksArtistsToHistory", "insert into TrackHistoryArtists (ID, Artist) values (@ID, @Artist);");

			var outResult = true;
			foreach (var trackToAdd in tracksToAdd)
			{
			    bool thisRecordAdded;
			    try
			    {
			        string[] artists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(trackToAdd.Artist);
			        string title = TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToAdd.Title);

			        var parameters = new Dictionary<string, object>
			        {
			            {"Title", title},
			            {"DateAdded", DatabaseManager.DateTimeToStringForDB(DateTime.Now)}
			        };

			        if (_databaseManager.ExecutePreparedNonQuery("InsertTracksToHistory", parameters) > 0)
			        {
			            // Read right after the history insert on the same connection so that the
			            // artist rows share the new ID; another insert in between would change
			            // this value.
			            var insertedId = Int32.Parse(_databaseManager.ExecuteScalar("select last_insert_rowid()"), CultureInfo.InvariantCulture);
			            foreach (string artist in artists)
			            {
			                var artistParams = new Dictionary<string, object>
			                {
			                    {"ID", insertedId},
			                    {"Artist", artist}
			                };
			                _databaseManager.ExecutePreparedNonQuery("InsertTracksArtistsToHistory", artistParams);
			            }

			            thisRecordAdded = true;
			        }
			        else
			        {
			            thisRecordAdded = false;
			        }
			    }
			    catch (Exception e)
			    {
			        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
			        thisRecordAdded = false;
			    }

				if (!thisRecordAdded)
				{
					outResult = false;
				}
				RaiseBulkOperationProgressEvent(1, "");
			}

			_databaseManager.CommitTransaction();
            _databaseManager.ClearPreparedStatements(new[] { "InsertTracksToHistory", "InsertTracksArtistsToHistory" });
			return outResult;
		}

		/// <summary>
		/// Adds a track to the track history store
		/// </summary>
		/// <param name="trackToAdd"></param>
		public bool AddTrackToHistory(DLL_Track trackToAdd)
		{
			// A single-track variant that starts no transaction. Its statement names
			// ("InsertTrackToHistory", "InsertTrackArtistsToHistory") differ from the bulk ones,
			// so both sets can be registered at once.
			_databaseManager.PrepareStatement("InsertTrackToHistory", "insert into TrackHistory (Title, DateAdded) values (@Title, @DateAdded);");
			_databaseManager.PrepareStatement("InsertTrackArtistsToHistory", "insert into TrackHistoryArtists (ID, Artist) values (@ID, @Artist);");

			bool outResult;

			try
			{
				var artists = TrackComparisonManager.TransformStandardArtistToHistoryFormat(trackToAdd.Artist);
				var parameters = new Dictionary<string, object>
					{
						{"Title", TrackComparisonManager.TransformStandardTitleToHistoryFormat(trackToAdd.Title)},
						{"DateAdded", DatabaseManager.DateTimeToStringForDB(DateTime.Now)}
					};

				if (_databaseManager.ExecutePreparedNonQuery("InsertTrackToHistory", parameters) > 0)
				{
					// Read immediately after the insert, as in the bulk version, so every artist
					// row gets this track's rowid.
					var insertedId = Int32.Parse(_databaseManager.ExecuteScalar("select last_insert_rowid()"), CultureInfo.InvariantCulture);
					foreach (string artist in artists)
					{
						var artistParams = new Dictionary<string, object>
						{
							{"ID", insertedId},
							{"Artist", artist}
						};
						_databaseManager.ExecutePreparedNonQuery("InsertTrackArtistsToHistory", artistParams);
					}

					outResult = true;
				}
				else
				{
					outResult = false;
				}
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e)); 
				outResult = false;
			}
			finally
			{
				_databaseManager.ClearPreparedStatements(new[] { "InsertTrackToHistory", "InsertTrackArtistsToHistory" });
			}

			return outResult;
		}
		
		/// <summary>
		/// Removes a track from the history store
		/// </summary>
		/// <param name="trackToRemove"></param>
		/// <returns></returns>
		public bool RemoveTrackFromHistory(DLL_Track trackToRemove)
		{
			// The history row is deleted first, and the artist rows only when that delete removed
			// something, so a lookup miss leaves both tables as they were.
			_databaseManager.PrepareStatement("RemoveTrackFromHistory", "delete from TrackHistory where ID = @ID");
			_databaseManager.PrepareStatement("RemoveTrackArtistsFromHistory", "delete from TrackHistoryArtists where ID = @ID");

			bool outResult;

			try
			{
				// Found by title and artist, so a track of the same title by another artist stays;
				// -1 (not in the history) deletes nothing.
				var id = GetTrackHistoryId(trackToRemove);
				var historyParameters = new Dictionary<string, object> {{"ID", id}};

				if (_databaseManager.ExecutePreparedNonQuery("RemoveTrackFromHistory", historyParameters) > 0)
				{
					var artistParameters = new Dictionary<string, object>
						{
							{"ID", id}
						};
					_databaseManager.ExecutePreparedNonQuery("RemoveTrackArtistsFromHistory", artistParameters);
					outResult = true;
				}
				else
				{
					outResult = false;
				}
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e)); 
				outResult = false;
			}
			finally
			{
				_databaseManager.ClearPreparedStatements(new[] {"RemoveTrackFromHistory", "RemoveTrackArtistsFromHistory"});
			}

			return outResult;
		}

		/// <summary>
		/// Removes a track from the history store
		/// </summary>
		/// <param name="trackHistoryId"></param>
		/// <returns></returns>
		public bool RemoveTrackFromHistoryById(int trackHistoryId)
		{
			// Deletes from both tables for the given ID without checking whether a row existed. It
			// returns true even when nothing was removed and false only when a delete throws. It
			// uses the same statement names as RemoveTrackFromHistory, registered and cleared
			// within the call.
			_databaseManager.PrepareStatement("RemoveTrackFromHistory", "delete from TrackHistory where ID = @ID");
			_databaseManager.PrepareStatement("RemoveTrackArtistsFromHistory", "delete from TrackHistoryArtists where ID = @ID");

			bool outResult;

			try
			{
				var historyParameters = new Dictionary<string, object> {{"ID", trackHistoryId}};
				_databaseManager.ExecutePreparedNonQuery("RemoveTrackFromHistory", historyParameters);
				var artistParameters = new Dictionary<string, object>
					{
						{"ID", trackHistoryId}
					};
				_databaseManager.ExecutePreparedNonQuery("RemoveTrackArtistsFromHistory", artistParameters);
				outResult = true;
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e)); 
				outResult = false;
			}
			finally
			{
				_databaseManager.ClearPreparedStatements(new[] { "RemoveTrackFromHistory", "RemoveTrackArtistsFromHistory" });
			}

			return outResult;
		}

	    /// <summary>
        /// Removes tracks from the database which were added to the history
        /// pool before a given date.
        /// </summary>
        /// <param name="beforeDate">All tracks added before this date will be removed from the database</param>
        /// <returns>If cleanup was successful</returns>
        public bool CleanUpTrackHistory(DateTime beforeDate)
        {
			// Artist rows go first, through a subquery on the history rows about to be removed;
			// done the other way round, the subquery would find nothing and the artist rows would
			// stay behind. DateTime() parses both sides, so values SQLite cannot parse become NULL
			// and are never deleted. The && skips the second delete when the first reports
			// failure.
			return _databaseManager.Delete("TrackHistoryArtists", "ID in (select ID from TrackHistory where DateTime(DateAdded) < DateTime('" + DatabaseManager.DateTimeToStringForDB(beforeDate) + "'))")
				&& _databaseManager.Delete("TrackHistory", "DateTime(DateAdded) < DateTime('" + DatabaseManager.DateTimeToStringForDB(beforeDate) + "')");
        }

		/// <summary>
		/// Save one track to one of our tracklist tables
		/// </summary>
		/// <param name="trackToAdd"></param>
		/// <param name="list"></param>
		/// <returns></returns>
		public bool AddTrackToList(DLL_Track trackToAdd, TrackListType list)
		{
			// Inserts one track with an ID from GetNextId for that table and DateTimeAdded set to
			// DateTime.Now.Ticks (100-nanosecond ticks). The list enum's name is used as the table
			// name, so TrackListType members must match table names. A duplicate Title and Artist
			// breaks the UNIQUE constraint, which is logged and returns false.
			LogWriter.Debug("Adding track [" + trackToAdd.Title + "] to list [" + list + "]");
			var numberOfRowsAffected = 0;
            // Named per list, e.g. "InsertTrackToListPlaylist", so a Playlist insert and a
            // Shortlist insert do not share a registered statement.
            string stmtname = string.Format("InsertTrackToList{0}", list.ToString());

			_databaseManager.PrepareStatement(stmtname, "insert into " + list + " " +
												  "(ID, " +
												  "Title, " +
												  "Artist, " +
												  "Remixer, " +
												  "PublishingLabel, " +
												  "Genres, " +
												  "ReleaseDate, " +
												  "PreviewURL, " +
												  "PreloadedPreviewURL, " +
												  "CoverURL, " +
												  "Listened, " +
												  "Prices, " +
												  "Sources, " +
												  "DateTimeAdded, " +
				                                  "BPM" +
												  ") " +
												  "values " +
												  "(@ID, " +
												  "@Title, " +
												  "@Artist, " +
												  "@Remixer, " +
												  "@PublishingLabel, " +
												  "@Genres, " +
												  "@ReleaseDate, " +
												  "@PreviewURL, " +
												  "@PreloadedPreviewURL, " +
												  "@CoverURL, " +
												  "@Listened, " +
												  "@Prices, " +
                                                  "@Sources, " +
                                                  "@DateTimeAdded, " +
                                                  "@BPM" +
				                                  ");");

			// Get next ID..
			int ID = _databaseManager.GetNextId(list.ToString(), "ID");

			try
			{
				Dictionary<string, object> parameters = new Dictionary<string, object>
					{
						{"ID", ID},
						{"Title", trackToAdd.Title},
						{"Artist", trackToAdd.Artist},
						{"Remixer", trackToAdd.Remixer},
						{"PublishingLabel", trackToAdd.PublishingLabel},
						{"Genres", CommonHelper.GenresListToString(trackToAdd.Genres)},
						{"ReleaseDate", DatabaseManager.DateTimeToStringForDB(trackToAdd.ReleaseDate)},
						{"PreviewURL", trackToAdd.PreviewURL},
						{"PreloadedPreviewURL", trackToAdd.PreloadedPreviewURL},
						{"CoverURL", trackToAdd.CoverURL},
						{"Listened", trackToAdd.Listened},
						{"Prices", CommonHelper.PricesListToString(trackToAdd.Prices)},
						{"Sources", CommonHelper.SourcesListToString(trackToAdd.Sources)},
						{"DateTimeAdded", DateTime.Now.Ticks},
					    {"BPM", trackToAdd.Bpm}
					};

				// true only when the insert reports at least one row added.
				numberOfRowsAffected = _databaseManager.ExecutePreparedNonQuery(stmtname, parameters);
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));
				return false;
			}
			finally
			{
				_databaseManager.ClearPreparedStatements(new[] { stmtname });
			}

			return (numberOfRowsAffected > 0);
		}

		/// <summary>
		/// Returns an indication whether the DB put a date on track being added to the tracklist
		/// 
		/// iOS client doesnt implement DateTimeAdded until 1.4
		/// </summary>
		/// <param name="listType"></param>
		/// <returns></returns>
		public bool DateTimeAddedGetsRecorded(TrackListType listType)
		{
			try
			{
				// Probes the column by counting it: when DateTimeAdded does not exist the query
				// fails, and either the catch or an empty result returns false. count() gives 0
				// for an empty table, which still returns true, so this tests whether the column
				// exists, not whether it holds data.
				if (_databaseManager.ExecuteScalar("select count(DateTimeAdded) from " + listType + ";").Equals(""))
				{
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				return false;
			}
		}

        /// <summary>
        /// Returns an indication whether the DB records a BPM for tracks in the tracklist
        /// </summary>
        /// <param name="listType"></param>
        /// <returns></returns>
        public bool BpmGetsRecorded(TrackListType listType)
        {
            try
            {
                // Same probe as DateTimeAddedGetsRecorded, applied to the BPM column.
                if (_databaseManager.ExecuteScalar("select count(BPM) from " + listType + ";").Equals(""))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
		/// Adds a list of tracks to a tracklist table
		/// </summary>
		/// <param name="tracksToAdd"></param>
		/// <param name="list"></param>
		/// <returns></returns>
		public bool AddTracksToList(List<DLL_Track> tracksToAdd, TrackListType list)
		{
			// Bulk insert inside one transaction, with an ID per row from GetNextId. A failed ID
			// lookup or insert is logged and that track is skipped, and the method returns true
			// regardless. When a background stop is pending during a sync, everything inserted so
			// far is rolled back, the statement is cleared and SyncException is thrown, so the
			// list keeps the rows it had before the call.
			LogWriter.Debug("Adding [" + tracksToAdd.Count + "] tracks to list [" + list + "]");
			
			_databaseManager.StartTransaction();
			string stmtname = string.Format("InsertTracks{0}", list.ToString()); 

			_databaseManager.PrepareStatement(stmtname, "insert into " + list + " " +
												  "(ID, " +
												  "Title, " +
												  "Artist, " +
												  "Remixer, " +
												  "PublishingLabel, " +
												  "Genres, " +
												  "ReleaseDate, " +
												  "PreviewURL, " +
												  "PreloadedPreviewURL, " +
												  "CoverURL, " +
												  "Listened, " +
												  "Prices, " +
                                                  "Sources, " +
                                                  "DateTimeAdded, " +
                                                  "BPM) " +
				                                  "values " +
												  "(@ID, " +
												  "@Title, " +
												  "@Artist, " +
												  "@Remixer, " +
												  "@PublishingLabel, " +
												  "@Genres, " +
												  "@ReleaseDate, " +
												  "@PreviewURL, " +
												  "@PreloadedPreviewURL, " +
												  "@CoverURL, " +
												  "@Listened, " +
												  "@Prices, " +
                                                  "@Sources, " +
                                                  "@DateTimeAdded, " +
                                                  "@BPM)");

			var currentTrackNumber = 0;
			foreach (var trackToAdd in tracksToAdd)
			{
				// Bubble data layer process back to UI layer to report in progress indicator
				if (ProgressUpdate != null)
				{
					// The counter advances only when a ProgressUpdate handler is attached; with
					// 120 tracks, the third reports "3 of 120" and the percentage
					// JobProgressHelper computes from 120 and 3.
					currentTrackNumber++;
					ProgressUpdate(this, list + ": " + currentTrackNumber + " of " + tracksToAdd.Count, JobProgressHelper.CalculatePercentCompleteForCurrentTask(tracksToAdd.Count, currentTrackNumber));
				}

				if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
				{
					_databaseManager.RollbackTransaction();
                    _databaseManager.ClearPreparedStatements(new[] { stmtname });
					throw new SyncException("Synch cancelled");
				}

				// Get next ID..
				int id = -1;
				try
				{
					id = _databaseManager.GetNextId(list.ToString(), "ID");
				}
				catch (Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed executing InsertTracks prepared" +
												   " statement ID[" + id + "]" +
												   " Title[" + trackToAdd.Title + "]" +
												   "Normalised[" + trackToAdd.Title + "]" +
												   " Artist[" + trackToAdd.Artist + "]"));
				}

				if (id>-1)
				{
					var parameters = new Dictionary<string, object>
						{
							{"ID", id},
							{"Title", trackToAdd.Title},
							{"Artist", trackToAdd.Artist},
							{"Remixer", trackToAdd.Remixer},
							{"PublishingLabel", trackToAdd.PublishingLabel},
							{"Genres", CommonHelper.GenresListToString(trackToAdd.Genres)},
							{"ReleaseDate", DatabaseManager.DateTimeToStringForDB(trackToAdd.ReleaseDate)},
							{"PreviewURL", trackToAdd.PreviewURL},
							{"PreloadedPreviewURL", trackToAdd.PreloadedPreviewURL},
							{"CoverURL", trackToAdd.CoverURL},
							{"Listened", trackToAdd.Listened},
							{"Prices", CommonHelper.PricesListToString(trackToAdd.Prices)},
                            {"Sources", CommonHelper.SourcesListToString(trackToAdd.Sources)},
                            {"DateTimeAdded", DateTime.Now.Ticks},
						    {"BPM", trackToAdd.Bpm}
						};

					try
					{
						// The affected-row count is ignored. A UNIQUE (Title, Artist) clash throws
						// here and is logged, and the existing row stays.
						_databaseManager.ExecutePreparedNonQuery(stmtname, parameters);

					}
					catch (Exception e)
					{
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed executing InsertTracks prepared" +
																		   " statement ID[" + id + "]" +
																		   " Title[" + trackToAdd.Title + "]" +
																		   "Normalised[" + trackToAdd.Title + "]" +
																		   " Artist[" + trackToAdd.Artist + "]"));
					}
				}
				

				
			}

			_databaseManager.CommitTransaction();
			_databaseManager.ClearPreparedStatements(new[] { stmtname });
			return true;
		}

		/// <summary>
		/// Updates a track in a trackslist table
		/// </summary>
		/// <param name="trackToUpdate"></param>
		/// <param name="list"></param>
		/// <param name="callingKey">Used for statement caching - override only if you have duplicate queries in the same method. 
		/// If you do that you should consider an SQL join anyway to remove the duplication.
		/// </param>
		/// <returns></returns>
		public int UpdateTrackInList(DLL_Track trackToUpdate, TrackListType list, string callingKey)
		{
			// Finds the row by case-insensitive Title and Artist, then rewrites every column
			// except ID, Title, Artist and DateTimeAdded. callingKey goes into both statement
			// names: "Sync" and Playlist give "GetUpdateTrackID_SyncPlaylist" and
			// "UpdateTrack_SyncPlaylist". It returns the rows updated, which is 0 when the track
			// is not found or the update fails, and it opens no transaction.
			LogWriter.Debug("Updating track [" + trackToUpdate.Title + "] in list [" + list + "]");
            
			var getIdStmtName = string.Format("GetUpdateTrackID_{0}{1}", callingKey, list);
			var updateStmtName = string.Format("UpdateTrack_{0}{1}", callingKey, list);

			var rowsAffected = 0;
			var id = -1;

            _databaseManager.PrepareStatement(getIdStmtName,
				"select ID from " + list + " " +
				"where lower(Title) = lower(@Title) " +
				"and lower(Artist) = lower(@Artist)");
            
            var parameters = new Dictionary<string, object>
				{
					{"Title", trackToUpdate.Title},
					{"Artist", trackToUpdate.Artist}
				};

			try
			{
				var sid = _databaseManager.ExecutePreparedScalar(getIdStmtName, parameters);
				// A null or empty scalar means no match; id stays -1 and the update is skipped.
				if (!String.IsNullOrEmpty(sid))
				{
					id = Int32.Parse(sid, CultureInfo.InvariantCulture);
				}
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed performing [" + getIdStmtName + "]" +
															   " Title[" + trackToUpdate.Title + "]" +
															   " NormalisedTitle[" + trackToUpdate.Title + "]" +
															   " Artist[" + trackToUpdate.Artist + "]"));
			}

			if (id > -1)
			{
				LogWriter.Debug("Updating track ID[" + id + "]");
				_databaseManager.PrepareStatement(updateStmtName,
				"update " + list + " " +
				"set Remixer = @Remixer, " +
				"PublishingLabel = @PublishingLabel, " +
				"Genres = @Genres, " +
				"ReleaseDate = @ReleaseDate, " +
				"PreviewURL = @PreviewURL, " +
				"PreloadedPreviewURL = @PreloadedPreviewURL, " +
				"CoverURL = @CoverURL, " +
				"Listened = @Listened, " +
				"Prices = @Prices, " +
                "Sources = @Sources, " +
                "BPM = @BPM " +
				"where ID = @ID");
				
				var updateParameters = new Dictionary<string, object>
						{
							{"ID", id},
							{"Remixer", trackToUpdate.Remixer},
							{"PublishingLabel", trackToUpdate.PublishingLabel},
							{"Genres", CommonHelper.GenresListToString(trackToUpdate.Genres)},
							{"ReleaseDate", DatabaseManager.DateTimeToStringForDB(trackToUpdate.ReleaseDate)},
							{"PreviewURL", trackToUpdate.PreviewURL},
							{"PreloadedPreviewURL", trackToUpdate.PreloadedPreviewURL},
							{"CoverURL", trackToUpdate.CoverURL},
							{"Listened", trackToUpdate.Listened},
							{"Prices", CommonHelper.PricesListToString(trackToUpdate.Prices)},
                            {"Sources", CommonHelper.SourcesListToString(trackToUpdate.Sources)},
                            {"BPM", trackToUpdate.Bpm}
						};

				try
				{
					rowsAffected = _databaseManager.ExecutePreparedNonQuery(updateStmtName, updateParameters);
				}
				catch (Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed performing [" + updateStmtName + "]" +
															   " TrackID[" + id + "]" +
															   " Title[" + trackToUpdate.Title + "]" +
															   "Normalised[" + trackToUpdate.Title + "]" +
															   " Artist[" + trackToUpdate.Artist + "]"
				));
				}
			}

			// Both names are cleared even when the update statement was never registered because
			// the track was not found.
			_databaseManager.ClearPreparedStatements(new[] { getIdStmtName, updateStmtName });
			return rowsAffected;
		}

		public int UpdateTracksInList(List<DLL_Track> tracksToUpdate, TrackListType list)
		{
			var rowsAffected = 0;
			// Batch form of UpdateTrackInList: one transaction, with both statements registered
			// once before the loop. A failed lookup, an ID that does not parse or a failed update
			// skips only that track, and the method returns the total of updated rows.
			_databaseManager.StartTransaction();

			var getIdStmtName = string.Format("GetUpdateTracksID{0}",list);
			var updateStmtName = string.Format("UpdateTracks{0}", list);

			_databaseManager.PrepareStatement(getIdStmtName,
				"select ID from " + list  + " " +
				"where lower(Title) = lower(@Title) " +
				"and lower(Artist) = lower(@Artist)");

			_databaseManager.PrepareStatement(updateStmtName,
				"update " + list  + " " +
				"set Remixer = @Remixer, " +
				"PublishingLabel = @PublishingLabel, " +
				"Genres = @Genres, " +
				"ReleaseDate = @ReleaseDate, " +
				"PreviewURL = @PreviewURL, " +
				"PreloadedPreviewURL = @PreloadedPreviewURL, " +
				"CoverURL = @CoverURL, " +
				"Listened = @Listened, " +
				"Prices = @Prices, " +
                "Sources = @Sources, " +
                "BPM = @BPM " +
				"where ID = @ID");


			foreach (var trackToUpdate in tracksToUpdate)
			{
				var parameters = new Dictionary<string, object>
					{
						{"Title", trackToUpdate.Title},
						{"Artist", trackToUpdate.Artist}
					};

				string sid = null;
				try
				{
					sid = _databaseManager.ExecutePreparedScalar(getIdStmtName, parameters);
				}
				catch(Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed performing GetUpdateTracksID prepared" +
																   " statement" +
																   ", Title[" + trackToUpdate.Title + "]" +
																   " NormalisedTitle[" + trackToUpdate.Title + "]" +
																   " Artist[" + trackToUpdate.Artist + "]"));
				}

				if (!String.IsNullOrEmpty(sid))
				{
					int id;
					try
					{
						id = Int32.Parse(sid, CultureInfo.InvariantCulture);
					}
					catch (Exception e)
					{
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed extracting number from String[" + sid + "] during UpdateTracksInList()"));
						// Skips only this track; the transaction stays open for the remaining
						// ones.
						continue;
					}
					
					var updateParameters = new Dictionary<string, object>
						{
							{"ID", id},
							{"Remixer", trackToUpdate.Remixer},
							{"PublishingLabel", trackToUpdate.PublishingLabel},
							{"Genres", CommonHelper.GenresListToString(trackToUpdate.Genres)},
							{"ReleaseDate", DatabaseManager.DateTimeToStringForDB(trackToUpdate.ReleaseDate)},
							{"PreviewURL", trackToUpdate.PreviewURL},
							{"PreloadedPreviewURL", trackToUpdate.PreloadedPreviewURL},
							{"CoverURL", trackToUpdate.CoverURL},
							{"Listened", trackToUpdate.Listened},
							{"Prices", CommonHelper.PricesListToString(trackToUpdate.Prices)},
                            {"Sources", CommonHelper.SourcesListToString(trackToUpdate.Sources)},
                            {"BPM", trackToUpdate.Bpm}
						};

					try
					{
						rowsAffected += _databaseManager.ExecutePreparedNonQuery(updateStmtName, updateParameters);
					}
					catch (Exception e)
					{
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed performing UpdateTracks prepared statement ID[" + sid + "]" +
																   " Title[" + trackToUpdate.Title + "]" +
																   " Artist[" + trackToUpdate.Artist + "]"	
					));
					}
				}

			}

			_databaseManager.CommitTransaction();
			_databaseManager.ClearPreparedStatements(new[] { getIdStmtName, updateStmtName });
			return rowsAffected;

		}

		/// <summary>
		/// Removes a track from a tracklist item based upon matching title and artist-  
		/// used a lot because we dont actually use the id records except on action track item deletions
		/// </summary>
		/// <param name="trackToRemove"></param>
		/// <param name="list"></param>
		/// <returns></returns>
		public bool RemoveTrackFromList(DLL_Track trackToRemove, TrackListType list)
		{
			// Looks up the ID with literal SQL built from escaped Title and Artist, then deletes
			// that one row. UNIQUE (Title, Artist) is case-sensitive but this lookup is not, so
			// when rows differ only in case, the first one the query returns is removed.
			var sid = _databaseManager.ExecuteScalar("select ID " +
													"from " + list + " " +
													"where lower(Title) = lower('" + DatabaseManager.EscapeStringForDb(trackToRemove.Title) + "') " +
													"and lower(Artist) = lower('" + DatabaseManager.EscapeStringForDb(trackToRemove.Artist) + "');");
			if (sid != null && !sid.Equals(""))
			{
				// sid came from this table's integer ID column and goes into the condition as
				// text.
				return _databaseManager.Delete(list.ToString(), "ID = " + sid);

			}
			// A miss is logged at error level and reported as false.
			LogWriter.Error("Track [" + trackToRemove.Title + "] not found in [" + list + "] track list");
			return false;
		}

		public bool ClearTrackList(TrackListType list)
		{
			// Removes every row from the list. Exceptions from ExecuteNonQuery are not caught, so
			// true only means the call returned.
			_databaseManager.ExecuteNonQuery("delete from " + list);
			return true;
		}

		/// <summary>
		/// Gets a count of the tracks in a tracklist table
		/// </summary>
		/// <param name="listName"></param>
		/// <returns></returns>
		public int GetTrackListCount(string listName)
		{
			// The table name arrives as free text and is quoted as an identifier, so 'Playlist'
			// becomes "Playlist". A failure such as an unknown table is logged with the query and
			// gives 0.
			var sql = "select COUNT(Title) from " + QuoteIdentifier(listName) + ";";

			try
			{
				return Int32.Parse(_databaseManager.ExecuteScalar(sql), CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "From query[" + sql + "]"));
				return 0;
			}

		}

	    internal void RaiseTracksLoadedToTracklistEvent(List<DLL_Track> tracks, TrackListType tracklistType)
	    {
            // Passes the caller's own list object. LoadTrackList clears that list right after this
            // returns, so a handler has to copy the tracks and not keep the reference.
            TracksLoadedToTracklistEvent?.Invoke(tracks, tracklistType);
	    }

		private static string QuoteIdentifier(string identifier)
		{
			// SQLite identifier quoting: wraps the text in double quotes and doubles any double
			// quote inside, so my"col becomes "my""col".
			return "\"" + identifier.Replace("\"", "\"\"") + "\"";
		}

		private static string BuildSortDirection(string sortOrder)
		{
			// Only "desc" in any case, after trimming, gives desc; anything else, including
			// "descending", gives asc.
			if (sortOrder != null && sortOrder.Trim().Equals("desc", StringComparison.OrdinalIgnoreCase))
			{
				return "desc";
			}
			return "asc";
		}

	    /// <summary>
		/// Loads all the tracks of a track list table and passes them on in batches
		/// </summary>
		/// <param name="list"></param>
		/// <param name="sortKey"></param>
		/// <param name="sortOrder"></param>
		public bool LoadTrackList(TrackListType list, string sortKey, string sortOrder)
		{
			// Reads a whole list, optionally ordered by a quoted column name, turns each row into
			// a DLL_Track and hands the tracks to TracksLoadedToTracklistEvent in batches. Any
			// exception, including the SyncException on cancel, is logged and returned as false,
			// by which time some batches may already have gone out.
			try
			{
				var tracks = new List<DLL_Track>();
				var sortedTracksQueryString = "select * from " + list;
				// With no sortKey, rows come back in whatever order SQLite returns them.
				if (sortKey != null && !sortKey.Equals(""))
				{
					sortedTracksQueryString += " order by " + QuoteIdentifier(sortKey);
					if (sortOrder != null && !sortOrder.Equals(""))
					{
						sortedTracksQueryString += " " + BuildSortDirection(sortOrder);
					}
					else
					{
						sortedTracksQueryString += " asc" ;  // default to asc
					}
				}

				LogWriter.Debug("Loading tracks from [" + list + "] using SQL[" + sortedTracksQueryString + "]..");
				var tracksResult = _databaseManager.GetDataTable(sortedTracksQueryString);
				LogWriter.Debug("Rows to load [" + tracksResult.Rows.Count + "]");
				var successfulTrackAdds = 0;
				foreach (DataRow row in tracksResult.Rows)
				{
					// Starts as a default DLL_Track, so if conversion throws, the IsValid check
					// below judges that default object.
					var convertedTrack = new DLL_Track();
					try
					{
						List<string> genres = CommonHelper.GenresStringToList(DatabaseManager.SafeCastToString(row["Genres"]));
						List<DLL_TrackPrice> prices = CommonHelper.PricesStringToList(DatabaseManager.SafeCastToString(row["Prices"]));
                        List<DLL_TrackSource> sources = CommonHelper.SourcesStringToList(DatabaseManager.SafeCastToString(row["Sources"]));
						convertedTrack = new DLL_Track(DatabaseManager.SafeCastToString(row["Title"]),
														   DatabaseManager.SafeCastToString(row["Artist"]),
														   DatabaseManager.SafeCastToString(row["Remixer"]),
														   DatabaseManager.SafeCastToString(row["PublishingLabel"]),
														   genres,
														   DatabaseManager.SafeCastToDateTime(row["ReleaseDate"]),
														   DatabaseManager.SafeCastToString(row["PreviewURL"]),
														   DatabaseManager.SafeCastToString(row["PreloadedPreviewURL"]),
														   prices,
														   DatabaseManager.SafeCastToString(row["CoverURL"]),
														   DatabaseManager.SafeCastToBoolean(row["Listened"]),
														   sources
							) {Bpm = DatabaseManager.SafeCastToInt(row["BPM"])};
					}
					catch (Exception)
					{
						LogWriter.Error(string.Format("Problem loading track data to {0}", list));
					}
					
					if (convertedTrack.IsValid())
					{
						LogWriter.Debug(string.Format("Loading track [{0}][{1}]",convertedTrack.Title,convertedTrack.Artist));
						tracks.Add(convertedTrack);
						successfulTrackAdds++;
					}
					else
					{
						LogWriter.Warn(string.Format("Attempt to load invalid track Title[{0}] Artist[{1}]",convertedTrack.Title,convertedTrack.Artist));
					}

					// A batch is sent once it holds more than 50 tracks, so 120 valid rows arrive
					// as 51, 51 and 18.
					if (tracks.Count > 50)
					{
					    RaiseTracksLoadedToTracklistEvent(tracks, list); 
						tracks.Clear();
					}

					// Checked after each row, so a cancel can come after batches have already been
					// delivered.
					if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
					{
						throw new SyncException("Synch cancelled");
					}
				}

				if (tracks.Count > 0)
				{
                    RaiseTracksLoadedToTracklistEvent(tracks, list); 
					tracks.Clear();
				}

				LogWriter.Debug("Loaded [" + successfulTrackAdds + "] tracks successfully");
				return true;
			}
			catch (Exception e)
			{
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed loading tracklist"));
			}
			return false;
		}

		/// <summary>
		/// Populates a track list pool with only tracks of a a certain file type
		/// </summary>
		/// <param name="list"></param>
		/// <param name="sortKey"></param>
		/// <param name="sortOrder"></param>
		/// <param name="typesToLoad"></param>
		/// <returns></returns>
		public bool LoadTrackList(TrackListType list, string sortKey, string sortOrder, MusicFileTypes typesToLoad)
		{
			// Same batching as the other overload, plus a WHERE on the Prices text. This overload
			// has no try/catch, so conversion errors and the SyncException on cancel reach the
			// caller, and it returns true whenever it finishes.
			var tracks = new List<DLL_Track>();

			// this is where we filter based upon type of file we want to supply
			var allWhere = "";
			// Standard keeps rows whose Prices text contains wav, mp3 or aif anywhere, and Stem
			// keeps rows containing "stem-". Any other MusicFileTypes value adds no filter.
			switch (typesToLoad)
			{
				case MusicFileTypes.Standard:
					// COLLATE NOCASE binds only to the last LIKE, but SQLite's LIKE already
					// ignores ASCII case by default, so "MP3" matches the second pattern as well.
					allWhere = " where Prices like '%wav%' or Prices like '%mp3%' or Prices like '%aif%' COLLATE NOCASE";
					break;
				case MusicFileTypes.Stem:
					allWhere = " where Prices like '%stem-%' ";
					break;
			} 

			var sortedTracksQueryString = "select * from " + list + allWhere;
			if (sortKey != null && !sortKey.Equals(""))
			{
				sortedTracksQueryString += " order by " + QuoteIdentifier(sortKey);
				if (sortOrder != null && !sortOrder.Equals(""))
				{
					sortedTracksQueryString += " " + BuildSortDirection(sortOrder);
				}
				else
				{
					sortedTracksQueryString += " asc" ;  // default to asc
				}
			}

			LogWriter.Debug("Loading tracks from [" + list + "] using SQL[" + sortedTracksQueryString + "]..");
			DataTable tracksResult = _databaseManager.GetDataTable(sortedTracksQueryString);
			LogWriter.Debug("Rows to load [" + tracksResult.Rows.Count + "]");
			var successfulTrackAdds = 0;
			foreach (DataRow row in tracksResult.Rows)
			{
				List<string> genres = CommonHelper.GenresStringToList(DatabaseManager.SafeCastToString(row["Genres"]));
				List<DLL_TrackPrice> prices = CommonHelper.PricesStringToList(DatabaseManager.SafeCastToString(row["Prices"]));
                List<DLL_TrackSource> sources = CommonHelper.SourcesStringToList(DatabaseManager.SafeCastToString(row["Sources"]));
				var convertedTrack = new DLL_Track(DatabaseManager.SafeCastToString(row["Title"]),
												   DatabaseManager.SafeCastToString(row["Artist"]),
												   DatabaseManager.SafeCastToString(row["Remixer"]),
												   DatabaseManager.SafeCastToString(row["PublishingLabel"]),
												   genres,
												   DatabaseManager.SafeCastToDateTime(row["ReleaseDate"]),
												   DatabaseManager.SafeCastToString(row["PreviewURL"]),
												   DatabaseManager.SafeCastToString(row["PreloadedPreviewURL"]),
												   prices,
												   DatabaseManager.SafeCastToString(row["CoverURL"]),
												   DatabaseManager.SafeCastToBoolean(row["Listened"]),
												   sources
					) {Bpm = DatabaseManager.SafeCastToInt(row["BPM"])};
				if (convertedTrack.IsValid())
				{
					LogWriter.Debug("Loading track [" + convertedTrack.Title + "][" + convertedTrack.Artist + "]");
					tracks.Add(convertedTrack);
					successfulTrackAdds++;
				}
				else
				{
					LogWriter.Warn("Attempt to load invalid track Title[" + convertedTrack.Title + "] Artist[" + convertedTrack.Artist + "]");
				}

				if (tracks.Count > 50)
				{
					RaiseTracksLoadedToTracklistEvent(tracks, list); 
					tracks.Clear();
				}

				if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
				{
					throw new SyncException("Synch cancelled");
				}
			}

			if (tracks.Count > 0)
			{
                RaiseTracksLoadedToTracklistEvent(tracks, list); 
				tracks.Clear();
			}
			LogWriter.Debug("Loaded [" + successfulTrackAdds + "] tracks successfully");
			return true;
		}
		
        /// <summary>
        /// Updates all the tracks in the playlist to make them as having been listened to
        /// </summary>
		public void MarkAllPlaylistTracksListened()
		{
			// Sets Listened on every Playlist row, whatever its current value; Shortlist is not
			// affected.
			var sql = "update Playlist set Listened = 1;";
			_databaseManager.ExecuteNonQuery(sql);
		}

		public void RemoveListenedTracksFromPlaylist()
		{
			// Removes only rows whose Listened equals 1; rows with 0 or NULL stay.
			var sql = "delete from Playlist where Listened = 1;";
			_databaseManager.ExecuteNonQuery(sql);
		}

		/// <summary>
		/// Load up app messages
		/// </summary>
		/// <returns></returns>
		internal List<InAppMessage> LoadInAppMessageQueue()
		{
			LogWriter.Debug("Loading InAppMessageQueue");
			// A missing or empty row gives an empty list. A deserialization failure is not caught
			// here and reaches the caller.
			var storedMessageItems = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'InAppMessageQueue';");
			List<InAppMessage> outMessages;
			if (storedMessageItems != null && !storedMessageItems.Equals(""))
			{
				LogWriter.Debug("InAppMessageQueue are present in data store");
				outMessages = SerializerHelper.DeserializeFromXml<List<InAppMessage>>(storedMessageItems);
			}
			else
			{
				LogWriter.Debug("No InAppMessageQueue present in data store, returning a default settings object");
				outMessages = new List<InAppMessage>();
			}
			return outMessages;
		}

		/// <summary>
		/// Save app messages
		/// </summary>
		/// <param name="queueToSave"></param>
		internal void SaveInAppMessageQueue(List<InAppMessage> queueToSave)
		{
			LogWriter.Debug("Saving InAppMessageQueue");
			// Replaced under the fixed group "InAppMessageQueue" by delete then insert inside one
			// transaction, the same pattern as the other settings saves.
			var storedMessagesString = SerializerHelper.SerializeToXml(queueToSave);

			if (storedMessagesString != null && !storedMessagesString.Equals(""))
			{
				LogWriter.Debug("Storing InAppMessageQueue in data store");
				// start
				_databaseManager.StartTransaction();

				// delete
				_databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'InAppMessageQueue';");

				// insert
				_databaseManager.PrepareStatement("InsertInAppMessageQueue", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('InAppMessageQueue', @" + "SETTINGSVALUE);");
				var parameters = new Dictionary<string, object>
					{
						{"SETTINGSVALUE", storedMessagesString}
					};
				_databaseManager.ExecutePreparedNonQuery("InsertInAppMessageQueue", parameters);

				// end
				_databaseManager.CommitTransaction();
				_databaseManager.ClearPreparedStatements(new[] { "InsertInAppMessageQueue" });
			}
			else
			{
				LogWriter.Error("Failed serializing InAppMessageQueue object, cannot save them to data store");
			}
		}

	    /// <summary>
		/// Loads application settings from a local XML file
		/// </summary>
		/// <returns></returns>
		public DLL_Settings LoadApplicationSettings()
		{
			LogWriter.Debug("Loading ApplicationSettings");
			// Returns a new default DLL_Settings both when no row exists and when the stored XML
			// fails to deserialize; the next save deletes and rewrites the row either way.
			var storedSettings = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'MainApplicationSettings';");
			if (storedSettings != null && !storedSettings.Equals(""))
			{
				LogWriter.Debug("ApplicationSettings are present in data store");
				try
				{
					return SerializerHelper.DeserializeFromXml<DLL_Settings>(storedSettings);
				}
				catch (Exception e)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed loading application settings"));
				}
				
			}
			LogWriter.Debug("No ApplicationSettings present in data store, returning a default settings object");
			return new DLL_Settings();
		}
	    
		/// <summary>
		/// Saves the application's settings to our local XML file
		/// </summary>
		/// <param name="oSettingsToSave"></param>
		public void SaveApplicationSettings(DLL_Settings oSettingsToSave)
		{
			LogWriter.Debug("Saving ApplicationSettings");
			// Of the settings saves, only this one handles SQLite errors. A Corrupt error code
			// moves the file aside through ResetToNewDatabase and saves again into the fresh
			// database. Any other SqliteException rolls back and clears the statement. Other
			// exception types propagate.
			var storedSettings = SerializerHelper.SerializeToXml(oSettingsToSave);

			try
			{
				if (storedSettings != null && !storedSettings.Equals(""))
				{
					LogWriter.Debug("Storing ApplicationSettings in data store");
					// start
					_databaseManager.StartTransaction();

					// delete
					_databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'MainApplicationSettings';");

					// insert
					_databaseManager.PrepareStatement("InsertMainApplicationSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('MainApplicationSettings', @" + "SETTINGSVALUE);");
					var parameters = new Dictionary<string, object>
					{
						{"SETTINGSVALUE", storedSettings}
					};
					_databaseManager.ExecutePreparedNonQuery("InsertMainApplicationSettings", parameters);

					// end
					_databaseManager.CommitTransaction();
					_databaseManager.ClearPreparedStatements(new[] { "InsertMainApplicationSettings" });
				}
				else
				{
					LogWriter.Error("Failed serializing ApplicationSettings object, cannot save them to data store");
				}
			}
			catch (SqliteException e)
			{
				if (e.ErrorCode.Equals(SQLiteErrorCode.Corrupt))
				{
					// The fresh database has the tables but none of the other stored groups; only
					// these settings are written back into it.
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "SQLite Database is corrupt, resetting database"));
					ResetToNewDatabase();
					SaveApplicationSettings(oSettingsToSave);
				}
				else
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Problem with SQLite database, failed saving application settings"));
					_databaseManager.RollbackTransaction();
					_databaseManager.ClearPreparedStatements(new[] { "InsertMainApplicationSettings" });
				}
			}
		}
		
		/// <summary>
		/// Loads applicatino's LastFetchTimes from a local XML file
		/// </summary>
		/// <returns></returns>
		public SerializableDictionary<string, DateTime> LoadLastFetchTimes()
		{
			LogWriter.Debug("Loading LastFetchTimes");
			// Tries XML first, then the string form read by DeserializeFromString, copying the
			// result into a SerializableDictionary. If both fail or nothing is stored, an empty
			// dictionary comes back. Saves always write XML, so a value read through the second
			// path is stored as XML the next time it is saved.
			var storedLastFetchTimes = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'DatasourceLastFetchTimes';");
			if (storedLastFetchTimes != null && !storedLastFetchTimes.Equals(""))
			{
				LogWriter.Debug("LastFetchTimes are present in data store");
				try
				{
					LogWriter.Debug("Trying to de-serialize from XML");
					return SerializerHelper.DeserializeFromXml<SerializableDictionary<string, DateTime>>(storedLastFetchTimes);
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from binary"));
				}

				try
				{
					LogWriter.Debug("Trying to de-serialize from binary");
					Dictionary<string, DateTime> binary = SerializerHelper.DeserializeFromString<Dictionary<string, DateTime>>(storedLastFetchTimes); 
					
					var serDict = new SerializableDictionary<string, DateTime>();
					foreach(var key in binary.Keys)
					{
						serDict.Add(key, binary[key]);
					}
					return serDict;
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from binary"));
				}
				
			}
			LogWriter.Debug("No LastFetchTimes present in data store, returning a default LastFetchTimes object");
			return new SerializableDictionary<string, DateTime>();
		}
		
		/// <summary>
		/// Saves the application's LastFetchTimes to our local XML file
		/// </summary>
		/// <param name="oLastFetchTimesToSave"></param>
		public void SaveLastFetchTimes(SerializableDictionary<string, DateTime> oLastFetchTimesToSave)
		{
			LogWriter.Debug("Saving LastFetchTimes");
			// Written under "DatasourceLastFetchTimes" by delete then insert; the full XML is
			// logged at debug level.
			var storedLastFetchTimes = SerializerHelper.SerializeToXml(oLastFetchTimesToSave);

			if (storedLastFetchTimes != null && !storedLastFetchTimes.Equals(""))
			{
				LogWriter.Debug("Storing LastFetchTimes in data store [" + storedLastFetchTimes + "]");
				// start
				_databaseManager.StartTransaction();

				// delete
				_databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'DatasourceLastFetchTimes';");

				// insert
				_databaseManager.PrepareStatement("InsertLFAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('DatasourceLastFetchTimes', @" + "SETTINGSVALUE);");
				var parameters = new SerializableDictionary<string, object> { { "SETTINGSVALUE", storedLastFetchTimes } };
				_databaseManager.ExecutePreparedNonQuery("InsertLFAppSettings", parameters);

				// end
				_databaseManager.CommitTransaction();
				_databaseManager.ClearPreparedStatements(new[] { "InsertLFAppSettings" });
			}
			else
			{
				LogWriter.Error("Failed serializing LastFetchTimes object, cannot save them to data store");
			}
		}

		/// <summary>
		/// Loads applicatino's SupressedGenres from a local XML file
		/// </summary>
		/// <returns></returns>
		public SerializableDictionary<string, SerializableDictionary<string, bool>> LoadSupressedGenres()
		{
			LogWriter.Debug("Loading SupressedGenres");
			// Two-level map. The fallback rebuilds each inner dictionary key by key, because
			// DeserializeFromString returns plain Dictionary types and not SerializableDictionary.
			var storedSupressedGenres = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'DatasourceSupressedGenres';");
			if (storedSupressedGenres != null && !storedSupressedGenres.Equals(""))
			{
				LogWriter.Debug("SupressedGenres are present in data store");
				try
				{
					LogWriter.Debug("Trying to de-serialize from XML");
					return SerializerHelper.DeserializeFromXml<SerializableDictionary<string, SerializableDictionary<string, bool>>>(storedSupressedGenres);
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from XML"));
				}

				try
				{
					LogWriter.Debug("Trying to de-serialize from binary");
					Dictionary<string, Dictionary<string, bool>> binary = SerializerHelper.DeserializeFromString<Dictionary<string, Dictionary<string, bool>>>(storedSupressedGenres); 
					
					var serDict = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
					foreach(var key in binary.Keys)
					{
						serDict.Add(key, new SerializableDictionary<string, bool>());
						foreach(var subKey in binary[key].Keys)
						{
							serDict[key].Add(subKey, binary[key][subKey]);
						}
					}
					return serDict;
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from binary"));
				}
				
			}
			LogWriter.Debug("No SupressedGenres present in data store, returning a default SupressedGenres object");
			return new SerializableDictionary<string, SerializableDictionary<string, bool>>();
		}

		/// <summary>
		/// Saves the application's SupressedGenres to our local XML file
		/// </summary>
		/// <param name="oSupressedGenresToSave"></param>
		public void SaveSupressedGenres(SerializableDictionary<string, SerializableDictionary<string, bool>> oSupressedGenresToSave)
		{
			LogWriter.Debug("Saving SupressedGenres");
			// Stored under "DatasourceSupressedGenres" by delete then insert inside one
			// transaction.
			var storedSupressedGenres = SerializerHelper.SerializeToXml(oSupressedGenresToSave);

			if (storedSupressedGenres != null && !storedSupressedGenres.Equals(""))
			{
				LogWriter.Debug("Storing SupressedGenres in data store [" + storedSupressedGenres + "]");
				// start
				_databaseManager.StartTransaction();

				// delete
				_databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'DatasourceSupressedGenres';");

				// insert
				_databaseManager.PrepareStatement("InsertSGAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('DatasourceSupressedGenres', @" + "SETTINGSVALUE);");
				var parameters = new Dictionary<string, object>
					{
						{"SETTINGSVALUE", storedSupressedGenres}
					};
				_databaseManager.ExecutePreparedNonQuery("InsertSGAppSettings", parameters);

				// end
				_databaseManager.CommitTransaction();
				_databaseManager.ClearPreparedStatements(new[] { "InsertSGAppSettings" });
			}
			else
			{
				LogWriter.Error("Failed serializing SupressedGenres object, cannot save them to data store");
			}
		}
	    
		/// <summary>
		/// Loads applicatino's DatasourceSettings from a local XML file
		/// </summary>
		/// <returns></returns>
		public SerializableDictionary<string, SerializableDictionary<string, bool>> LoadDatasourceSettings()
		{
			LogWriter.Debug("Loading DatasourceSettings");
			// Same shape and fallback as LoadSupressedGenres, under the group
			// "DatasourceSettings".
			var storedDatasourceSettings = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'DatasourceSettings';");
			if (storedDatasourceSettings != null && !storedDatasourceSettings.Equals(""))
			{
				LogWriter.Debug("DatasourceSettings are present in data store");
				try
				{
					LogWriter.Debug("Trying to de-serialize from XML");
					return SerializerHelper.DeserializeFromXml<SerializableDictionary<string, SerializableDictionary<string, bool>>>(storedDatasourceSettings);
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from binary"));
				}

				try
				{
					LogWriter.Debug("Trying to de-serialize from binary");
					Dictionary<string, Dictionary<string, bool>> binary = SerializerHelper.DeserializeFromString<Dictionary<string, Dictionary<string, bool>>>(storedDatasourceSettings); 
					
					var serDict = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
					foreach(var key in binary.Keys)
					{
						serDict.Add(key, new SerializableDictionary<string, bool>());
						foreach(var subKey in binary[key].Keys)
						{
							serDict[key].Add(subKey, binary[key][subKey]);
						}
					}
					return serDict;
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from binary"));
				}
				
			}
			LogWriter.Debug("No DatasourceSettings present in data store, returning a default DatasourceSettings object");
			return new SerializableDictionary<string, SerializableDictionary<string, bool>>();
		}

		/// <summary>
		/// Saves the application's DatasourceSettings to the local data store
		/// </summary>
		/// <param name="datasourceSettings"></param>
		public void SaveDatasourceSettings(SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings)
		{
			LogWriter.Debug("Saving DatasourceSettings");
			// Stored under "DatasourceSettings" by delete then insert inside one transaction.
			var storedDatasourceSettings = SerializerHelper.SerializeToXml(datasourceSettings);

			if (storedDatasourceSettings != null && !storedDatasourceSettings.Equals(""))
			{
				LogWriter.Debug("Storing DatasourceSettings in data store [" + storedDatasourceSettings + "]");
				// start
				_databaseManager.StartTransaction();

				// delete
				_databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'DatasourceSettings';");

				// insert
				_databaseManager.PrepareStatement("InsertDSAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('DatasourceSettings', @" + "SETTINGSVALUE);");
				var parameters = new Dictionary<string, object>
					{
						{"SETTINGSVALUE", storedDatasourceSettings}
					};
				_databaseManager.ExecutePreparedNonQuery("InsertDSAppSettings", parameters);

				// end
				_databaseManager.CommitTransaction();
				_databaseManager.ClearPreparedStatements(new[] { "InsertDSAppSettings" });
			}
			else
			{
				LogWriter.Error("Failed serializing DatasourceSettings object, cannot save them to data store");
			}
		}

		/// <summary>
		/// Loads filter settings from the local data store
		/// </summary>
		/// <returns></returns>
		public List<DLL_Filter> LoadFilters()
		{
			LogWriter.Debug("Loading Filters");
			// Tries XML, then the string form. If both fail, the final call repeats the
			// string-form read outside any try, so its exception reaches the caller instead of an
			// empty list. An empty list comes back only when nothing is stored.
			var storedFilters = _databaseManager.ExecuteScalar("select SettingsForGroup from ApplicationSettings where SettingsGroupName = 'TrackFilters';");
			if(storedFilters != null && !storedFilters.Equals(""))
			{
				LogWriter.Debug("Filters are present in data store");
				try
				{
					LogWriter.Debug("Trying to de-serialize from XML");
					return SerializerHelper.DeserializeFromXml<List<DLL_Filter>>(storedFilters);
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from binary"));
				}

				try
				{
					LogWriter.Debug("Trying to de-serialize from binary");
					return SerializerHelper.DeserializeFromString<List<DLL_Filter>>(storedFilters);
				}
				catch (Exception e)
				{
					LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(e, "Failed de-serializing from binary"));
				}

                return SerializerHelper.DeserializeFromString<List<DLL_Filter>>(storedFilters);
			}
			LogWriter.Debug("No Filters present in data store, returning a default settings object");
			return new List<DLL_Filter>();
		}

		/// <summary>
		/// Saves filters to the local data store
		/// </summary>
		/// <param name="oFiltersToSave"></param>
		public void SaveFilters(List<DLL_Filter> oFiltersToSave)
		{
			// Reads oFiltersToSave.Count before serializing, so a null list throws here.
			LogWriter.Debug("Saving [" + oFiltersToSave.Count + "] Filters");
			var storedFilters = SerializerHelper.SerializeToXml(oFiltersToSave);

			if (storedFilters != null && !storedFilters.Equals(""))
			{
				LogWriter.Debug("Storing Filters in data store [" + storedFilters + "]");
				// start
				_databaseManager.StartTransaction();

				// delete
				_databaseManager.ExecuteNonQuery("delete from ApplicationSettings where SettingsGroupName = 'TrackFilters';");

				// insert
				_databaseManager.PrepareStatement("InsertFilterAppSettings", "insert into ApplicationSettings (SettingsGroupName, SettingsForGroup) values ('TrackFilters', @" + "SETTINGSVALUE);");
				var parameters = new Dictionary<string, object>
					{
						{"SETTINGSVALUE", storedFilters}
					};
				_databaseManager.ExecutePreparedNonQuery("InsertFilterAppSettings", parameters);

				// end
				_databaseManager.CommitTransaction();
				_databaseManager.ClearPreparedStatements(new[] { "InsertFilterAppSettings" });
				
			}
			else
			{
				LogWriter.Error("Failed serializing Filters object, cannot save them to data store");
			}
		}

		internal void Close()
		{
			// Calls Cleanup on the current manager without replacing it, so later calls on this
			// instance go to the cleaned-up manager.
			_databaseManager.Cleanup();
		}

		internal List<TrackHistoryItem> GetItemsFromHistory()
		{
			// Joins history with artists ordered by ID, so each item's artist rows sit next to
			// each other, and folds each run of equal IDs into one TrackHistoryItem. Rows
			// (7,'X','A'), (7,'X','B'), (9,'Y','C') give item 7 with artists A and B, and item 9
			// with C. History rows with no artist rows are dropped by the inner join.
			LogWriter.Debug("Loading items from history..");
			var outHistoryItems = new List<TrackHistoryItem>();
			var historyQuery = "select trackhistory.id, title, dateadded, Artist " +
							   "from trackhistory " +
							   "inner " +
							   "join trackhistoryartists " +
							   "on trackhistory.id = trackhistoryartists.id " +
							   "order by trackhistory.id asc";

			var historyTracksTable = _databaseManager.GetDataTable(historyQuery);
			
			LogWriter.Debug("Rows to load [" + historyTracksTable.Rows.Count + "]");
			long i = 0;
			TrackHistoryItem lastTrack = null;
			foreach (DataRow row in historyTracksTable.Rows)
			{
				if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
				{
					throw new SyncException("Synch cancelled");
				}

				var track = new TrackHistoryItem(
						Convert.ToInt64(row["ID"]),
						DatabaseManager.SafeCastToString(row["Title"]),
						Convert.ToDateTime(row["DateAdded"])
					);
				// Added to the new object as well, but that object is discarded when the row
				// continues the previous item.
				track.Artists.Add(DatabaseManager.SafeCastToString(row["Artist"]));
				if ((lastTrack != null) && (lastTrack.Id == track.Id))
				{
					// do nothing other than add the artists
					lastTrack.Artists.Add(DatabaseManager.SafeCastToString(row["Artist"]));
					LogWriter.Debug("Updated Artist[" + track.Artist + "] to history item ID[" + track.Id + "]");
				}
				else
				{
					if (lastTrack != null)
					{
						outHistoryItems.Add(lastTrack);
						LogWriter.Debug("Loaded NEW history item ID[" + track.Id + "] Title[" + track.Title + "] Artists[" + track.Artist + "] DateAdded[" + track.DateAdded + "]");
					}
					// A finished item is added only when a new ID appears, so the last one needs
					// the add after the loop.
					lastTrack = track;
				}
			
				i++;
				if (ProgressUpdate != null)
				{
					// Percent of joined rows, not of items: with 200 rows, row 50 reports
					// Convert.ToInt32(50 * 0.5) = 25. An empty table never enters the loop, so the
					// division never runs.
					ProgressUpdate(this, null, Convert.ToInt32(i * (100.0 / historyTracksTable.Rows.Count)));
				}
				
				if (ProgressMessage != null)
				{
					ProgressMessage(this, "History: " + i + " of " + historyTracksTable.Rows.Count);
				}
			}

			if (lastTrack != null)
			{
				outHistoryItems.Add(lastTrack);
			}

			return outHistoryItems;
		}

		#region Events
		/// <summary>
		/// Carries a message and a 0 to 100 value. AddTracksToList sends text with a percentage,
		/// while GetItemsFromHistory sends null text.
		/// </summary>
		public delegate void ProgressEventHandler(DataAccessManager l, string message, int percentComplete);

		public event ProgressEventHandler ProgressUpdate;
		/// <summary>
		/// Text only; GetItemsFromHistory raises it as "History: i of n" for every joined row.
		/// </summary>
		public delegate void MessageEventHandler(DataAccessManager l, string message);

		public event MessageEventHandler ProgressMessage;

	    /// <summary>
	    /// Receives the batches from both LoadTrackList overloads.
	    /// </summary>
	    public delegate void TracksLoadedToTracklistEventHandler(List<DLL_Track> tracks, TrackListType tracklistType);

	    public event TracksLoadedToTracklistEventHandler TracksLoadedToTracklistEvent;

        /// <summary>
        /// AddHistoryItemsToHistory and AddTracksToHistory send progress 1 with an empty message
        /// for each item, so a listener counts items by adding them up.
        /// </summary>
        public delegate void BulkOperationProgressEventHandler(int progress, string message);

        public event BulkOperationProgressEventHandler BulkOperationProgressEvent;
	    
		#endregion

        #region Track data source config methods

        /// <summary>
        /// Prefix for the ApplicationSettings group names of track data source configs; name "Foo"
        /// is stored under "TDSConfig_Foo".
        /// </summary>
        const string TrackDataSourceConfigKeyPrefix = "TDSConfig_";

	    #endregion
    }
}
