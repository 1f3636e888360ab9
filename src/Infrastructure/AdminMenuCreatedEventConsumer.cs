/*
 * Adds a WebP Images link to the nopCommerce admin menu each time the menu is built, but only for
 * users allowed to manage maintenance. The handler finds the Configuration node under the root by
 * system name, creates a fallback parent when that node is absent, appends the link with a
 * localized title, and then re-sorts that parent's children alphabetically by title.
 */
using System.Linq;
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.WebPImages.Infrastructure
{
    /// <summary>
    /// Represents the plugin event consumer to handle admin menu creation event
    /// </summary>
    public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
    {
        #region Fields

        private readonly ILocalizationService _localizationService;
        private readonly IPermissionService _permissionService;

        #endregion

        #region Ctor

        public AdminMenuCreatedEventConsumer(ILocalizationService localizationService,
            IPermissionService permissionService)
        {
            _localizationService = localizationService;
            _permissionService = permissionService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle admin menu created event
        /// </summary>
        /// <param name="eventMessage">Admin menu created event</param>
        public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
        {
            // Without a root item there is nowhere to attach the link, so the event is ignored.
            if (eventMessage.RootMenuItem == null)
                return;

            // Users lacking the maintenance permission never get the link added.
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Security.MANAGE_MAINTENANCE))
                return;

            // it's better to compare system names than text titles, because text titles may change
            var rootNode = eventMessage.RootMenuItem;
            
            // Only direct children of the root are searched; a null result leads to the fallback
            // below.
            var configurationNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == AdminMenuDefaults.ConfigurationMenuSystemName);

            if (configurationNode == null)
            {
                // The fallback node is attached to the root so the link still has a visible
                // parent.
                configurationNode = new AdminMenuItem
                {
                    Visible = true,
                    SystemName = "Misc menu item",
                    Title = "Misc menu item",
                    IconClass= "far fa-circle"
                };
                rootNode.ChildNodes.Add(configurationNode);
            }

            // The title is looked up from localization resources on every menu build, so it
            // follows the current language.
            var webPImagesNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "WebP Images",
                Title = await _localizationService.GetResourceAsync(WebPImagesDefaults.MainMenuWebPImagesTitle),
                Url = "/Admin/WebPImages/Configure",
                IconClass = "fas fa-shield-alt"
            };

            // The new item joins the existing children before the sort, so it ends up among them
            // by title, not last.
            configurationNode.ChildNodes.Add(webPImagesNode);

            // sort child nodes
            configurationNode.ChildNodes = configurationNode.ChildNodes.OrderBy(p => p.Title).ToList();
        }
        #endregion
    }
}
