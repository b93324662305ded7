/*
 * Connects one Form to the navigation page and its bindable data contexts. The constructor creates
 * the CurrencyManager and then one context per layout item, chosen by item class and Action. The
 * adapter runs the edit cycle, in which contexts are notified around the save, and reloads or
 * processes data through FormProvider. It also turns functions into navigation to other forms with
 * a master id from the current record.
 */
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace FENDANIA
{
    public class FormPageAdapter
    {
        public FormPageAdapter(MainNavigationPage mainNavigationPage, Form form, string masterId, bool editMode = false)
        {
            MainNavigationPage = mainNavigationPage;
            Form = form;
            MasterId = masterId;
            EditMode = editMode;
            CurrencyManager = new CurrencyManager(this);
            // The default save resolves FormProvider when called; SaveForm is settable so a caller
            // can substitute another save.
            SaveForm = () => FormProvider.SaveForm(Form, MasterId);
            // Runs after CurrencyManager exists because contexts read it; the list keeps the order
            // of Form.Items.
            DataContexts = form.Items.ConvertAll(CreateDataContext);
        }

        public Page Page { get; set; }

        public Form Form { get; }

        public string MasterId { get; }

        public CurrencyManager CurrencyManager { get; }

        public MainNavigationPage MainNavigationPage { get; }

        public FormProvider FormProvider => MainNavigationPage.FormProvider;

        public Configuration Configuration => FormProvider.QISession.Configuration;

        public OperationProgress OperationProgress { get; } = new OperationProgress();

        public List<IViewDataContext> DataContexts { get; }

        public Func<Task> SaveForm { get; set; }

        public bool EditMode { get; private set; }

        /// <summary>
        /// Passed to LoadForm on every reload; this class never fills it.
        /// </summary>
        public Dictionary<string, string> DataFilter { get; } = new Dictionary<string, string>();

        public bool NeedsProcessDataOnInsert => Form.ProcessDataOnInsert;

        public string Title => Form.Caption;

        public string Subtitle => MasterId;

        /// <summary>
        /// Buttons, grids, images and memos are matched by class, and a memo with the HTMLText
        /// action gets the HTML context. Any other item must be an Edit, or the cast throws
        /// InvalidCastException. Edits are then chosen by Action, and an unknown or null action
        /// gives a plain field context.
        /// </summary>
        private IViewDataContext CreateDataContext(ContainerItem item)
        {
            switch (item)
            {
                case DataModel.Button button:
                    return new ButtonDataContext(this, button);
                case Grid grid:
                    return new GridDataContext(this, grid);
                case DataModel.Image image:
                    return new ImageDataContext(this, image);
                case Memo memo:
                    return memo.Action == "QIMobile.HTMLText" ? new HTMLTextDataContext(this, memo) : (IViewDataContext)new MemoDataContext(this, memo);
            }
            var edit = (Edit)item;
            switch (item.Action)
            {
                case "QIMobile.Barcode":
                    return new BarcodeDataContext(this, edit);
                case "QIMobile.Bit":
                    return new BitDataContext(this, edit);
                case "QIMobile.CurrentLocalTime":
                    return new CurrentLocalTimeDataContext(this, edit);
                case "QIMobile.DatePicker":
                    return new DatePickerDataContext(this, edit);
                case "QIMobile.DateTimePicker":
                    return new DateTimePickerDataContext(this, edit);
                case "QIMobile.DownloadFile":
                    return new DownloadFileDataContext(this, edit);
                case "QIMobile.Attachment":
                case "QIMobile.Attachment.Online":
                    return new AttachmentDataContext(this, edit);
                case "QIMobile.ICal":
                    return new ICalDataContext(this, edit);
                case "QIMobile.MBWBlue":
                    return new MBWBlueDataContext(this, edit);
                case "QIMobile.Picker":
                    return new PickerDataContext(this, edit);
                default:
                    return new FieldViewDataContext<Edit>(this, edit);
            }
        }

        /// <summary>
        /// Shows the scanner modally and waits for its first outcome: the scanned text, or null if
        /// the page disappears. TrySetResult ignores whichever outcome comes second. The modal is
        /// popped only if it is still on the stack.
        /// </summary>
        public static async Task<string> ScanBarcode(Page page)
        {
            var scanned = new TaskCompletionSource<string>();
            var scannerPage = new ZXingScannerPage();
            scannerPage.OnScanResult += (result) => scanned.TrySetResult(result.Text);
            scannerPage.Disappearing += (s, e) => scanned.TrySetResult(null);
            await page.Navigation.PushModalAsync(scannerPage);
            var text = await scanned.Task;
            if (page.Navigation.ModalStack.Contains(scannerPage))
            {
                await page.Navigation.PopModalAsync();
            }
            return text;
        }

        public async Task ExecuteFunction(string PFPFID, string caption)
        {
            // PFPFID must name a function of this form, because a null function is dereferenced
            // just below.
            var function = Form.Functions.Find(f => f.PFPFID == PFPFID);
            var record = CurrencyManager.GetCurrentRecord(function.DSPFID);
            // The master id is the current record's value in the function's MasterIdField; with no
            // current record it is null.
            await MainNavigationPage.ShowFormPage(this, PFPFID, record == null ? null : function.GetRecordMasterId(record));
        }

        /// <summary>
        /// Finds the grid for DSPFID and the function its Action names. If either is missing or the
        /// record is null, it returns false and does nothing. Otherwise it makes the record
        /// current, opens the function's form and returns true.
        /// </summary>
        public async Task<bool> ExecuteGridDefaultAction(string DSPFID, Record record)
        {
            var grid = Form.Items.Find(i => i is Grid && i.DSPFID == DSPFID);
            var function = Form.Functions.Find(f => !string.IsNullOrEmpty(grid?.Action) && f.PFPFID == grid.Action);
            if (function == null || record == null)
            {
                return false;
            }
            CurrencyManager.SetCurrentRecord(DSPFID, record);
            await ExecuteFunction(function.PFPFID, grid.Caption);
            return true;
        }

        public async Task ReloadData()
        {
            // Only the DataModule is replaced, so items and functions stay; current-record choices
            // tied to the old datasets lapse and fall back to first records.
            Form.DataModule = (await FormProvider.LoadForm(Form.PFID, MasterId, DataFilter)).DataModule;
            await RaiseDataPropertiesChanged();
        }

        /// <summary>
        /// The server result replaces the DataModule of the given form, and no change notification
        /// is raised here.
        /// </summary>
        public async Task ProcessData(Form form, string message)
        {
            OperationProgress.SetMessage(message);
            form.DataModule = (await FormProvider.ProcessForm(form)).DataModule;
        }

        public async Task BeginEdit()
        {
            // Set before the contexts run, so their IsEnabled reads true when they re-raise it.
            EditMode = true;
            foreach (var dataContext in DataContexts)
            {
                await dataContext.BeginEdit();
            }
        }

        /// <summary>
        /// Every EndingEdit runs while still in edit mode, then the save, then edit mode ends
        /// before EndEdit. If SaveForm throws, EditMode stays true and EndEdit is not called.
        /// </summary>
        public async Task EndEdit()
        {
            foreach (var dataContext in DataContexts)
            {
                await dataContext.EndingEdit();
            }
            await SaveForm();
            EditMode = false;
            foreach (var dataContext in DataContexts)
            {
                await dataContext.EndEdit();
            }
        }

        public async Task RaiseDataPropertiesChanged()
        {
            foreach (var dataContext in DataContexts)
            {
                await dataContext.RaiseDataPropertiesChanged();
            }
        }
    }
}
