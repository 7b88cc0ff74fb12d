/*
 * Holds the user's settings as public fields whose initialisers are the defaults, in a form
 * XmlSerializer can store. The TimeSpan field is excluded from XML and written through a ticks
 * property. ValidateSettings takes its defaults from a freshly constructed instance, so the
 * initialisers are the only place defaults are defined.
 */
using System;
using System.Xml.Serialization;

namespace APICommon.Common
{
    /// <summary>
    /// The user's application settings. They are public fields because LockedAppSettingManager
    /// overrides them by reflecting over the public instance fields.
    /// </summary>
    [Serializable]
    public class DLL_Settings
    {
        public string ApplicationInstanceId;
        public int ProfileId = -1;
        public string ChatUserId;
        public string LastActiveVersion;
        public string PreviousVersion;
        public bool bApplicationHasRunBefore;
        public DateTime FeedbackGiven;

        public string GeoLocationCountryCode;
        public string CurrencyCode;

        public bool UseProxy;
        public string ProxyAddress;
        public string ProxyUsername;
        public string ProxyPassword;

        /// <summary>
        /// Excluded so the value is written once, as ticks, through DefaultFetchTimespanTicks.
        /// </summary>
        [XmlIgnore]
        public TimeSpan DefaultFetchTimespan = TimeSpan.FromDays(7);

        /// <summary>
        /// XmlSerializer writes no value for a TimeSpan, so the stored form is its ticks.
        /// </summary>
        [XmlElement("DefaultFetchTimespan")]
        public long DefaultFetchTimespanTicks
        {
            // Example: the 7-day default is written as 6,048,000,000,000 ticks.
            get { return DefaultFetchTimespan.Ticks; }
            // Zero or negative values are accepted here and repaired later by ValidateSettings.
            set { DefaultFetchTimespan = TimeSpan.FromTicks(value); }
        }
        public bool bPreferredFormatIsLossless;
        public bool ExcludeTracksOnCompilations;
        public bool bAutoPreloadAfterGetLatest;
        public int batchPreloadAmount;
        public string sSortKey = "";
        public string sSortOrder = "asc";

        public int iPlayerSkipPercent = 10;
        public int iFastPreviewSeconds = 10;
        public int iFastPreviewSkipPercent = 20;
        public bool bMediaPlayerSkipTracksBySameArtist;
        public bool bMediaPlayerSkipMixesOfSameTrack;
        public bool IgnoreArtistWhenSkipping;
        public bool IgnoreLabelWhenSkipping;
        public bool DontStreamPlayback;
        public bool bWarnOnStreamingPlayback = true;
        public bool bShowMessageOnPlaybackErrors = true;

        public bool AutoSyncActive;
        public bool VoteForUnavailableTracks;
        public bool RemoveFileFromShortlistAfterTagging;
        public bool DeleteOriginalFileAfterConversion;

        /// <summary>
        /// Puts back the default of any setting that a stored copy left out of range.
        /// </summary>
        public void ValidateSettings()
        {
            // A new instance carries the initialiser values, which serve as the defaults below.
            var defaults = new DLL_Settings();
            if (DefaultFetchTimespan <= TimeSpan.Zero) { DefaultFetchTimespan = defaults.DefaultFetchTimespan; }
            // The valid range is 1 to 90 inclusive. For example, 0 or 95 becomes 10.
            if (iPlayerSkipPercent < 1 || iPlayerSkipPercent > 90) { iPlayerSkipPercent = defaults.iPlayerSkipPercent; }
            if (iFastPreviewSkipPercent < 1 || iFastPreviewSkipPercent > 90) { iFastPreviewSkipPercent = defaults.iFastPreviewSkipPercent; }
            // Only a lower bound is checked, with no upper limit.
            if (iFastPreviewSeconds < 1) { iFastPreviewSeconds = defaults.iFastPreviewSeconds; }
            // Zero is kept; only negatives are replaced.
            if (batchPreloadAmount < 0) { batchPreloadAmount = defaults.batchPreloadAmount; }
            // An empty sort key is kept and only null is replaced, while an empty or null sort
            // order becomes "asc".
            if (sSortKey == null) { sSortKey = defaults.sSortKey; }
            if (string.IsNullOrEmpty(sSortOrder)) { sSortOrder = defaults.sSortOrder; }
        }
    }
}
