// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;

namespace APICommon
{
    public class GetTracksResponse
    {
        public int TotalTracks { get; set; }
        public int Offset { get; set; }
        public List<DLL_Track> Tracks { get; set; }
    }
}
