namespace Core
{
    /// <summary>
    /// The buttons of a message shown to the user. Core writes Ok and the program writes OK for
    /// the same thing, so both names are one value.
    /// </summary>
    public enum MessageButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
        Ok = OK
    }
}
