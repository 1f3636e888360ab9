using System;
using System.IO;
using System.Threading.Tasks;
using ImageMagick;
using MelveVo.Plugin.Misc.WebPImages.Helpers;

namespace MelveVo.Plugin.Misc.WebPImages
{
    /// <summary>
    /// Converts a store thumbnail into its WebP copy with Magick.NET
    /// </summary>
    public class WebPImagesConverterProcessor
    {
        #region Properties

        /// <summary>
        /// Gets a value indicating whether the source was already WebP and was only re-encoded
        /// </summary>
        public bool UseOptimization { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Writes the WebP copy of the thumbnail that the request names
        /// </summary>
        /// <param name="uri">Requested url</param>
        /// <param name="srcFolder">Virtual folder of the request, as "/images/thumbs/0001/"</param>
        /// <param name="cachedWebPPath">Path of the WebP copy</param>
        /// <param name="settings">Plugin settings; ConverterOptions.ErrorMessage gets the reason of a failure</param>
        /// <param name="thumbsPath">Physical path of the thumbnails folder</param>
        /// <param name="userAgent">User agent of the request</param>
        /// <returns>True when the copy is written</returns>
        public async Task<bool> ConvertAsync(Uri uri, string srcFolder, string cachedWebPPath, WebPImagesSettings settings, string thumbsPath, string userAgent)
        {
            try
            {
                var subFolder = srcFolder.StartsWith(Folder.Images + Folder.Thumbs, StringComparison.OrdinalIgnoreCase) ?
                    srcFolder[(Folder.Images + Folder.Thumbs).Length..] : srcFolder;
                var sourcePath = Path.Combine(thumbsPath, subFolder.Trim('/'), Path.GetFileName(uri.LocalPath));

                using var image = new MagickImage(sourcePath);
                UseOptimization = image.Format == MagickFormat.WebP;

                image.Quality = (uint)settings.LossyCompressionQuality;
                image.Settings.SetDefine(MagickFormat.WebP, "lossless", !settings.LossyCompression);
                await image.WriteAsync(cachedWebPPath, MagickFormat.WebP);

                return true;
            }
            catch (Exception exception)
            {
                settings.ConverterOptions.ErrorMessage = exception.Message;
                return false;
            }
        }

        #endregion
    }
}
