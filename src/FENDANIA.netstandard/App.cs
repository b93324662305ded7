/*
 * The application root and its home page. The constructor creates a single QISession and wraps a
 * HomePage in a MainNavigationPage that shares that session. OnStart loads the saved configuration
 * into the session. HomePage exposes add, edit and open commands that push detail pages or log in
 * and show a form. HomePage reaches the session through Application.Current, so it works only
 * while the current application is this App and after OnStart has run.
 */
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class App : Application
    {
        public App()
        {
            QISession = new QISession();
            MainPage = new MainNavigationPage(new HomePage(), QISession);
        }

        public QISession QISession { get; }

        protected override void OnStart()
        {
            QISession.Configuration = Configuration.Load();
        }
    }

    public class HomePage : ContentPage
    {
        public HomePage()
        {
            Title = Localization.GetText("AppName");
        }

        /// <summary>
        /// The cast fails if the current application is not an App.
        /// </summary>
        private static QISession Session => ((App)Application.Current).QISession;

        /// <summary>
        /// Returns the configuration's own collection, so added connections appear in bindings; it
        /// is null-dereferenced until OnStart has loaded the configuration.
        /// </summary>
        public ObservableCollection<Connection> Connections => Session.Configuration.Connections;

        /// <summary>
        /// Each read builds a new Command instance around the push.
        /// </summary>
        public Command AddCommand
        {
            get
            {
                return new Command(async () => await Navigation.PushAsync(new ConnectionDetailPage(new Connection())));
            }
        }

        public Command EditCommand
        {
            get
            {
                // The command parameter must be the Connection to edit.
                return new Command(async (connection) => await Navigation.PushAsync(new ConnectionDetailPage((Connection)connection)));
            }
        }

        public Command OpenCommand
        {
            get
            {
                return new Command(async (item) =>
                {
                    var connection = (Connection)item;
                    var mainPage = (MainNavigationPage)Application.Current.MainPage;
                    // The login is awaited before the form is shown, so offline mode is already
                    // set when the form loads; a failed login turns offline mode on.
                    mainPage.NavigationContext.OfflineMode = !await Session.Login(connection);
                    // A null adapter and a null master id open the connection's start form with no
                    // parent form.
                    await mainPage.ShowFormPage(null, connection.StartPFPFID, null);
                });
            }
        }
    }
}
