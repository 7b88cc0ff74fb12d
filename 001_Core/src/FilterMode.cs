namespace Core
{
    /// <summary>
    /// How FilterManager.FilterTracks treats fetched tracks: Exclude drops the tracks an exclude
    /// filter matches; Include also keeps only the tracks an include filter (a follow) matches.
    /// </summary>
    public enum FilterMode
    {
        Include,
        Exclude
    }
}
