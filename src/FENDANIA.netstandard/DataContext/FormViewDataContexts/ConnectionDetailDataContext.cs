/*
 * Edits a server connection on a detail page. The constructor copies the connection's name, URL,
 * remember-credentials flag and order into bindable properties, and changes stay in those
 * properties until SaveCurrentItem writes them back. Saving adds a new connection to the session
 * configuration, re-sorts the list by Order and commits it. Accept, cancel and delete each pop the
 * page afterwards. Connections flagged as embedded are reported as neither editable nor deletable.
 */
using Core.PCL;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FENDANIA
{
    public class ConnectionDetailDataContext : DataContext
    {
        ConnectionDetailPage page;
        Connection connectionItem;
        public LocalizationManager Localization = ((App)App.Current).QISession.LocalizationManager;

        public ConnectionDetailDataContext(ConnectionDetailPage page, Connection item)
        {
            this.page = page;
            this.connectionItem = item;
            Name = connectionItem.Name;
            Url = connectionItem.Url;
            RememberCredentials = connectionItem.RememberCredentials;
            Order = connectionItem.Order;
        }

        private string name;

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }

        private string url = "https://";

        public string Url
        {
            get
            {
                return url;
            }

            set
            {
                url = value;
                OnPropertyChanged("Url");
            }
        }

        private bool rememberCredentials;
        public bool RememberCredentials
        {
            get { return rememberCredentials; }
            set { rememberCredentials = value; OnPropertyChanged("RememberCredentials"); }
        }

        private int order;
        public int Order
        {
            get { return order; }
            set { order = value; OnPropertyChanged("Order"); }
        }

        public bool IsEditable
        {
            get
            {
                return !connectionItem.IsEmbedded;
            }
        }

        public bool IsDeleteable
        {
            get
            {
                return !connectionItem.IsEmbedded;
            }
        }

        public Command BarcodeCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var result = await FormPageAdapter.ScanBarcode(page);
                    // The scanned text is used only if it parses as an absolute URI. The URL is
                    // then set to the full text and the name to the URI's host part.
                    if (!string.IsNullOrEmpty(result) && Uri.TryCreate(result, UriKind.Absolute, out var uri))
                    {
                        Url = result;
                        Name = uri.Host;
                    }
                });
            }
        }

        public Command AcceptCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await SaveCurrentItem();
                    await page.Navigation.PopAsync();
                });
            }
        }

        public Command CancelCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await page.Navigation.PopAsync();
                });
            }
        }

        public Command DeleteCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // An embedded connection is never removed, but the page still closes as if it
                    // had been deleted.
                    if (!connectionItem.IsEmbedded)
                    {
                        var config = ((App)App.Current).QISession.Configuration;
                        config.Connections.Remove(connectionItem);
                        await config.Commit();
                    }
                    await page.Navigation.PopAsync();
                });
            }
        }

        private bool promptSave = false;

        public bool PromptSave
        {
            get { return promptSave; }
            set { promptSave = value; }
        }

        /// <summary>
        /// Copies the edited values back, adds the connection only if the list does not already
        /// contain it, puts the list in Order sequence, commits, and clears PromptSave.
        /// </summary>
        public async System.Threading.Tasks.Task SaveCurrentItem()
        {
            connectionItem.Name = Name;
            connectionItem.Url = Url;
            connectionItem.RememberCredentials = RememberCredentials;
            connectionItem.Order = Order;

            var config = ((App)App.Current).QISession.Configuration;
            if (!config.Connections.Contains(connectionItem))
            {
                config.Connections.Add(connectionItem);
            }

            var sortedConnections = new List<Connection>(config.Connections);
            sortedConnections.Sort((a, b) => a.Order - b.Order);
            // Reorders the collection in place with Move rather than replacing it. For orders
            // [3,1,2]: i=0 moves the 1 from index 1 to the front, giving [1,3,2]; i=1 moves the 2
            // from index 2 to index 1, giving [1,2,3].
            for (int i = 0; i < sortedConnections.Count; i++)
            {
                config.Connections.Move(config.Connections.IndexOf(sortedConnections[i]), i);
            }
            await config.Commit();
            PromptSave = false;
        }
    }
}
