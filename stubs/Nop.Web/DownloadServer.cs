// Stands in for the plugin maker's download server (https://downloads.example/webp_images/), which can't be had here.
// The host routes its DefaultHttpClient through it: for that host name it answers the native libraries archive, built
// from this machine's Magick.NET native library (the one the package ships), and 404 for anything else.
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using MelveVo.Plugin.Misc.WebPImages;
using MelveVo.Plugin.Misc.WebPImages.Extentions;
using Nop.Core.Infrastructure;

namespace Nop.Web;

public class DownloadServer : DelegatingHandler
{
    public const string HostName = "downloads.example";

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri?.Host != HostName)
            return base.SendAsync(request, cancellationToken);

        var zipPath = StringExtentions.GetNativeLibraryZipPath();
        if (request.RequestUri.AbsolutePath != $"/webp_images/{zipPath}")
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));

        //the package's native library of this machine, as Magick.NET names it
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : StringExtentions.IsMuslLinux() ? "linux-musl" : "linux";
        var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var nativeLibrary = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "runtimes", $"{os}-{arch}", "native"), "Magick.Native-*").Single();

        //entries as the plugin unpacks them into its folder
        var pluginFolder = EngineContext.Current.Resolve<INopFileProvider>().MapPath(PluginLog.Folder);
        var suffix = OperatingSystem.IsLinux() ? ".so" : OperatingSystem.IsMacOS() ? ".dylib" : string.Empty;
        var magickEntry = Path.GetRelativePath(pluginFolder, StringExtentions.GetMagickFileName()) + suffix;
        var libraryEntry = $"{Path.GetDirectoryName(zipPath)}/{Path.GetFileName(nativeLibrary)}";

        var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
        {
            foreach (var entry in new[] { magickEntry, libraryEntry })
                zip.CreateEntryFromFile(nativeLibrary, entry.Replace('\\', '/'), CompressionLevel.Fastest);
        }

        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(archive.ToArray()) });
    }
}
