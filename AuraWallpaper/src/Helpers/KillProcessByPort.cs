/*
 * Hands the given port to a new ProcManager's KillByPort; the socket listener calls it with 2000.
 */
namespace AuraWallpaper.Helpers
{
    public static class KillProcessByPort
    {
        public static void KillProcess(int port)//port與其他服務連線的port
        {
            ProcManager processManager = new ProcManager();
            processManager.KillByPort(port);
        }
    }
}
