using System;

namespace APICommon.Common
{
    /// <summary>
    /// One filter on a track field: Key is the field ("artist", "label", ...), FilterType is
    /// "include" or "exclude", MatchType is how Value is compared ("contains", ...).
    /// </summary>
    [Serializable]
    public class DLL_Filter
    {
        public string Key { get; set; }
        public string FilterType { get; set; }
        public string Value { get; set; }
        public string MatchType { get; set; }

        public DLL_Filter()
        {
        }

        public DLL_Filter(string key, string filterType, string value, string matchType)
        {
            Key = key;
            FilterType = filterType;
            Value = value;
            MatchType = matchType;
        }
    }
}
