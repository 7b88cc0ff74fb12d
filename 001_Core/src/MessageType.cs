namespace Core
{
    /// <summary>
    /// The kind of a message shown to the user. Core writes Exclamation and the program writes
    /// Warning for the same thing, so both names are one value.
    /// </summary>
    public enum MessageType
    {
        Error,
        Information,
        Question,
        Warning,
        Exclamation = Warning
    }
}
