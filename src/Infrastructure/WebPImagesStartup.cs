using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using MelveVo.Plugin.Misc.WebPImages.Extentions;
using MelveVo.Plugin.Misc.WebPImages.Logger;
using ImageMagick;

namespace MelveVo.Plugin.Misc.WebPImages.Infrastructure
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class WebPImagesStartup : INopStartup
    {
        #region Methods

        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Scoped, so each request scope gets its own instance. License state shared across
            // requests lives in its static fields.
            services.AddScoped<TestDataPlugin, TestDataPlugin>();
            services.AddScoped(_ => new ZENDATRALogger(true));
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
            // Without the native libwebp folder for this OS, neither the Magick directory is set
            // nor the middleware added.
            var libWebp = StringExtentions.GetNativeLibraryPath();
            if (string.IsNullOrWhiteSpace(libWebp))
                return;

            // Has to be set before any Magick.NET type loads its native library.
            MagickNET.SetNativeLibraryDirectory(libWebp);

            var libNative = StringExtentions.GetMagickFileName();

            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            if (!fileProvider.FileExists(libNative))
                 return;

            // Settings are read once at startup. Enabling or disabling a format therefore needs an
            // application restart to add or drop the middleware.
            var settings = EngineContext.Current.Resolve<WebPImagesSettings>();
            if (settings.UseWebImages || settings.UseAVIFImages)
            {
                application.UseMiddleware<WebPImagesMiddleware>();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => -5;

        #endregion
    }
}
