using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using APICommon.Common;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace Core.SyncLogic
{
    //////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>	Manages Exporting and Importing application data. </summary>
    //////////////////////////////////////////////////////////////////////////////////////////////////
    class PackageImportExportManager
    {
        /// <summary>
        /// Signature for SynchMessageUpdate, which carries status text without a percentage;
        /// handlers run synchronously on the thread doing the package work.
        /// </summary>
        public delegate void SynchManagerMessageEventHandler(string message);
        /// <summary>
        /// Signature for SynchProgressUpdate; percentComplete is the figure returned by
        /// _jobProgressHelper, not the raw value the reporting step passed in, and message is null
        /// for the plain milestone updates.
        /// </summary>
        public delegate void SynchManagerProgressEventHandler(string message, int percentComplete);
        public event SynchManagerProgressEventHandler SynchProgressUpdate;
        public event SynchManagerMessageEventHandler SynchMessageUpdate;
        /// <summary>
        /// Holds the progress range last set with SetupFlags; UpdateProgress and both forwarding
        /// handlers pass raw percentages through GetTotalProgressComplete, so each SetupFlags call
        /// affects every report until the next call.
        /// </summary>
        private readonly JobProgressHelper _jobProgressHelper = new JobProgressHelper();
                
        //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <value>	Logger handle. </value>
        //////////////////////////////////////////////////////////////////////////////////////////////////
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Running application whose lists, history, filters and settings are read during export
        /// and replaced or merged during import.
        /// </summary>
        private readonly ApplicationLogic _trackhunterApp;
        /// <summary>
        /// Working folder named TrackhunterExport under the constructor's location; it holds the
        /// package database, Manifest.xml and the Preload subfolder, and is deleted wholesale at
        /// the start of CreatePackage and ExtractPackage.
        /// </summary>
        private readonly string _tempPackageRootDirectory;
        /// <summary>
        /// Local folder that receives imported preload files and whose free space ExtractPackage
        /// checks; when null or empty, no preloads are copied and no free space is added to the
        /// check.
        /// </summary>
        private readonly string _preloadDirectory;
        /// <summary>
        /// Storage format version written into each new manifest; ExtractPackage returns null for
        /// any package whose storageVersion attribute does not equal it exactly.
        /// </summary>
        public static Version CurrentStorageVersion = new Version(1, 0);

        /// <summary>
        /// Used as the temp folder name, the database file name TrackhunterExport.s3db and the
        /// manifest's root element, which ExtractPackage's XPath queries expect by this exact name.
        /// </summary>
        public const string PackageName = "TrackhunterExport";
        public const string ArchiveExtension = ".ths";
        public const string ManifestFilename = "Manifest.xml";

        /// <summary>
        /// Collects tracks reported by the package database's TracksLoadedToTracklistEvent;
        /// ImportPackage replaces it with an empty list just before each LoadTrackList call, so
        /// only that load's tracks are processed. It stays null until the first list import.
        /// </summary>
        private List<DLL_Track> _newTracks;

        //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>	Default constructor. </summary>
        /// <param name="trackhunterApp">	The Trackhunter application. </param>
        /// <param name="packageTempLocation">	The temporary synch package location on disk. </param>
        //////////////////////////////////////////////////////////////////////////////////////////////////
        public PackageImportExportManager(ApplicationLogic trackhunterApp, string packageTempLocation, string preloadDirectory)
        {
            _trackhunterApp = trackhunterApp;
            // For example, a packageTempLocation of C:\Temp gives C:\Temp\TrackhunterExport on
            // Windows.
            _tempPackageRootDirectory = Path.Combine(packageTempLocation, PackageName);
            _preloadDirectory = preloadDirectory;
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>	Updates the progress. </summary>
        /// <param name="message">	   	The message. </param>
        /// <param name="percentComplete">	Percentage complete. </param>
        //////////////////////////////////////////////////////////////////////////////////////////////////
        private void UpdateProgress(string message, int percentComplete)
        {
            // Nothing is computed when nobody listens; otherwise the step percentage is converted
            // by the helper before the event is raised.
            if (SynchProgressUpdate != null)
            {
                var currentTotalPercentageComplete = _jobProgressHelper.GetTotalProgressComplete(percentComplete);
                SynchProgressUpdate(message, currentTotalPercentageComplete);
            }
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>	Creates a synch package. </summary>
        /// <param name="synchDataTypes">	List of types of the synch datas. </param>
        /// <returns>	Synch Package. </returns>
        //////////////////////////////////////////////////////////////////////////////////////////////////
        public SynchPackage CreatePackage(List<SyncDataType> synchDataTypes )
        {
            // Starts with the full 0 to 100 range; each stage narrows it while a sub-manager
            // reports and sets it back to 0 to 100 before calling UpdateProgress with milestones
            // such as 40, 50 and 70.
            _jobProgressHelper.SetupFlags(0, 100);

            // Create temporary package holding space
            try
            {
                // Deleting first makes sure the package holds nothing left by an earlier export or
                // extraction; a failure to delete or create is logged and the original IO
                // exception is rethrown.
                if (Directory.Exists(_tempPackageRootDirectory))
                {
                    Directory.Delete(_tempPackageRootDirectory, true);
                }
                Directory.CreateDirectory(_tempPackageRootDirectory);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating temp package root [" + _tempPackageRootDirectory + "]"));
                throw;
            }
            LogWriter.Debug("Created temp package root [" + _tempPackageRootDirectory + "]");

            // Cancellation is polled between stages; here no database is open yet, while later
            // checks close it before throwing so the .s3db file is not held open.
            if (BackgroundJobManager.StopIsPending())
            {
                throw new SyncException("Synch cancelled");
            }

            // Create database to hold export data                      
            var packageDataAccessManager = new DataAccessManager(Path.Combine(_tempPackageRootDirectory, PackageName + ".s3db"));
            // Progress and messages from the package database go to this manager's subscribers for
            // the whole export; the same handlers serve the application's own database while the
            // history is read.
            packageDataAccessManager.ProgressMessage += SynchDataAccessManagerProgressMessage;
            packageDataAccessManager.ProgressUpdate += DataAccessManagerProgressUpdate;

            // Create preload dir
            var preloadPackageSubFolder = Path.Combine(_tempPackageRootDirectory, "Preload");
            // The Preload folder is only created when preload files can be gathered, meaning
            // Preload together with Playlist or Shortlist; with Preload alone no folder is created
            // and no files are copied.
            if (synchDataTypes.Contains(SyncDataType.Preload))
            {
                if (synchDataTypes.Contains(SyncDataType.Playlist) || synchDataTypes.Contains(SyncDataType.Shortlist))
                {
                    try
                    {
                        Directory.CreateDirectory(preloadPackageSubFolder);
                    }
                    catch (Exception ex)
                    {
                        // The database is closed before rethrowing so its file is not left open
                        // inside the temp folder.
                        packageDataAccessManager.Close();
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating preload root [" + preloadPackageSubFolder + "]"));
                        throw;
                    }
                    LogWriter.Debug("Created preload root [" + preloadPackageSubFolder + "]");
                }
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // Copy playlist to package
            try
            {
                // The playlist stage sits in a try whose catch closes the database and rethrows,
                // so the cancellation and failure SyncExceptions thrown inside it also pass
                // through that catch and are logged again there.
                if (synchDataTypes.Contains(SyncDataType.Playlist))
                {
                    // While AddTracksToList runs, its progress reports go through the helper under
                    // the range 0 to 40; the range is reset to 0 to 100 before the milestone 40 is
                    // reported.
                    _jobProgressHelper.SetupFlags(0, 40);
                    var playlist = _trackhunterApp.GetPlaylistArray();
                    LogWriter.Debug("Synching [" + playlist.Count + "] playlist tracks");
                    // A false return means the database layer failed and logged the details
                    // itself; here it becomes a SyncException after closing.
                    if (packageDataAccessManager.AddTracksToList(playlist, TrackListType.Playlist))
                    {
                        _jobProgressHelper.SetupFlags(0, 100);
                        UpdateProgress(null, 40);
                        if (synchDataTypes.Contains(SyncDataType.Preload))
                        {
                            LogWriter.Debug("Synching preload data");
                            // Copy preloads
                            var counter = 0;
                            // Each playlist track is visited, and only tracks whose preload file
                            // still exists are copied, by file name alone, into the Preload
                            // folder; two sources with the same file name leave a single copy, the
                            // later one.
                            foreach (var track in playlist)
                            {                                
                                if (BackgroundJobManager.StopIsPending())
                                {
                                    packageDataAccessManager.Close();
                                    throw new SyncException("Synch cancelled");
                                }

                                // The counter only advances when a listener exists, because it is
                                // used only to build the "n of total" message.
                                if (SynchMessageUpdate != null)
                                {
                                    counter++;
                                    SynchMessageUpdate("Playlist preload: " + counter + " of " + playlist.Count);
                                }
                                                                
                                if (track.IsPreloaded())
                                {
                                    var sourceFile = new FileInfo(track.PreloadedPreviewURL);
                                    if (File.Exists(sourceFile.FullName))
                                    {
                                        var destFileName = Path.Combine(preloadPackageSubFolder, sourceFile.Name);
                                        try
                                        {
                                            // Overwrite is true, so a name copied earlier is
                                            // replaced instead of failing; a failed copy is logged
                                            // and the export continues without that file.
                                            sourceFile.CopyTo(destFileName, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed copying Preload preview file [" + destFileName + "]"));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Error("Failed copying playlist data, see DataAccess or Database Manager logs for more info");
                        packageDataAccessManager.Close();
                        throw new SyncException("Failed copying playlist data, see DataAccess or Database Manager logs for more info");
                    }

                }
            }
            catch (Exception ex)
            {
                // Catches every failure from the playlist stage, closes the database, even if a
                // path above already closed it, and rethrows the same exception.
                packageDataAccessManager.Close();
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed copying playlist data"));                
                throw;
            }

            // Reported whether or not the playlist was requested, so progress always reaches 50
            // here.
            UpdateProgress(null, 50);

            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }
            
            // Copy shortlist to package
            if (synchDataTypes.Contains(SyncDataType.Shortlist))
            {
                // Shortlist writes report through the helper under the range 50 to 60; the range
                // is reset before the milestone 60.
                _jobProgressHelper.SetupFlags(50, 60);
                var shortlist = _trackhunterApp.GetShortlistArray();
                LogWriter.Debug("Synching [" + shortlist.Count + "] shortlist tracks");
                // A false return closes the database and ends the export with a SyncException, as
                // in the playlist stage.
                if (packageDataAccessManager.AddTracksToList(shortlist, TrackListType.Shortlist))
                {
                    if (BackgroundJobManager.StopIsPending())
                    {
                        packageDataAccessManager.Close();
                        throw new SyncException("Synch cancelled");
                    }

                    _jobProgressHelper.SetupFlags(0, 100);
                    UpdateProgress(null, 60);

                    if (synchDataTypes.Contains(SyncDataType.Preload))
                    {
                        LogWriter.Debug("Synching preload data");
                        // Copy preloads
                        var counter = 0;
                        foreach (var track in shortlist)
                        {
                            if (BackgroundJobManager.StopIsPending())
                            {
                                packageDataAccessManager.Close();
                                throw new SyncException("Synch cancelled");
                            }

                            if (SynchMessageUpdate != null)
                            {
                                counter++;
                                SynchMessageUpdate("Shortlist preload: " + counter + " of " + shortlist.Count);
                            }
                                                        
                            // No existence check comes before this copy; a missing source file
                            // makes CopyTo throw, and the catch logs it and moves on to the next
                            // track.
                            if (track.IsPreloaded())
                            {
                                var sourceFile = new FileInfo(track.PreloadedPreviewURL);
                                var destFileName = Path.Combine(preloadPackageSubFolder, sourceFile.Name);
                                try
                                {
                                    sourceFile.CopyTo(destFileName, true);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed copying Preload preview file [" + destFileName + "]"));
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogWriter.Error("Failed copying shortlist data, see DataAccess or Database Manager logs for more info");
                    packageDataAccessManager.Close();
                    throw new SyncException("Failed copying shortlist data, see DataAccess or Database Manager logs for more info");
                }
            }

            // 70 marks the end of the two list stages.
            UpdateProgress(null, 70);

            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // Copy history to package
            var historyCount = 0;
            if (synchDataTypes.Contains(SyncDataType.History))
            {
                // The history is read through the application's database, so its events are
                // forwarded under the range 70 to 90 only while that read runs.
                _jobProgressHelper.SetupFlags(70, 90);
                var appDataAccessManager = _trackhunterApp.GetDataAccessManager();
                // These handlers are added to the app's shared data access manager only while
                // the history is read, so exports do not pile up subscriptions.
                appDataAccessManager.ProgressMessage += SynchDataAccessManagerProgressMessage;
                appDataAccessManager.ProgressUpdate += DataAccessManagerProgressUpdate;
                var historyItems = _trackhunterApp.GetDataAccessManager().GetItemsFromHistory();
                appDataAccessManager.ProgressMessage -= SynchDataAccessManagerProgressMessage;
                appDataAccessManager.ProgressUpdate -= DataAccessManagerProgressUpdate;
                // Kept for the manifest's HistorySize element; stays 0 when history is not
                // exported.
                historyCount = historyItems.Count;
                LogWriter.Debug("Synching [" + historyCount + "] tracks in history");
                if (BackgroundJobManager.StopIsPending())
                {
                    packageDataAccessManager.Close();
                    throw new SyncException("Synch cancelled");
                }
                // A failed history write returns null instead of throwing, so callers must treat
                // null as a failed export.
                if (!packageDataAccessManager.AddHistoryItemsToHistory(historyItems))
                {
                    packageDataAccessManager.Close();
                    return null;
                }
                _jobProgressHelper.SetupFlags(0, 100);
            }

            UpdateProgress(null, 90);
                        
            // Export filters
            if (synchDataTypes.Contains(SyncDataType.Filters))
            {
                // Filters and settings are copied straight across with no progress range of their
                // own and no cancellation checks between them.
                LogWriter.Debug("Synching filters");
                // Filters
                var filters = _trackhunterApp.GetDataAccessManager().LoadFilters();
                packageDataAccessManager.SaveFilters(filters);
            }

            UpdateProgress(null, 95);

            // Export settings
            if (synchDataTypes.Contains(SyncDataType.Settings))
            {
                LogWriter.Debug("Synching settings");
                // Application settings
                var appSettings = _trackhunterApp.GetDataAccessManager().LoadApplicationSettings();
                packageDataAccessManager.SaveApplicationSettings(appSettings);

                // Supressed Genres
                var supressedGenres = _trackhunterApp.GetDataAccessManager().LoadSupressedGenres();
                packageDataAccessManager.SaveSupressedGenres(supressedGenres);

                // Datasource settings (note they need to be loaded over the default)
                var dsSettings = _trackhunterApp.GetDataAccessManager().LoadDatasourceSettings();
                packageDataAccessManager.SaveDatasourceSettings(dsSettings);

                // Last fetch time settings
                var fetchTimes = _trackhunterApp.GetDatasourceManager().GetLastFetchTimes();
                packageDataAccessManager.SaveLastFetchTimes(fetchTimes);
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // Only a status message; no percentage is reported for building the package object.
            if (SynchMessageUpdate != null)
            {
                SynchMessageUpdate("Creating package object..");
            }

            // Create package object
            var package = new SynchPackage(
                            _tempPackageRootDirectory,
                            CurrentStorageVersion, // new package will always have the current version
                            Assembly.GetExecutingAssembly().GetName().Version,
                            DateTime.Now,
                            synchDataTypes);

            // List sizes come from fresh calls to the application, not from the arrays written
            // earlier, so they reflect the lists at this point.
            if (synchDataTypes.Contains(SyncDataType.Playlist))
            {
                package.PlaylistSize = _trackhunterApp.GetPlaylistArray().Count;
            }
            if (synchDataTypes.Contains(SyncDataType.Shortlist))
            {
                package.ShortlistSize = _trackhunterApp.GetShortlistArray().Count;
            }
            if (synchDataTypes.Contains(SyncDataType.History))
            {
                package.HistorySize = historyCount;
            }
            // The preload size is measured on disk and rounded to two decimals; for example
            // 12.3456 MB is stored as 12.35.
            if (synchDataTypes.Contains(SyncDataType.Preload))
            {                
                package.DiskSizeMb = Math.Round(Utils.ConvertBytesToMegabytes(Utils.CalculateFolderSize(preloadPackageSubFolder)), 2);
            }
            
            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // Create package summary / manifest
            var manifestFile = Path.Combine(_tempPackageRootDirectory, ManifestFilename);            
            // Manifest layout: a TrackhunterExport root with storageVersion, applicationVersion
            // and creationDate attributes, a Contents element with one DataType per exported type,
            // then optional size elements; ExtractPackage reads the attributes, Contents and
            // PreloadFolderSizeMB back by these names.
            var manifestDoc = new XmlDocument();
            //create the xml document containing info about our request
            var detailsNode = (XmlElement)manifestDoc.AppendChild(manifestDoc.CreateElement(PackageName));
            // Version.ToString writes only the components that were set, so CurrentStorageVersion
            // is written as 1.0, which parses back to an equal Version.
            detailsNode.SetAttribute("storageVersion", package.StorageVersion.ToString());
            detailsNode.SetAttribute("applicationVersion", package.ApplicationVersion.ToString());
            detailsNode.SetAttribute("creationDate", package.CreationTimestamp);
            var contentsNode = detailsNode.AppendChild(manifestDoc.CreateElement("Contents"));
            foreach (var dataType in package.Contents)
            {
                var current = contentsNode.AppendChild(manifestDoc.CreateElement("DataType"));
                // Enum names are written with ToString and parsed back with Utils.EnumFromString
                // on extraction, so the text must keep matching a SyncDataType member name.
                current.InnerText = dataType.ToString();
            }
            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }
            if (synchDataTypes.Contains(SyncDataType.Preload))
            {
                var size = detailsNode.AppendChild(manifestDoc.CreateElement("PreloadFolderSizeMB"));
                // The invariant culture keeps a dot as the decimal separator on every locale,
                // matching the invariant parse in ExtractPackage; 12.35 is never written as 12,35.
                size.InnerText = package.DiskSizeMb.ToString(CultureInfo.InvariantCulture);
            }
            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }
            if (synchDataTypes.Contains(SyncDataType.Playlist))
            {
                var size = detailsNode.AppendChild(manifestDoc.CreateElement("PlaylistSize"));
                size.InnerText = package.PlaylistSize.ToString(CultureInfo.InvariantCulture);
            }
            if (synchDataTypes.Contains(SyncDataType.Shortlist))
            {
                var size = detailsNode.AppendChild(manifestDoc.CreateElement("ShortlistSize"));
                size.InnerText = package.ShortlistSize.ToString(CultureInfo.InvariantCulture);
            }
            if (synchDataTypes.Contains(SyncDataType.History))
            {
                var size = detailsNode.AppendChild(manifestDoc.CreateElement("HistorySize"));
                size.InnerText = package.HistorySize.ToString(CultureInfo.InvariantCulture);
            }

            try
            {
                // A save failure closes the database, logs and rethrows, leaving the temp folder
                // as it is.
                manifestDoc.Save(manifestFile);
            }
            catch (Exception ex)
            {
                packageDataAccessManager.Close();
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed writing manifest XML [" + manifestFile + "]"));
                throw;
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageDataAccessManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // On success the database is closed before the package is returned, so no file in the
            // folder is held open by this manager.
            packageDataAccessManager.Close();

            UpdateProgress(null, 100);

            return package;
        }

        /// <summary>
        /// Passes database status text unchanged to SynchMessageUpdate; the DataAccessManager
        /// argument is ignored.
        /// </summary>
        private void SynchDataAccessManagerProgressMessage(DataAccessManager l, string message)
        {
            if (SynchMessageUpdate != null)
            {
                SynchMessageUpdate(message);
            }
        }

        /// <summary>
        /// Passes database progress on after converting it under whatever helper range the current
        /// stage set.
        /// </summary>
        private void DataAccessManagerProgressUpdate(DataAccessManager l, string message, int percentComplete)
        {            
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(message, _jobProgressHelper.GetTotalProgressComplete(percentComplete));
            }
        }

        /// <summary>
        /// Does the same for the playlist and shortlist managers, which are attached only while
        /// ImportPackage runs.
        /// </summary>
        private void TrackListManagerProgressUpdate(TrackListManager l, string message, int percentComplete)
        {
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(message, _jobProgressHelper.GetTotalProgressComplete(percentComplete));
            }
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>	Extracts a data synch package. </summary>
        /// <exception cref="SyncException">	Thrown when a synchronise error condition occurs. </exception>
        /// <param name="archive">	The synch package archive to extract. </param>
        /// <returns>	Synch package. </returns>
        //////////////////////////////////////////////////////////////////////////////////////////////////
        public SynchPackage ExtractPackage(SynchArchive archive) 
        {
            // The same reset as in CreatePackage; the milestones below (20, 50, 80, 90, 100) are
            // reported under the full range.
            _jobProgressHelper.SetupFlags(0, 100);
            var archivePath = archive.Path;
            // Remove existing tempLocation (if any)
            try
            {
                // Clearing the shared temp root removes any package created or extracted there
                // before; a delete failure ends the extraction.
                if (Directory.Exists(_tempPackageRootDirectory))
                {
                    Directory.Delete(_tempPackageRootDirectory, true);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed deleting old synch package [" + _tempPackageRootDirectory + "]"));
                throw;
            }
            
            UpdateProgress(null, 20);

            if (BackgroundJobManager.StopIsPending())
            {
                throw new SyncException("Synch cancelled");
            }

            // Unzip package to temp dir
            try
            {
                var fastZip = new FastZip();
                // FastZip extracts every entry of the archive into the temp root; the null
                // argument is its file filter.
                fastZip.ExtractZip(archivePath, _tempPackageRootDirectory, null);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting synch archive [" + archivePath + "]"));
                throw;
            }

            UpdateProgress(null, 50);

            // If the archive contained the preload folder, unzip it
            var preloadArchive = Path.Combine(_tempPackageRootDirectory, "Preload.zip");
            // Preload files may arrive as a nested Preload.zip, which is unpacked into Preload and
            // then deleted so that only the unpacked files remain.
            if (File.Exists(preloadArchive))
            {
                try
                {
                    var fastZip = new FastZip();
                    fastZip.ExtractZip(preloadArchive, Path.Combine(_tempPackageRootDirectory, "Preload"), null);
                    File.Delete(preloadArchive);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting preload archive [" + preloadArchive + "]"));
                    throw;
                }
            }

            // Apparenlty there can be a preload path issue after unpacking on Android
            var currentFilePath = "";
            try
            {
                // Only files directly in the temp root are listed; each whose name starts with the
                // literal text Preload\ is moved into the Preload folder with that prefix removed,
                // so a file named Preload\abc.mp3 becomes Preload/abc.mp3.
                var dirInfo = new DirectoryInfo(_tempPackageRootDirectory);
                var files = dirInfo.GetFiles();
                var preloadDir = Path.Combine(_tempPackageRootDirectory, "Preload");
                // The Preload folder is created whenever the root holds any files at all, not only
                // when prefixed names are found, so the moves below always have a target.
                if (files.Length > 0)
                {
                    if (!Directory.Exists(preloadDir))
                    {
                        Directory.CreateDirectory(preloadDir);
                    }
                }

                foreach (var file in files)
                {
                    currentFilePath = file.FullName;
                    if (file.Name.StartsWith(@"Preload\"))
                    {
                        var cleanedFileName = file.Name.Replace(@"Preload\", "");
                        file.MoveTo(Path.Combine(preloadDir, cleanedFileName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged and the extraction continues; currentFilePath
                // names the file being moved, or stays empty if listing the folder failed.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed cleaning dirty preview path [" + currentFilePath + "]"));
            }

            UpdateProgress(null, 80);

            if (BackgroundJobManager.StopIsPending())
            {
                throw new SyncException("Synch cancelled");
            }

            // Delete package archive
            try
            {
                // The received archive is deleted once its contents are on disk, so it cannot be
                // extracted again; failing to delete it stops the extraction.
                File.Delete(archivePath);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed deleting synch package archive [" + archivePath + "]"));
                throw;
            }

            UpdateProgress(null, 90);

            if (BackgroundJobManager.StopIsPending())
            {
                throw new SyncException("Synch cancelled");
            }

            // Read and load package xml
            var manifestFile = Path.Combine(_tempPackageRootDirectory, ManifestFilename);
            var manifest = new XmlDocument();
            // Loading sits outside the try below, so a missing or malformed manifest throws
            // straight to the caller without this method's log entry.
            manifest.Load(manifestFile);
            SynchPackage package;
            
            // Read xml and insert into Package
            try
            {
                var storageVersion = new Version(0, 0);
                // The attribute path starts at the document node; a manifest whose root is not
                // named TrackhunterExport yields null here, and the version falls back to 0.0.
                var vNode = manifest.SelectSingleNode(PackageName + "/@storageVersion");
                if (vNode != null)
                {
                    storageVersion = new Version(vNode.InnerText);
                }

                if (BackgroundJobManager.StopIsPending())
                {
                    throw new SyncException("Synch cancelled");
                }

                // Version.Equals compares all four components, so a stored 1.0.0 (build 0) does
                // not equal 1.0 (build -1); that case and a missing attribute both end in a null
                // return, which is not an exception.
                if ( !storageVersion.Equals(CurrentStorageVersion))
                {
                    LogWriter.Error("Storage version mismatch Package[" + storageVersion + "] Current[" + CurrentStorageVersion + "]");
                    return null;
                }

                var applicationVersion = new Version(0, 0);
                var aNode = manifest.SelectSingleNode(PackageName + "/@applicationVersion");
                if (aNode != null)
                {
                    applicationVersion = new Version(aNode.InnerText);
                }

                // A missing creationDate falls back to the time of extraction; DateTime.Parse uses
                // the current culture.
                var creationDate = DateTime.Now;
                var cNode = manifest.SelectSingleNode(PackageName + "/@creationDate");
                if (cNode != null)
                {
                    creationDate = DateTime.Parse(cNode.InnerText);
                }

                var contents = new List<SyncDataType>();
                // A missing or empty Contents element yields an empty contents list, not an error.
                var dNodes = manifest.SelectNodes("//" + PackageName + "/Contents/DataType");

                if (dNodes != null)
                {
                    if (dNodes.Count > 0)
                    {
                        foreach (XmlNode node in dNodes)
                        {
                            contents.Add(Utils.EnumFromString<SyncDataType>(node.InnerText));
                        }
                    }
                }

                package = new SynchPackage(_tempPackageRootDirectory, storageVersion, applicationVersion, creationDate, contents);
                // The preload folder's size is read back in the invariant culture it was written
                // in, so the disk space check below counts it.
                var sNode = manifest.SelectSingleNode(PackageName + "/PreloadFolderSizeMB");
                if (sNode != null)
                {
                    package.DiskSizeMb = double.Parse(sNode.InnerText, CultureInfo.InvariantCulture);
                }

                if (BackgroundJobManager.StopIsPending())
                {
                    throw new SyncException("Synch cancelled");
                }

                // check for disk space
                var requiredDiskSpace = 0.0;
                // The figure starts at zero, so with no preload directory configured it is just
                // minus the package size; for example 5000 MB free and a 120 MB package give 4880,
                // which passes any threshold below that.
                if (!string.IsNullOrEmpty(_preloadDirectory))
                {
                    requiredDiskSpace += NetworkHelper.GetDiskSpaceFromPathInMB(_preloadDirectory);
                }
                requiredDiskSpace -= package.DiskSizeMb;            
                // The check takes package.DiskSizeMb from the free space reported for the preload
                // directory (when one is configured). It fails when what would be left is at or
                // below ApplicationLogic.MinDiskSpaceAllowedInMB. The SyncException thrown here is
                // logged again by the catch below before being rethrown.
                if ( requiredDiskSpace <= ApplicationLogic.MinDiskSpaceAllowedInMB)
                {
                    var errorMessage = "Diskspace threshold [" + ApplicationLogic.MinDiskSpaceAllowedInMB + "] reached Required[" + requiredDiskSpace + "]";
                    LogWriter.Error(errorMessage);
                    throw new SyncException(errorMessage);
                }                
            }
            catch (Exception ex)
            {
                // Cancellation and parse errors from Version, DateTime.Parse, double.Parse or
                // EnumFromString are logged here and rethrown; the version-mismatch return above
                // skips this catch.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed ingesting manifest file [" + manifestFile + "]"));
                throw;
            }

            UpdateProgress(null, 100);

            return package;
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>	Records the newly added tracks to a list. </summary>
        /// <param name="tracksAdded">	 	A list of tracks added. </param>
        /// <param name="list">			 	The list the tracks were added to. </param>
        //////////////////////////////////////////////////////////////////////////////////////////////////
        private void TracksLoadedToTrackList(List<DLL_Track> tracksAdded, TrackListType list)
        {
            // Handler for the package database's TracksLoadedToTracklistEvent; it appends to the
            // list that ImportPackage resets before each load and ignores which list was loaded.
            _newTracks.AddRange(tracksAdded);
        }

        //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>	Imports a package. </summary>
        /// <param name="synchPackage"> </param>
        /// <param name="importActions">import actions. </param>
        /// <returns>	True if it succeeds, false if it fails. </returns>
        //////////////////////////////////////////////////////////////////////////////////////////////////
        public bool ImportPackage(SynchPackage synchPackage, List<SyncImportAction> importActions)
        {
            // Declared outside the try so the finally can close it; if construction throws it
            // stays null and the finally skips Close.
            DataAccessManager packageDataAccessManager = null;
            try
            {
                var trackhunterDataAccessManager = _trackhunterApp.GetDataAccessManager();
                packageDataAccessManager = new DataAccessManager(Path.Combine(synchPackage.RootFolder, PackageName + ".s3db"));
                // Subscribed for the whole import so each loaded list lands in _newTracks;
                // forwarding from the playlist and shortlist managers is removed again in the
                // finally.
                packageDataAccessManager.TracksLoadedToTracklistEvent += TracksLoadedToTrackList;
                _trackhunterApp.GetPlaylistManager().ProgressUpdate += TrackListManagerProgressUpdate;
                _trackhunterApp.GetShortlistManager().ProgressUpdate += TrackListManagerProgressUpdate;

                if (BackgroundJobManager.StopIsPending())
                {
                    packageDataAccessManager.Close();
                    throw new SyncException("Synch cancelled");
                }

                var progressCounter = 0;
                // Actions run in the given order, and each takes an equal integer share of 100, so
                // three actions get 33 each and the counter ends at 99. An empty list skips the
                // loop, so the division by Count never runs with zero.
                foreach (var action in importActions)
                {
                    if (BackgroundJobManager.StopIsPending())
                    {
                        packageDataAccessManager.Close();
                        throw new SyncException("Synch cancelled");
                    }

                    if (action.DataType.Equals(SyncDataType.Playlist))
                    {
                        UpdateProgress("Importing Playlist..", progressCounter);
                        // Playlist manager progress during this action goes through the helper
                        // under this action's share of the range, for example 33 to 66 for the
                        // second of three actions.
                        _jobProgressHelper.SetupFlags(progressCounter, progressCounter + (100 / importActions.Count));
                        // Overwrite clears the local playlist. When Preload is also among the
                        // actions, the current playlist's preload files are deleted first, because
                        // after ClearPlaylist those tracks could no longer be enumerated.
                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            // If the import also needs to overwrite preloads
                            if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                            {
                                // Need to delete old preloads first
                                foreach (var track in _trackhunterApp.GetPlaylistArray())
                                {
                                    if (BackgroundJobManager.StopIsPending())
                                    {
                                        // This throw does not close the database itself; the
                                        // finally below closes it.
                                        throw new SyncException("Synch cancelled");
                                    }

                                    if (track.IsPreloaded() && File.Exists(track.PreloadedPreviewURL))
                                    {
                                        try
                                        {
                                            File.Delete(track.PreloadedPreviewURL);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed removing playlist preload [" + track.PreloadedPreviewURL + "]"));
                                        }
                                    }
                                }
                            }
                            _trackhunterApp.ClearPlaylist();
                        }

                        if (BackgroundJobManager.StopIsPending())
                        {
                            packageDataAccessManager.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        _newTracks = new List<DLL_Track>(); // We need to override how the playlist manager handles tracks added so that it can try to download the preloaded version
                        // Tracks arrive in _newTracks through TracksLoadedToTrackList; a false
                        // return adds nothing and the loop moves on to the next action.
                        if (packageDataAccessManager.LoadTrackList(TrackListType.Playlist, null, null))
                        {
                            if (BackgroundJobManager.StopIsPending())
                            {
                                packageDataAccessManager.Close();
                                throw new SyncException("Synch cancelled");
                            }

                                // If the import wants to overwrite preloads
                            if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                            {
                                // Preloads are copied before the tracks are added, so each track's
                                // PreloadedPreviewURL already points into the local preload
                                // directory when the playlist stores it.
                                foreach (var track in _newTracks)
                                {
                                    ImportPreload(synchPackage, track);
                                }
                            }

                            // The tracks returned by AddOrUpdateTracksToPlaylist, not _newTracks,
                            // are passed to the added event.
                            var importedTracks = _trackhunterApp.AddOrUpdateTracksToPlaylist(_newTracks, false);
                            _trackhunterApp.RaiseTracksAddedToPlaylistEvent(importedTracks);
                        }

                    }
                    if (action.DataType.Equals(SyncDataType.Shortlist))
                    {
                        UpdateProgress("Importing Shortlist..", progressCounter);
                        _jobProgressHelper.SetupFlags(progressCounter, progressCounter + (100 / importActions.Count));
                        // Same overwrite sequence as the playlist, applied to the shortlist and
                        // its preload files.
                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            // If the import also needs to overwrite preloads
                            if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                            {
                                // Need to delete old preloads first
                                foreach (var track in _trackhunterApp.GetShortlistArray())
                                {
                                    if (BackgroundJobManager.StopIsPending())
                                    {
                                        packageDataAccessManager.Close();
                                        throw new SyncException("Synch cancelled");
                                    }

                                    if (track.IsPreloaded() && File.Exists(track.PreloadedPreviewURL))
                                    {
                                        try
                                        {
                                            File.Delete(track.PreloadedPreviewURL);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed removing shortlist preload [" + track.PreloadedPreviewURL + "]"));
                                        }
                                    }
                                }
                            }
                            _trackhunterApp.ClearShortlist();
                        }

                        if (BackgroundJobManager.StopIsPending())
                        {
                            packageDataAccessManager.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        _newTracks = new List<DLL_Track>(); // We need to override how the shortlist handles tracks added
                        if (packageDataAccessManager.LoadTrackList(TrackListType.Shortlist, null, null))
                        {
                            // Shortlist tracks are handled one at a time, with a cancellation
                            // check per track: each gets its preload copied when Preload is among
                            // the actions and is then passed to LikePlaylistTrack.
                            foreach (var track in _newTracks)
                            {
                                if (BackgroundJobManager.StopIsPending())
                                {
                                    packageDataAccessManager.Close();
                                    throw new SyncException("Synch cancelled");
                                }

                                // If the import wants to overwrite preloads
                                if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                                {
                                    ImportPreload(synchPackage, track);
                                }

                                _trackhunterApp.LikePlaylistTrack(track, false);
                            }
                        }
                    }
                    if (action.DataType.Equals(SyncDataType.History))
                    {
                        UpdateProgress("Importing History..", progressCounter);
                        _jobProgressHelper.SetupFlags(progressCounter, progressCounter + (100 / importActions.Count));
                        // Overwrite calls CleanUpTrackHistory with the current time before the
                        // package's history items are added.
                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            trackhunterDataAccessManager.CleanUpTrackHistory(DateTime.Now);
                        }

                        if (BackgroundJobManager.StopIsPending())
                        {
                            packageDataAccessManager.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        // Reading the package history reports progress under this action's helper
                        // range.
                        packageDataAccessManager.ProgressUpdate += DataAccessManagerProgressUpdate;
                        var historyItems = packageDataAccessManager.GetItemsFromHistory();
                   
                        if (BackgroundJobManager.StopIsPending())
                        {
                            packageDataAccessManager.Close();
                            throw new SyncException("Synch cancelled");
                        }
                        
                        var historyCount = historyItems.Count;                        
                        LogWriter.Debug("Synching [" + historyCount + "] tracks in history");
                        // A failed history write ends the import with false and no later action
                        // runs; the finally still closes the package database and removes the list
                        // manager handlers.
                        if (!trackhunterDataAccessManager.AddHistoryItemsToHistory(historyItems))
                        {
                            packageDataAccessManager.Close();
                            return false;
                        }

                    }
                    if (action.DataType.Equals(SyncDataType.Filters))
                    {
                        UpdateProgress("Importing History..", progressCounter);
                        if (BackgroundJobManager.StopIsPending())
                        {
                            packageDataAccessManager.Close();
                            throw new SyncException("Synch cancelled");
                        }
                        var filters = packageDataAccessManager.LoadFilters();
                        // Overwrite replaces all local filters with the package's; otherwise only
                        // filters for which FilterExists is false are added. Both paths persist
                        // the result.
                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            _trackhunterApp.SetFilters(filters);
                            _trackhunterApp.PersistFilters();
                        }
                        else
                        {
                            var filterManager = _trackhunterApp.GetFilterManager();
                            foreach (var filter in filters)
                            {
                                if (!filterManager.FilterExists(filter))
                                {
                                    filterManager.AddFilter(filter, false);
                                }
                            }
                            _trackhunterApp.PersistFilters();
                        }
                    }
                    if (action.DataType.Equals(SyncDataType.Settings))
                    {
                        // Settings ignore WriteAction. The listed application fields are copied
                        // from the package onto the local settings, leaving every other local
                        // field unchanged, while suppressed genres, datasource settings and last
                        // fetch times are replaced outright.
                        UpdateProgress("Importing Settings..", progressCounter);
                        if (BackgroundJobManager.StopIsPending())
                        {
                            packageDataAccessManager.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        // Application settings
                        // Do not overwrite the setSync i.e. who gets synch to first unless it is a overwrite
                        var packageAppSettings = packageDataAccessManager.LoadApplicationSettings();
                        var trackhunterAppSettings = trackhunterDataAccessManager.LoadApplicationSettings();
                        trackhunterAppSettings.bMediaPlayerSkipTracksBySameArtist = packageAppSettings.bMediaPlayerSkipTracksBySameArtist;
                        trackhunterAppSettings.bMediaPlayerSkipMixesOfSameTrack = packageAppSettings.bMediaPlayerSkipMixesOfSameTrack;
                        trackhunterAppSettings.DontStreamPlayback = packageAppSettings.DontStreamPlayback;
                        trackhunterAppSettings.iFastPreviewSeconds = packageAppSettings.iFastPreviewSeconds;
                        trackhunterAppSettings.iFastPreviewSkipPercent = packageAppSettings.iFastPreviewSkipPercent;
                        trackhunterAppSettings.iPlayerSkipPercent = packageAppSettings.iPlayerSkipPercent;
                        trackhunterAppSettings.sSortKey = packageAppSettings.sSortKey;
                        trackhunterAppSettings.sSortOrder = packageAppSettings.sSortOrder;
                        trackhunterAppSettings.bWarnOnStreamingPlayback = packageAppSettings.bWarnOnStreamingPlayback;
                        trackhunterAppSettings.bShowMessageOnPlaybackErrors = packageAppSettings.bShowMessageOnPlaybackErrors;
                        trackhunterAppSettings.bPreferredFormatIsLossless = packageAppSettings.bPreferredFormatIsLossless;
                        trackhunterAppSettings.bAutoPreloadAfterGetLatest = packageAppSettings.bAutoPreloadAfterGetLatest;
                        trackhunterDataAccessManager.SaveApplicationSettings(trackhunterAppSettings);
                        // Each save is followed by the matching reload so the running application
                        // starts using the new values.
                        _trackhunterApp.ReloadApplicationSettings();

                        // Supressed Genres
                        var supressedGenres = packageDataAccessManager.LoadSupressedGenres();           
                        trackhunterDataAccessManager.SaveSupressedGenres(supressedGenres);
                        _trackhunterApp.ReloadSupressedGenres();

                        if (BackgroundJobManager.StopIsPending())
                        {
                            packageDataAccessManager.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        // Datasource settings (note they need to be loaded over the default)
                        var packageDsSettings = packageDataAccessManager.LoadDatasourceSettings();
                        trackhunterDataAccessManager.SaveDatasourceSettings(packageDsSettings);
                        _trackhunterApp.ReloadDatasourceSettings();

                        // Last fetch time settings
                        var fetchTimes = packageDataAccessManager.LoadLastFetchTimes();
                        trackhunterDataAccessManager.SaveLastFetchTimes(fetchTimes);
                        _trackhunterApp.ReloadLastFetchTimes();
                    }

                    // Advances after every action, including one whose DataType matches none of
                    // the branches above.
                    progressCounter += (100 / importActions.Count);
                    UpdateProgress(null, progressCounter);
                }

                // Closed here on success and again in the finally; the finally is what closes it
                // after an exception or the early false return.
                packageDataAccessManager.Close();                
            }
            catch (Exception ex)
            {
                // Logs any failure, including cancellation, and rethrows it unchanged to the
                // caller.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Import failed"));
                throw;
            }
            finally
            {
                if (packageDataAccessManager != null)
                {
                    packageDataAccessManager.Close();
                }
                // Removing a handler that was never added does nothing in C#, so this is harmless
                // even when the try failed before subscribing.
                _trackhunterApp.GetPlaylistManager().ProgressUpdate -= TrackListManagerProgressUpdate;
                _trackhunterApp.GetShortlistManager().ProgressUpdate -= TrackListManagerProgressUpdate;
            }

            return true;
        }

        /// <summary>
        /// Linear scan that returns true at the first action with the given DataType; an empty
        /// sequence returns false.
        /// </summary>
        private static bool SynchDataTypeInImportActions(SyncDataType dataType, IEnumerable<SyncImportAction> actions)
        {
            foreach (var action in actions)
            {
                if (action.DataType.Equals(dataType))
                {
                    return true;
                }
            }
            return false;
        }

        private void ImportPreload(SynchPackage synchPackage, DLL_Track track)
        {
            // Package preload files are looked up in the extracted Preload folder by file name
            // only.
            var extractPath = Path.Combine(synchPackage.RootFolder, "Preload");
            // With no preload directory configured nothing is copied, and the track keeps the path
            // it had in the package.
            if (!string.IsNullOrEmpty(_preloadDirectory))
            {
                if (!Directory.Exists(_preloadDirectory))
                {
                    Directory.CreateDirectory(_preloadDirectory);
                }

                // Copy overwritting the preloaded path, there will be some invalid,
                // but they should fix upon being downloaded properly
                if (!string.IsNullOrEmpty(track.PreloadedPreviewURL))
                {
                    try
                    {
                        // Only the file name from the stored path is used, both to find the source
                        // in the package and to build the destination, so the exporting side's
                        // folder layout does not matter.
                        var justName = Utils.GetJustNameFromFilepath(track.PreloadedPreviewURL);
                        var sourceFile = Path.Combine(extractPath, justName);
                        var destPath = Path.Combine(_preloadDirectory, justName);
                        var fileInfo = new FileInfo(sourceFile);
                        // Overwrite is true, so a local file with the same name is replaced.
                        fileInfo.CopyTo(destPath, true);
                        // The track is repointed only after a successful copy; on failure the
                        // error is logged and the track keeps its previous path.
                        track.PreloadedPreviewURL = destPath;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed importing preload [" + track.PreloadedPreviewURL + "] from[" + extractPath + "] to[" + _preloadDirectory + "]"));
                    }
                }
            }
        }
    }    
}
