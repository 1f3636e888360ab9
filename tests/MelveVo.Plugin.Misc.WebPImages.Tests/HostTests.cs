using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WebPImages.Logger;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Misc.WebPImages.Tests
{
    public class HostTests
    {
        private const string ConfigurePage = "/Admin/WebPImages/Configure";

        [Fact]
        public async Task Install_PutsThePackResourcesIn_UninstallTakesThemOut()
        {
            using var host = new StoreHost();
            await host.StartAsync();
            var resources = host.Resolve<IRepository<LocaleStringResource>>();

            Assert.Superset(new HashSet<string> { "customizable.system.licence.expired", "customizable.system.licence.unregistered",
                    "Plugins.Misc.Webp.Images.DisableImagesBeforeDownload", WebPImagesDefaults.MainMenuWebPImagesTitle },
                resources.Table.Where(r => r.LanguageId == 1).Select(r => r.ResourceName).ToHashSet());

            await host.Resolve<WebPImagesPlugin>().UninstallAsync();

            Assert.DoesNotContain(resources.Table, r => r.ResourceName.Contains("Plugins.Misc.Webp.Images"));
        }

        [Fact]
        public async Task Install_GivesEachLanguageTheValueOfItsOwnCulturePack()
        {
            using var host = new StoreHost();
            await host.StartAsync();
            await host.Resolve<IRepository<Language>>().InsertAsync(new[] { new Language { LanguageCulture = "de-DE" } });
            File.WriteAllText(Path.Combine(host.PluginFolder, "Plugins", "Language pack", "language_pack.res.de-DE.nopres.xml"),
                "<Language><LocaleResource Name=\"Plugins.Misc.Webp.Images.MainMenu.Title\"><Value>WebP-Bilder</Value></LocaleResource></Language>");

            await InstallLocaleResources.InstallAsync();

            var titles = host.Resolve<IRepository<LocaleStringResource>>().Table
                .Where(r => r.ResourceName == WebPImagesDefaults.MainMenuWebPImagesTitle).ToDictionary(r => r.LanguageId, r => r.ResourceValue);
            Assert.Equal("WebP Images", titles[1]);
            Assert.Equal("WebP-Bilder", titles[2]);
        }

        [Fact]
        public async Task AdminMenu_HoldsWebPImagesUnderConfiguration_OnlyWithTheMaintenancePermission()
        {
            using var host = new StoreHost();
            var client = await host.StartAsync();

            var menu = Regex.Match(await client.GetStringAsync(ConfigurePage),
                @"<li>\s*Configuration\s*<ul>\s*<li><a href=""([^""]+)"" data-system-name=""WebP Images"">WebP Images</a>");
            Assert.True(menu.Success);
            Assert.Contains("<h1>WebP Images</h1>", await client.GetStringAsync(menu.Groups[1].Value));

            using var settingsOnly = new StoreHost(null, ("Nop:Permissions", "ManageSettings"));
            var page = await (await settingsOnly.StartAsync()).GetStringAsync(ConfigurePage);
            Assert.Contains("<h1>WebP Images</h1>", page);
            Assert.DoesNotContain("data-system-name=\"WebP Images\"", page);
        }

        [Fact]
        public async Task ConfigurePage_ShowsTheSettingsTheLicenceStatusAndTheTrialEnd_AndFetchesMissingLibraries()
        {
            using var host = new StoreHost();
            var client = await host.StartAsync();
            await host.Settings.SaveSettingAsync(new WebPImagesSettings { LossyCompressionQuality = 75 }, x => x.LossyCompressionQuality);

            var page = await client.GetStringAsync(ConfigurePage);

            Assert.Matches("id=\"LossyCompressionQuality\" name=\"LossyCompressionQuality\" value=\"75\"", page);
            Assert.Contains("License status: <strong>Unregistered</strong>", page);
            Assert.Contains($"Trial period end: <strong>{DateTime.UtcNow.AddDays(30):D}</strong>", page);
            Assert.Contains("<div class=\"alert alert-error\">The plugin is not registered.", page);
            Assert.DoesNotContain("id=\"EnableCDN_OverrideForStore\"", page);
            Assert.True(File.Exists(host.MagickFile));
        }

        [Fact]
        public async Task EveryAction_IsDenied_WithoutTheSettingsPermission()
        {
            using var host = new StoreHost(null, ("Nop:Permissions", "Security.ManageMaintenance"));
            var client = await host.StartAsync();

            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(ConfigurePage)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/Admin/WebPImages/GetLogFile")).StatusCode);
            foreach (var action in new[] { "Configure", "DownloadLibraries", "ExtendTrial", "ClearLogFile" })
            {
                var form = StoreHost.Form(("save", ""), ("UseWebImages", "true"));
                Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync($"/Admin/WebPImages/{action}", form)).StatusCode);
            }
            Assert.False(File.Exists(host.MagickFile));
        }
    }
}
