namespace MelveVo.Plugin.Misc.WebPImages
{
    /// <summary>
    /// Represents the license status of the plugin
    /// </summary>
    public enum LicenseStatus
    {
        Unregistered,
        Registered,
        Expired,
        TrialExpired,
        BadSerialNumber,
        BadProof,
        Development,
        ContactToSupport
    }
}
