/*
 * Admin controller for an image-conversion plugin. It shows and saves the plugin's settings,
 * downloads and unpacks the native ImageMagick library that conversion relies on, and offers
 * actions for trial renewal and for reading or clearing the plugin log. Every public action first
 * checks the ManageSettings permission and returns the access-denied view if that check fails. GET
 * Configure calls DownloadFile without replacement, so the library is fetched only when its file
 * is absent, then builds the model from settings for the active store scope. The save action
 * writes the settings, clears caches and re-renders through GET Configure, while DownloadLibraries
 * forces a fresh download only when both image formats are switched off.
 */
using MelveVo.Plugin.Misc.WebPImages.Extentions;
using MelveVo.Plugin.Misc.WebPImages.Logger;
using MelveVo.Plugin.Misc.WebPImages.Models;
using ImageMagick;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using static MelveVo.Plugin.Misc.WebPImages.Extentions.StringExtentions;

namespace MelveVo.Plugin.Misc.WebPImages.Controllers
{
    public class WebPImagesController : BaseAdminController
    {
        #region Fields

        private readonly ICustomerActivityService _customerActivityService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly INopFileProvider _fileProvider;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Read once in the constructor from the injected settings, so it holds the value resolved
        /// when this controller was created, not a value saved later in the same request.
        /// </summary>
        private bool _showDebugInfo;
        /// <summary>
        /// Source of licence, trial and registration data for the model and notifications; it is
        /// only called, never configured, here.
        /// </summary>
        private readonly TestDataPlugin _vsn;

        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Constructor

