using MelveVo.Plugin.Misc.WebPImages.Helpers;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.WebPImages
{
    /// <summary>
    /// Represents the plugin settings
    /// </summary>
    public class WebPImagesSettings : ISettings
    {
        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether the debug steps go to the plugin log
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets the serial number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether WebP images are made
        /// </summary>
        public bool UseWebImages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether AVIF images are made
        /// </summary>
        public bool UseAVIFImages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the compression is lossy
        /// </summary>
        public bool LossyCompression { get; set; }

        /// <summary>
        /// Gets or sets the quality of the lossy compression (1..100)
        /// </summary>
        public int LossyCompressionQuality { get; set; } = 90;

        /// <summary>
        /// Gets or sets a value indicating whether pictures are served from a CDN
        /// </summary>
        public bool EnableCDN { get; set; }

        /// <summary>
        /// Gets or sets the CDN url of the pictures
        /// </summary>
        public string CDNPictureUrl { get; set; }

        /// <summary>
        /// Gets or sets the virtual folder of the WebP copies
        /// </summary>
        public string OutputDirectory { get; set; } = Folder.Images + Folder.Thumbs;

        /// <summary>
        /// Gets or sets where the converter reports its results
        /// </summary>
        public WebPConverterOptions ConverterOptions { get; set; } = new();

        /// <summary>
        /// Gets a value indicating whether the middleware makes copies: WebP or AVIF images are on
        /// </summary>
        public bool Enable => UseWebImages || UseAVIFImages;

        #endregion
    }

    /// <summary>
    /// Represents where the converter reports its results
    /// </summary>
    public class WebPConverterOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether errors go to the store log
        /// </summary>
        public bool ErrorLog { get; set; } = true;

        /// <summary>
        /// Gets or sets the reason of the last failed conversion
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the plugin log of errors; empty when errors don't go to the plugin log
        /// </summary>
        public string ErrorFileLog { get; set; } = FileLogTag.PathAsCache;

        /// <summary>
        /// Gets or sets a value indicating whether successes go to the store log
        /// </summary>
        public bool SuccessLog { get; set; }

        /// <summary>
        /// Gets or sets the plugin log of successes; with FileLogTag.PathAsCache every made copy is logged
        /// </summary>
        public string SuccessFileLog { get; set; } = FileLogTag.PathAsCache;
    }
}
