using System.Threading;

namespace Valranor.Cloud.Services
{
    /// <summary>
    /// The solution update loop ActionService starts and stops beside the notification poller and
    /// the async request processor. What an update pass does is not in the source: the loop only
    /// keeps its running state.
    /// </summary>
    internal static class SolutionUpdater
    {
        private static bool isActive;

        public static bool IsRunning => isActive;

        internal static void Initialize(string htmlPath, string logFolder)
        {
        }

        internal static void StartUpdating()
        {
            isActive = true;
            while (isActive)
            {
                Thread.Sleep(1000);
            }
        }

        internal static void StopUpdatin()
        {
            isActive = false;
        }
    }
}
