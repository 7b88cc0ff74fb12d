using System.Collections.Generic;
using APICommon.Common;

namespace APICommon
{
    /// <summary>
    /// One page of a track list from the vendor API: the tracks from Offset on, out of TotalTracks.
    /// </summary>
    public class GetTracksResponse
    {
        public int TotalTracks { get; set; }
        public int Offset { get; set; }
        public List<DLL_Track> Tracks { get; set; }
    }
}
