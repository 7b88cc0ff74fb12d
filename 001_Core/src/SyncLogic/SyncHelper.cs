using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace Core.SyncLogic
{
    /// <summary>
    /// Drives PackageImportExportManager for the program: exports the chosen data into one package
    /// file and imports such a file, each as a background job. The job frame shows the progress,
    /// the cancel button stops the job, and the outcome is shown as a message.
    /// </summary>
    public static class SyncHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The extension of package files, for the program's file dialogs.
        /// </summary>
        public const string PackageFileExtension = PackageImportExportManager.ArchiveExtension;

        private static ApplicationLogic _applicationLogic;
        private static IEnvironmentSettings _environmentSettings;
        private static int _progress;

        public static void SetAppLogic(ApplicationLogic applicationLogic, IEnvironmentSettings environmentSettings)
        {
            _applicationLogic = applicationLogic;
            _environmentSettings = environmentSettings;
        }

        /// <summary>
        /// Starts exporting the data types into the package file, replacing the file; false when
        /// another job runs.
        /// </summary>
        public static bool ExportPackage(string packageFilePath, List<SyncDataType> dataTypes)
        {
            if (BackgroundJobManager.IsProcessing(true))
            {
                return false;
            }

            BackgroundJobManager.StartJob(
                delegate { BackgroundExportPackage(packageFilePath, dataTypes); }
                , "ExportPackage", "Exporting package..", true);

            return true;
        }

        /// <summary>
        /// Starts importing the package file with the import actions, leaving the file in place;
        /// actions for data the package doesn't hold are skipped. False when another job runs.
        /// </summary>
        public static bool ImportPackage(string packageFilePath, List<SyncImportAction> importActions)
        {
            if (BackgroundJobManager.IsProcessing(true))
            {
                return false;
            }

            BackgroundJobManager.StartJob(
                delegate { BackgroundImportPackage(packageFilePath, importActions); }
                , "ImportPackage", "Importing package..", true);

            return true;
        }

        private static void BackgroundExportPackage(string packageFilePath, List<SyncDataType> dataTypes)
        {
            string message;
            var messageType = MessageType.Information;

            LogWriter.Info("Exporting [" + String.Join(",", dataTypes) + "] to package [" + packageFilePath + "]");

            SyncManager.SynchInProgress = true;

            try
            {
                var package = CreateManager().CreatePackage(dataTypes);

                if (package != null)
                {
                    if (File.Exists(packageFilePath))
                    {
                        File.Delete(packageFilePath);
                    }

                    BackgroundJobManager.UpdateGUIForJobState("Writing package file..", 100, false);
                    new FastZip().CreateZip(packageFilePath, package.RootFolder, true, null);
                    Directory.Delete(package.RootFolder, true);

                    message = "The package was saved to " + packageFilePath;
                }
                else
                {
                    message = "The package could not be created.";
                    messageType = MessageType.Error;
                }
            }
            catch (Exception e)
            {
                message = DescribeFailure(e, "Export");
                messageType = BackgroundJobManager.StopIsPending() ? MessageType.Information : MessageType.Error;
            }
            finally
            {
                SyncManager.SynchInProgress = false;
            }

            FinishJob("Export package", message, messageType);
        }

        private static void BackgroundImportPackage(string packageFilePath, List<SyncImportAction> importActions)
        {
            string message;
            var messageType = MessageType.Information;

            // the manager deletes the archive it extracts, so it is given a copy
            var archivePath = Path.Combine(_environmentSettings.ApplicationDataPath, PackageImportExportManager.PackageName + PackageImportExportManager.ArchiveExtension);

            LogWriter.Info("Importing package [" + packageFilePath + "]");

            SyncManager.SynchInProgress = true;

            try
            {
                File.Copy(packageFilePath, archivePath, true);

                var manager = CreateManager();
                var package = manager.ExtractPackage(new SynchArchive { Path = archivePath });

                if (package != null)
                {
                    var actions = importActions.FindAll(action => package.Contents.Contains(action.DataType));

                    if (manager.ImportPackage(package, actions))
                    {
                        message = "The package was imported.";
                    }
                    else
                    {
                        message = "The package could not be imported.";
                        messageType = MessageType.Error;
                    }

                    Directory.Delete(package.RootFolder, true);
                }
                else
                {
                    message = "The package was made by a version whose packages can't be read here.";
                    messageType = MessageType.Error;
                }
            }
            catch (Exception e)
            {
                message = DescribeFailure(e, "Import");
                messageType = BackgroundJobManager.StopIsPending() ? MessageType.Information : MessageType.Error;
            }
            finally
            {
                SyncManager.SynchInProgress = false;

                if (File.Exists(archivePath))
                {
                    File.Delete(archivePath);
                }
            }

            FinishJob("Import package", message, messageType);
        }

        private static PackageImportExportManager CreateManager()
        {
            _progress = 0;

            var manager = new PackageImportExportManager(_applicationLogic, _environmentSettings.ApplicationDataPath, _environmentSettings.PreloadDirectory);
            manager.SynchProgressUpdate += HandleSynchProgressUpdate;
            manager.SynchMessageUpdate += HandleSynchMessageUpdate;

            return manager;
        }

        private static void HandleSynchProgressUpdate(string message, int percentComplete)
        {
            _progress = percentComplete;
            BackgroundJobManager.UpdateGUIForJobState(message, percentComplete, true);
        }

        private static void HandleSynchMessageUpdate(string message)
        {
            BackgroundJobManager.UpdateGUIForJobState(message, _progress, true);
        }

        private static string DescribeFailure(Exception e, string jobTitle)
        {
            if (BackgroundJobManager.StopIsPending())
            {
                LogWriter.Info(jobTitle + " cancelled");
                return jobTitle + " cancelled.";
            }

            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, jobTitle + " failed", true));
            return jobTitle + " failed: " + e.Message;
        }

        private static void FinishJob(string title, string message, MessageType messageType)
        {
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            _applicationLogic.RaiseShowMessageEvent(title, message, messageType, MessageButtons.Ok);
        }
    }
}
