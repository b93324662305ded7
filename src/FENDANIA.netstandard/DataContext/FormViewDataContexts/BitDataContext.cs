/*
 * Binds a field stored as "1"/"0" text to a boolean control through a nested value converter.
 */
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class BitDataContext : FieldViewDataContext<DataModel.Edit>
    {
        public BitDataContext(FormPageAdapter pageAdapter, DataModel.Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        public class BitValueConverter : IValueConverter
        {
            /// <summary>
            /// Only the exact string "1" gives true. Null, "0", an empty string or "true" all give
            /// false.
            /// </summary>
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                //t = "1" / f = "0"
                return object.Equals(value, "1");
            }


            /// <summary>
            /// Always writes back "1" or "0", so a value that started as any other text becomes "0"
            /// after the control sets false.
            /// </summary>
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if ((bool)value) return "1";
                return "0";
            }
        }

    }
}
