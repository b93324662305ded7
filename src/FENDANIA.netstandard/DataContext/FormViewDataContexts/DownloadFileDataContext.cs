/*
 * Lets a field whose text is a query string download a file from the current server connection and
 * open it. The download builds the request URL from the server address, the field text and the
 * session ticket. It saves a 200 response into the cache directory under the name given by the
 * response's Content-Disposition header, and the command opens that path with a MIME type chosen
 * from its extension. The progress indicator is shown for the whole download and closed on every
 * exit path.
 */
using CorePCL;
using FENDANIA.DataModel;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FENDANIA
{
    public class DownloadFileDataContext : FieldViewDataContext<Edit>
    {
        public DownloadFileDataContext(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        public override bool Enabled
        {
            get
            {
                // The download is offered only when the field holds some text.
                return !String.IsNullOrEmpty(Text);
            }
        }

        public Command DownloadFileCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var filePath = await DownloadFileAsync();
                    // A null path means the download failed or was rejected, so nothing is opened.
                    if (filePath != null)
                    {
                        var mimeType = MimeTypeHelper.GetMimeType(Path.GetExtension(filePath));
                        await Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(filePath, mimeType), Title = Path.GetFileName(filePath) });
                    }
                });
            }
        }

        protected async Task<string> DownloadFileAsync()
        {
            var serverUrl = PageAdapter.Configuration.GetCurrentConnection().GetServerUrl();
            // Setting Query replaces any query already in the server URL with the field text
            // followed by the session ticket as cid.
            var uriBuilder = new UriBuilder(serverUrl)
            {
                Query = this.Text + "&cid=" + PageAdapter.Configuration.SessionTicket
            };
            var url = uriBuilder.ToString();
            var cachePath = FileSystem.CacheDirectory;
            // Each download uses a new client with a 15-second timeout. A timeout surfaces as an
            // exception, which the catch below logs before returning null.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            PageAdapter.OperationProgress.Begin();
            PageAdapter.OperationProgress.SetMessage(Localization.GetText("DownloadFileActionButton"));
            try
            {
                using (var httpResponse = await client.GetAsync(url))
                {
                    // Only status 200 is handled. Any other status leaves the using block and
                    // returns null.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        var contentBytes = await httpResponse.Content.ReadAsByteArrayAsync();
                        var mediaType = httpResponse.Content.Headers.GetValues("Content-Type");
                        // GetValues throws when the header is missing. A response without
                        // Content-Disposition is therefore logged by the catch and yields null.
                        var contentDisposition = httpResponse.Content.Headers.GetValues("Content-Disposition");
                        var parsed = ContentDispositionHeaderValue.Parse(string.Join(";", contentDisposition));
                        // Quotes are stripped and only the final path segment is kept, so the file
                        // is written straight into the cache directory. Empty names, "." and ".."
                        // are rejected.
                        var fileName = Path.GetFileName(parsed.FileName.Replace("\"", ""));
                        if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                        {
                            return null;
                        }
                        PageAdapter.OperationProgress.SetMessage(fileName);
                        string localPath = Path.Combine(cachePath, fileName);
                        // A cached file with the same name is overwritten.
                        File.WriteAllBytes(localPath, contentBytes);
                        return localPath;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.ToString());
            }
            finally
            {
                // Runs on every path, including the early null return and after exceptions, so the
                // progress indicator is always ended.
                PageAdapter.OperationProgress.End();
            }
            return null;
        }
    }
}
