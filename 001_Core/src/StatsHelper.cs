namespace Core
{
    /// <summary>
    /// Holds the ApplicationLogic for statistics; nothing reads statistics through it yet.
    /// </summary>
    public static class StatsHelper
    {
        private static ApplicationLogic _applicationLogic;

        public static void SetAppLogic(ApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;
        }
    }
}
