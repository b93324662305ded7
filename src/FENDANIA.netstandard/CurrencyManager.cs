/*
 * Keeps the current record for each dataset of the adapter's form and raises an event when it is
 * set. Datasets are found by DSPFID in the form's current DataModule on every call. Choices are
 * stored per Dataset instance, so when a DataModule is replaced the old entries no longer match
 * and reads fall back to the first record.
 */
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;

namespace FENDANIA
{
    public class CurrentRecordChangedEventArgs : EventArgs
    {
        public string DSPFID { get; set; }
    }

    public class CurrencyManager
    {
        private readonly FormPageAdapter pageAdapter;
        private readonly Dictionary<Dataset, Record> currentRecords = new Dictionary<Dataset, Record>();

        public CurrencyManager(FormPageAdapter pageAdapter)
        {
            this.pageAdapter = pageAdapter;
        }

        public event EventHandler<CurrentRecordChangedEventArgs> OnCurrentRecordChanged;

        public Dataset GetCurrentDataset(string DSPFID)
        {
            return pageAdapter.Form.DataModule.Datasets.Find(d => d.DSPFID == DSPFID);
        }

        public Record GetCurrentRecord(string DSPFID)
        {
            var dataset = GetCurrentDataset(DSPFID);
            if (dataset == null || dataset.Records.Count == 0)
            {
                return null;
            }
            // A stored record counts only while the dataset still holds it, compared by reference
            // because Record does not override Equals. For example, a record removed from Records
            // makes this return Records[0].
            return currentRecords.TryGetValue(dataset, out var record) && dataset.Records.Contains(record) ? record : dataset.Records[0];
        }

        public void SetCurrentRecord(string DSPFID, Record record)
        {
            // The DSPFID must name an existing dataset, because a null dataset as a dictionary key
            // throws ArgumentNullException.
            currentRecords[GetCurrentDataset(DSPFID)] = record;
            // The event fires even when the same record is set again.
            OnCurrentRecordChanged?.Invoke(this, new CurrentRecordChangedEventArgs { DSPFID = DSPFID });
        }
    }
}
