using System;
using System.Reflection;
using System.Threading;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Runs the one background job at a time, each on a background thread, and shows its state in
    /// the program's job frame through ApplicationLogic's JobFrameUpdateEvent. A job ends itself
    /// with ShowJobFinished, Pause and CleanupJob; a job that throws is cleaned up here.
    /// </summary>
    public static class BackgroundJobManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// How long Pause() keeps the finished state on show.
        /// </summary>
        private const int FinishedPauseMilliseconds = 500;

        private static readonly object JobLock = new object();
        private static volatile bool _stopPending;
        private static volatile bool _isProcessing;
        private static int _jobNumber;
        private static ApplicationLogic _applicationLogic;

        /// <summary>
        /// The name of the running job (its label when started without a name); empty when none
        /// runs.
        /// </summary>
        public static string JobName { get; private set; } = String.Empty;

        /// <summary>
        /// The ApplicationLogic whose events show the job frame; until it is set, nothing is
        /// shown.
        /// </summary>
        internal static void SetAppLogic(ApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;
        }

        /// <summary>
        /// True once the running job has been asked to stop.
        /// </summary>
        public static bool StopIsPending()
        {
            return _stopPending;
        }

        /// <summary>
        /// Asks the running job to stop; the job stops at its next StopIsPending check.
        /// </summary>
        public static void MarkToStop()
        {
            if (_isProcessing)
            {
                LogWriter.Debug("Job [" + JobName + "] marked to stop");
                _stopPending = true;
            }
        }

        /// <summary>
        /// True while a job runs. With tellUserWhenBusy the user is also told to wait for it.
        /// </summary>
        public static bool IsProcessing(bool tellUserWhenBusy)
        {
            var isProcessing = _isProcessing;

            if (isProcessing && tellUserWhenBusy && _applicationLogic != null)
            {
                _applicationLogic.RaiseShowNotificationMessageEvent(NotificationMessage.General, "Please wait for the current job to finish");
            }

            return isProcessing;
        }

        /// <summary>
        /// Starts the job on a background thread and shows its label, with the cancel button when
        /// showCancel; does nothing while another job runs.
        /// </summary>
        public static void StartJob(ThreadStart job, string jobName, string label, bool showCancel)
        {
            int jobNumber;

            lock (JobLock)
            {
                if (_isProcessing)
                {
                    LogWriter.Warn("Job [" + jobName + "] not started, job [" + JobName + "] is running");
                    return;
                }

                _isProcessing = true;
                _stopPending = false;
                JobName = jobName ?? String.Empty;
                jobNumber = ++_jobNumber;
            }

            LogWriter.Debug("Starting job [" + JobName + "]");

            UpdateGUIForJobState(label, 0, showCancel);

            var thread = new Thread(() => RunJob(job, jobNumber)) { IsBackground = true, Name = JobName };
            thread.Start();
        }

        public static void StartJob(ThreadStart job, string label, bool showCancel = false)
        {
            StartJob(job, label, label, showCancel);
        }

        /// <summary>
        /// Shows the job as finished, or as stopped when it was asked to stop.
        /// </summary>
        public static void ShowJobFinished()
        {
            if (_stopPending)
            {
                DoJobFrameUpdate("Stopped", 100, JobActionResult.Warning, false);
            }
            else
            {
                DoJobFrameUpdate("Finished", 100, JobActionResult.Success, false);
            }
        }

        /// <summary>
        /// Waits a moment so the user sees the finished state before CleanupJob clears it.
        /// </summary>
        public static void Pause()
        {
            Pause(FinishedPauseMilliseconds);
        }

        public static void Pause(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        /// Ends the job: another may start, the stop request is dropped and the job frame is
        /// cleared.
        /// </summary>
        public static void CleanupJob()
        {
            lock (JobLock)
            {
                LogWriter.Debug("Cleaning up job [" + JobName + "]");

                _isProcessing = false;
                _stopPending = false;
                JobName = String.Empty;
            }

            UpdateGUIForJobState("", 0, false);
        }

        /// <summary>
        /// Shows the message (null keeps the label shown) and progress in the job frame.
        /// </summary>
        public static void UpdateGUIForJobState(string message, int progress, bool showCancel)
        {
            DoJobFrameUpdate(message, progress, JobActionResult.Success, showCancel);
        }

        private static void DoJobFrameUpdate(string message, int progress, JobActionResult actionResult, bool showCancel)
        {
            if (_applicationLogic != null)
            {
                _applicationLogic.DoJobFrameUpdate(message, progress, actionResult, showCancel);
            }
        }

        /// <summary>
        /// A job that throws is logged and, unless it already ended, cleaned up, so that the next
        /// job can start.
        /// </summary>
        private static void RunJob(ThreadStart job, int jobNumber)
        {
            try
            {
                job();
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Background job [" + JobName + "] failed", true));

                if (_isProcessing && jobNumber == _jobNumber)
                {
                    CleanupJob();
                }
            }
        }
    }
}
