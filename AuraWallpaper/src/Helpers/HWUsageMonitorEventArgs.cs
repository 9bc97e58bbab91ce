/*
 * Event payload that only carries values: CPU, GPU and network-card names, current CPU, GPU 3D,
 * available-RAM and network down/up readings, and total RAM.
 */
using AuraWallpaper.Core;
using System;
using System.Management;
using System.Timers;
using System.Windows;

namespace AuraWallpaper.Helpers
{
    public class HWUsageMonitorEventArgs : EventArgs
    {
        public string NameCpu { get; set; }
        public string NameGpu { get; set; }
        public string NameNetCard { get; set; }

        public float CurrentCpu { get; set; }
        public float CurrentGpu3D { get; set; }
        public float CurrentRamAvail { get; set; }
        public float CurrentNetDown { get; set; }
        public float CurrentNetUp { get; set; }

        public long TotalRam { get; set; }
    }
}
