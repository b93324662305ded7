/*
 * Loads, saves and processes forms through QISession requests, and keeps forms and attachments as
 * files on the phone. LoadForm picks its source by NavigationContext.OfflineMode: online it
 * fetches the form JSON, hands that text to FormCache and then deserializes it; offline it only
 * reads FormCache, so it gets whatever the last online load left there, or null. AttachmentManager
 * copies picked files into an attachments folder under an id made from their name, and later posts
 * their bytes to the server.
 */
using FENDANIA.DataModel;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace FENDANIA
{
    public class FormProvider
    {
        private readonly NavigationContext navigationContext;

        public FormProvider(QISession session, NavigationContext navigationContext)
        {
            QISession = session;
            this.navigationContext = navigationContext;
        }

        public QISession QISession { get; }

        /// <summary>
        /// The filter goes to the server but is not part of the cache key, so the cached copy is
        /// the one from the last online load with this PFPFID and master id, whatever filter that
        /// load used.
        /// </summary>
        public async Task<Form> LoadForm(string PFPFID, string masterId, IDictionary<string, string> filter)
        {
            if (navigationContext.OfflineMode)
            {
                return QISession.FormCache.Read(PFPFID, masterId);
            }
            var json = await QISession.Request("form", PFPFID, masterId, null, filter);
            // The raw text is written before it is deserialized, so a reply that fails to
            // deserialize still replaces the cached copy.
            QISession.FormCache.Keep(PFPFID, masterId, json);
            return JsonConvert.DeserializeObject<Form>(json);
        }

        public Task SaveForm(Form form, string masterId)
        {
            return QISession.Request("save", form.PFID, masterId, Content(form));
        }

        public async Task<Form> ProcessForm(Form form)
        {
            // No master id is sent, and the form returned is the one in the server's reply, not
            // the one passed in.
            return JsonConvert.DeserializeObject<Form>(await QISession.Request("process", form.PFID, null, Content(form)));
        }

        private static HttpContent Content(Form form)
        {
            return new StringContent(JsonConvert.SerializeObject(form), Encoding.UTF8, "application/json");
        }
    }

    public class FormCache
    {
        private static string FilePath(string PFPFID, string masterId)
        {
            // CreateDirectory makes the folder or returns the existing one, so every cache call
            // works on a fresh install. A null master id joins as empty text: PFPFID "start" with
            // a null master id gives "start_.json".
            return Path.Combine(Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "forms")).FullName, PFPFID + "_" + masterId + ".json");
        }

        public Task<bool> HasFormData(string PFPFID, string masterId)
        {
            return Task.FromResult(File.Exists(FilePath(PFPFID, masterId)));
        }

        public void Keep(string PFPFID, string masterId, string json)
        {
            File.WriteAllText(FilePath(PFPFID, masterId), json);
        }

        public Form Read(string PFPFID, string masterId)
        {
            var path = FilePath(PFPFID, masterId);
            // Returns null when nothing was cached, and LoadForm passes that null on to its caller
            // in offline mode.
            return File.Exists(path) ? JsonConvert.DeserializeObject<Form>(File.ReadAllText(path)) : null;
        }
    }

    public class AttachmentManager
    {
        private readonly QISession session;

        public AttachmentManager(QISession session)
        {
            this.session = session;
        }

        private static string FilePath(string id)
        {
            return Path.Combine(Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "attachments")).FullName, id);
        }

        public Task<string> AddAttachment(Stream stream, string name, string extension)
        {
            // The id is the name followed by the extension, e.g. "slow" and ".pdf" give
            // "slow.pdf". File.Create truncates an existing file, so a second attachment with the
            // same name replaces the first.
            var id = name + extension;
            // The caller's stream is disposed here once it has been copied.
            using (stream)
            using (var file = File.Create(FilePath(id)))
            {
                stream.CopyTo(file);
            }
            return Task.FromResult(id);
        }

        /// <summary>
        /// Returns false on a network failure or a timeout, which HttpClient reports as
        /// TaskCanceledException. Other errors, such as a missing local file, propagate. The local
        /// file is left in place in every case.
        /// </summary>
        public async Task<bool> UploadAttachment(string id)
        {
            try
            {
                await session.Request("attachment", id, null, new ByteArrayContent(File.ReadAllBytes(FilePath(id))));
                return true;
            }
            catch (System.Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                CorePCL.Log.WriteLine(ex.ToString());
                return false;
            }
        }

        public Task DeleteAttachment(string id)
        {
            // File.Delete does nothing when the file is already gone, and FilePath has just
            // created the folder, so an unknown id gives no error.
            File.Delete(FilePath(id));
            return Task.CompletedTask;
        }
    }
}
