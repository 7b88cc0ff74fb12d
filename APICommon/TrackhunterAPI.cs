// PLACEHOLDER: to be written for real
namespace APICommon
{
    public static class TrackhunterAPI
    {
        public class ApplicationProfile
        {
        }
    }
}
