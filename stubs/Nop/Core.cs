// Stands in for nopCommerce (Nop.Core): the types the plugin calls, with plain behaviour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Nop.Core
{
    /// <summary>Base class for the entities kept by the repository</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IStoreContext
    {
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetStoreHost(bool useSsl);

        void RestartAppDomain();
    }

    public static class MimeTypes
    {
        public const string ApplicationJson = "application/json";
        public const string TextPlain = "text/plain";
    }

    /// <summary>Answers the store scope named by the host's configuration (Nop:StoreScope, 0 by default)</summary>
    public class StoreContext : IStoreContext
    {
        private readonly IConfiguration _configuration;

        public StoreContext(IConfiguration configuration) => _configuration = configuration;

        /// <summary>
        /// This stub returns the configured value even when only one store exists, unlike
        /// nopCommerce, which takes the scope from the admin's stored choice and gives 0 when there
        /// is a single store.
        /// </summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(_configuration.GetValue("Nop:StoreScope", 0));
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IHostApplicationLifetime _lifetime;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IHostApplicationLifetime lifetime)
        {
            _httpContextAccessor = httpContextAccessor;
            _lifetime = lifetime;
        }

        /// <summary>The host of the current request, as "http://host/"</summary>
        public string GetStoreHost(bool useSsl)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request == null ? string.Empty : $"{(useSsl ? "https" : "http")}://{request.Host}/";
        }

        /// <summary>Stops the host: it is started again by whoever runs it</summary>
        public void RestartAppDomain() => _lifetime.StopApplication();
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key) => Key = key;

        public string Key { get; }
    }

    public interface IStaticCacheManager
    {
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

        Task ClearAsync();
    }

    /// <summary>The stand-in keeps no cache, so there is nothing to remove</summary>
    public class NoCacheManager : IStaticCacheManager
    {
        /// <summary>
        /// Removing and clearing do nothing in this stub, unlike nopCommerce's static cache
        /// manager, which drops the matching cached entries.
        /// </summary>
        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters) => Task.CompletedTask;

        public Task ClearAsync() => Task.CompletedTask;
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// This stub carries no settings, unlike nopCommerce's AppSettings, which holds the
    /// application's configuration sections.
    /// </summary>
    public class AppSettings
    {
    }

    /// <summary>Marks a class whose properties are kept as settings</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string LanguageCulture { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }

        public string ResourceName { get; set; }

        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    /// <summary>The customer a log entry may name; the stand-in has no customers of its own</summary>
    public class Customer : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40,
        Fatal = 50
    }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }

        public string ShortMessage { get; set; }

        public string FullMessage { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }

    public class ActivityLog : BaseEntity
    {
        public string SystemKeyword { get; set; }

        public string Comment { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);

        void Configure(IApplicationBuilder application);

        int Order { get; }
    }

    /// <summary>Resolves services from the current request's scope, or from the root when there is no request</summary>
    public class NopEngine
    {
        public NopEngine(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;

        public IServiceProvider ServiceProvider { get; }

        public T Resolve<T>() where T : class
        {
            var context = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext;
            return (context?.RequestServices ?? ServiceProvider).GetService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; set; }
    }

    public interface INopFileProvider
    {
        string Combine(params string[] paths);
        void CreateDirectory(string path);
        void DeleteFile(string filePath);
        bool DirectoryExists(string path);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);
        bool FileExists(string filePath);
        void FileMove(string sourceFileName, string destFileName);
        string GetFileName(string path);
        DateTime GetLastWriteTimeUtc(string path);
        string MapPath(string path);
        Task<string> ReadAllTextAsync(string path, Encoding encoding);
        Task WriteAllTextAsync(string path, string contents, Encoding encoding);
    }

    /// <summary>The file system below the root folder it is given</summary>
    public class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(string root) => Root = root;

        public string Root { get; }

        /// <summary>
        /// This stub joins the parts as they are given, unlike nopCommerce's provider, which first
        /// splits each part on '/' and '\' so the separators in the result come out uniform.
        /// </summary>
        public string Combine(params string[] paths) => Path.Combine(paths);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteFile(string filePath) => File.Delete(filePath);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true) =>
            Directory.EnumerateFiles(directoryPath, searchPattern, topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public bool FileExists(string filePath) => File.Exists(filePath);

        public void FileMove(string sourceFileName, string destFileName) => File.Move(sourceFileName, destFileName);

        public string GetFileName(string path) => Path.GetFileName(path);

        public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        /// <summary>Maps a virtual path ("~/a/b", "/a/b/") to a path below the root; a trailing '/' stays</summary>
        public string MapPath(string path) => Path.Combine(Root, path.Replace("~/", string.Empty).TrimStart('/'));

        public Task<string> ReadAllTextAsync(string path, Encoding encoding) => File.ReadAllTextAsync(path, encoding);

        public Task WriteAllTextAsync(string path, string contents, Encoding encoding) => File.WriteAllTextAsync(path, contents, encoding);
    }
}
