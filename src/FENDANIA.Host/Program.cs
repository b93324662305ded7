/*
 * A console host that drives the app without a visible UI. It registers the device services in the
 * shared ServiceLocator, replaces the Answer hook on Page with a console logger, then builds and
 * starts App. Given a URL argument, it finds a connection with that exact Url, or creates one
 * through the home page's add and accept commands. It then opens that connection. Finally it
 * prints the page that is current at the end. Services are registered before App is built, and the
 * app is started before its connections are read.
 */
using CorePCL;
using FENDANIA;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA.Host
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            ServiceLocator.Instance.Register<IClipboard>(new Device.Clipboard());
            ServiceLocator.Instance.Register<IShareService>(new Device.ShareService());
            ServiceLocator.Instance.Register<ICalendarService>(new Device.CalendarService());
            ServiceLocator.Instance.Register<IMBWBlueConnector>(new Device.MBWBlueConnector());
            // Every question goes to the console with its title and button labels, and the answer
            // is null.
            Page.Answer = (title, buttons) =>
            {
                Console.WriteLine("Asked: " + title + " " + string.Join(", ", buttons));
                return null;
            };

            var app = new App();
            // SendStart runs OnStart, which assigns Session.Configuration; HomePage.Connections
            // reads that configuration, so this call must come first.
            app.SendStart();
            var mainPage = (MainNavigationPage)app.MainPage;
            // App's constructor makes HomePage the root page of the navigation stack, so it sits
            // at index 0.
            var homePage = (HomePage)mainPage.NavigationStack[0];
            if (args.Length > 0)
            {
                var connection = homePage.Connections.FirstOrDefault(c => c.Url == args[0]);
                if (connection == null)
                {
                    // Runs AddCommand, which pushes a detail page for a new Connection; the code
                    // below expects that page to be CurrentPage once the command completes.
                    await homePage.AddCommand.ExecuteAsync(null);
                    var detail = (ConnectionDetailDataContext)mainPage.CurrentPage.BindingContext;
                    detail.Url = args[0];
                    // The connection name defaults to the host part of the argument; new Uri
                    // throws UriFormatException if the argument is not an absolute URI.
                    detail.Name = new Uri(args[0]).Host;
                    await detail.AcceptCommand.ExecuteAsync(null);
                    // First throws if accepting the detail page did not add a connection with this
                    // Url.
                    connection = homePage.Connections.First(c => c.Url == args[0]);
                }
                await homePage.OpenCommand.ExecuteAsync(connection);
            }
            Print(mainPage.CurrentPage);
        }

        /// <summary>
        /// Prints the page title, then one line per connection for the home page, or one line per
        /// data context for a form page.
        /// </summary>
        private static void Print(Page page)
        {
            Console.WriteLine("== " + page.Title);
            if (page is HomePage homePage)
            {
                foreach (var connection in homePage.Connections)
                {
                    Console.WriteLine($"{connection.Name}: {connection.Url}");
                }
            }
            if (page is FormPage formPage)
            {
                foreach (var dataContext in formPage.PageAdapter.DataContexts)
                {
                    var type = dataContext.GetType();
                    // DataItem is read by reflection because the contexts are generic
                    // ViewDataContext<T> types and IViewDataContext does not expose the item.
                    var caption = ((DataModel.ContainerItem)type.GetProperty("DataItem").GetValue(dataContext)).Caption;
                    // Field contexts print their Text; when there is no Text property, grid
                    // contexts print their Source count; anything else prints an empty value.
                    var text = type.GetProperty("Text")?.GetValue(dataContext) ?? (dataContext as GridDataContext)?.Source?.Count;
                    Console.WriteLine($"{type.Name}: {caption}: {text}");
                }
            }
        }
    }
}
