/*
 * Backs a grid over one dataset, picked by the grid's DSPFID through the page's CurrencyManager,
 * and wraps each record in a GridItemDataContext for binding. Filtering runs in one of two modes.
 * Locally, SetSource keeps records whose visible fields contain the search text. On the server,
 * FilterFor stores the text in the shared PageAdapter.DataFilter and reloads the page data. The
 * constructor picks the mode by comparing the dataset's RecordCount with the records actually
 * loaded. Selection is kept as CurrentRecord, and SelectedItem is looked up in Source, so Source
 * is rebuilt on every data refresh.
 */
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{        
    public class GridDataContext : ViewDataContext<FENDANIA.DataModel.Grid>
    {
        public GridDataContext(FormPageAdapter pageAdapter, FENDANIA.DataModel.Grid dataItem) : base(pageAdapter, dataItem)
        {
            Dataset dataset = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID);
			// The filter mode is fixed here and never recomputed. If the dataset reports more
			// records than it holds (RecordCount 500 with 50 loaded), filtering goes to the
			// server. RecordCount 0, or a full load such as 50 of 50, means local filtering.
			filterOnServer = dataset.RecordCount > 0 && dataset.RecordCount != dataset.Records.Count;
            // filterText is still null at this point, so the first Source holds every loaded
            // record.
            SetSource(filterText);
            GridIsBusy = false;
        }

        /// <summary>
        /// Last text passed to FilterFor; RaiseDataPropertiesChanged applies it again to refreshed
        /// records.
        /// </summary>
        private string filterText;
        private bool filterOnServer;

        /// <summary>
        /// Each call creates new GridItemDataContext objects, so SelectedItem finds a row again by
        /// its Record reference, not by item identity.
        /// </summary>
        private void SetSource(string newFilterText)
        {
            var records = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID).Records;
            var headerFieldDefs = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID).Header.FieldDefs;
			// In server mode an empty result gives a null Source instead of an empty list, which
			// keeps ListIsVisible false.
			if (filterOnServer && records.Count == 0)
			{
				Source = null;
                RaisePropertyChanged(nameof(Source));
                return;
			}
            
            // Null or empty text keeps every record, converted in record order.
            if (String.IsNullOrEmpty(newFilterText))
                Source = records.ConvertAll(r => new GridItemDataContext(this, r));
            else
            {
                // A record is kept when any field with Hidden == 0 matches, so hidden fields are
                // never searched. Example: text "ab" keeps a record whose visible field holds
                // "Abc", because Match compares in lowercase.
                Source = records.FindAll(i => headerFieldDefs.Exists(fd => fd.Hidden == 0 && Match(newFilterText, i, fd, PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID)))).ConvertAll(r => new GridItemDataContext(this, r));
            }
        }

        /// <summary>
        /// The setter raises ListIsVisible as well, since that property reads this flag; assigning
        /// the current value raises nothing.
        /// </summary>
        public bool GridIsBusy
        {
            get { return mGridIsBusy; }
            set
            {
                if (value != mGridIsBusy)
                {
                    mGridIsBusy = value;
                    RaisePropertyChanged(nameof(GridIsBusy));
                    RaisePropertyChanged(nameof(ListIsVisible));
                }
            }
        }

		private bool mGridIsBusy;

		/// <summary>
		/// False while the grid is busy, and while Source is null or empty.
		/// </summary>
		public bool ListIsVisible { get { return Source != null && Source.Count > 0 && !GridIsBusy; } }
        public override bool IsEnabled { get { return true; } }
        
        /// <summary>
        /// In server mode the text is written under this grid's DSPFID in PageAdapter.DataFilter,
        /// and empty text removes the entry. The whole page then reloads. In local mode only this
        /// grid's Source is rebuilt.
        /// </summary>
        public async Task FilterFor(string text)
		{
			filterText = text;
			if (filterOnServer)
			{

				if (PageAdapter.DataFilter.ContainsKey(DataItem.DSPFID)) {
					if (String.IsNullOrEmpty(filterText)) {
						PageAdapter.DataFilter.Remove(DataItem.DSPFID);
					} else {
						PageAdapter.DataFilter[DataItem.DSPFID] = filterText;
					}
				} else if (!String.IsNullOrEmpty(filterText)){
					PageAdapter.DataFilter.Add(DataItem.DSPFID, filterText);
				}
				
                // Clearing Source and setting the busy flag before the await hides the list while
                // ReloadData runs; the flag is reset once the reload returns.
                Source = null;
                GridIsBusy = true;
                await PageAdapter.ReloadData();
                GridIsBusy = false;
			}
			else
            {
                SetSource(text);
            }
        }

		/// <summary>
		/// Applies the stored filter to the fresh records, then raises SelectedItem so bindings
		/// look up the current record's row in the new Source.
		/// </summary>
		public override async Task RaiseDataPropertiesChanged()
		{
            SetSource(filterText);
            RaisePropertyChanged("SelectedItem");
		}

        private List<GridItemDataContext> mSource;

        /// <summary>
        /// The setter compares by reference and also raises ListIsVisible and the "GrouppedSource"
        /// name.
        /// </summary>
        public List<GridItemDataContext> Source {
            get {
                return this.mSource;
            }
            set {
                if ((value != this.mSource)) {
                    this.mSource = value;
					RaisePropertyChanged(nameof(Source));
					RaisePropertyChanged(nameof(ListIsVisible));
                    RaisePropertyChanged("GrouppedSource");
                }
            }
        }

        /// <summary>
        /// Tests one field of one record. Edit, Enum, Set, Date, Time and DateShort fields are
        /// first turned into text by the GridColumnAdapter converter for that type. Other field
        /// types use the raw FieldValue text, and Picture fields never match. Both sides are
        /// trimmed and lowercased, so " Abc " contains "B".
        /// </summary>
        bool Match(string searchText, Record record, FieldDef fieldDef, Dataset dataset)
		{
			var fv = record.FieldValues.Find(x => x.Name == fieldDef.Name);

			IValueConverter converter = null;
			if (fieldDef != null)
			{
				switch (fieldDef.Type)
				{
					case FieldType.Edit:
                        converter = new GridColumnAdapter.RecordTextToBitStringCaptionConvertor(fieldDef);
						break;
					case FieldType.Enum:
						converter = new GridColumnAdapter.RecordTextToEnumValueConvertor(fieldDef);
						break;
					case FieldType.Set:
						converter = new GridColumnAdapter.RecordTextToSetValueConvertor(fieldDef);
						break;
					case FieldType.Picture:
						return false;
					// Date and DateShort share one converter class, given the format strings "g"
					// and "d".
					case FieldType.Date:
						converter = new GridColumnAdapter.RecordTextToDateTimeValueConvertor(fieldDef, "g");
						break;
					case FieldType.Time:
						converter = new GridColumnAdapter.RecordTextToTimeValueConvertor(fieldDef);
						break;
					case FieldType.DateShort:
						converter = new GridColumnAdapter.RecordTextToDateTimeValueConvertor(fieldDef, "d");
						break;
				}
			}

			// fv is null when the record has no value with the field's name. A null text counts as
			// empty, which contains the search text only when that text trims to empty.
			string text = fv?.Value;
			if (converter != null)
			{
				text = (string)converter.Convert(record, typeof(string), fieldDef.Name, null);
			}

			if (fieldDef.Type == FieldType.Enum)
			{
				CorePCL.Log.WriteLine($"Searching in field: {fieldDef.Label} with value: {text} for text: {searchText}");
			}

			if ((text ?? String.Empty).Trim().ToLower().Contains(searchText.Trim().ToLower()))
			{
				return true;
			}
            return false;

		}

        /// <summary>
        /// Selection state behind SelectedItem; BeginEdit clears it through SelectedItem.
        /// </summary>
        private Record currentRecord;

        public Record CurrentRecord
        {
            get
            {
                return currentRecord;
            }
            set
            {
                if (currentRecord != value)
                {
                    currentRecord = value;
                    RaisePropertyChanged(nameof(CurrentRecord));
                }
            }
        }


        /// <summary>
        /// The getter returns the row in Source whose Record equals CurrentRecord, or null when
        /// Source is null or has no such row. The setter keeps only the record, so an item from an
        /// older Source still selects the same record.
        /// </summary>
        public GridItemDataContext SelectedItem
        {
            get
            {
                if (mSource == null)
                    return null;
                else
                    return mSource.Find(s => s.Record == CurrentRecord);
            }
            set
            {
                Record r = value?.Record;
                if (r != CurrentRecord)
                {
                    CurrentRecord = r;
                    RaisePropertyChanged(nameof(SelectedItem));
                }
            }
        }

        /// <summary>
        /// Grids report false for current-record navigation whatever DSPFID is asked.
        /// </summary>
        public override bool AllowCurrentRecordNavigation(string DSPFID)
        {
            return false;
        }

        #region Inline editing
        /// <summary>
        /// Needs a dataset with a header where ReadOnly is 0 and Insert is exactly 1.
        /// </summary>
        public bool AllowInlineInsert
        {
            get
            {
                Dataset dataset = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID);
                return dataset != null && dataset.Header != null && dataset.Header.ReadOnly == 0 && dataset.Header.Insert == 1;
            }
        }

        public Command InsertCommand
        {
            get
            {
                return new Command(async (o) => await DoInsert());
            }
        }

        /// <summary>
        /// First clones the form down to this dataset for an inline insert. When online, and the
        /// page needs data processing on insert, ProcessData runs inside a long-operation
        /// indicator. The inline editor then opens with its insert flag set to true.
        /// </summary>
        public async Task DoInsert()
        {
            Form form = FormHelper.CloneFormOnlyForInlineInsert(PageAdapter.Form, PageAdapter.CurrencyManager, DataItem.DSPFID);

            if (!PageAdapter.MainNavigationPage.NavigationContext.OfflineMode && PageAdapter.NeedsProcessDataOnInsert){
                PageAdapter.MainNavigationPage.BeginLongOperation(PageAdapter.OperationProgress, Localization.GetText("LoadingPreparation"));
                await PageAdapter.ProcessData(form, Localization.GetText("LoadingPreparation"));
                PageAdapter.MainNavigationPage.EndLongOperation(PageAdapter.OperationProgress);
            }
            await PageAdapter.MainNavigationPage.ShowInlineEdit(PageAdapter, form, DataItem, true);
        }

        /// <summary>
        /// Works like DoInsert, but the cloned form is built around record r and the editor opens
        /// with the insert flag false, without the processing step.
        /// </summary>
        public async Task DoEdit(Record r)
        {
            await PageAdapter.MainNavigationPage.ShowInlineEdit(PageAdapter, FormHelper.CloneFormOnlyForInlineEdit(PageAdapter.Form, PageAdapter.CurrencyManager, DataItem.DSPFID, r), DataItem, false);
        }

        /// <summary>
        /// If a function is enabled for r, opens that function's form page with the record's master
        /// id, or returns at once when the page is in edit mode. Otherwise falls back to an inline
        /// edit of r.
        /// </summary>
        public async Task DoShowDetail(Record r)
        {
            Function function = GetShowDetailFunction(r);
            if (function != null) {

                if (PageAdapter.EditMode) return;
                String masterId = function.GetRecordMasterId(r);
                await PageAdapter.MainNavigationPage.ShowFormPage(PageAdapter, function.PFPFID, masterId);
            }
            else
            {
                await DoEdit(r);
            }
        }

        public bool IsFunctionEnabled(Function f, Record r)
        {
            return f.IsFunctionEnabledForRecord(r);
        }

        /// <summary>
        /// Returns the first function, in form order, that is bound to this grid's DSPFID and
        /// enabled for r, or null when there is none.
        /// </summary>
        public Function GetShowDetailFunction(Record r)
        {
            List<Function> functions = PageAdapter.Form.Functions.FindAll(f=> f.DSPFID == DataItem.DSPFID);
            if (functions != null)
            {
                return functions.Find(x => IsFunctionEnabled(x, r));
            } else {
                return null;
            }
        }

        /// <summary>
        /// The page's default grid action for CurrentRecord runs first. Only when it returns false
        /// does the selected row open its detail or edit view.
        /// </summary>
        public async Task HandleSelectedItem(string DSPFID)
        {
            if (! (await PageAdapter.ExecuteGridDefaultAction(DataItem.DSPFID, CurrentRecord)))
            {
				await SelectedItem.GridItemSelected();
            }
        }

        #endregion

        /// <summary>
        /// Uses the dataset's RecordCount, not the loaded records, so a server-filtered grid keeps
        /// the bar whenever the dataset reports more than one record.
        /// </summary>
        public bool SearchBarVisible
        {
            get
            {
                Dataset dataset = PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID);
                return dataset != null && dataset.RecordCount > 1;
            }
        }
		public override bool IsVisible => true;

		public override bool IsRequired => false;

        /// <summary>
        /// Editing depends on the header's SaveMode being 1 for this grid's dataset.
        /// </summary>
        public override bool AllowEdit(string DSPFID)
        {
            return PageAdapter.CurrencyManager.GetCurrentDataset(DataItem.DSPFID).Header.SaveMode == 1;

        }

        /// <summary>
        /// The selection is cleared after the base edit setup finishes, so no row stays selected in
        /// edit mode.
        /// </summary>
        public override async Task BeginEdit()
        {                        
            await base.BeginEdit();
            SelectedItem = null;
        }
    }

    /// <summary>
    /// Bindable state for one row: its record, plus flags for clone, edit and delete actions taken
    /// from the dataset header and from the record's own Update and Delete values.
    /// </summary>
    public class GridItemDataContext: BindableObject
    {

        private GridDataContext gridDataContext;


        public Record Record { get; private set; }

        /// <summary>
        /// Opacity starts at 1. UpdateOpacity is started without being awaited, so a later change
        /// to 0.1 can arrive after the row is shown.
        /// </summary>
        public GridItemDataContext(GridDataContext gridDataContext, Record record)
        {
            this.Record = record;
            this.gridDataContext = gridDataContext;
            this.Opacity = 1;
            UpdateOpacity();
        }

        /// <summary>
        /// Cloning follows the grid's insert permission and needs a record.
        /// </summary>
        public bool AllowInlineClone
        {
            get
            {
                return gridDataContext.AllowInlineInsert && this.Record != null;
            }
        }

        /// <summary>
        /// Needs header ReadOnly 0 and record Update 1; a missing dataset or header gives false.
        /// </summary>
        public bool AllowInlineEdit
        {
            get
            {
                Dataset dataset = gridDataContext.PageAdapter.CurrencyManager.GetCurrentDataset(gridDataContext.DataItem.DSPFID);
                return dataset != null && dataset.Header != null && dataset.Header.ReadOnly == 0 && Record != null && Record.Update == 1;
            }
        }

        public bool AllowDelete
        {
            get
            {
                Dataset dataset = gridDataContext.PageAdapter.CurrencyManager.GetCurrentDataset(gridDataContext.DataItem.DSPFID);
                return dataset != null && dataset.Header.ReadOnly == 0 && Record != null && Record.Delete == 1;
            }
        }

        /// <summary>
        /// True when any one of delete, inline edit or inline clone is allowed.
        /// </summary>
        public bool ActionsVisible
        {
            get
            {
                return this.AllowDelete
                    || this.AllowInlineEdit
                    || this.AllowInlineClone
                ;
            }
        }

        public async Task GridItemSelected()
        {
            await gridDataContext.DoShowDetail(this.Record);
        }

        float opacity;
        /// <summary>
        /// The setter raises a change on every assignment, even when the value is the same.
        /// </summary>
        public float Opacity
        {
            get
            {
                return opacity;
            }
            set
            {
                opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        }

        /// <summary>
        /// Acts only in offline mode. A row is dimmed to 0.1 when its detail function's form data
        /// for the row's master id is not in the session form cache. Online, or with no detail
        /// function, opacity stays 1.
        /// </summary>
        async Task UpdateOpacity()
        {
            if (gridDataContext.PageAdapter.MainNavigationPage.NavigationContext.OfflineMode) {
                var f = gridDataContext.GetShowDetailFunction(Record);
                if (f != null) {
                    var masterId = f.GetRecordMasterId(Record);
                    var sessionCached = await ((App)Application.Current).QISession.FormCache.HasFormData(f.PFPFID, masterId);
                    Opacity = sessionCached ? 1 : 0.1f;
                }
            }
        }
    }
}
