/*
 * Stores the list of server connections as indented JSON in configuration.json in the app data
 * folder. The session ticket and the current connection are marked JsonIgnore, so they are kept
 * only in memory. Load returns a fresh configuration when the file does not exist.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace FENDANIA
{
    public class Connection
    {
        public string Name { get; set; }
        public string Url { get; set; } = "https://";
        public bool RememberCredentials { get; set; }
        public int Order { get; set; }
        public bool IsEmbedded { get; set; }
        public string StartPFPFID { get; set; }

        public string GetServerUrl()
        {
            return Url.Contains("://") ? Url : "https://" + Url;
        }
    }

    public class Configuration
    {
        private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "configuration.json");

        public ObservableCollection<Connection> Connections { get; set; } = new ObservableCollection<Connection>();

        [JsonIgnore]
        public string SessionTicket { get; set; }

        [JsonIgnore]
        public Connection CurrentConnection { get; set; }

        public Connection GetCurrentConnection()
        {
            return CurrentConnection;
        }

        public static Configuration Load()
        {
            return File.Exists(FilePath) ? JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(FilePath)) : new Configuration();
        }

        public Task Commit()
        {
            // The file is written synchronously before the task is returned, so write errors are
            // thrown from the call itself rather than from the task.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            return Task.CompletedTask;
        }
    }
}
