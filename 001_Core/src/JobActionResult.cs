namespace Core
{
    /// <summary>
    /// The outcome of a step of a background job.
    /// </summary>
    public enum JobActionResult
    {
        Success,
        Warning,
        Error
    }
}
