/*
 * Writes the plugin's own log as plain-text lines to one file below the plugin folder, and lets
 * that file be read back whole or deleted. Every append, read and delete waits on one static
 * semaphore that all instances share, so concurrent requests write whole lines and a read or
 * delete never overlaps a write. The path is rebuilt from the file provider on each call, and each
 * append creates the folder first, so the log needs no setup before its first write.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.WebPImages.Logger
{
    /// <summary>
    /// Represents the plugin's own log: one file in the plugin folder
    /// </summary>
    public class ZENDATRALogger
    {
        #region Fields

        private const string LogFileName = "WebPImages.log";

        /// <summary>
        /// Static so that every instance, including those built through the engine context, waits
        /// on the same lock; the count of 1 lets one file operation run at a time.
        /// </summary>
        private static readonly SemaphoreSlim _fileLock = new(1, 1);

        private readonly INopFileProvider _fileProvider;

        #endregion

        #region Ctor

        /// <param name="fromEngineContext">The dependencies are resolved from the engine context</param>
        public ZENDATRALogger(bool fromEngineContext)
            : this(EngineContext.Current.Resolve<AppSettings>(), EngineContext.Current.Resolve<INopFileProvider>())
        {
        }

        public ZENDATRALogger(AppSettings appSettings, INopFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
        }

        #endregion

        #region Utilities

        private async Task AppendAsync(string level, string message)
        {
            var path = GetLogFilePath();

            await _fileLock.WaitAsync();
            try
            {
                // Runs before every append, so a write still succeeds when the folder does not
                // exist yet or has been removed.
                _fileProvider.CreateDirectory(Path.GetDirectoryName(path));
                // Each entry starts on one line with the UTC time, then the level in brackets,
                // then the message; AppendAllTextAsync creates the file if it is missing.
                await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
            finally
            {
                _fileLock.Release();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the path of the log file
        /// </summary>
        public string GetLogFilePath()
        {
            // The physical folder that PluginLog.Folder maps to, joined with the fixed file name;
            // all of the logger's file operations use this path.
            return _fileProvider.Combine(_fileProvider.MapPath(PluginLog.Folder), LogFileName);
        }

        public async Task LogMessageAsync(string message) => await AppendAsync("Debug", message);

        public async Task InformationAsync(string message) => await AppendAsync("Information", message);

        /// <summary>
        /// The exception's ToString output (type, message and stack trace) follows the message on
        /// the next lines of the same entry.
        /// </summary>
        public async Task ErrorAsync(string message, Exception exception) => await AppendAsync("Error", $"{message}{Environment.NewLine}{exception}");

        /// <summary>
        /// Reads the log file
        /// </summary>
        /// <returns>The content of the log file, or null when there is none</returns>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            var path = GetLogFilePath();

            await _fileLock.WaitAsync();
            try
            {
                // Reading under the lock keeps a half-written entry out of the result; when no
                // file exists the result is null, not an empty array.
                return _fileProvider.FileExists(path) ? await File.ReadAllBytesAsync(path) : null;
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Removes the log file
        /// </summary>
        public void ClearLogFile()
        {
            var path = GetLogFilePath();

            // A blocking wait, because this method is synchronous; it still takes the same
            // semaphore as the asynchronous appends and reads.
            _fileLock.Wait();
            try
            {
                if (_fileProvider.FileExists(path))
                    _fileProvider.DeleteFile(path);
            }
            finally
            {
                _fileLock.Release();
            }
        }

        #endregion
    }
}
