/*
 * Binding objects, one per form item. ViewDataContext<T> holds the adapter and item, supplies
 * default enabled and visible states, and supplies the edit hooks that re-raise property
 * notifications. FieldViewDataContext binds Text to one field of the dataset's current record.
 * FormPageAdapter calls BeginEdit after turning edit mode on, then EndingEdit, its save, and
 * EndEdit after turning it off.
 */
using FENDANIA.DataModel;
using System.Threading.Tasks;

namespace FENDANIA
{
    public interface IViewDataContext
    {
        Task BeginEdit();
        Task EndingEdit();
        Task EndEdit();
        Task RaiseDataPropertiesChanged();
    }

    public class ViewDataContext<T> : Core.PCL.DataContext, IViewDataContext where T : ContainerItem
    {
        public ViewDataContext(FormPageAdapter pageAdapter, T dataItem)
        {
            PageAdapter = pageAdapter;
            DataItem = dataItem;
        }

        public FormPageAdapter PageAdapter { get; }

        public T DataItem { get; }

        public LocalizationManager Localization => PageAdapter.FormProvider.QISession.LocalizationManager;

        public void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Tells bindings to re-read state; overrides raise their own properties and then call this
        /// base.
        /// </summary>
        public virtual Task RaiseDataPropertiesChanged()
        {
            RaisePropertyChanged(nameof(IsEnabled));
            RaisePropertyChanged(nameof(IsVisible));
            return Task.CompletedTask;
        }

        /// <summary>
        /// By default an item is enabled exactly while the adapter is in edit mode.
        /// </summary>
        public virtual bool IsEnabled => PageAdapter.EditMode;

        public virtual bool IsVisible => true;

        public virtual bool IsRequired => false;

        public virtual bool AllowEdit(string DSPFID)
        {
            // Editable only when the dataset header's ReadOnly is exactly 0; a missing dataset
            // compares null with 0 and yields false.
            return PageAdapter.CurrencyManager.GetCurrentDataset(DSPFID)?.Header.ReadOnly == 0;
        }

        public virtual bool AllowCurrentRecordNavigation(string DSPFID)
        {
            return true;
        }

        /// <summary>
        /// Re-raising is enough here because IsEnabled depends on EditMode, which the adapter has
        /// already switched on.
        /// </summary>
        public virtual Task BeginEdit()
        {
            return RaiseDataPropertiesChanged();
        }

        /// <summary>
        /// Runs before the save while still in edit mode, giving subclasses a point to store
        /// pending values.
        /// </summary>
        public virtual Task EndingEdit()
        {
            return Task.CompletedTask;
        }

        public virtual Task EndEdit()
        {
            return RaiseDataPropertiesChanged();
        }
    }

    public class FieldViewDataContext<T> : ViewDataContext<T> where T : ContainerItem
    {
        public FieldViewDataContext(FormPageAdapter pageAdapter, T dataItem) : base(pageAdapter, dataItem)
        {
        }

        public string Text
        {
            get
            {
                // Null when there is no current record or the record lacks the field.
                return PageAdapter.CurrencyManager.GetCurrentRecord(DataItem.DSPFID)?[DataItem.FieldName];
            }
            set
            {
                // The setter writes into the current record in place; with no record the value is
                // dropped and nothing is raised.
                var record = PageAdapter.CurrencyManager.GetCurrentRecord(DataItem.DSPFID);
                if (record != null)
                {
                    record[DataItem.FieldName] = value;
                    RaisePropertyChanged(nameof(Text));
                }
            }
        }

        /// <summary>
        /// Requires both edit mode and a writable dataset.
        /// </summary>
        public virtual bool Enabled => PageAdapter.EditMode && AllowEdit(DataItem.DSPFID);

        public override bool IsEnabled => Enabled;

        public override Task RaiseDataPropertiesChanged()
        {
            RaisePropertyChanged(nameof(Text));
            RaisePropertyChanged(nameof(Enabled));
            return base.RaiseDataPropertiesChanged();
        }

        public FieldDef GetFieldDef()
        {
            // Null when the dataset is missing or its header has no field with this name.
            return PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID)?.Header.FieldDefs.Find(f => f.Name == DataItem.FieldName);
        }
    }
}
