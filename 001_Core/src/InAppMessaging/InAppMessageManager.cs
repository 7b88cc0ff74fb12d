using System.Collections.Generic;
using System.Reflection;
using APICommon.InAppMessaging;
using Core.ActionTracking;
using log4net;

namespace Core.InAppMessaging
{
    /// <summary>
    /// The queue of in-app messages that came with the profile updates, kept in the local store.
    /// A message leaves the queue once read (they are all one-off); the read, and the action
    /// taken on it, are recorded as actions for the vendor API.
    /// </summary>
    public static class InAppMessageManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object QueueLock = new object();

        private static DataAccessManager _dataAccessManager;
        private static List<InAppMessage> _queue = new List<InAppMessage>();

        public static void SetupManager(ApplicationLogic applicationLogic, DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;

            lock (QueueLock)
            {
                _queue = _dataAccessManager.LoadInAppMessageQueue();
            }
        }

        /// <summary>
        /// The oldest queued message, or null when there is none.
        /// </summary>
        public static InAppMessage GetMessage()
        {
            lock (QueueLock)
            {
                return _queue.Count > 0 ? _queue[0] : null;
            }
        }

        public static void MarkMessageRead(string messageId)
        {
            ActionManager.SaveInAppMessageReadAction(messageId, null);
            RemoveMessage(messageId);
        }

        public static void MarkMessageActionTaken(string messageId, string actionTaken)
        {
            ActionManager.SaveInAppMessageReadAction(messageId, actionTaken);
            RemoveMessage(messageId);
        }

        /// <summary>
        /// Adds the messages not queued yet.
        /// </summary>
        public static void QueueMessages(List<InAppMessage> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }

            lock (QueueLock)
            {
                var added = 0;

                foreach (var message in messages)
                {
                    if (!_queue.Exists(m => m.MessageID == message.MessageID))
                    {
                        _queue.Add(message);
                        added++;
                    }
                }

                if (added > 0)
                {
                    LogWriter.Debug("Queued [" + added + "] in-app messages");
                    _dataAccessManager.SaveInAppMessageQueue(_queue);
                }
            }
        }

        private static void RemoveMessage(string messageId)
        {
            lock (QueueLock)
            {
                if (_queue.RemoveAll(m => m.MessageID == messageId) > 0)
                {
                    _dataAccessManager.SaveInAppMessageQueue(_queue);
                }
            }
        }
    }
}
