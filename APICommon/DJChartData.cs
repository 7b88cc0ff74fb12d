using System.Collections.Generic;

namespace APICommon
{
    /// <summary>
    /// A DJ's chart offered by the vendor API; Id is what GetChartTracks takes.
    /// </summary>
    public class DJChartData
    {
        public string DJ { get; set; }
        public string Name { get; set; }
        public List<string> Genres { get; set; }
        public string Id { get; set; }
    }
}
