using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ImageMagick;
using Xunit;

namespace MelveVo.Plugin.Misc.WebPImages.Tests
{
    public class ConverterProcessorTests : IDisposable
    {
        private readonly string _thumbs = Directory.CreateTempSubdirectory("webp-thumbs-").FullName;

        public void Dispose() => Directory.Delete(_thumbs, true);

        private async Task<(bool Success, WebPImagesConverterProcessor Processor, WebPImagesSettings Settings, string Copy)> ConvertAsync(
            string requestPath, bool lossy = false)
        {
            var settings = new WebPImagesSettings { LossyCompression = lossy, LossyCompressionQuality = 50 };
            var processor = new WebPImagesConverterProcessor();
            var copy = Path.Combine(_thumbs, Path.GetFileName(requestPath) + ".webp");
            var success = await processor.ConvertAsync(new Uri("http://localhost" + requestPath), Path.GetDirectoryName(requestPath) + "/",
                copy, settings, _thumbs, "Mozilla/5.0");
            return (success, processor, settings, copy);
        }

        private static string Chunk(byte[] bytes, int start) => Encoding.ASCII.GetString(bytes, start, 4);

        [Fact]
        public async Task JpegAndPng_BecomeRealWebPOfTheSameSize_ReadFromTheirThumbsSubFolder()
        {
            StoreHost.WriteImage(Path.Combine(_thumbs, "a.jpg"), MagickFormat.Jpeg);
            StoreHost.WriteImage(Path.Combine(_thumbs, "0001", "b.png"), MagickFormat.Png);

            foreach (var requestPath in new[] { "/images/thumbs/a.jpg", "/images/thumbs/0001/b.png" })
            {
                var (success, processor, _, copy) = await ConvertAsync(requestPath);

                Assert.True(success);
                Assert.False(processor.UseOptimization);
                var bytes = File.ReadAllBytes(copy);
                Assert.Equal(("RIFF", "WEBP"), (Chunk(bytes, 0), Chunk(bytes, 8)));
                using var image = new MagickImage(bytes);
                Assert.Equal((MagickFormat.WebP, 64u, 48u), (image.Format, image.Width, image.Height));
            }
        }

        [Fact]
        public async Task LossyAndLossless_AreWrittenAsSet()
        {
            StoreHost.WriteImage(Path.Combine(_thumbs, "a.png"), MagickFormat.Png);

            var lossless = File.ReadAllBytes((await ConvertAsync("/images/thumbs/a.png", lossy: false)).Copy);
            var lossy = File.ReadAllBytes((await ConvertAsync("/images/thumbs/a.png", lossy: true)).Copy);

            Assert.Equal("VP8L", Chunk(lossless, 12));
            Assert.Equal("VP8 ", Chunk(lossy, 12));
        }

        [Fact]
        public async Task SourceThatIsNoImage_GivesFalseWithTheReason()
        {
            File.WriteAllText(Path.Combine(_thumbs, "bad.jpg"), "not an image");

            var (success, _, settings, copy) = await ConvertAsync("/images/thumbs/bad.jpg");

            Assert.False(success);
            Assert.NotEmpty(settings.ConverterOptions.ErrorMessage);
            Assert.False(File.Exists(copy));
        }

        [Fact]
        public async Task WebPSource_IsOnlyReEncoded()
        {
            StoreHost.WriteImage(Path.Combine(_thumbs, "a.jpg"), MagickFormat.WebP);

            var (success, processor, _, _) = await ConvertAsync("/images/thumbs/a.jpg");

            Assert.True(success);
            Assert.True(processor.UseOptimization);
        }
    }
}
