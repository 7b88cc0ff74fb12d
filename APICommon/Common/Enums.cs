/*
 * Names the kinds of track list and the kinds of music file.
 */
namespace APICommon.Common
{
    public enum TrackListType
    {
        Unspecified,
        Playlist,
        Shortlist,
        Wishlist
    }

    public enum MusicFileTypes
    {
        All,
        Standard,
        Stem
    }
}
