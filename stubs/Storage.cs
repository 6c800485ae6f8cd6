// Stand-in for the Windows Runtime's Windows.Storage API and its System.IO stream extensions, used
// off Windows: a StorageFile is a path on disk and an IRandomAccessStream wraps a .NET Stream.
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public sealed record StorageFile(string Path)
    {
        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            return Task.FromResult(new StorageFile(path));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream
    {
    }

    // The decoder stand-in reads the wrapped stream back through this record.
    internal sealed record StreamRandomAccessStream(System.IO.Stream Stream) : IRandomAccessStream;
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this StorageFile file)
        {
            return Task.FromResult<Stream>(File.OpenRead(file.Path));
        }

        public static IRandomAccessStream AsRandomAccessStream(this Stream stream)
        {
            return new StreamRandomAccessStream(stream);
        }
    }
}
