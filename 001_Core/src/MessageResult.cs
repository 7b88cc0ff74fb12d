namespace Core
{
    /// <summary>
    /// The button the user pressed on a message; Cancel also stands for "nobody answered".
    /// </summary>
    public enum MessageResult
    {
        OK,
        Cancel,
        Yes,
        No
    }
}
