namespace CommonInterface
{
    /// <summary>
    /// Custom control codes the engine sends to the service through
    /// ServiceController.ExecuteCommand; Windows takes 128 to 255 for a service's own codes.
    /// </summary>
    public enum Session0
    {
        SendCurrentModeToEditor = 128,
    }

    /// <summary>
    /// The named pipe on which the engine hosts IAuraWallpaper for the service.
    /// </summary>
    public static class EnginePipe
    {
        public const string Name = "AuraWallpaperEngine";
    }
}
