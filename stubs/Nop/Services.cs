// Stands in for nopCommerce (Nop.Services): the services the plugin calls, kept by the JSON repository; no cache.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Security;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task InsertSettingAsync(Setting setting, bool clearCache = true);
        Task UpdateSettingAsync(Setting setting, bool clearCache = true);
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings keyed "typename.property" in lower case, per store; loading falls back to store 0</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        /// <summary>
        /// A selector that is not a member access throws InvalidCastException in this stub;
        /// nopCommerce throws ArgumentException for it.
        /// </summary>
        private static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            $"{typeof(T).Name}.{((MemberExpression)keySelector.Body).Member.Name}".ToLowerInvariant();

        public Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            key = key.Trim().ToLowerInvariant();
            var settings = _settingRepository.Table.Where(s => s.Name.ToLower() == key).ToList();
            var setting = settings.FirstOrDefault(s => s.StoreId == storeId);
            if (setting == null && loadSharedValueIfNotFound && storeId > 0)
                setting = settings.FirstOrDefault(s => s.StoreId == 0);

            return Task.FromResult(setting);
        }

        public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = await GetSettingAsync(key, storeId, loadSharedValueIfNotFound);
            return setting == null ? defaultValue : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(setting.Value);
        }

        /// <summary>
        /// clearCache is ignored in this stub, as is the same flag in UpdateSettingAsync, unlike
        /// nopCommerce, which clears the settings cache when the flag is true.
        /// </summary>
        public Task InsertSettingAsync(Setting setting, bool clearCache = true) => _settingRepository.InsertAsync(new[] { setting });

        public Task UpdateSettingAsync(Setting setting, bool clearCache = true) => _settingRepository.UpdateAsync(new[] { setting });

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var converter = TypeDescriptor.GetConverter(property.PropertyType);
                var setting = await GetSettingAsync($"{typeof(T).Name}.{property.Name}", storeId, true);
                if (setting != null && converter.CanConvertFrom(typeof(string)))
                    property.SetValue(settings, converter.ConvertFromInvariantString(setting.Value));
            }

            return settings;
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            await GetSettingAsync(GetSettingKey(keySelector), storeId) != null;

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            var key = GetSettingKey(keySelector);
            var value = TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(keySelector.Compile()(settings));
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null)
                await InsertSettingAsync(new Setting { Name = key, Value = value, StoreId = storeId });
            else
            {
                setting.Value = value;
                await UpdateSettingAsync(setting);
            }
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (await GetSettingAsync(GetSettingKey(keySelector), storeId) is Setting setting)
                await _settingRepository.DeleteAsync(setting);
        }

        /// <summary>
        /// Does nothing in this stub because nothing is cached, unlike nopCommerce, which empties
        /// the settings cache.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        /// <summary>
        /// showHidden is ignored, and languages come back in stored order, unlike nopCommerce,
        /// which leaves out unpublished languages unless the flag is true and sorts the list by
        /// display order.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) => Task.FromResult<IList<Language>>(_languageRepository.Table.ToList());
    }

    /// <summary>Answers a resource's value in the working language (the first one), or the key when there is none</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly IRepository<LocaleStringResource> _localeStringResourceRepository;

        public LocalizationService(ILanguageService languageService, IRepository<LocaleStringResource> localeStringResourceRepository)
        {
            _languageService = languageService;
            _localeStringResourceRepository = localeStringResourceRepository;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            // The first stored language serves as the working language in this stub, unlike
            // nopCommerce, which uses the current customer's working language.
            var languageId = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id;
            var key = resourceKey.Trim().ToLowerInvariant();
            return _localeStringResourceRepository.Table
                .FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.ToLower() == key)?.ResourceValue ?? resourceKey;
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public interface ICustomerActivityService
    {
        Task InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null);
    }

    /// <summary>The store log: entries kept by the repository</summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository) => _logRepository = logRepository;

        /// <summary>
        /// The customer is dropped, and no IP address or page URL is recorded, unlike nopCommerce's
        /// logger, which stores them with each entry.
        /// </summary>
        public Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null) =>
            _logRepository.InsertAsync(new[] { new Log { LogLevel = logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CreatedOnUtc = DateTime.UtcNow } });

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }

    public class CustomerActivityService : ICustomerActivityService
    {
        private readonly IRepository<ActivityLog> _activityLogRepository;

        public CustomerActivityService(IRepository<ActivityLog> activityLogRepository) => _activityLogRepository = activityLogRepository;

        /// <summary>
        /// This stub records every call, and it keeps neither the entity nor the customer, unlike
        /// nopCommerce, which records only activity types that are enabled and stores the entity,
        /// the customer and the IP address.
        /// </summary>
        public Task InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null) =>
            _activityLogRepository.InsertAsync(new[] { new ActivityLog { SystemKeyword = systemKeyword, Comment = comment, CreatedOnUtc = DateTime.UtcNow } });
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Notifications kept in TempData, so that they live across a redirect until the layout shows them</summary>
    public class NotificationService : INotificationService
    {
        private const string NotificationListKey = "nop.notifications";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        /// <summary>The notifications (kind, HTML) kept so far; reading them ends their life after this request</summary>
        public static List<KeyValuePair<string, string>> TakeNotifications(ITempDataDictionary tempData) =>
            tempData[NotificationListKey] is string json ? JsonSerializer.Deserialize<List<KeyValuePair<string, string>>>(json) : new();

        private void PrepareTempData(string kind, string message, bool encode)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var messages = tempData.Peek(NotificationListKey) is string json ? JsonSerializer.Deserialize<List<KeyValuePair<string, string>>>(json) : new();
            messages.Add(new(kind, encode ? WebUtility.HtmlEncode(message) : message));
            tempData[NotificationListKey] = JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => PrepareTempData("success", message, encode);

        public void ErrorNotification(string message, bool encode = true) => PrepareTempData("error", message, encode);
    }
}

namespace Nop.Services.Plugins
{
    public abstract class BasePlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }

    public interface IMiscPlugin
    {
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult<IList<Store>>(_storeRepository.Table.ToList());
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManageSettings = new() { SystemName = "ManageSettings" };
    }

    public static class StandardPermission
    {
        public static class Security
        {
            public const string MANAGE_MAINTENANCE = "Security.ManageMaintenance";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Grants the permission names that the host's configuration lists (Nop:Permissions, comma separated)</summary>
    public class PermissionService : IPermissionService
    {
        private readonly IConfiguration _configuration;

        public PermissionService(IConfiguration configuration) => _configuration = configuration;

        public Task<bool> AuthorizeAsync(PermissionRecord permission) => AuthorizeAsync(permission.SystemName);

        /// <summary>
        /// No customer or role is consulted in this stub, unlike nopCommerce, which grants a
        /// permission through the roles of the current customer.
        /// </summary>
        public Task<bool> AuthorizeAsync(string permissionSystemName) =>
            Task.FromResult((_configuration["Nop:Permissions"] ?? string.Empty).Split(',', StringSplitOptions.TrimEntries).Contains(permissionSystemName));
    }
}
