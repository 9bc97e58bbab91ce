namespace AuraWallpaper
{
    /// <summary>
    /// The numbers are the settings page's mode index; the ini and the service use the names.
    /// </summary>
    public enum DisplayMode
    {
        Single = 0,
        MultiScreen = 1,
        Carousel = 2
    }

    /// <summary>
    /// The vendor service and the ini carry "0" and "1"; the ini default "-1" reads as Fail.
    /// </summary>
    public enum AuraSyncStatus
    {
        UNSYNC = 0,
        SYNC = 1,
        Fail = -1
    }

    public enum ConvertOptions
    {
        EnumToEn,
        EnToEnum,
        i18nToEn
    }

    public enum ACSAuraRequest
    {
        Ingroup,
        Rescan,
        Data_Status,
        Data_Name_Effect,
        ShowNewBadge
    }

    public enum AdminOperations
    {
        UpdateEnableWallpaperRegistry,
        CopyThumbnail,
        DeleteThumbnail
    }

    public enum AppRulesEnum
    {
        ignore,
        pause
    }

    public enum InputForwardMode
    {
        off
    }

    public enum DisplayIdentificationMode
    {
        deviceId
    }

    public enum ModeFlag
    {
        EC,
        AuraSync
    }

    public enum CommandFromHTML
    {
        OpenEditor
    }
}
