/*
 * A process-wide service registry keyed by interface type. Platform code registers implementations
 * at startup, and shared code fetches them by the same interface. The file also defines the
 * service interfaces, a stderr logger and a map from file extension to MIME type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CorePCL
{
    public static class Log
    {
        public static void WriteLine(string message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public class ServiceLocator
    {
        /// <summary>
        /// The key is the type argument given at registration, not the runtime type of the object,
        /// so look-ups must use the same interface it was registered under.
        /// </summary>
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static ServiceLocator Instance { get; } = new ServiceLocator();

        public void Register<T>(T service)
        {
            // Registering a type again replaces the earlier service.
            services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            // An unregistered type yields default(T), which is null for interfaces.
            return services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
        }
    }

    public interface IClipboard
    {
        void CopyToClipboard(string text);
    }

    public interface IShareService
    {
        void ShareText(string title, string text);
        void ShareImageStream(Stream stream, string title, string subtitle);
    }

    public interface ICalendarService
    {
        void ImportEvent(string summary, string description, string location, bool allDay, DateTime start, DateTime end);
    }

    public interface IMBWBlueConnector
    {
        Task<string> Read(string requests);
    }

    public static class MimeTypeHelper
    {
        /// <summary>
        /// Keys include the leading dot and compare without regard to case: ".PDF" matches, but
        /// "pdf" does not.
        /// </summary>
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".txt", "text/plain" },
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".pdf", "application/pdf" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".mp4", "video/mp4" },
            { ".ics", "text/calendar" }
        };

        public static string GetMimeType(string extension)
        {
            // A null or unknown extension falls back to the generic binary type.
            return extension != null && types.TryGetValue(extension, out var type) ? type : "application/octet-stream";
        }
    }
}
