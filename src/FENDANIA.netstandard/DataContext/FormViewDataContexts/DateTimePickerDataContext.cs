/*
 * Binds a date-and-time field to separate date and time pickers. Text holds the combined value as
 * "yyyy-MM-dd HH:mm:ss" or null. Each picker's setter rebuilds Text through SetValue from its own
 * new part and the other picker's current part. While Text is null, both formats show a localized
 * placeholder.
 */
using FENDANIA.DataModel;
using FENDANIA.Utils;
using System;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class DateTimePickerDataContext : FieldViewDataContext<DataModel.ContainerItem>
    {
        public DateTimePickerDataContext(FormPageAdapter pageAdapter, DataModel.ContainerItem dataItem) : base(pageAdapter, dataItem)
        {

        }

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();
            this.RaisePropertyChanged("DateFormat");
            this.RaisePropertyChanged("TimeFormat");
            this.RaisePropertyChanged("SelectedDate");
            this.RaisePropertyChanged("SelectedTime");
        }

        public string DateFormat
        {
            get
            {
                if (this.Text == null)
                {
                    return this.Localization.GetText("NullValue");
                }
                else
                {
                    return "d";
                }
            }
        }

        public string TimeFormat
        {
            get
            {
                if (this.Text == null)
                {
                    return this.Localization.GetText("NullValue");
                }
                else
                {
                    // The colon is escaped so the time pattern treats it as a literal separator.
                    return "HH\\:mm";
                }
            }
        }

        public DateTime SelectedDate
        {
            get
            {
                if (this.Text == null)
                {
                    return DateTime.Now;
                }
                else
                {
                    return DateTime.Parse(Text);
                }
            }
            set
            {
                // With Text null, picking today's date is ignored. Any other date is stored with
                // SelectedTime, which is zero while Text is null, so the new value falls at
                // midnight of that date.
                if ((this.Text != null || (this.Text == null && value != DateTime.Now.Date)))
                {
                    SetValue(value, SelectedTime);
                    this.RaisePropertyChanged("TimeFormat");
                    this.RaisePropertyChanged("DateFormat");
                }
            }
        }

        public TimeSpan SelectedTime
        {
            get
            {
                if (this.Text == null)
                {
                    return TimeSpan.Zero;
                }
                else
                {
                    return DateTime.Parse(Text).TimeOfDay;
                }
            }
            set
            {
                // With Text null, a zero time is ignored. A non-zero time is combined with
                // SelectedDate, which is the current moment while Text is null, and SetValue then
                // keeps only its date part, giving today plus the chosen time.
                if ((this.Text != null || (this.Text == null && value != TimeSpan.Zero)))
                {
                    SetValue(SelectedDate, value);
                    this.RaisePropertyChanged("TimeFormat");
                    this.RaisePropertyChanged("DateFormat");
                }
            }
        }

        /// <summary>
        /// Drops any time on the date before adding the time span. A date part plus a span of 14:30
        /// is stored as that date at "14:30:00".
        /// </summary>
        private void SetValue(DateTime date, TimeSpan time)
        {
            DateTime result = date.Date;
            result = result.Add(time);
            Text = result.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
