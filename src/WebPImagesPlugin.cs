using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WebPImages.Logger;
using Nop.Core;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.WebPImages
{
    /// <summary>
    /// Represents the WebP Images plugin
    /// </summary>
    public class WebPImagesPlugin : BasePlugin, IMiscPlugin
    {
        #region Fields

        private readonly IWebHelper _webHelper;

        #endregion

        #region Ctor

        public WebPImagesPlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreHost(false)}Admin/WebPImages/Configure";
        }

        /// <summary>
        /// Install the plugin: its locale resources
        /// </summary>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin: its locale resources
        /// </summary>
        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync("Plugins.Misc.Webp.Images");
            await base.UninstallAsync();
        }

        #endregion
    }
}
