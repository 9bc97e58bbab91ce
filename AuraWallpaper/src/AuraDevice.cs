#pragma warning disable CA1416

namespace AuraWallpaper
{
    /// <summary>
    /// AuraDevice
    /// </summary>
    public class AuraDevice
    {
        public const int MAX_LED_INDEX = 200;
        public string ConfigName { get; set; }
        public string DevName;
        public bool IsChecked { get; set; }
        public string DevBackgroundImageFileName;
        public int Offset_x;
        public int Offset_y;
        public int MaxLedIndex;
        /// <summary>
        /// Always allocated with MAX_LED_INDEX slots, whatever MaxLedIndex holds, so an index of
        /// 200 or more is out of range.
        /// </summary>
        public LedProperty[] ledProperties = new LedProperty[MAX_LED_INDEX];

        /// <summary>
        /// Initializes a new instance of the <see cref="AuraDevice"/> class.
        /// </summary>
        /// <param name="devname">devname.</param>
        /// <param name="configname">The configname.</param>
        public AuraDevice(string devname, string configname)
        {
            this.DevName = devname;
            this.ConfigName = configname;
            // Devices start unchecked; the constructor leaves MaxLedIndex and the offsets at zero.
            this.IsChecked = false;
        }
    }
}
