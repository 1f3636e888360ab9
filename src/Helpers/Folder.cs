namespace MelveVo.Plugin.Misc.WebPImages.Helpers
{
    /// <summary>
    /// Represents the virtual folders of the store pictures
    /// </summary>
    public static class Folder
    {
        public const string Images = "/images";

        public const string Thumbs = "/thumbs/";
    }
}
