/*
 * Carries a player window's initialization outcome. The players shown set only Success and Error,
 * leaving Msg null.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace AuraWallpaper.Core
{
    public class WindowInitializedArgs : EventArgs
    {
        public bool Success { get; set; }
        public Exception Error { get; set; }
        public string Msg { get; set; }
    }
}
