/*
 * Builds the platform-specific locations of the native libwebp and Magick.Native binaries shipped
 * with the plugin. The operating system is checked in the order Windows, Linux, macOS. On Windows
 * the process bitness picks x64 or x86, and on Linux IsMuslLinux picks the Alpine or Debian
 * runtime folder through GetOsLinuxFolder. GetNativeLibraryPath and GetMagickFileName combine
 * these folders under the mapped PluginLog.Folder and resolve INopFileProvider from EngineContext,
 * so the engine must already be running when they are called. GetNativeLibraryZipPath returns only
 * a relative path and needs no services.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.WebPImages.Extentions
{
    public static class StringExtentions
    {
        //https://github.com/dotnet/core/blob/master/Documentation/design-docs/apphost-and-comhost-hosting-improvements.md#proposed-design
        public static bool IsMuslLinux()
        {
            // Alpine is recognised only by the presence of /etc/alpine-release; every other Linux
            // host and every non-Linux host returns false.
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux) &&
            File.Exists("/etc/alpine-release");
        }
        private static string GetOsLinuxFolder()
        {
            // Any Linux host without the Alpine marker file gets the Debian folder name.
            if (!IsMuslLinux())
                return "debian.8.1-x64";

            return "alpine.3.11-x64";
        }

        //Располоржим папку с libwebp\runtimes\win7-x64\native\libwebp.dll 
        //linux-x64\native\libwebp.so.7
        public static string GetNativeLibraryPath()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var name = "";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                //win7-x64
                if (Environment.Is64BitProcess)
                    name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                        "libwebp", "runtimes", "win7-x64", "native");
                else
                    name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                        "libwebp", "runtimes", "win7-x86", "native");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                //linux-x64
                //debian.8.1-x64
                name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                    "libwebp", "runtimes", GetOsLinuxFolder(), "native");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                //osx-x64
                name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                    "libwebp", "runtimes", "osx-x64", "native");
            }

            // The directory is returned only if it exists. A missing folder, or an unrecognised OS
            // where name stays empty, returns "", which callers test with IsNullOrWhiteSpace.
            if (fileProvider.DirectoryExists(name))
                return name;

            return "";
        }

        /// <summary>
        /// Returns the libwebp binary path relative to the plugin with '/' separators on every OS,
        /// or "" on an unrecognised platform; nothing is checked on disk.
        /// </summary>
        public static string GetNativeLibraryZipPath()
        {
            var name = "";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                //win7-x64
                //"runtimes/win7-x64/native/libwebp.dll"
                if (Environment.Is64BitProcess)
                    name = "libwebp/runtimes/win7-x64/native/libwebp.dll";
                else
                    name = "libwebp/runtimes/win7-x86/native/libwebp.dll";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                //debian.8.1-x64
                //runtimes/linux-x64/native/libwebp.so.7
                name = "libwebp/runtimes/" + GetOsLinuxFolder() + "/native/libwebp.so.7";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                //osx-x64
                //runtimes/osx-x64/native/libwebp.7.dylib
                name = "libwebp/runtimes/osx-x64/native/libwebp.7.dylib";
            }

            return name;
        }

        /// <summary>
        /// Unlike GetNativeLibraryPath, this does not check that the path exists, and its folders
        /// sit directly under runtimes rather than under libwebp/runtimes; an unrecognised OS
        /// returns the empty string.
        /// </summary>
        public static string GetMagickFileName()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var name = "";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                    name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                        "runtimes", "win10-x64", "native", "Magick.Native-Q8-x64.dll");
                else
                    name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                        "runtimes", "win10-x86", "native", "Magick.Native-Q8-x86.dll");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Linux reuses GetOsLinuxFolder, so an Alpine host looks under alpine.3.11-x64 and
                // any other Linux host under debian.8.1-x64.
                name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                    "runtimes", GetOsLinuxFolder(), "native", "Magick.Native-Q8-x64.dll");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                name = fileProvider.Combine(fileProvider.MapPath(PluginLog.Folder),
                    "runtimes", "osx-x64", "native", "Magick.Native-Q8-x64.dll");
            }

            //проверка хотя бы наличие файла для определенной ОС
            return name;
        }
    }
}
