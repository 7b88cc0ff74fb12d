/*
 * Turns a fix name typed by the user into a FixActionCode, runs the matching repair through
 * ApplicationLogic and its managers, and reports the outcome both to FixActionEvent subscribers
 * and to the background job display. PerformApplyFix is the entry point, and ApplyFix does the
 * work and returns the message shown. Whatever the outcome, the job is paused and cleaned up at
 * the end, so the caller does not close it itself.
 */
using System;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Applies a fix that support gives the user by name (a FixActionCode, in any case), as a
    /// background job, and reports it through FixActionEvent.
    /// </summary>
    public static class FixManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void FixActionEventHandler(FixActionCode code, string message);
        public static event FixActionEventHandler FixActionEvent;

        public static void PerformApplyFix(string code, ApplicationLogic applicationLogic)
        {
            FixActionCode fix;

            // TryParse ignores case, so "clearfilters" works, but it also accepts digit strings
            // such as "42"; IsDefined rejects any number that is not a FixActionCode value.
            if (Enum.TryParse(code.Trim(), true, out fix) && Enum.IsDefined(typeof(FixActionCode), fix))
            {
                LogWriter.Info("Applying fix [" + fix + "]");

                try
                {
                    // If ApplyFix throws, the event and the finished display are skipped and the
                    // catch reports the job at 100 percent as failed.
                    var message = ApplyFix(fix, applicationLogic);

                    if (FixActionEvent != null)
                    {
                        FixActionEvent(fix, message);
                    }

                    BackgroundJobManager.ShowJobFinished();
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed applying fix [" + fix + "]", false));
                    BackgroundJobManager.UpdateGUIForJobState("Fix failed", 100, false);
                }
            }
            else
            {
                LogWriter.Warn("Unknown fix code [" + code + "]");
                BackgroundJobManager.UpdateGUIForJobState("Fix code not recognised", 100, false);
            }

            // Runs on every path (success, failure or unknown code) and ends the job.
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        private static string ApplyFix(FixActionCode fix, ApplicationLogic applicationLogic)
        {
            switch (fix)
            {
                case FixActionCode.ClearPreloads:
                    applicationLogic.ClearAllPreloads();
                    return "Offline previews cleared";
                case FixActionCode.ClearFilters:
                    applicationLogic.RemoveAllFilters();
                    return "Filters cleared";
                case FixActionCode.ResetLastFetchTimes:
                    applicationLogic.GetDatasourceManager().ClearLastFetchTimes();
                    applicationLogic.GetDatasourceManager().Persist();
                    return "Last fetch times reset, the next get latest starts from the default number of days";
                case FixActionCode.RepairDatabase:
                    applicationLogic.GetDataAccessManager().GetDatabaseManager().TryFixDatabase();
                    return "Database repaired";
                case FixActionCode.ResetDatabase:
                    applicationLogic.GetDataAccessManager().ResetToNewDatabase();
                    return "The database has been reset (the old one is kept at " + applicationLogic.DatabaseResetPath + "), please restart Trackhunter";
                default:
                    // Reached only by a FixActionCode with no case here; the throw lands in
                    // PerformApplyFix's catch and shows as "Fix failed".
                    throw new NotSupportedException(fix.ToString());
            }
        }
    }
}
