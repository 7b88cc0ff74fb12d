namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// One step applied to a read value; Type names the step, Match and Value are its arguments.
    /// </summary>
    public class PostProcess
    {
        public string Type { get; set; }
        public string Match { get; set; }
        public string Value { get; set; }
        public TrackDataItemConfig ScrapeConfig { get; set; }
    }
}
