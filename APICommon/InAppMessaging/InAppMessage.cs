using System;
using System.Collections.Generic;

namespace APICommon.InAppMessaging
{
    /// <summary>
    /// A message from the vendor shown inside the application: a page (Url) with action buttons,
    /// aimed at a platform and version, shown and expired by the given criteria. Queued in the
    /// local store as XML.
    /// </summary>
    public class InAppMessage
    {
        public string MessageID { get; set; }
        public DateTime Date { get; set; }
        public TargetPlatforms TargetPlatform { get; set; }

        /// <summary>
        /// The application version the message is for; null for every version.
        /// </summary>
        public string TargetVersion { get; set; }
        public ExpirationCriterias ExpirationCriteria { get; set; }
        public DisplayCriterias DisplayCriteria { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// The date the criteria refer to; DateTime.MinValue when they need none.
        /// </summary>
        public DateTime CriteriaDate { get; set; }
        public List<InAppMessageActionButton> ActionButtons { get; set; }

        public InAppMessage()
        {
        }

        public InAppMessage(string messageId, DateTime date, TargetPlatforms targetPlatform, string targetVersion,
            ExpirationCriterias expirationCriteria, DisplayCriterias displayCriteria, string url, DateTime criteriaDate,
            List<InAppMessageActionButton> actionButtons)
        {
            MessageID = messageId;
            Date = date;
            TargetPlatform = targetPlatform;
            TargetVersion = targetVersion;
            ExpirationCriteria = expirationCriteria;
            DisplayCriteria = displayCriteria;
            Url = url;
            CriteriaDate = criteriaDate;
            ActionButtons = actionButtons;
        }
    }

    public class InAppMessageActionButton
    {
        public string Label { get; set; }
        public string Url { get; set; }

        public InAppMessageActionButton()
        {
        }

        public InAppMessageActionButton(string label, string url)
        {
            Label = label;
            Url = url;
        }
    }

    public enum TargetPlatforms
    {
        Undefined
    }

    /// <summary>
    /// OneOff: the message is gone once read.
    /// </summary>
    public enum ExpirationCriterias
    {
        OneOff
    }

    /// <summary>
    /// Paused: shown while playback is paused.
    /// </summary>
    public enum DisplayCriterias
    {
        Paused
    }
}
