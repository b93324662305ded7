/*
 * Shows a memo field as a web page: the field text becomes the query string of the current server
 * URL, with the session ticket added as cid.
 */
using FENDANIA.DataModel;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{
    public class HTMLTextDataContext : FieldViewDataContext<Memo>
    {

        public HTMLTextDataContext(FormPageAdapter pageAdapter, Memo dataItem) : base(pageAdapter, dataItem)
        {
        }

        public WebViewSource HTMLSource
        {
            get
            {
                UriBuilder builder = new UriBuilder(PageAdapter.Configuration.GetCurrentConnection().GetServerUrl());
                builder.Query = Text + "&cid=" + PageAdapter.Configuration.SessionTicket;
                return new UrlWebViewSource { Url = builder.ToString() };
            }
        }

		/// <summary>
		/// HTMLSource is computed from Text, so it is raised on every data refresh.
		/// </summary>
		public override async Task RaiseDataPropertiesChanged()
		{
            await base.RaiseDataPropertiesChanged();
            RaisePropertyChanged(nameof(HTMLSource));
		}
    }
}
