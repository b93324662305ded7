/*
 * Stamps a field with the device's local time each time editing is about to end, and keeps the
 * field enabled regardless of other state.
 */
using FENDANIA.DataModel;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class CurrentLocalTimeDataContext : FieldViewDataContext<DataModel.Edit>
    {
        public CurrentLocalTimeDataContext(FormPageAdapter pageAdapter, DataModel.Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        public override bool IsEnabled
        {
            get
            {
                return true;
            }
        }

        public override async Task EndingEdit()
        {
            await base.EndingEdit();
            // Runs after the base step and overwrites whatever the field held, using the
            // round-trip "O" format with the invariant culture, so the stored text includes the
            // local offset.
            Text = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        }
    }
}
