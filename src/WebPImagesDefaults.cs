namespace MelveVo.Plugin.Misc.WebPImages
{
    /// <summary>
    /// Represents the plugin constants
    /// </summary>
    public static class WebPImagesDefaults
    {
        /// <summary>
        /// Gets the resource key of the admin menu title
        /// </summary>
        public static string MainMenuWebPImagesTitle => "Plugins.Misc.Webp.Images.MainMenu.Title";
    }
}
