namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// A cookie sent with every request to the store.
    /// </summary>
    public class FixedCookie
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
