/*
 * Keeps one HTTP client with a 15-second timeout and talks to the server of the configuration's
 * current connection. Request needs that connection to be set, which Login does first. Login then
 * requests a ticket and stores it with the start form id, and commits the configuration. Request
 * sends a GET, or a POST when content is given.
 */
using CorePCL;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class QISession
    {
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public QISession()
        {
            AttachmentManager = new AttachmentManager(this);
        }

        public Configuration Configuration { get; set; } = new Configuration();

        public LocalizationManager LocalizationManager { get; } = new LocalizationManager();

        public FormCache FormCache { get; } = new FormCache();

        public AttachmentManager AttachmentManager { get; }

        public async Task<bool> Login(Connection connection)
        {
            Configuration.CurrentConnection = connection;
            try
            {
                var answer = JObject.Parse(await Request("login", "QIMobile", null));
                Configuration.SessionTicket = (string)answer["Ticket"];
                connection.StartPFPFID = (string)answer["StartPFPFID"];
                await Configuration.Commit();
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Log.WriteLine(ex.ToString());
                return false;
            }
        }

        public async Task<string> Request(string action, string arg, string masterId, HttpContent content = null, IDictionary<string, string> filter = null)
        {
            // For Login the query starts login=QIMobile&id=&cid= followed by the ticket, which is
            // not escaped and is empty before the first login. Each filter then adds
            // &filter.key=value.
            var query = action + "=" + Uri.EscapeDataString(arg ?? "") + "&id=" + Uri.EscapeDataString(masterId ?? "") + "&cid=" + Configuration.SessionTicket;
            foreach (var item in filter ?? new Dictionary<string, string>())
            {
                query += "&filter." + Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value);
            }
            var uri = new UriBuilder(Configuration.GetCurrentConnection().GetServerUrl()) { Query = query }.Uri;
            using (var response = content == null ? await client.GetAsync(uri) : await client.PostAsync(uri, content))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
