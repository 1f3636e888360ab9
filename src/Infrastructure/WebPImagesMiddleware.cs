/*
 * Makes sure a cached .webp copy exists in the configured output directory for GET or HEAD
 * requests of .jpg, .jpeg or .png paths, when the client signals WebP support. Invoke first runs a
 * cheap filter without resolving any service. It then finds the source file and skips the work if
 * the cached copy is at least as new. It checks the source signature at most once per ten minutes
 * per cached path, then converts under a process-wide semaphore, checking freshness again once
 * inside. Every path ends by handing the request to the next middleware, which produces the
 * response, so this class only writes the cache file and logs. The static fields are shared by all
 * requests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WebPImages.Helpers;
using MelveVo.Plugin.Misc.WebPImages.Logger;
using ImageMagick;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Logging;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.WebPImages.Infrastructure
{
    public class WebPImagesMiddleware
    {
        /// <summary>
        /// Matched case-insensitively against the end of the request path only, so a query string
        /// never affects the match.
        /// </summary>
        private static readonly string[] _allowedExtensions = new[] {
               ".jpeg",
               ".jpg",
               ".png" };

        private readonly RequestDelegate _next;
        /// <summary>
        /// For example, 8 logical processors give 4 concurrent conversions, and 1 processor gives
        /// 0, which is raised to 1.
        /// </summary>
        private static readonly SemaphoreSlim _convertSemaphore = new(Math.Max(1, Environment.ProcessorCount / 2)); // Ограничиваем параллельные конвертации половиной количества ядер
        private static readonly TimeSpan _lockRetryDelay = TimeSpan.FromSeconds(10); // Максимальное ожидание блокировки на конвертацию, если она занята
        /// <summary>
        /// Entries are only added or refreshed in this class, and only after a source passes the
        /// signature check.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _checkedWebpFiles = new(StringComparer.OrdinalIgnoreCase); // Кэшируем время проверки исходных изображений для *.webp
        private static readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(10); // Как долго считать, что source image для webp уже проверено


        public WebPImagesMiddleware(RequestDelegate next)
        {
            _next = next;
        }


        /// <summary>
        /// Runs before any service is resolved, so non-image traffic costs only a method check and
        /// an extension check.
        /// </summary>
        private bool ShouldProcessRequest(HttpContext context)
        {
            if (context.Request == null) 
                return false;

            if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
                return false;


            var path = context.Request.Path;
            if (path == null || !path.HasValue)
                return false;

            if (!_allowedExtensions.Any(x => path.Value.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                return false;

            return true;
        }


        /// <summary>
        /// GetFullPath collapses ".." segments before the prefix test, so a root of "/site/" and a
        /// relative path of "../etc/x.png" give "/etc/x.png", which fails the test and yields null.
        /// The trailing separator added to the root keeps a sibling such as "/site2/" from matching
        /// "/site". Null is also returned when the file does not exist.
        /// </summary>
        private static string? GetSafeFileFullPath(string rootPath, string relativePath)
        {
            string rootFullPath = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(rootFullPath, relativePath));

            if (!fullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
                return null;

            return fullPath;
        }


        private static string? ResolveSourceFilePath(INopFileProvider fileProvider, string relativeUrlPath)
        {
            // Backslashes and NUL characters are rejected before any mapping, so only
            // forward-slash URL segments reach the containment check.
            if (relativeUrlPath.IndexOfAny(new[] { '\\', '\0' }) >= 0)
                return null;

            // The roots are tried in this order, and the first one under which the file exists
            // wins.
            var rootPath = new[] {
                fileProvider.MapPath("/"),
                string.Concat(fileProvider.MapPath("/"), Folder.Images),
                string.Concat(fileProvider.MapPath("/"), Folder.Images, Folder.Thumbs)
            };

            foreach (var root in rootPath)
            {
                // Leading slashes are trimmed because Path.Combine would otherwise treat the part
                // as rooted and drop the root.
                var safePath = GetSafeFileFullPath(root, relativeUrlPath.TrimStart('/'));
                if (safePath != null)
                    return safePath;
            }

            return null;
        }


        /// <summary>
        /// Equal timestamps count as fresh. A missing cache file always means work is needed.
        /// </summary>
        private static bool ShouldSkipFileCheck(INopFileProvider fileProvider, string sourcePath, string cachedWebPPath)
        {
            // Если webp файл отсутствует, то ничего не пропускаем
            if (!fileProvider.FileExists(cachedWebPPath))
                return false;

            var sourceTime = fileProvider.GetLastWriteTimeUtc(sourcePath);
            var destinationTime = fileProvider.GetLastWriteTimeUtc(cachedWebPPath);

            // Если кэшированное webp изображение новее, пропускаем проверку, а если нет, то нет
            return destinationTime >= sourceTime;
        }


        private static MagickFormat? GetMagicFormatCore(string filePath)
        {
            // Up to 12 bytes are read, and each test checks bytesRead first, so a short or empty
            // file just falls through to null. The sharing flags let other writers or deleters
            // keep the file open meanwhile.
            byte[] signature = new byte[12];
            int bytesRead;

            using (var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                bytesRead = sourceStream.Read(signature, 0, signature.Length);

            if (bytesRead >= 3 && signature[0] == 0xFF && signature[1] == 0xD8 && signature[2] == 0xFF) // JPEG
                return MagickFormat.Jpeg;

            if (bytesRead >= 4 && signature[0] == 0x89 && signature[1] == 0x50 && signature[2] == 0x4E && signature[3] == 0x47) // PNG
                return MagickFormat.Png;

            if (bytesRead >= 4 && signature[0] == 0x47 && signature[1] == 0x49 && signature[2] == 0x46 && signature[3] == 0x38) // GIF
                return MagickFormat.Gif;

            if (bytesRead >= 2 && signature[0] == 0x42 && signature[1] == 0x4D) // BMP
                return MagickFormat.Bmp;

            // This test needs all 12 bytes and does not compare bytes 4 to 7.
            if (bytesRead >= 12 && signature[0] == 0x52 && signature[1] == 0x49 && signature[2] == 0x46 && signature[3] == 0x46 && signature[8] == 0x57 && signature[9] == 0x45 &&
                signature[10] == 0x42 && signature[11] == 0x50) // WebP
                return MagickFormat.WebP;

            return null;
        }


        public async Task Invoke(HttpContext context)
        {
            if (!ShouldProcessRequest(context))
            {
                // Если не подходит, то передаём запрос дальше без обработки с минимумом нагрузки
                await _next(context);
                return;
            }

            // Services are resolved per request from the engine, and only once the cheap filter
            // has passed.
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var webPImagesSettings = EngineContext.Current.Resolve<WebPImagesSettings>();
            var logger = EngineContext.Current.Resolve<ILogger>();
            var appSettings = EngineContext.Current.Resolve<AppSettings>();
            var zendatraLogger = new ZENDATRALogger(appSettings, fileProvider);

            // Ошибки дальнейшего конвейера не перехватываем, чтобы не вызвать его для запроса повторно
            var nextInvoked = false;
            // The flag is set before next runs, so the exception filter below lets failures from
            // later middleware propagate instead of logging them and running next a second time.
            Task InvokeNextAsync() { nextInvoked = true; return _next(context); }

            try
            {
                if (!webPImagesSettings.Enable)
                {
                    await InvokeNextAsync();
                    return;
                }

                // If the file named by GetMagickFileName is absent, no conversion is attempted and
                // the original is served.
                var webPEncoderPath = Extentions.StringExtentions.GetMagickFileName();
                if (!File.Exists(webPEncoderPath))
                {
                    await InvokeNextAsync();
                    return;
                }

                // WebP support is taken from an Accept header containing image/webp, or from the
                // mere presence of an X-Safari header.
                var acceptsWebP =
                    (context.Request.Headers["ACCEPT"].ToString()?.Contains("image/webp", StringComparison.OrdinalIgnoreCase) ?? false) ||
                    context.Request.Headers.ContainsKey("X-Safari");

                if (!acceptsWebP)
                {
                    await InvokeNextAsync();
                    return;
                }

                var requestUrl = context.Request.Path + context.Request.QueryString;

                // Получаем: //Images/Thumbs/0002/745_*-3.jpg
                var requestPath = context.Request.Path.Value ?? requestUrl;
                // A path already starting with the Images plus Thumbs prefix is used as it is. Any
                // other path gets that prefix before resolution.
                var srcFullPath = requestPath.StartsWith(Folder.Images + Folder.Thumbs, StringComparison.Ordinal) ?
                    requestPath : Folder.Images + Folder.Thumbs + requestPath;

                var srcImagePath = ResolveSourceFilePath(fileProvider, srcFullPath);

                if (string.IsNullOrEmpty(srcImagePath))
                {
                    await InvokeNextAsync();
                    return;
                }

                var srcName = Path.GetFileNameWithoutExtension(srcImagePath);
                var srcExtension = Path.GetExtension(srcImagePath);
                // The directory part of the prefixed path, with forward slashes and a trailing
                // slash, which the converter receives.
                var srcFolder = Path.GetDirectoryName(srcFullPath)?.Replace("\\", "/") + "/";
                // The original extension is kept, so "745_x-3.jpg" becomes "745_x-3.jpg.webp" and
                // a .png with the same base name gets a different cache file.
                var cachedWebPName = srcName + srcExtension + ".webp";
                var cachedWebPPath = Path.Combine(fileProvider.MapPath(webPImagesSettings.OutputDirectory), cachedWebPName);

                // Проверяем существует ли файл, а также новее ли он, чем оригинал
                if (ShouldSkipFileCheck(fileProvider, srcImagePath, cachedWebPPath))
                {
                    await InvokeNextAsync();
                    return;
                }

                // Форматируем успешную запись в лог
                string loggedUrl = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}";

                // The URL omits the query string. If it cannot form an absolute URI, conversion is
                // skipped.
                if (!Uri.TryCreate(loggedUrl, UriKind.Absolute, out var uri))
                {
                    await InvokeNextAsync();
                    return;
                }


                    // Проверяем, определялся ли формат недавно
                if (!_checkedWebpFiles.TryGetValue(cachedWebPPath, out var lastChecked) || DateTime.UtcNow - lastChecked >= _checkInterval)
                {
                    var fileExtMagick = GetMagicFormatCore(srcImagePath);
                    if (fileExtMagick == null)
                    {
                        // Когда формат не поддерживается, то записываем сообщение в лог и дальше передаём запрос дальше без обработки
                        if (webPImagesSettings.ConverterOptions.ErrorLog)
                            await logger.ErrorAsync($"MelveVo. WebPImages. The file format is not supported by middleware (Message: {webPImagesSettings.ConverterOptions.ErrorMessage})");

                        if (!string.IsNullOrWhiteSpace(webPImagesSettings.ConverterOptions.ErrorFileLog))
                            await zendatraLogger.InformationAsync($"MelveVo. WebPImages. The file format is not supported by middleware (Message: {webPImagesSettings.ConverterOptions.ErrorMessage})");

                        await InvokeNextAsync();
                        return;
                    }
                    _checkedWebpFiles[cachedWebPPath] = DateTime.UtcNow;
                }


                var userAgent = context.Request.Headers["User-Agent"].ToString();

                // With a timeout, WaitAsync returns false without taking a slot, so this branch
                // must not release the semaphore.
                if (!await _convertSemaphore.WaitAsync(_lockRetryDelay))
                {
                    // Если слишком долго ждали, просто отдаём оригинал
                    await InvokeNextAsync();
                    return;
                }

                try
                {
                    // Ещё раз проверяем, может другой поток уже сделал это
                    if (ShouldSkipFileCheck(fileProvider, srcImagePath, cachedWebPPath))
                    {
                        await InvokeNextAsync();
                        return;
                    }

                    var processor = new WebPImagesConverterProcessor();
                    // The last argument is the mapped Images plus Thumbs path with its final
                    // character removed.
                    var success = await processor.ConvertAsync(uri, srcFolder, cachedWebPPath, webPImagesSettings, 
                        fileProvider.MapPath(string.Concat(Folder.Images, Folder.Thumbs))[..^1], userAgent);
                    
                    // A failed conversion is only logged, and the request still continues to the
                    // next middleware below.
                    if (!success)
                    {
                        // Когда процесс конвертации не прошёл, то записываем сообщение в лог и дальше передаём запрос дальше обычный без обработки
                        if (webPImagesSettings.ConverterOptions.ErrorLog)
                            await logger.ErrorAsync($"MelveVo. WebPImages. Error conversion WebP {webPImagesSettings.ConverterOptions.ErrorMessage}");

                        if (!string.IsNullOrWhiteSpace(webPImagesSettings.ConverterOptions.ErrorFileLog))
                            await zendatraLogger.InformationAsync($"MelveVo. WebPImages. Error conversion WebP {webPImagesSettings.ConverterOptions.ErrorMessage}");
                    }
                    else
                    {
                        // Если webPImagesSettings.ConverterOptions.SuccessLog проставлен в True, то записываем удачное сообщение в лог
                        if (webPImagesSettings.ConverterOptions.SuccessLog && 
                            (!ShouldSkipFileCheck(fileProvider, srcImagePath, cachedWebPPath) || processor.UseOptimization))
                            await logger.InsertLogAsync(LogLevel.Information, $"MelveVo. WebPImages. Success {(processor.UseOptimization ? "optimization" : "conversion")} WebP {loggedUrl}.");

                        // The file log also records a success whenever SuccessFileLog contains the
                        // PathAsCache tag, even when the freshness and optimization tests would
                        // not.
                        if (!string.IsNullOrWhiteSpace(webPImagesSettings.ConverterOptions.SuccessFileLog) &&
                            (!ShouldSkipFileCheck(fileProvider, srcImagePath, cachedWebPPath) ||
                            processor.UseOptimization || webPImagesSettings.ConverterOptions.SuccessFileLog
                            .Contains(FileLogTag.PathAsCache, StringComparison.OrdinalIgnoreCase)))
                            await zendatraLogger.InformationAsync($"MelveVo. WebPImages. Success {(processor.UseOptimization ? "optimization" : "conversion")} WebP {loggedUrl}.");
                    }
                }
                finally
                {
                    // Releasing in finally means the early return and any exception inside still
                    // free the slot.
                    _convertSemaphore.Release();
                }

                // The response is served downstream whether or not conversion succeeded.
                await InvokeNextAsync();
                return;
            }
            catch (Exception ex) when (!nextInvoked)
            {
                // При ошибке, записываем сообщение в лог и дальше передаём запрос дальше обычный без обработки
                if (webPImagesSettings.ConverterOptions.ErrorLog)
                    await logger.ErrorAsync($"MelveVo. WebPImages. Error fatal {webPImagesSettings.ConverterOptions.ErrorMessage}", ex);

                // In this path nextInvoked is false, so the call that follows runs the next
                // middleware exactly once.
                if (!string.IsNullOrWhiteSpace(webPImagesSettings.ConverterOptions.ErrorFileLog))
                    await zendatraLogger.ErrorAsync($"MelveVo. WebPImages. Error fatal {webPImagesSettings.ConverterOptions.ErrorMessage}", ex);
            }

            // Reached only after a caught exception, so the request still gets its normal
            // response.
            await _next(context);
        }
    }
}
