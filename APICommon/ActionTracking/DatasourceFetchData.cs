using System;
using APICommon.Common;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// When each store was last fetched from.
    /// </summary>
    public class DatasourceFetchData
    {
        public SerializableDictionary<string, DateTime> LastFetchTimes { get; set; }
    }
}
