/*
 * Imports a calendar entry stored in a container field: ImportCommand parses the field text as
 * iCalendar and passes the first event to the registered calendar service.
 */
using FENDANIA.DataModel;
using System;
using CorePCL;
using Xamarin.Forms;

namespace FENDANIA
{
    public class ICalDataContext : FieldViewDataContext<ContainerItem>
    {

        public ICalDataContext(FormPageAdapter pageAdapter, ContainerItem dataItem): base(pageAdapter, dataItem) { }

		public Command ImportCommand
		{
			get
			{
				return new Command((a) =>
				{
					try
					{
						// Only the first event is imported, and null text parts are passed as
						// empty strings. A calendar with no events does nothing. Any exception
						// from parsing or import shows an alert with its message.
						Calendar cal = iCalReader.Parse(Text);
						if (cal != null && cal.Events.Count > 0)
						{
							Event ev = cal.Events[0];

							ServiceLocator.Instance.GetService<ICalendarService>().ImportEvent(ev.Summary??String.Empty, ev.Description ?? String.Empty, ev.Location ?? String.Empty, ev.IsAllday, ev.Start, ev.End);
						}
					}
					catch (Exception ex)
					{
						PageAdapter.MainNavigationPage.DisplayAlert(Localization.GetText("AppName"), Localization.GetText("ImportError", ex.Message), Localization.GetText("CancelButton"));
					}
				});
			}
		}
    }
}
