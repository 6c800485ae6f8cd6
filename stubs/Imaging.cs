// Stand-in for the Windows Runtime's Windows.Graphics.Imaging API, used off Windows: it decodes
// PNG, JPEG, BMP and TIFF with ImageSharp into Bgra32 pixels.
using System;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Premultiplied }

    public sealed record BitmapDecoder(IRandomAccessStream Stream)
    {
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return Task.FromResult(new BitmapDecoder(stream));
        }

        // Bgra8 is the only format Program asks for; a stream that holds no image throws here.
        public async Task<SoftwareBitmap> GetSoftwareBitmapAsync(
            BitmapPixelFormat format,
            BitmapAlphaMode alphaMode
        )
        {
            var source = ((StreamRandomAccessStream)Stream).Stream;
            return new SoftwareBitmap(await Image.LoadAsync<Bgra32>(source));
        }
    }

    public sealed record SoftwareBitmap(Image<Bgra32> Image) : IDisposable
    {
        public void Dispose()
        {
            Image.Dispose();
        }
    }
}
