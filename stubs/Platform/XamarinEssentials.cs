// Stand-in for Xamarin.Essentials: app folders under BaseDirectory, the launcher (it keeps what it was asked
// to open) and the camera permission, which a person grants or denies through Permissions.Answer.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string BaseDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "QIMobile");

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(BaseDirectory, "cache")).FullName;

        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(BaseDirectory, "data")).FullName;
    }

    public class ReadOnlyFile
    {
        public ReadOnlyFile(string fullPath, string contentType)
        {
            FullPath = fullPath;
            ContentType = contentType;
        }

        public string FullPath { get; }

        public string ContentType { get; }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }

        public string Title { get; set; }
    }

    public static class Launcher
    {
        public static OpenFileRequest Opened { get; private set; }

        /// <summary>
        /// Only stores the request, where Xamarin.Essentials opens the file in another app.
        /// </summary>
        public static Task OpenAsync(OpenFileRequest request)
        {
            Opened = request;
            return Task.CompletedTask;
        }
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }

    public static class Permissions
    {
        public static PermissionStatus Answer { get; set; } = PermissionStatus.Denied;

        private static PermissionStatus status;

        public class BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        /// <summary>
        /// Returns the answer of the last request, or Unknown before any request, where
        /// Xamarin.Essentials asks the platform.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission => Task.FromResult(status);

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission
        {
            status = Answer;
            return Task.FromResult(status);
        }
    }
}
