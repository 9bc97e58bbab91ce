using System;

namespace AuraWallpaper.Core
{
    /// <summary>
    /// Window Initialized Event Args
    /// </summary>
    public class WindowInitializedArgs : EventArgs
    {
        /// <summary>
        /// The three players here always raise WindowInitialized with Success true and Error null.
        /// </summary>
        public bool Success { get; set; }

        public Exception Error { get; set; }

        public string Msg { get; set; }
    }
}
