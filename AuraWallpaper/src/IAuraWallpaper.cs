/*
 * Declares SaveApply, which takes a JSON settings string and applies it.
 */
namespace AuraWallpaper
{
    public interface IAuraWallpaper
    {
        void SaveApply(string JsonText);
    }
}
