// Stands in for nopCommerce's web host (Nop.Web): it loads the WebP Images plugin and does nopCommerce's part, no more.
// Its root folder is its content root (the output folder, or the one --contentRoot names); data is kept under App_Data/.
using MelveVo.Plugin.Misc.WebPImages;
using MelveVo.Plugin.Misc.WebPImages.Infrastructure;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web;
using Nop.Web.Framework.Events;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = args.Any(arg => arg.StartsWith("--contentRoot")) ? null : AppContext.BaseDirectory
});
//the host's defaults: every source of the configuration (command line, environment) comes before them
builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource
{
    InitialData = new Dictionary<string, string>
    {
        ["Nop:StoreUrl"] = "http://localhost:5000/",
        ["Nop:Permissions"] = "ManageSettings,Security.ManageMaintenance"
    }
});
builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

var services = builder.Services;
services.AddHttpContextAccessor();
services.AddSingleton<INopFileProvider>(provider => new NopFileProvider(provider.GetRequiredService<IWebHostEnvironment>().ContentRootPath));
services.AddSingleton<AppSettings>();
services.AddSingleton(typeof(IRepository<>), typeof(JsonRepository<>));
services.AddSingleton<IStaticCacheManager, NoCacheManager>();
services.AddScoped<IStoreContext, StoreContext>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<ILanguageService, LanguageService>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
services.AddScoped<ICustomerActivityService, CustomerActivityService>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<IStoreService, StoreService>();
services.AddScoped<IPermissionService, PermissionService>();
// Settings are loaded for store 0 only here, unlike nopCommerce, which loads each settings class
// for the current store.
services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<WebPImagesSettings>().GetAwaiter().GetResult());
services.AddScoped<IConsumer<AdminMenuCreatedEvent>, AdminMenuCreatedEventConsumer>();
services.AddScoped<WebPImagesPlugin>();
services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).AddHttpMessageHandler(() => new DownloadServer());
services.AddControllersWithViews();

var startup = new WebPImagesStartup();
startup.ConfigureServices(services, builder.Configuration);

var app = builder.Build();
EngineContext.Current = new NopEngine(app.Services);

//the plugin's own files (its language pack) as the build lays them out, into a root named by --contentRoot
var pluginFiles = Path.Combine(AppContext.BaseDirectory, PluginLog.Folder, "Plugins");
foreach (var file in Directory.GetFiles(pluginFiles, "*", SearchOption.AllDirectories))
{
    var target = Path.Combine(app.Environment.ContentRootPath, PluginLog.Folder, "Plugins", Path.GetRelativePath(pluginFiles, file));
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    if (!File.Exists(target))
        File.Copy(file, target);
}

using (var scope = app.Services.CreateScope())
{
    var provider = scope.ServiceProvider;
    // This stub marks installation with a plain file, unlike nopCommerce, which lists installed
    // plugins in App_Data/plugins.json.
    var installedMark = provider.GetRequiredService<INopFileProvider>().MapPath("App_Data/installed_plugins.txt");
    var plugin = provider.GetRequiredService<WebPImagesPlugin>();

    if (args.Contains("uninstall"))
    {
        await plugin.UninstallAsync();
        File.Delete(installedMark);
        return;
    }

    if (!provider.GetRequiredService<IRepository<Language>>().Table.Any())
    {
        await provider.GetRequiredService<IRepository<Language>>().InsertAsync(new[] { new Language { LanguageCulture = "en-US" } });
        //nopCommerce's own resources that the plugin shows
        await provider.GetRequiredService<IRepository<LocaleStringResource>>().InsertAsync(new[]
        {
            new LocaleStringResource { LanguageId = 1, ResourceName = "Admin.Plugins.Saved", ResourceValue = "The plugin has been saved successfully." },
            new LocaleStringResource { LanguageId = 1, ResourceName = "ActivityLog.EditSettings", ResourceValue = "Edited settings" }
        });
    }

    if (!provider.GetRequiredService<IRepository<Store>>().Table.Any())
        await provider.GetRequiredService<IRepository<Store>>().InsertAsync(new[] { new Store { Url = app.Configuration["Nop:StoreUrl"] } });

    if (!File.Exists(installedMark))
    {
        await plugin.InstallAsync();
        File.WriteAllText(installedMark, PluginLog.Folder);
    }
}

startup.Configure(app);
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(app.Environment.ContentRootPath) });
app.UseRouting();
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");
app.Run();

public partial class Program
{
}
