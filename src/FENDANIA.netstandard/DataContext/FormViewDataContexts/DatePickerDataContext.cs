/*
 * Binds a date-only field to a date picker. Text holds the value as "yyyy-MM-dd" or null. The
 * format property shows a localized placeholder while Text is null, and the selected date property
 * converts between the picker and Text.
 */
using FENDANIA.DataModel;
using FENDANIA.Utils;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class DatePickerDataContext : FieldViewDataContext<DataModel.ContainerItem>
    {
        public DatePickerDataContext(FormPageAdapter pageAdapter, DataModel.ContainerItem dataItem) : base(pageAdapter, dataItem)
        {
        }

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();
            this.RaisePropertyChanged("Format");
            this.RaisePropertyChanged("SelectedDate");
        }

        /// <summary>
        /// While Text is null, the picker's format string becomes the localized null text, which
        /// shows a placeholder instead of a date. Otherwise it uses the short date pattern "d".
        /// </summary>
        public string Format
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

        public System.DateTime SelectedDate
        {
            get
            {
                if (this.Text == null)
                {
                    return System.DateTime.Now;
                }
                else
                {
                    // Parsing uses the current culture and keeps only the date part.
                    return System.DateTime.Parse(Text).Date;
                }
            }
            set
            {
                // While Text is null, setting today's date is ignored, so a picker showing its
                // default of today does not create a value. Any other date, or any date once Text
                // is set, is stored, and Format is refreshed so the placeholder gives way to the
                // date.
                if ((this.Text != null || (this.Text == null && value != System.DateTime.Now.Date)))
                {
                    this.Text = value.ToString("yyyy-MM-dd");
                    this.RaisePropertyChanged("Format");
                }
            }
        }
    }
}
