namespace AuraWallpaper.Core
{
    /// <summary>
    /// The order is the settings page's effect index, "0" to "5".
    /// </summary>
    public enum EffectType
    {
        Static,
        Breathing,
        Strobing,
        ColorCycle,
        Rainbow,
        AuraSync
    }
}
