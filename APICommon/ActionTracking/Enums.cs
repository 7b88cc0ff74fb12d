namespace APICommon.ActionTracking
{
    /// <summary>
    /// Stored by name in ActionTracking.ActionCode, so a name must never change.
    /// </summary>
    public enum ActionCode
    {
        ActionAddToShortlist,
        ActionAddToTrackhunterCart,
        ActionAddToStoreCart,
        ActionMarkInAppMessageRead,
        ActionCustomEvent,
        ActionSyncAddMultipleToPlaylist,
        ActionSyncUpdateFilters,
        ActionSyncUpdateMultipleToShortlist,
        ActionSyncAddToShortlist,
        ActionSyncRemoveFromPlaylist,
        ActionSyncRemoveMultipleFromPlaylist,
        ActionSyncRemoveFromShortlist,
        ActionSyncRemoveMultipleFromShortlist,
        ActionSyncMarkListened,
        ActionSyncMarkManyListened,
        ActionSyncMarkNotListened,
        ActionSyncChangeSources,
        ActionSyncAddHistory,
        ActionSyncCustomEvent,
        ActionSyncLastFetchTimesChanged
    }

    /// <summary>
    /// Stored by name. A new action is Pending until it has been consumed; Expired ones were never
    /// consumed in time.
    /// </summary>
    public enum ActionStatus
    {
        Pending,
        ActivelyConsumed,
        Expired
    }

    /// <summary>
    /// Stored by name as the payload of ActionCustomEvent and parsed back, so a name must never
    /// change.
    /// </summary>
    public enum CustomEvent
    {
        ApplicationStartup,
        HousekeepingPlaylistListened,
        HousekeepingIdle,
        GetMoreByArtist,
        GetMoreByLabel,
        Search,
        SearchCancelled,
        SearchFinished,
        GetCancelled,
        GetFinished,
        GetStoreCharts,
        GetLatest,
        GetLatestFollowed,
        GetPopular,
        GetChartPlaylist,
        RecheckPrices
    }
}
