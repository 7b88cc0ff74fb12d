namespace APICommon
{
    public static class TrackhunterAPI
    {
        /// <summary>
        /// The instance's profile as the vendor API keeps it. The application only stores it, so
        /// it has no members yet.
        /// </summary>
        public class ApplicationProfile
        {
        }
    }
}
