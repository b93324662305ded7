/*
 * One-way value converters for grid columns. Each one receives the whole Record as the binding
 * value and a field name as ConverterParameter, reads that field's text and formats it by its
 * FieldDef. Enum, set and bit fields map stored values to display captions by position; date and
 * time fields are parsed and reformatted in the display culture.
 */
using FENDANIA.DataModel;
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace FENDANIA
{
    public static class GridColumnAdapter
    {
        public abstract class RecordTextConvertor : IValueConverter
        {
            protected RecordTextConvertor(FieldDef fieldDef)
            {
                FieldDef = fieldDef;
            }

            protected FieldDef FieldDef { get; }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The parameter must be the field name as a string; a value that is not a Record
                // gives null.
                var text = (value as Record)?[(string)parameter];
                // Null or empty text is returned unchanged, and a missing culture falls back to
                // the current culture.
                return string.IsNullOrEmpty(text) ? text : Convert(text, culture ?? CultureInfo.CurrentCulture);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }

            protected abstract string Convert(string text, CultureInfo culture);

            /// <summary>
            /// Values and captions correspond by position. For example, Values "A,B,C" with
            /// DisplayValues "Alpha,Beta,Gamma" turns "B" into "Beta", while "D" stays "D". Nothing
            /// is trimmed and matching is case-sensitive.
            /// </summary>
            protected string Caption(string value)
            {
                var values = (FieldDef.Values ?? "").Split(',');
                var captions = (FieldDef.DisplayValues ?? "").Split(',');
                var index = Array.IndexOf(values, value);
                return index >= 0 && index < captions.Length ? captions[index] : value;
            }
        }

        public class RecordTextToBitStringCaptionConvertor : RecordTextConvertor
        {
            public RecordTextToBitStringCaptionConvertor(FieldDef fieldDef) : base(fieldDef)
            {
            }

            protected override string Convert(string text, CultureInfo culture) => Caption(text);
        }

        public class RecordTextToEnumValueConvertor : RecordTextConvertor
        {
            public RecordTextToEnumValueConvertor(FieldDef fieldDef) : base(fieldDef)
            {
            }

            protected override string Convert(string text, CultureInfo culture) => Caption(text);
        }

        public class RecordTextToSetValueConvertor : RecordTextConvertor
        {
            public RecordTextToSetValueConvertor(FieldDef fieldDef) : base(fieldDef)
            {
            }

            /// <summary>
            /// Set values are separated by semicolons, so "A;C" with the captions above becomes
            /// "Alpha, Gamma".
            /// </summary>
            protected override string Convert(string text, CultureInfo culture) => string.Join(", ", text.Split(';').Select(Caption));
        }

        public class RecordTextToDateTimeValueConvertor : RecordTextConvertor
        {
            private readonly string format;

            public RecordTextToDateTimeValueConvertor(FieldDef fieldDef, string format) : base(fieldDef)
            {
                this.format = format;
            }

            protected override string Convert(string text, CultureInfo culture)
            {
                // The text is parsed with invariant rules and shown with format in the display
                // culture; text that cannot be parsed is returned unchanged.
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToString(format, culture) : text;
            }
        }

        public class RecordTextToTimeValueConvertor : RecordTextToDateTimeValueConvertor
        {
            /// <summary>
            /// "t" is the culture's short time pattern.
            /// </summary>
            public RecordTextToTimeValueConvertor(FieldDef fieldDef) : base(fieldDef, "t")
            {
            }
        }
    }
}
