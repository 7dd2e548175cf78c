// Stand-in of Plugin.Media (Xam.Plugin.Media, not served here). This machine has no camera and no photo album,
// so the plugin says so and taking or picking a photo gives nothing.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new NoCameraMedia();

        class NoCameraMedia : IMedia
        {
            public bool IsCameraAvailable => false;
            public bool IsTakePhotoSupported => false;
            public bool IsPickPhotoSupported => false;
            public Task<bool> Initialize() => Task.FromResult(true);
            /// <summary>
            /// Both give null at once, which the plugin returns when the user cancels, so every
            /// request reads as cancelled.
            /// </summary>
            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Task.FromResult<MediaFile>(null);
            public Task<MediaFile> PickPhotoAsync(PickMediaOptions options) => Task.FromResult<MediaFile>(null);
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<bool> Initialize();
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options);
    }

    public class PickMediaOptions
    {
        public bool RotateImage { get; set; }
        public int CompressionQuality { get; set; }
    }

    public class StoreCameraMediaOptions : PickMediaOptions
    {
        public bool SaveToAlbum { get; set; }
    }

    public class MediaFile
    {
        readonly byte[] data;

        public MediaFile(byte[] data) { this.data = data; }

        public Stream GetStream() => new MemoryStream(data);
    }
}
