/*
 * Brings stored data up to the current layout in two kinds of step. Legacy data held by
 * ConfigurationHelper and the two TrackListManager instances is copied into the database through
 * DataAccessManager, and each legacy source is removed afterwards. The Playlist, Shortlist and
 * ActionTracking tables are rebuilt, and price strings are rewritten, when their layout or content
 * is out of date. Each step has a check, and MigrationRequired, GetTotalMigrationSteps and
 * MigrateStorage run largely the same checks, so a caller can ask whether work is needed, get a
 * step total and then run the migration. Progress goes out through MigrationProgressEvent as
 * increments counted toward that total.
 */
using APICommon.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Core
{
    /// <summary>
    /// Holds no state of its own beyond the injected managers and the event subscribers, so every
    /// check re-reads configuration or database state each time it is called.
    /// </summary>
    public class StorageMigrator
    {
        #region Members

        /// <summary>
        /// Logger named after the declaring type, which is found by reflection on the current
        /// method rather than written out.
        /// </summary>
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of all legacy data: the Legacy...Exists checks decide which steps run, Get...
        /// reads the old data, and Remove... deletes it once it has been written to the database.
        /// </summary>
        private readonly ConfigurationHelper _configurationHelper;
        /// <summary>
        /// Target of the migration: writes settings, lists and filters, answers the schema
        /// questions, and hands out the database manager used for raw SQL, transactions and
        /// prepared statements.
        /// </summary>
        private readonly DataAccessManager _dataAccessManager;
        /// <summary>
        /// Supplies the legacy tracks written to the Playlist table. It has the same type as the
        /// shortlist manager, so only the constructor argument order decides which list is which.
        /// </summary>
        private readonly TrackListManager _playlistManager;
        /// <summary>
        /// Supplies the legacy tracks written to the Shortlist table, and its legacy list count
        /// feeds GetTotalMigrationSteps.
        /// </summary>
        private readonly TrackListManager _shortlistManager;
        /// <summary>
        /// Used only when prices are rewritten, to find the currency code of the datasource whose
        /// name is stored with each legacy price.
        /// </summary>
        private readonly DatasourceManager _datasourceManager;

        /// <summary>
        /// The argument is the number of steps just completed, not a running total or percentage;
        /// subscribers add these values up against GetTotalMigrationSteps.
        /// </summary>
        public delegate void MigrationProgressEventHandler(int progress);

        /// <summary>
        /// Raised once per completed step, or once per batch of tracks with the batch size as its
        /// argument.
        /// </summary>
        public event MigrationProgressEventHandler MigrationProgressEvent;

        #endregion

        #region Constructor

        /// <summary>
        /// The fourth and fifth arguments are stored as the playlist and shortlist managers in that
        /// order; passing them the other way round would copy each legacy list into the other
        /// table.
        /// </summary>
        public StorageMigrator(ConfigurationHelper configurationHelper,
                               DataAccessManager dataAccessManager,
                               TrackHistoryManager trackHistoryManager,
                               TrackListManager playlistManager,
                               TrackListManager shortlistManager,
                               DatasourceManager datasourceManager)
        {
            _configurationHelper = configurationHelper;
            _dataAccessManager = dataAccessManager;
            _playlistManager = playlistManager;
            _shortlistManager = shortlistManager;
            _datasourceManager = datasourceManager;

            // Application settings are loaded as a side effect of construction, before any check
            // or migration method can run.
            _dataAccessManager.LoadApplicationSettings();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Forwards a step count to subscribers; every migration step except MigrateTrackHistory
        /// ends by calling this.
        /// </summary>
        internal void RaiseMigrationProgressEvent(int progress)
        {
            // With no subscribers the event is null, and invoking it would throw, so the call is
            // skipped instead.
            if (MigrationProgressEvent != null)
            {
                MigrationProgressEvent.Invoke(progress);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs every step whose check passes, in a fixed order, and returns true once they have
        /// all run. A failing step throws out of this method, and there is no false path. Each
        /// check is evaluated once at the point where it appears.
        /// </summary>
        public bool MigrateStorage()
        {
           
            // The DateTimeAdded and Bpm checks here require the legacy list to be absent. When a
            // legacy list is copied later in this same call, those column checks have already been
            // passed over and are only evaluated again on a later call.
            if (DateTimeAddedMigrationRequired(TrackListType.Playlist))
            {
                LogWriter.Debug("Migrating Playlist to record DateTimeAdded..");
                MigratePlaylistForDateTimeAdded();
            }

            if (DateTimeAddedMigrationRequired(TrackListType.Shortlist))
            {
                LogWriter.Debug("Migrating Shortlist to record DateTimeAdded..");
                MigrateShortlistForDateTimeAdded();
            }

            // The rebuild copies DateTimeAdded from the current Playlist table, so it runs after
            // the DateTimeAdded rebuild above has added that column.
            if (BpmMigrationRequired(TrackListType.Playlist))
            {
                LogWriter.Debug("Migrating Playlist to record Bpm..");
                MigratePlaylistForBpm();
            }

            if (BpmMigrationRequired(TrackListType.Shortlist))
            {
                LogWriter.Debug("Migrating Shortlist to record Bpm..");
                MigrateShortlistForBpm();
            }

            // Legacy track history is counted by MigrationRequired but not by
            // GetTotalMigrationSteps, and its step raises no progress event.
            if (_configurationHelper.LegacyTrackHistoryExists())
            {
                LogWriter.Debug("Migrating Trackhistory..");
                MigrateTrackHistory();
            }

            if (_configurationHelper.LegacyPlaylistExists())
            {
                LogWriter.Debug("Migrating Playlist..");
                MigratePlaylist();
            }

            if (_configurationHelper.LegacyShortlistExists())
            {
                LogWriter.Debug("Migrating Shortlist..");
                MigrateShortlist();
            }

            if (_configurationHelper.LegacySettingsExists())
            {
                LogWriter.Debug("Migrating Settings..");
                MigrateSettings();
            }

            if (_configurationHelper.LegacyLastFetchTimesExists())
            {
                LogWriter.Debug("Migrating LastFetchTimes..");
                MigrateLastFetchTimes();
            }

            if (_configurationHelper.LegacySupressedGenresExists())
            {
                LogWriter.Debug("Migrating SupressedGenres..");
                MigrateSupressedGenres();
            }

            if (_configurationHelper.LegacyFiltersExists())
            {
                LogWriter.Debug("Migrating Filters..");
                MigrateFilters();
            }

            // Evaluated after the legacy lists have been copied, so it also inspects rows written
            // by MigratePlaylist and MigrateShortlist earlier in this same call.
            if (PriceMigrationRequired())
            {
                LogWriter.Debug("Migrating Prices..");
                MigratePrices();
            }

            // ActionTracking is rebuilt last, after all list and settings steps.
            if (ActionCodeMigrationRequired())
            {
                LogWriter.Debug("Migrating ActionCode column..");
                MigrateActionCode();
            }

            LogWriter.Debug("Migration finished");

            // Returned unconditionally; a caller learns of failure only through an exception.
            return true;
        }

        /// <summary>
        /// Answers whether MigrateStorage would do any work, by OR-ing the same legacy-existence
        /// and schema checks. It returns false without checking anything when the data access layer
        /// has not been initialised.
        /// </summary>
        public bool MigrationRequired()
        {
            // A static flag on DataAccessManager, so the answer depends on global initialisation
            // state rather than on the instance held here.
            if (DataAccessManager.IsInitialised)
            {
                LogWriter.Debug("Checking whether storage migration is required");
                // The conditions are evaluated left to right and stop at the first true one, so
                // later checks, including the database queries behind PriceMigrationRequired, run
                // only when every earlier one is false.
                if (_configurationHelper.LegacyTrackHistoryExists() ||
                    _configurationHelper.LegacyPlaylistExists() ||
                    _configurationHelper.LegacyShortlistExists() ||
                    _configurationHelper.LegacySettingsExists() ||
                    _configurationHelper.LegacyLastFetchTimesExists() ||
                    _configurationHelper.LegacySupressedGenresExists() ||
                    _configurationHelper.LegacyFiltersExists() ||
                    DateTimeAddedMigrationRequired(TrackListType.Playlist) ||
                    DateTimeAddedMigrationRequired(TrackListType.Shortlist) ||
                    PriceMigrationRequired() ||
                    BpmMigrationRequired(TrackListType.Playlist) || 
                    BpmMigrationRequired(TrackListType.Shortlist)||
                    ActionCodeMigrationRequired())
                {
                    LogWriter.Debug("Storage migration is required");
                    return true;
                }
            }

            LogWriter.Debug("Storage migration is not required");
            return false;
        }

        /// <summary>
        /// True when no legacy playlist exists and the ActionCode width reported by the data access
        /// layer is below 40. MigrateActionCode declares the column as VARCHAR(40), the same figure
        /// this compares against.
        /// </summary>
        private bool ActionCodeMigrationRequired()
        {
            LogWriter.Debug("Checking migration status for action code");

            if (!_configurationHelper.LegacyPlaylistExists() &&
                _dataAccessManager.ActionCodeLength < 40)
            {
                LogWriter.Debug("Migration required");
                return true;
            }

            return false;
        }

        /// <summary>
        /// True if either list has a price entry without a currency. If only one list is flagged,
        /// MigratePrices still rewrites both lists.
        /// </summary>
        private bool PriceMigrationRequired()
        {
            return ListHasPricesWithoutCurrency(TrackListType.Playlist) || ListHasPricesWithoutCurrency(TrackListType.Shortlist);
        }

        /// <summary>
        /// Rewrites the Playlist and then the Shortlist, each in its own transaction, but reports
        /// them together as a single progress step, matching the one step GetTotalMigrationSteps
        /// adds for prices.
        /// </summary>
        private void MigratePrices()
        {
            //Migrate Playlist..
            LogWriter.Debug("Migrating prices..");
            // Playlist and Shortlist are handled one after the other, each in its own transaction,
            // before the single progress step is raised.
            UpdateListPricesWithoutCurrency(TrackListType.Playlist);

            //Migrate Shortlist..
            UpdateListPricesWithoutCurrency(TrackListType.Shortlist);

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Reads every Prices value in the list's table and looks only at the first comma-separated
        /// entry of each. If that entry has exactly two '|'-separated fields, the method returns
        /// true. For example, "A|1.99,B|2.49" gives first entry "A|1.99", which has 2 fields, so
        /// the result is true. An entry with three fields is not flagged.
        /// </summary>
        public bool ListHasPricesWithoutCurrency(TrackListType listType)
        {
            try
            {
                LogWriter.Debug($"Checking list [{listType}] has prices that need to be migrated..");

                // The enum value's name is used directly as the table name, so
                // TrackListType.Playlist queries the Playlist table.
                DataTable tracks = _dataAccessManager.GetDatabaseManager().GetDataTable("select Prices from " + listType, false);

                LogWriter.Debug($"Rows found [{tracks.Rows.Count}]");

                foreach (DataRow dataRow in tracks.Rows)
                {
                    var pricesObject = dataRow["Prices"];
                    // NULL prices are skipped. An empty string is not skipped, but it splits into
                    // a single entry with one field and so is not flagged.
                    if (!(pricesObject is DBNull))
                    {
                        string[] prices = ((string)pricesObject).Split(',');

                        // Only the first entry decides for the row, so a row whose later entries
                        // lack a currency is not detected if its first entry has some other number
                        // of fields.
                        if (prices.Length > 0 && prices[0].Split('|').Length == 2)
                        {
                            LogWriter.Debug("Price without currency found");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing table or column, is logged and treated as "no
                // migration needed", so the method returns false instead of throwing.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed checking whether list has prices without a currency", false));
            }

            return false;
        }

        /// <summary>
        /// Rewrites every row's Prices string. Each legacy entry is parsed, the currency code of
        /// its source datasource is attached, and the row is written back through one prepared
        /// update inside a single transaction.
        /// </summary>
        public void UpdateListPricesWithoutCurrency(TrackListType listType)
        {
            LogWriter.Debug($"Updating prices in [{listType}]..");

            // The statement name includes the list type, giving "MigrateTrackPricesPlaylist" and
            // "MigrateTrackPricesShortlist", so the two lists never share a prepared statement
            // name.
            string preparedUpdateStatement = $"MigrateTrackPrices{listType}";

            // The transaction is opened before the statement is prepared and the rows are read, so
            // all row updates commit together at CommitTransaction.
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().PrepareStatement(preparedUpdateStatement, $"update {listType} set Prices = @Prices where ID = @ID;");

            // Every row is selected, not only those flagged by ListHasPricesWithoutCurrency, so
            // all price strings in the table are re-encoded.
            DataTable tracks = _dataAccessManager.GetDatabaseManager().GetDataTable("select ID, Prices from " + listType, false);

            LogWriter.Debug($"Rows to update [{tracks.Rows.Count}]");

            foreach (DataRow dataRow in tracks.Rows)
            {
                // Parses the stored string into legacy price objects, each carrying a source name
                // and a price.
                List<DLL_LegacyTrackPrice> legacyPrices = StringHelper.LegacyPricesStringToList(DatabaseManager.SafeCastToString(dataRow["Prices"]));
                List<DLL_TrackPrice> currencyPrices = new List<DLL_TrackPrice>();

                foreach (DLL_LegacyTrackPrice legacyPrice in legacyPrices)
                {
                    // The currency is looked up once per price entry, through the registered
                    // datasource whose name matches the entry's Source.
                    string currencyCode = _datasourceManager.GetRegisteredDatasourceByName(legacyPrice.Source).GetCurrencyCode();

                    LogWriter.Debug($"Setting price Source[{legacyPrice.Source}] Price[{legacyPrice.Price}] to Currency[{currencyCode}]");
                    currencyPrices.Add(new DLL_TrackPrice(legacyPrice.Source, currencyCode, legacyPrice.Price));
                }

                // The keys match the @ID and @Prices placeholders of the prepared update, and the
                // row's original ID value is passed back unchanged.
                var @params = new Dictionary<string, object>
                {
                    {"ID", dataRow["ID"]},
                    {"Prices", CommonHelper.PricesListToString(currencyPrices) }
                };

                _dataAccessManager.GetDatabaseManager().ExecutePreparedNonQuery(preparedUpdateStatement, @params);
            }

            // Commits only after all rows have been written; an exception inside the loop skips
            // this commit and the statement cleanup.
            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            // Removes the prepared statement by name so it is not left registered after the
            // rewrite.
            _dataAccessManager.GetDatabaseManager().ClearPreparedStatements(new[] {preparedUpdateStatement});
        }

        /// <summary>
        /// Returns true for Playlist or Shortlist only when that list has no legacy copy left and
        /// the data access layer reports that DateTimeAdded is not recorded for it. Any other list
        /// type is logged as an error and returns false.
        /// </summary>
        private bool DateTimeAddedMigrationRequired(TrackListType listType)
        {
            if (listType.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                // Both conditions must hold: while a legacy list still exists, this check stays
                // false even if the column is missing.
                if (!_configurationHelper.LegacyPlaylistExists() &&
                    !_dataAccessManager.DateTimeAddedGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }
            }
            else if (listType.Equals(TrackListType.Shortlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                if (!_configurationHelper.LegacyShortlistExists() &&
                    !_dataAccessManager.DateTimeAddedGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }
            }
            else
            {
                // Unknown list types return false here, so they never trigger a rebuild or add a
                // progress step.
                LogWriter.Error("Unknown list type [" + listType + "]");
                return false;
            }

            LogWriter.Debug("[" + listType + "] migration not required");
            return false;
        }

        /// <summary>
        /// Works the same way as DateTimeAddedMigrationRequired, but asks whether BPM is recorded.
        /// True only for Playlist or Shortlist, when no legacy copy exists and BPM is not recorded.
        /// </summary>
        private bool BpmMigrationRequired(TrackListType listType)
        {
            if (listType.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                if (!_configurationHelper.LegacyPlaylistExists() &&
                    !_dataAccessManager.BpmGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }
            }
            else if (listType.Equals(TrackListType.Shortlist))
            {
                LogWriter.Debug("Checking migration status for [" + listType + "]");
                if (!_configurationHelper.LegacyShortlistExists() &&
                    !_dataAccessManager.BpmGetsRecorded(listType))
                {
                    LogWriter.Debug("[" + listType + "] migration required");
                    return true;
                }
            }
            else
            {
                LogWriter.Error("Unknown list type [" + listType + "]");
                return false;
            }

            LogWriter.Debug("[" + listType + "] migration not required");
            return false;
        }

        /// <summary>
        /// Adds a BPM column to Playlist by rebuilding the table. The rows are copied into
        /// Playlist_temp, Playlist is dropped and recreated with the extra column, the rows are
        /// copied back, and the temporary table is dropped, all between StartTransaction and
        /// CommitTransaction.
        /// </summary>
        private void MigratePlaylistForBpm()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            // The temporary table has the layout Playlist has after the DateTimeAdded rebuild, and
            // it keeps the ID primary key and the UNIQUE (Title, Artist) constraint.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Playlist_temp] (" +
                                                                   "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                   "[Title] VARCHAR(255)  NOT NULL," +
                                                                   "[Artist] VARCHAR(255)  NOT NULL," +
                                                                   "[Remixer] VARCHAR(255)  NULL," +
                                                                   "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                   "[Genres] TEXT NULL," +
                                                                   "[ReleaseDate] DATE  NULL," +
                                                                   "[PreviewURL] VARCHAR(255)  NULL," +
                                                                   "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                   "[CoverURL] VARCHAR(255)  NULL," +
                                                                   "[Listened] BOOLEAN  NULL," +
                                                                   "[Prices] TEXT NULL," +
                                                                   "[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));", false);

            // DateTimeAdded is copied from the current table; if Playlist lacked that column, this
            // statement would fail.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Playlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    "PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Playlist];", false);

            // Playlist is dropped only after its rows are in the temporary table.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE [Playlist];", false);

            // Same columns as before plus a nullable BPM INTEGER.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Playlist] (" +
                                                                    "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                    "[Title] VARCHAR(255)  NOT NULL," +
                                                                    "[Artist] VARCHAR(255)  NOT NULL," +
                                                                    "[Remixer] VARCHAR(255)  NULL," +
                                                                    "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                    "[Genres] TEXT NULL," +
                                                                    "[ReleaseDate] DATE  NULL," +
                                                                    "[PreviewURL] VARCHAR(255)  NULL," +
                                                                    "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                    "[CoverURL] VARCHAR(255)  NULL," +
                                                                    "[Listened] BOOLEAN  NULL," +
                                                                    "[Prices] TEXT NULL," +
                                                                    "[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));", false);

            // BPM is left out of the column list, so every copied row gets NULL there. ID values
            // are kept, so rows keep their existing IDs.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Playlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    "PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Playlist_temp];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE Playlist_temp;", false);

            // The commit comes after the temporary table is dropped, so the create, copy, drop and
            // recreate steps commit together.
            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            // One progress step, matching the single increment GetTotalMigrationSteps adds for
            // this rebuild.
            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// The Shortlist counterpart of MigratePlaylistForBpm: the same temporary-table rebuild
        /// with the same columns, adding a nullable BPM column and leaving it NULL for existing
        /// rows.
        /// </summary>
        private void MigrateShortlistForBpm()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Shortlist_temp] (" +
                                                                   "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                   "[Title] VARCHAR(255)  NOT NULL," +
                                                                   "[Artist] VARCHAR(255)  NOT NULL," +
                                                                   "[Remixer] VARCHAR(255)  NULL," +
                                                                   "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                   "[Genres] TEXT NULL," +
                                                                   "[ReleaseDate] DATE  NULL," +
                                                                   "[PreviewURL] VARCHAR(255)  NULL," +
                                                                   "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                   "[CoverURL] VARCHAR(255)  NULL," +
                                                                   "[Listened] BOOLEAN  NULL," +
                                                                   "[Prices] TEXT NULL," +
                                                                   "[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));", false);

            // Like the Playlist version, this reads DateTimeAdded from Shortlist, so that column
            // must already exist.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Shortlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    "PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Shortlist];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE [Shortlist];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Shortlist] (" +
                                                                    "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                    "[Title] VARCHAR(255)  NOT NULL," +
                                                                    "[Artist] VARCHAR(255)  NOT NULL," +
                                                                    "[Remixer] VARCHAR(255)  NULL," +
                                                                    "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                    "[Genres] TEXT NULL," +
                                                                    "[ReleaseDate] DATE  NULL," +
                                                                    "[PreviewURL] VARCHAR(255)  NULL," +
                                                                    "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                    "[CoverURL] VARCHAR(255)  NULL," +
                                                                    "[Listened] BOOLEAN  NULL," +
                                                                    "[Prices] TEXT NULL," +
                                                                    "[Sources] TEXT NULL,[DateTimeAdded] INTEGER NOT NULL, BPM INTEGER, UNIQUE (Title, Artist));", false);

            // BPM is omitted from the copied columns, so existing rows get NULL BPM.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Shortlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    "PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded from [Shortlist_temp];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE Shortlist_temp;", false);

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Adds a DateTimeAdded column to Playlist using the same temp-copy, drop, recreate and
        /// copy-back sequence inside one transaction. The new column is NOT NULL, so a single value
        /// is written for every existing row.
        /// </summary>
        private void MigratePlaylistForDateTimeAdded()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            // The temporary table matches the layout from before DateTimeAdded existed, so the
            // copy below reads only columns the old table has.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Playlist_temp] (" +
                                                                    "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                    "[Title] VARCHAR(255)  NOT NULL," +
                                                                    "[Artist] VARCHAR(255)  NOT NULL," +
                                                                    "[Remixer] VARCHAR(255)  NULL," +
                                                                    "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                    "[Genres] TEXT NULL," +
                                                                    "[ReleaseDate] DATE  NULL," +
                                                                    "[PreviewURL] VARCHAR(255)  NULL," +
                                                                    "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                    "[CoverURL] VARCHAR(255)  NULL," +
                                                                    "[Listened] BOOLEAN  NULL," +
                                                                    "[Prices] TEXT NULL," +
                                                                    "[Sources] TEXT NULL, UNIQUE (Title, Artist));", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Playlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    "PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources from [Playlist];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE [Playlist];", false);

            // The recreated table adds DateTimeAdded as a NOT NULL INTEGER, so copied rows must be
            // given a value.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Playlist] (" +
                                                                    "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                    "[Title] VARCHAR(255)  NOT NULL," +
                                                                    "[Artist] VARCHAR(255)  NOT NULL," +
                                                                    "[Remixer] VARCHAR(255)  NULL," +
                                                                    "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                    "[Genres] TEXT NULL," +
                                                                    "[ReleaseDate] DATE  NULL," +
                                                                    "[PreviewURL] VARCHAR(255)  NULL," +
                                                                    "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                    "[CoverURL] VARCHAR(255)  NULL," +
                                                                    "[Listened] BOOLEAN  NULL," +
                                                                    "[Prices] TEXT NULL," +
                                                                    "[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));", false);

            // DateTime.Now.Ticks (100-nanosecond units of local time) is read once while the
            // string is built, so every existing row gets the same timestamp, the moment of
            // migration.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Playlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    $"PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, {DateTime.Now.Ticks} from [Playlist_temp];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE Playlist_temp;", false);

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// The Shortlist counterpart of MigratePlaylistForDateTimeAdded. Every existing row gets
        /// the same DateTimeAdded value, taken from DateTime.Now.Ticks at the moment of migration.
        /// </summary>
        private void MigrateShortlistForDateTimeAdded()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Shortlist_temp] (" +
                                                                    "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                    "[Title] VARCHAR(255)  NOT NULL," +
                                                                    "[Artist] VARCHAR(255)  NOT NULL," +
                                                                    "[Remixer] VARCHAR(255)  NULL," +
                                                                    "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                    "[Genres] TEXT NULL," +
                                                                    "[ReleaseDate] DATE  NULL," +
                                                                    "[PreviewURL] VARCHAR(255)  NULL," +
                                                                    "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                    "[CoverURL] VARCHAR(255)  NULL," +
                                                                    "[Listened] BOOLEAN  NULL," +
                                                                    "[Prices] TEXT NULL," +
                                                                    "[Sources] TEXT NULL, UNIQUE (Title, Artist));", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Shortlist_temp] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    "PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources from [Shortlist];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE [Shortlist];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE [Shortlist] (" +
                                                                    "[ID] INTEGER  NOT NULL PRIMARY KEY," +
                                                                    "[Title] VARCHAR(255)  NOT NULL," +
                                                                    "[Artist] VARCHAR(255)  NOT NULL," +
                                                                    "[Remixer] VARCHAR(255)  NULL," +
                                                                    "[PublishingLabel] VARCHAR(255)  NULL," +
                                                                    "[Genres] TEXT NULL," +
                                                                    "[ReleaseDate] DATE  NULL," +
                                                                    "[PreviewURL] VARCHAR(255)  NULL," +
                                                                    "[PreloadedPreviewURL] VARCHAR(255)  NULL," +
                                                                    "[CoverURL] VARCHAR(255)  NULL," +
                                                                    "[Listened] BOOLEAN  NULL," +
                                                                    "[Prices] TEXT NULL," +
                                                                    "[Sources] TEXT NULL, DateTimeAdded INTEGER NOT NULL, UNIQUE (Title, Artist));", false);

            // One Ticks value, read as the SQL text is built, is written into every existing row.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [Shortlist] (ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, PreviewURL, " +
                                                                    "PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, DateTimeAdded) SELECT ID, Title, Artist, Remixer, PublishingLabel, Genres, ReleaseDate, " +
                                                                    $"PreviewURL, PreloadedPreviewURL, CoverURL, Listened, Prices, Sources, {DateTime.Now.Ticks} from [Shortlist_temp];", false);

            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE Shortlist_temp;", false);

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Rebuilds ActionTracking with ActionCode declared as VARCHAR(40), using the same
        /// copy-out, drop, recreate and copy-back sequence in one transaction. All five columns and
        /// the ID values are copied unchanged.
        /// </summary>
        private void MigrateActionCode()
        {
            _dataAccessManager.GetDatabaseManager().StartTransaction();

            // The temporary table already uses the new VARCHAR(40) layout, with ID as both the
            // primary key and unique.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE ActionTracking_temp (ID INTEGER NOT NULL, ActionDate DATE, ActionCode VARCHAR(40), Status VARCHAR(20), Data TEXT, PRIMARY KEY (ID), UNIQUE (ID));", false);
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [ActionTracking_temp] (ID, ActionDate, ActionCode, Status, Data) SELECT ID, ActionDate, ActionCode, Status, Data from [ActionTracking];", false);
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE [ActionTracking];", false);
            // Recreated with the same definition as the temporary table, so the copy back is
            // column-for-column.
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("CREATE TABLE ActionTracking (ID INTEGER NOT NULL, ActionDate DATE, ActionCode VARCHAR(40), Status VARCHAR(20), Data TEXT, PRIMARY KEY (ID), UNIQUE (ID));", false);
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("INSERT INTO [ActionTracking] (ID, ActionDate, ActionCode, Status, Data) SELECT ID, ActionDate, ActionCode, Status, Data from [ActionTracking_temp];", false);
            _dataAccessManager.GetDatabaseManager().ExecuteNonQuery("DROP TABLE ActionTracking_temp;", false);

            _dataAccessManager.GetDatabaseManager().CommitTransaction();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Legacy track history is not copied; it is deleted after a warning. This step raises no
        /// progress event, and GetTotalMigrationSteps does not count it.
        /// </summary>
        private void MigrateTrackHistory()
        {
            //Can't migrate track history data, title and artist data not in legacy history
            LogWriter.Warn("Can't migrate track history data, title and artist data not in legacy history");

            // Removing the legacy history makes LegacyTrackHistoryExists false, so later calls no
            // longer schedule this step.
            _configurationHelper.RemoveLegacyTrackHistory();
        }

        /// <summary>
        /// Replaces the database playlist with the legacy one. The table is cleared first, the
        /// legacy tracks are written in batches, each batch is reported as progress by its size,
        /// and the legacy playlist is removed at the end.
        /// </summary>
        private void MigratePlaylist()
        {
            // Existing database playlist rows are deleted first, so afterwards the table holds
            // only the legacy tracks.
            _dataAccessManager.ClearTrackList(TrackListType.Playlist);

            List<DLL_Track> tracks = new List<DLL_Track>();

            // Only the values of the legacy collection are used; its keys are ignored.
            foreach (var kvp in _playlistManager.GetLegacyTrackList())
            {
                tracks.Add(kvp.Value);

                // A batch is flushed as soon as it holds more than 50 tracks, so full batches have
                // 51. For 120 tracks, batches of 51 and 51 are written in the loop and 18 are left
                // for the trailing flush, giving progress of 51 + 51 + 18 = 120.
                if (tracks.Count > 50)
                {
                    _dataAccessManager.AddTracksToList(tracks, TrackListType.Playlist);
                    RaiseMigrationProgressEvent(tracks.Count);

                    tracks.Clear();
                }
            }

            // Writes whatever the loop left over (at most 50 tracks), so the total reported equals
            // the legacy list size.
            if (tracks.Count > 0)
            {
                _dataAccessManager.AddTracksToList(tracks, TrackListType.Playlist);
                RaiseMigrationProgressEvent(tracks.Count);

                tracks.Clear();
            }

            // The legacy copy is removed only after all tracks have been written; an exception
            // from AddTracksToList skips this, and the legacy list stays for a later run.
            _configurationHelper.RemoveLegacyPlaylist();
        }

        /// <summary>
        /// Replaces the database shortlist with the legacy one: the table is cleared, the tracks
        /// are written, progress is reported per write, and the legacy shortlist is removed at the
        /// end.
        /// </summary>
        private void MigrateShortlist()
        {
            _dataAccessManager.ClearTrackList(TrackListType.Shortlist);

            List<DLL_Track> tracks = new List<DLL_Track>();

            foreach (var kvp in _shortlistManager.GetLegacyTrackList())
            {
                tracks.Add(kvp.Value);

                // With the threshold at zero, each track is written in its own call right after it
                // is added and reported as a progress step of 1, so the trailing flush below finds
                // the list empty.
                if (tracks.Count > 0)
                {
                    _dataAccessManager.AddTracksToList(tracks, TrackListType.Shortlist);
                    RaiseMigrationProgressEvent(tracks.Count);

                    tracks.Clear();
                }
            }

            if (tracks.Count > 0)
            {
                _dataAccessManager.AddTracksToList(tracks, TrackListType.Shortlist);
                RaiseMigrationProgressEvent(tracks.Count);

                tracks.Clear();
            }

            // As with the playlist, removal comes last, so a failed write leaves the legacy
            // shortlist in place.
            _configurationHelper.RemoveLegacyShortlist();
        }

        /// <summary>
        /// Copies the whole legacy settings object into the database in one save, then removes the
        /// legacy settings. Two of its fields are logged first.
        /// </summary>
        private void MigrateSettings()
        {
            DLL_Settings legacySettings = _configurationHelper.GetLegacyApplicationSettings();

            LogWriter.Debug("Subset of data being migrated for debug purposes");
            LogWriter.Debug($"Migrating iFastPreviewSkipPercent[{legacySettings.iFastPreviewSkipPercent}]");
            LogWriter.Debug($"Migrating iPlayerSkipPercent[{legacySettings.iPlayerSkipPercent}]");

            // Saved before the legacy settings are removed, so an exception here leaves them in
            // place and LegacySettingsExists still triggers this step on a later run.
            _dataAccessManager.SaveApplicationSettings(legacySettings);

            _configurationHelper.RemoveLegacySettings();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Moves the per-key last fetch times into the database and then removes the legacy copy,
        /// using the same save-then-remove order as the other settings steps, and counts as one
        /// step.
        /// </summary>
        private void MigrateLastFetchTimes()
        {
            SerializableDictionary<string, DateTime> lastFetchTimes = _configurationHelper.GetLegacyLastFetchTimes();
            _dataAccessManager.SaveLastFetchTimes(lastFetchTimes);

            _configurationHelper.RemoveLegacyLastFetchTimes();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Moves the nested genre suppression map (an outer key mapped to a map of genre flags)
        /// into the database as a single save, then removes the legacy copy and reports one step.
        /// </summary>
        private void MigrateSupressedGenres()
        {
            SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenres = _configurationHelper.GetLegacySupressedGenres();
            _dataAccessManager.SaveSupressedGenres(supressedGenres);

            _configurationHelper.RemoveLegacySupressedGenres();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Moves the legacy filter list into the database in one save, then removes it and reports
        /// one step.
        /// </summary>
        private void MigrateFilters()
        {
            List<DLL_Filter> filters = _configurationHelper.GetLegacyFilters();
            _dataAccessManager.SaveFilters(filters);

            _configurationHelper.RemoveLegacyFilters();

            RaiseMigrationProgressEvent(1);
        }

        /// <summary>
        /// Computes the sum that MigrationProgressEvent increments are meant to add up to. The
        /// legacy playlist and shortlist sizes are counted once per track, and one step is added
        /// for each settings item present and for each schema or price step whose check passes. For
        /// example, 120 playlist tracks, 30 shortlist tracks, settings and filters present, and no
        /// other step needed gives 152.
        /// </summary>
        public int GetTotalMigrationSteps()
        {
            // Legacy list sizes are counted without checking LegacyPlaylistExists or
            // LegacyShortlistExists, matching the per-track progress MigratePlaylist and
            // MigrateShortlist report.
            int totalSteps = _playlistManager.GetLegacyTrackList().Count + _shortlistManager.GetLegacyTrackList().Count;

            if (_configurationHelper.LegacySettingsExists())
            {
                totalSteps++;
            }

            if (_configurationHelper.LegacyLastFetchTimesExists())
            {
                totalSteps++;
            }

            if (_configurationHelper.LegacySupressedGenresExists())
            {
                totalSteps++;
            }

            if (_configurationHelper.LegacyFiltersExists())
            {
                totalSteps++;
            }

            // These checks run before any migration, so a schema step that becomes needed only
            // after a legacy list is copied during the run is not counted here.
            if (DateTimeAddedMigrationRequired(TrackListType.Playlist))
            {
                totalSteps++;
            }

            if (DateTimeAddedMigrationRequired(TrackListType.Shortlist))
            {
                totalSteps++;
            }

            if (PriceMigrationRequired())
            {
                totalSteps++;
            }

            if (BpmMigrationRequired(TrackListType.Playlist))
            {
                totalSteps++;
            }

            if (BpmMigrationRequired(TrackListType.Shortlist))
            {
                totalSteps++;
            }

            // Calling the check here writes its own log lines again, and every other check above
            // likewise re-queries the configuration or database.
            if (ActionCodeMigrationRequired())
            {
                totalSteps++;
            }

            // Legacy track history adds nothing, because MigrateTrackHistory reports no progress.
            return totalSteps;
        }

        #endregion
    }
}
