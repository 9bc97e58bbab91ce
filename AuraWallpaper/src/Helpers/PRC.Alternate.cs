/*
 * Plain data holder pairing a process id with a port and an optional protocol.
 */
namespace AuraWallpaper.Helpers;

public class PRC
{
    public int PID { set; get; }
    public int Port { set; get; }
    public string? Protocol { set; get; }
}
