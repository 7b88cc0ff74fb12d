using APICommon.Common;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// The user's choice of stores and of the genres suppressed per store.
    /// </summary>
    public class DatasourceUserSettings
    {
        public SerializableDictionary<string, SerializableDictionary<string, bool>> DatasourceSettings { get; set; }
        public SerializableDictionary<string, SerializableDictionary<string, bool>> SuppressedGenres { get; set; }
    }
}
