namespace APICommon.ActionTracking
{
    /// <summary>
    /// An in-app message the user has read: Message is its ID, Action the action taken on it.
    /// </summary>
    public class InAppMessageRead
    {
        public string Message { get; set; }
        public string Action { get; set; }
    }
}
