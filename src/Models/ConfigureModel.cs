/*
 * Carries the configuration page's values between the controller and the view: the store scope,
 * the license details, the image-format and lossy-compression choices, and the CDN options, two of
 * which come with a per-store override flag.
 */
namespace MelveVo.Plugin.Misc.WebPImages.Models
{
    /// <summary>
    /// Represents the configuration page model
    /// </summary>
    public class ConfigureModel
    {
        public int ActiveStoreScopeConfiguration { get; set; }

        public string? SerialNumber { get; set; }

        public bool showDebugInfo { get; set; }

        public bool UseWebImages { get; set; }

        public bool UseAVIFImages { get; set; }

        public bool LossyCompression { get; set; }

        public int LossyCompressionQuality { get; set; }

        public bool EnableCDN { get; set; }

        public bool EnableCDN_OverrideForStore { get; set; }

        public string? CDNPictureUrl { get; set; }

        public bool CDNPictureUrl_OverrideForStore { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        public string? StoreUrl { get; set; }

        public string? TrialPeriodEnd { get; set; }
    }
}
