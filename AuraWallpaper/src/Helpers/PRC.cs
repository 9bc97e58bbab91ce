/*
 * Plain record pairing a process ID with a port and protocol.
 */
namespace AuraWallpaper.Helpers
{
    public class PRC
    {
        public int PID { get; set; }//使用該port的PID
        public int Port { get; set; }//使用的port
        public string Protocol { get; set; }//使用的網路通訊協定
    }
}
