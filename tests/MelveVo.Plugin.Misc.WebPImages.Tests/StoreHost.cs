/*
 * Runs the web application in-process for tests on a content root folder: either a new temporary
 * folder that the host deletes when disposed, or a root passed in from an earlier host so a later
 * run sees the files the first one left. Key/value pairs given to the constructor become host
 * settings. StartAsync creates a client and then refreshes registration through TestDataPlugin.
 * Resolve and Settings reach services or the settings stored in the root. Static helpers build
 * form bodies and write test images. Test parallelization is disabled for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ImageMagick;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.WebPImages.Tests
{
    /// <summary>
    /// The stand-in host on a fresh root folder, or on the root of an earlier host
    /// </summary>
    public sealed class StoreHost : WebApplicationFactory<Program>
    {
        private readonly (string Key, string Value)[] _configuration;
        private readonly bool _ownsRoot;

        public StoreHost(string root = null, params (string Key, string Value)[] configuration)
        {
            // Only a root created here is owned, so disposing a host that reuses another host's
            // root leaves that folder in place.
            _ownsRoot = root == null;
            Root = root ?? Directory.CreateTempSubdirectory("webp-store-").FullName;
            _configuration = configuration;
        }

        public string Root { get; }

        public string PluginFolder => Path.Combine(Root, PluginLog.Folder);

        public string Thumbs => Path.Combine(Root, "images", "thumbs");

        public string PluginLogFile => Path.Combine(PluginFolder, "WebPImages.log");

        public string MagickFile => Path.Combine(PluginFolder, "runtimes", "debian.8.1-x64", "native", "Magick.Native-Q8-x64.dll");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseContentRoot(Root);
            // With no pairs passed, params yields an empty array and no settings are added.
            foreach (var (key, value) in _configuration)
                builder.UseSetting(key, value);
        }

        protected override void Dispose(bool disposing)
        {
            // The base host is shut down first, and only then is the owned folder deleted with all
            // its contents.
            base.Dispose(disposing);
            if (_ownsRoot && Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        private static void CopyFile(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Starts the host; the licence is checked again for this store, as the check is cached for the process
        /// </summary>
        public async Task<HttpClient> StartAsync(bool followRedirects = true)
        {
            var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = followRedirects });
            // The scope is disposed when the method returns, but the returned client stays usable.
            using var scope = Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<TestDataPlugin>().RefreshRegisterAsync();
            return client;
        }

        /// <summary>
        /// Each call opens a new scope, so scoped services from separate calls are distinct
        /// instances.
        /// </summary>
        public T Resolve<T>() => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

        /// <summary>
        /// The settings kept in the root, before or while a host runs on it
        /// </summary>
        public ISettingService Settings => new SettingService(new JsonRepository<Setting>(new NopFileProvider(Root)));

        /// <summary>
        /// The test's own copy of the package's native library, where StringExtentions looks for it
        /// </summary>
        public void PlaceNativeLibraries()
        {
            // Single() throws unless the native folder for the process architecture holds exactly
            // one file; on x64 that is runtimes/linux-x64/native under the test output.
            var native = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "runtimes", $"linux-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}", "native")).Single();
            CopyFile(native, MagickFile);
            // The same library is copied a second time under the libwebp folder, keeping its own
            // file name, while MagickFile uses a fixed name.
            CopyFile(native, Path.Combine(PluginFolder, "libwebp", "runtimes", "debian.8.1-x64", "native", Path.GetFileName(native)));
        }

        /// <summary>
        /// Pairs keep the order given, and repeated keys are sent as repeated fields.
        /// </summary>
        public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
            new(fields.Select(field => new System.Collections.Generic.KeyValuePair<string, string>(field.Key, field.Value)));

        public static void WriteImage(string path, MagickFormat format)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A 64 by 48 pixel gradient from red to blue is written in the requested format,
            // whatever extension the path has.
            using var image = new MagickImage("gradient:red-blue", 64, 48);
            image.Write(path, format);
        }
    }
}
