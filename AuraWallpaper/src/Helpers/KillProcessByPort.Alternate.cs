/*
 * Passes the port number to a new ProcManager's KillByPort method.
 */
namespace AuraWallpaper.Helpers;

public static class KillProcessByPort
{
    public static void KillProcess(int port)
    {
        var processManager = new ProcManager();
        processManager.KillByPort(port);
    }
}
