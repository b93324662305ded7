/*
 * JSON helpers for forms. Clone copies an object by a JSON round trip, so the copy shares no
 * references with the source. The inline helpers build a one-dataset, one-record form from a
 * dataset of another form, with one Edit item per visible field. The edit variant points the
 * source's currency manager at the record before copying it.
 */
using FENDANIA.DataModel;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FENDANIA
{
    public static class FormHelper
    {
        public static string Serialize(Form form)
        {
            return JsonConvert.SerializeObject(form, Formatting.Indented);
        }

        public static T Clone<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        public static Form CloneFormOnlyForInlineInsert(Form form, CurrencyManager currencyManager, string DSPFID)
        {
            // The insert form starts from a new empty record whose Update and Delete flags are 1.
            return CloneFormOnlyForInline(form, currencyManager.GetCurrentDataset(DSPFID), new Record { Update = 1, Delete = 1 });
        }

        public static Form CloneFormOnlyForInlineEdit(Form form, CurrencyManager currencyManager, string DSPFID, Record record)
        {
            // The current record is set on the source form first, which raises its change event.
            // The record is then cloned, so edits in the inline form do not touch the original.
            currencyManager.SetCurrentRecord(DSPFID, record);
            return CloneFormOnlyForInline(form, currencyManager.GetCurrentDataset(DSPFID), Clone(record));
        }

        private static Form CloneFormOnlyForInline(Form form, Dataset dataset, Record record)
        {
            var clone = new Form { PFID = form.PFID, Caption = form.Caption, ProcessDataOnInsert = form.ProcessDataOnInsert };
            // The header is cloned too, so changes to the inline form's field definitions stay out
            // of the source dataset.
            var header = Clone(dataset.Header);
            clone.DataModule.Datasets.Add(new Dataset { DSPFID = dataset.DSPFID, RecordCount = 1, Header = header, Records = new List<Record> { record } });
            // Only fields with Hidden equal to 0 get an item, in header order.
            foreach (var fieldDef in header.FieldDefs.FindAll(f => f.Hidden == 0))
            {
                clone.Items.Add(new Edit { DSPFID = dataset.DSPFID, FieldName = fieldDef.Name, Caption = fieldDef.Label, Action = EditAction(fieldDef.Type) });
            }
            return clone;
        }

        /// <summary>
        /// Enum, Date and DateShort fields map to picker actions; any other type gives null, which
        /// FormPageAdapter turns into a plain text field context.
        /// </summary>
        private static string EditAction(FieldType type)
        {
            switch (type)
            {
                case FieldType.Enum:
                    return "QIMobile.Picker";
                case FieldType.Date:
                    return "QIMobile.DateTimePicker";
                case FieldType.DateShort:
                    return "QIMobile.DatePicker";
                default:
                    return null;
            }
        }
    }
}
