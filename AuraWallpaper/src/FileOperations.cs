using System;
using System.IO;

namespace AuraWallpaper
{
    /// <summary>
    /// The thumbnails are the wallpapers' .mp4 previews, kept under their file name in the
    /// settings page's data folder.
    /// </summary>
    public static class FileOperations
    {
        /// <summary>
        /// path is the preview file, with or without its ".mp4" (folder + "\" + title).
        /// </summary>
        public static void CopyThumbnail(string path)
        {
            string source = path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? path : path + ".mp4";
            try
            {
                if (!File.Exists(source))
                {
                    GlobalFunction.Logger.Warn("[FileOperations][CopyThumbnail] No thumbnail: {0}", source);
                    return;
                }
                File.Copy(source, GlobalFunction.CreateACProfilePath(Path.GetFileName(source)), true);
            }
            catch (Exception ex)
            {
                GlobalFunction.Logger.Error("[FileOperations][CopyThumbnail] {0} Fail Ex: {1}", source, ex.ToString());
            }
        }

        public static void DeleteThumbnail(string fileName)
        {
            string target = GlobalFunction.CreateACProfilePath(fileName);
            try
            {
                if (File.Exists(target))
                    File.Delete(target);
            }
            catch (Exception ex)
            {
                GlobalFunction.Logger.Error("[FileOperations][DeleteThumbnail] {0} Fail Ex: {1}", target, ex.ToString());
            }
        }
    }
}
