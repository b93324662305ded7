/*
 * Starts a stub HTTP server for the tests and wires fake device services into the app's service
 * locator. The constructor copies seed data from the repository's stubs folder into a temporary
 * directory, launches the built Server.dll through dotnet on a free loopback port, and polls until
 * it answers or exits. Reset clears server-saved state and gives the phone side fresh storage
 * between tests, and Dispose kills the server and deletes the temporary tree.
 */
using CorePCL;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xamarin.Essentials;

public class ServerFixture : IDisposable
{
    private readonly Process server;

    public ServerFixture()
    {
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent;
        var repo = configuration.Parent;
        // Walks upward until a directory containing "stubs" is found, which is taken as the
        // repository root.
        while (!Directory.Exists(Path.Combine(repo.FullName, "stubs")))
        {
            repo = repo.Parent;
        }
        foreach (var file in Directory.GetFiles(Path.Combine(repo.FullName, "stubs", "Server", "data"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Data, Path.GetRelativePath(Path.Combine(repo.FullName, "stubs", "Server", "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Copy without overwrite works because Data sits under a new GUID-named root.
            File.Copy(file, target);
        }
        Url = "http://127.0.0.1:" + FreePort() + "/";
        var serverDll = Path.Combine(repo.FullName, "stubs", "Server", "bin", configuration.Name, "net10.0", "Server.dll");
        server = Process.Start("dotnet", $"\"{serverDll}\" --data \"{Data}\" --urls {Url} --page-size 3");
        using (var client = new HttpClient())
        {
            // Polls up to 150 times at 200 ms, about 30 seconds, stopping early if the process
            // exits.
            for (int i = 0; !server.HasExited && i < 150; i++)
            {
                try
                {
                    // Wait wraps request failures, including non-success status codes, in
                    // AggregateException, so the loop retries.
                    client.GetStringAsync(Url + "?login=probe").Wait();
                    break;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(200);
                }
            }
        }
        ServiceLocator.Instance.Register<IClipboard>(Clipboard);
        ServiceLocator.Instance.Register<IShareService>(Share);
        ServiceLocator.Instance.Register<ICalendarService>(Calendar);
        ServiceLocator.Instance.Register<IMBWBlueConnector>(Scale);
    }

    /// <summary>
    /// Static, so Data and every phone directory share one per-run root.
    /// </summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "fendania-tests-" + Guid.NewGuid());

    public string Data { get; } = Path.Combine(Root, "server");

    public string Url { get; }

    public Device.Clipboard Clipboard { get; } = new Device.Clipboard();
    public Device.ShareService Share { get; } = new Device.ShareService();
    public Device.CalendarService Calendar { get; } = new Device.CalendarService();
    public Device.MBWBlueConnector Scale { get; } = new Device.MBWBlueConnector();

    public static int FreePort()
    {
        // Port 0 makes the OS assign a free port, which is read and then released for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Reset()
    {
        if (Directory.Exists(Path.Combine(Data, "saved")))
        {
            Directory.Delete(Path.Combine(Data, "saved"), true);
        }
        // A new GUID gives each test empty phone storage.
        FileSystem.BaseDirectory = Path.Combine(Root, "phone-" + Guid.NewGuid());
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes started under dotnet.
        server.Kill(true);
        Directory.Delete(Root, true);
    }
}
