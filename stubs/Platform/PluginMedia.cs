// Stand-in for Plugin.Media and Plugin.FilePicker: the photo, video or file a person takes or picks is the path
// that CrossMedia.Current.Answer or CrossFilePicker.Current.Answer gives for the request; null is a cancel.
using Plugin.Media.Abstractions;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full,
        MaxWidthHeight
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class StoreCameraMediaOptions : PickMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public int MaxWidthHeight { get; set; }
    }

    public class StoreVideoOptions : StoreCameraMediaOptions
    {
    }

    public class MediaFile : IDisposable
    {
        private Stream stream;

        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream() => stream = File.OpenRead(Path);

        /// <summary>
        /// Returns the file exactly as stored, unlike Plugin.Media, which rotates the image
        /// according to its orientation data.
        /// </summary>
        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();

        public void Dispose() => stream?.Dispose();
    }
}

namespace Plugin.Media
{
    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();

        public Func<string, string> Answer { get; set; }

        public bool IsCameraAvailable { get; set; } = true;
        public bool IsTakePhotoSupported { get; set; } = true;
        public bool IsPickPhotoSupported { get; set; } = true;
        public bool IsTakeVideoSupported { get; set; } = true;
        public bool IsPickVideoSupported { get; set; } = true;

        public Task<bool> Initialize() => Task.FromResult(true);

        /// <summary>
        /// The options are ignored here, so size, folder and name don't affect the result, unlike
        /// Plugin.Media, which applies them.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Ask("TakePhoto");

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Ask("PickPhoto");

        public Task<MediaFile> TakeVideoAsync(StoreVideoOptions options) => Ask("TakeVideo");

        public Task<MediaFile> PickVideoAsync() => Ask("PickVideo");

        private Task<MediaFile> Ask(string request)
        {
            var path = Answer?.Invoke(request);
            return Task.FromResult(path == null ? null : new MediaFile(path));
        }
    }
}

namespace Plugin.FilePicker
{
    public class FileData : MediaFile
    {
        public FileData(string path) : base(path)
        {
        }

        public string FilePath => Path;
    }

    public class CrossFilePicker
    {
        public static CrossFilePicker Current { get; } = new CrossFilePicker();

        public Func<string> Answer { get; set; }

        public Task<FileData> PickFile()
        {
            var path = Answer?.Invoke();
            return Task.FromResult(path == null ? null : new FileData(path));
        }
    }
}