        public WebPImagesController(
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IPermissionService permissionService,
            ICustomerActivityService customerActivityService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            INopFileProvider fileProvider,
            IHttpClientFactory httpClientFactory, 
            WebPImagesSettings webPImagesSettings,
            TestDataPlugin vsn, ZENDATRALogger zendatraLogger)
        {
            _permissionService = permissionService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _customerActivityService = customerActivityService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _fileProvider = fileProvider;
            _httpClientFactory = httpClientFactory;
            _vsn = vsn;
            _showDebugInfo = webPImagesSettings.showDebugInfo;

            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Writes nothing when no logger was injected, so callers can log without their own null
        /// check.
        /// </summary>
        private async Task updateLog(string message)
        {
            if (_zendatraLogger == null)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a localization key by prefixing the name, e.g. "Title" becomes
        /// "Plugins.Misc.Webp.Images.Title".
        /// </summary>
        private string getLocale(string keyName)
        {
            return $"Plugins.Misc.Webp.Images.{keyName}";
        }

        private void errorNotification(string message, bool showInAdminArea = true)
        {
            _notificationService.ErrorNotification(message, showInAdminArea);
        }

        private void successNotification(string message, bool showInAdminArea = true)
        {
            _notificationService.SuccessNotification(message, showInAdminArea);
        }

        /// <summary>
        /// Shows the licence message as an admin error notification only when it is non-empty, so a
        /// valid licence adds no notification.
        /// </summary>
        private async Task getMessageAboutLicence()
        {
            string message = await _vsn.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                errorNotification(message, true);
        }

        /// <summary>
        /// When replacefile is false and the library file already exists, this returns at once,
        /// skipping the network and the native-directory setup at the end.
        /// </summary>
        private async Task DownloadFile(bool replacefile = false)
        {
            string magickFileName = StringExtentions.GetMagickFileName();

            if (!replacefile && _fileProvider.FileExists(magickFileName))
                return;

            // The archive is stored in a TempUpdates subfolder of the plugin log folder, but its
            // entries are extracted into the log folder itself.
            string targetFolder = _fileProvider.Combine(_fileProvider.MapPath(PluginLog.Folder), "TempUpdates");

            StringBuilder sbSaveStatus = new StringBuilder();

            string libraryZipPath = GetNativeLibraryZipPath();
            string zipFilePath = _fileProvider.Combine(targetFolder, libraryZipPath);

            try
            {
                // The zip path can include subfolders, so its parent directory is created before
                // writing.
                _fileProvider.CreateDirectory(Path.GetDirectoryName(zipFilePath));

                sbSaveStatus.AppendLine($"Save file: {zipFilePath}");

                string downloadUrl = $"https://downloads.example/webp_images/{libraryZipPath}";
                // The whole archive is read into memory, then written with FileMode.Create, which
                // replaces any archive left by an earlier download.
                byte[] fileBytes = await _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient).GetByteArrayAsync(downloadUrl);
                await using (FileStream sourceStream = new FileStream(zipFilePath, FileMode.Create))
                    await sourceStream.WriteAsync(fileBytes, 0, fileBytes.Length);

                sbSaveStatus.AppendLine($"Saved file: {zipFilePath}");

                // The root is normalized to a full path with exactly one trailing separator, so
                // the prefix test below cannot match a sibling folder such as "LogsOld" against
                // "Logs".
                string zipTargetDirectory = Path.GetFullPath(_fileProvider.MapPath(PluginLog.Folder)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; // End path with \ to avoid Zip slip.

                using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        sbSaveStatus.AppendLine($"Extract Zip: {entry.FullName}");

                        // Names ending in "/" are directory entries and hold no data. Their
                        // folders are instead created on demand for each file below.
                        if (!entry.FullName.EndsWith("/"))
                        {
                            string newFilePath = Path.GetFullPath(Path.Combine(zipTargetDirectory, entry.FullName));
                            // An entry such as "..\x.dll" resolves above the root, fails this
                            // prefix test and throws. That jumps to the catch and stops
                            // extraction, while files already extracted stay on disk.
                            if (!newFilePath.StartsWith(zipTargetDirectory, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException($"The archive entry '{entry.FullName}' belongs outside the zip root folder.");

                            _fileProvider.CreateDirectory(Path.GetDirectoryName(newFilePath));

                            sbSaveStatus.AppendLine($"To location: {newFilePath}");

                            entry.ExtractToFile(newFilePath, overwrite: true);
                        }
                    }
                }

                // On Linux and macOS the extracted library carries a .so or .dylib suffix. It is
                // moved to the plain name so the FileExists checks in this method and in Configure
                // find it.
                string downloadedFile = magickFileName;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    downloadedFile = $"{magickFileName}.so";
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    downloadedFile = $"{magickFileName}.dylib";

                if (downloadedFile != magickFileName)
                {
                    // Any existing file at the plain name is deleted first so the move has a free
                    // target.
                    if (_fileProvider.FileExists(magickFileName))
                        _fileProvider.DeleteFile(magickFileName);

                    _fileProvider.FileMove(downloadedFile, magickFileName);
                }
            }
            catch (Exception exc)
            {
                sbSaveStatus.AppendLine($"Error: {exc.Message}");

                errorNotification($"Error on file upload/deletion: {exc.Message}", true);
            }

            // The collected Save, Extract and To location lines are logged only when debug info is
            // on.
            if (_showDebugInfo)
                await updateLog(sbSaveStatus.ToString ());

            // Points Magick.NET at the library folder whenever a path is known, even after a
            // failed download.
            string libraryDir = GetNativeLibraryPath();
            if (!string.IsNullOrWhiteSpace(libraryDir))
                MagickNET.SetNativeLibraryDirectory(libraryDir);
        }


        #endregion

        #region Methods

        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // Locale resources are refreshed on every visit to the page, before the library check.
            await InstallLocaleResources.UpdateAsync();
            await DownloadFile();

            string info = "";
            // Builds a platform summary such as "Windows: True True" (platform, then 64-bit
            // process) or "Linux Musl", which the library details below are appended to.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                info = $"Windows: {RuntimeInformation.IsOSPlatform(OSPlatform.Windows)} {Environment.Is64BitProcess}";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                info = "Linux";
                if (StringExtentions.IsMuslLinux())
                    info += " Musl";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                info = "OSX";
            }

            //now get dll path
            string libraryDir = GetNativeLibraryPath();
            info += $". Library dir: {libraryDir}.";

            //get dll file name
            string magickFileName = GetMagickFileName();
            info += $" Magick dll: {magickFileName}.";

            // The same summary is shown as an error when the library file is missing and as a
            // success otherwise, so the admin always sees the resolved paths.
            if (!_fileProvider.FileExists(magickFileName))
                errorNotification("Dlls not found on server. " + info, true);
            else
                successNotification(info, true);

            int activeStoreScopeConfiguration = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var webPImagesSettings = await _settingService.LoadSettingAsync<WebPImagesSettings>(activeStoreScopeConfiguration);
            // A quality outside 1 to 100, e.g. 0 or 150, is shown as 90. This only changes the
            // displayed value; nothing is saved here.
            if (webPImagesSettings.LossyCompressionQuality <= 0 || webPImagesSettings.LossyCompressionQuality > 100)
                webPImagesSettings.LossyCompressionQuality = 90;

            var model = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = activeStoreScopeConfiguration,
                SerialNumber = webPImagesSettings.SerialNumber,
                showDebugInfo = webPImagesSettings.showDebugInfo,
                UseAVIFImages = webPImagesSettings.UseAVIFImages,
                UseWebImages = webPImagesSettings.UseWebImages,
                LossyCompression = webPImagesSettings.LossyCompression,
                LossyCompressionQuality = webPImagesSettings.LossyCompressionQuality,
                EnableCDN = webPImagesSettings.EnableCDN,
                CDNPictureUrl = webPImagesSettings.CDNPictureUrl
            };

