namespace MelveVo.Plugin.Misc.WebPImages.Helpers
{
    /// <summary>
    /// Represents the tags of the plugin log options
    /// </summary>
    public static class FileLogTag
    {
        /// <summary>
        /// Logs a success even when the copy is already up to date
        /// </summary>
        public const string PathAsCache = "{PathAsCache}";
    }
}
