using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WebPImages.Logger;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Misc.WebPImages.Tests
{
    public class ActionTests
    {
        private const string ConfigurePage = "/Admin/WebPImages/Configure";

        private static async Task<string> SaveAsync(HttpClient client, params (string Key, string Value)[] fields) =>
            await (await client.PostAsync(ConfigurePage, StoreHost.Form(fields))).Content.ReadAsStringAsync();

        [Fact]
        public async Task Save_ShowsThePageUnsavedForAQualityThatIsNoNumber_SavesOneOutOfRangeAs90_AndLogsTheActivity()
        {
            using var host = new StoreHost();
            var client = await host.StartAsync();
            var lifetime = host.Resolve<IHostApplicationLifetime>();

            var unsaved = await SaveAsync(client, ("save", ""), ("LossyCompression", "true"), ("LossyCompressionQuality", "abc"));
            Assert.Contains("<h1>WebP Images</h1>", unsaved);
            Assert.DoesNotContain("saved successfully", unsaved);
            // No value for LossyCompression, although "true" was valid, shows that the whole save
            // is rejected, not only the bad field.
            Assert.Null(await host.Settings.GetSettingAsync("webpimagessettings.lossycompression"));

            var saved = await SaveAsync(client, ("save", ""), ("LossyCompression", "true"), ("LossyCompressionQuality", "500"));
            Assert.Contains("<div class=\"alert alert-success\">The plugin has been saved successfully.</div>", saved);
            Assert.Equal("True", (await host.Settings.GetSettingAsync("webpimagessettings.lossycompression")).Value);
            // 500 is outside 1..100, so the stored quality is 90, the default, not a value clamped
            // to 100.
            Assert.Equal("90", (await host.Settings.GetSettingAsync("webpimagessettings.lossycompressionquality")).Value);
            Assert.Contains(host.Resolve<IRepository<ActivityLog>>().Table, activity => activity.SystemKeyword == "EditSettings");
            // Saving settings must not stop the application.
            Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);
        }

        [Fact]
        public async Task Save_WithAStoreScope_StoresOrRemovesTheCdnSettingsOfThatStoreAsTheOverrideBoxesSay()
        {
            using var host = new StoreHost(null, ("Nop:StoreScope", "1"));
            var client = await host.StartAsync();

            var page = await SaveAsync(client, ("save", ""), ("LossyCompressionQuality", "90"), ("EnableCDN", "true"), ("EnableCDN_OverrideForStore", "true"),
                ("CDNPictureUrl", "https://cdn.example/"), ("CDNPictureUrl_OverrideForStore", "false"));
            Assert.Contains("id=\"EnableCDN_OverrideForStore\"", page);
            Assert.Equal("True", (await host.Settings.GetSettingAsync("webpimagessettings.enablecdn", 1)).Value);
            // The override box for the CDN url is false, so no store-1 value is written even
            // though a url was sent.
            Assert.Null(await host.Settings.GetSettingAsync("webpimagessettings.cdnpictureurl", 1));

            await SaveAsync(client, ("save", ""), ("LossyCompressionQuality", "90"), ("EnableCDN", "true"), ("EnableCDN_OverrideForStore", "false"));
            // Turning the override off removes the store-1 value the first save wrote.
            Assert.Null(await host.Settings.GetSettingAsync("webpimagessettings.enablecdn", 1));
        }

        [Fact]
        public async Task DownloadLibraries_IsRefusedWhileWebPIsOn_OtherwiseFetchesThemWhereThePluginLooks()
        {
            using var host = new StoreHost();
            // Debug info is on so the "Extract Zip" lines asserted later reach the plugin log.
            await host.Settings.SaveSettingAsync(new WebPImagesSettings { showDebugInfo = true }, x => x.showDebugInfo);
            await host.Settings.SaveSettingAsync(new WebPImagesSettings { UseWebImages = true }, x => x.UseWebImages);
            // Redirects aren't followed, so the refusal is seen as a 302, not as the page it leads
            // to.
            var client = await host.StartAsync(followRedirects: false);

            Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync("/Admin/WebPImages/DownloadLibraries", null)).StatusCode);
            Assert.False(File.Exists(host.MagickFile));
            Assert.Contains("<div class=\"alert alert-error\">Turn WebP and AVIF images off", await client.GetStringAsync(ConfigurePage));

            // Removing both folders makes the download recreate the files, so the later checks
            // can't pass on files that were already there.
            Directory.Delete(Path.Combine(host.PluginFolder, "runtimes"), true);
            Directory.Delete(Path.Combine(host.PluginFolder, "libwebp"), true);
            await host.Settings.SaveSettingAsync(new WebPImagesSettings { UseWebImages = false }, x => x.UseWebImages);
            await client.PostAsync("/Admin/WebPImages/DownloadLibraries", null);

            Assert.True(File.Exists(host.MagickFile));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.PluginFolder, "libwebp", "runtimes", "debian.8.1-x64", "native"), "Magick.Native-*"));
            Assert.Contains("Extract Zip: libwebp/runtimes/", File.ReadAllText(host.PluginLogFile));
            Assert.Contains("<div class=\"alert alert-success\">Linux", await client.GetStringAsync(ConfigurePage));
        }

        [Fact]
        public async Task ExtendTrial_IsRefusedByTheLicenceService_AndEachErrorIsShown()
        {
            using var host = new StoreHost();
            // Debug info is on so "Error renew trial" reaches the plugin log.
            await host.Settings.SaveSettingAsync(new WebPImagesSettings { showDebugInfo = true }, x => x.showDebugInfo);
            var client = await host.StartAsync();

            var page = await (await client.PostAsync("/Admin/WebPImages/ExtendTrial", null)).Content.ReadAsStringAsync();

            Assert.Contains("<div class=\"alert alert-error\">ALERT: ", page);
            Assert.DoesNotContain("Trial period has been extended.", page);
            Assert.Contains("Error renew trial", File.ReadAllText(host.PluginLogFile));
        }

        [Fact]
        public async Task PluginLog_IsDownloadedAsTextUnderItsName_OrGoesBackToThePage_AndIsCleared()
        {
            using var host = new StoreHost();
            var client = await host.StartAsync(followRedirects: false);

            // With no log file yet, the download goes back to the configure page.
            Assert.Equal(ConfigurePage, (await client.GetAsync("/Admin/WebPImages/GetLogFile")).Headers.Location.OriginalString);

            await host.Resolve<ZENDATRALogger>().InformationAsync("a line of the plugin log");
            var log = await client.GetAsync("/Admin/WebPImages/GetLogFile");
            Assert.Equal(("text/plain", "WebPImages.log"), (log.Content.Headers.ContentType.MediaType, log.Content.Headers.ContentDisposition.FileName));
            Assert.Contains("a line of the plugin log", await log.Content.ReadAsStringAsync());

            await client.PostAsync("/Admin/WebPImages/ClearLogFile", null);
            // Clearing deletes the log file rather than emptying it.
            Assert.False(File.Exists(host.PluginLogFile));
        }

        [Fact]
        public async Task Licence_TrialThatStarted31DaysAgoIsExpired_OnceSavingChecksItAgain()
        {
            using var host = new StoreHost();
            var client = await host.StartAsync();
            var licence = host.Resolve<TestDataPlugin>();
            // GetMethod returns null when a member of that name is missing or public, and Invoke
            // then throws, so renaming TrialKey or ReprodTimestampI on TestDataPlugin breaks this
            // test at setup.
            object Private(string name, params object[] args) => typeof(TestDataPlugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(licence, args);
            var trialStart = await host.Settings.GetSettingAsync((string)Private("get_TrialKey"));
            // A trial start 31 days back counts as expired, but the page shows it only after the
            // save at the next step runs the licence check again.
            trialStart.Value = (string)Private("ReprodTimestampI", DateTime.UtcNow.AddDays(-31));
            await host.Settings.UpdateSettingAsync(trialStart);

            var page = await SaveAsync(client, ("save", ""), ("LossyCompressionQuality", "90"));

            Assert.Contains("License status: <strong>TrialExpired</strong>", page);
            Assert.Contains("<div class=\"alert alert-error\">Trial period expired. Please renew trial period or buy a serial number.</div>", page);
        }

        [Fact]
        public async Task Licence_ChecksTheSavedSerialNumber_AndAnInvalidOneLeavesTheStoreUnregistered()
        {
            using var host = new StoreHost();
            var client = await host.StartAsync();

            // The spaces around the number are trimmed before it is saved, as the debug text shows
            // "12345".
            var page = await SaveAsync(client, ("save", ""), ("LossyCompressionQuality", "90"), ("SerialNumber", " 12345 "));
            var licence = host.Resolve<TestDataPlugin>();
            // The licence state is refreshed so the debug text and status come from the serial
            // number just saved.
            await licence.RefreshRegisterAsync();

            Assert.Contains("License status: <strong>Unregistered</strong>", page);
            Assert.Contains("Serial number from settings: 12345", licence.GetDebug());
            Assert.Equal(LicenseStatus.Unregistered, await licence.GetLicenseStatusAsync());
        }
    }
}