            model.LicenseStatus = await _vsn.GetLicenseStatusAsync();
            model.StoreUrl = await _vsn.GetStoreUrlAsync();
            model.TrialPeriodEnd = _vsn.GetTrialPeriodEnd();

            // Override flags only apply to a specific store. Scope 0 means the all-stores
            // configuration and leaves them at their defaults.
            if (activeStoreScopeConfiguration > 0)
            {
                model.EnableCDN_OverrideForStore = await _settingService.SettingExistsAsync(webPImagesSettings, x => x.EnableCDN, activeStoreScopeConfiguration);
                model.CDNPictureUrl_OverrideForStore = await _settingService.SettingExistsAsync(webPImagesSettings, x => x.CDNPictureUrl, activeStoreScopeConfiguration);
            }

            // The licence message is added after the library notification, so both can appear
            // together.
            await getMessageAboutLicence();

            return View("~/Views/Configure.cshtml", model);
        }

        [HttpPost]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // An invalid post re-renders from the stored settings, and the posted values are not
            // kept in the form.
            if (!ModelState.IsValid)
                return await Configure();

            var activeStoreScopeConfiguration = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var webPImagesSettings = await _settingService.LoadSettingAsync<WebPImagesSettings>(activeStoreScopeConfiguration);
            // The old format flags are captured before being overwritten, so the change test near
            // the end can compare old and new values.
            bool isUseWebImages = webPImagesSettings.UseWebImages;
            bool isUseAVIFImages = webPImagesSettings.UseAVIFImages;
            webPImagesSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as an empty string; otherwise surrounding
            // whitespace is removed.
            webPImagesSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber)? "":model.SerialNumber.Trim ();
            webPImagesSettings.UseWebImages = model.UseWebImages;
            webPImagesSettings.UseAVIFImages = model.UseAVIFImages;
            webPImagesSettings.LossyCompression = model.LossyCompression;
            webPImagesSettings.LossyCompressionQuality = model.LossyCompressionQuality;
            webPImagesSettings.EnableCDN = model.EnableCDN;
            webPImagesSettings.CDNPictureUrl = model.CDNPictureUrl;
            // The same 1 to 100 clamp as the GET action, applied before saving, so a posted 0 is
            // stored as 90.
            if (webPImagesSettings.LossyCompressionQuality <= 0 || webPImagesSettings.LossyCompressionQuality > 100)
                webPImagesSettings.LossyCompressionQuality = 90;

            /* We do not clear cache after each setting update.
             * This behavior can increase performance because cached settings will not be cleared 
             * and loaded from database after each update */
            await _settingService.SaveSettingAsync(webPImagesSettings, x => x.showDebugInfo, clearCache: false);
            // These settings are saved without a store id argument, unlike EnableCDN and
            // CDNPictureUrl below, which go through the per-store override path.
            await _settingService.SaveSettingAsync(webPImagesSettings, x => x.SerialNumber, clearCache: false);
            await _settingService.SaveSettingAsync(webPImagesSettings, x => x.UseAVIFImages, clearCache: false);
            await _settingService.SaveSettingAsync(webPImagesSettings, x => x.UseWebImages, clearCache: false);
            await _settingService.SaveSettingAsync(webPImagesSettings, x => x.LossyCompression, clearCache: false);
            await _settingService.SaveSettingAsync(webPImagesSettings, x => x.LossyCompressionQuality, clearCache: false);

            // The override flag from the form decides how the value is stored for the active store
            // scope.
            await _settingService.SaveSettingOverridablePerStoreAsync(webPImagesSettings, x => x.EnableCDN, model.EnableCDN_OverrideForStore, activeStoreScopeConfiguration, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(webPImagesSettings, x => x.CDNPictureUrl, model.CDNPictureUrl_OverrideForStore, activeStoreScopeConfiguration, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();

            // After the settings cache, the cached dictionary of all settings is removed
            // explicitly, and after registration refresh the whole static cache is cleared through
            // a freshly resolved instance.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            await _vsn.RefreshRegisterAsync();

            await EngineContext.Current.Resolve<IStaticCacheManager>().ClearAsync();

            await _customerActivityService.InsertActivityAsync("EditSettings",
                await _localizationService.GetResourceAsync("ActivityLog.EditSettings"));

            successNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"), true);

            // The app domain restarts only when a format flag actually changed, e.g. UseWebImages
            // going from false to true. Saving other fields never restarts it.
            if (isUseWebImages != webPImagesSettings.UseWebImages || isUseAVIFImages != webPImagesSettings.UseAVIFImages)
                _webHelper.RestartAppDomain();

            return await Configure();
        }

        [HttpPost]
        public async Task<IActionResult> DownloadLibraries()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // Settings are loaded for store 0 whatever the active scope. The forced re-download
            // runs only when both formats are off there, since the library must not be replaced
            // while images are being converted.
            var webPImagesSettings = await _settingService.LoadSettingAsync<WebPImagesSettings>(0);
            if (webPImagesSettings.UseWebImages || webPImagesSettings.UseAVIFImages)
                errorNotification(await _localizationService.GetResourceAsync("Plugins.Misc.Webp.Images.DisableImagesBeforeDownload"), true);
            else
                await DownloadFile(true);

            return RedirectToAction(nameof(Configure), "WebPImages", new { area = AreaNames.ADMIN });
        }

        [HttpPost]
        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // On failure, the renewal debug text is logged when debug info is on, and each
            // reported error becomes its own notification. Success shows a fixed message.
            if (!await _vsn.RenewTrialPeriodAsync())
            {
                if (_showDebugInfo)
                    await updateLog(_vsn.GetDebug());

                if (_vsn.HasErrors())
                {
                    foreach (string error in _vsn.GetErrors())
                        errorNotification(error, true);
                }
            }
            else
            {
                successNotification("Trial period has been extended.", true);
            }

            return RedirectToAction(nameof(Configure), "WebPImages", new { area = AreaNames.ADMIN });
        }

        [HttpPost]
        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // Clearing runs synchronously, then the admin returns to the configuration page.
            _zendatraLogger.ClearLogFile();

            return RedirectToAction(nameof(Configure), "WebPImages", new { area = AreaNames.ADMIN });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // A null result sends the admin back to the configuration page. Otherwise the bytes
            // are returned as plain text, named after the log file path's file name.
            byte[] logBytes = await _zendatraLogger.ReadAllBytesAsync();
            if (logBytes != null)
                return File(logBytes, MimeTypes.TextPlain, _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToAction(nameof(Configure), "WebPImages", new { area = AreaNames.ADMIN });
        }

        #endregion
    }
}
