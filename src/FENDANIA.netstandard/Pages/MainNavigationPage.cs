/*
 * A navigation page that owns one FormProvider, built from the session and the page's own
 * NavigationContext. ShowFormPage loads a form and pushes a page only when a form comes back.
 * ShowInlineEdit pushes an editor page whose save step copies the edited record into the parent's
 * current dataset or record, saves the parent, pops the editor and then refreshes the parent.
 * BeginLongOperation and EndLongOperation only drive the given OperationProgress.
 */
using FENDANIA.DataModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{
    public class QINavigationPage : NavigationPage
    {
        public QINavigationPage(Page root) : base(root)
        {
        }
    }

    public class MainNavigationPage : QINavigationPage
    {
        public MainNavigationPage(Page root, QISession session) : base(root)
        {
            // The NavigationContext initializer has already run at this point, because
            // initializers run before the constructor body, so the provider receives the same
            // instance the page exposes.
            FormProvider = new FormProvider(session, NavigationContext);
        }

        public NavigationContext NavigationContext { get; } = new NavigationContext();

        public FormProvider FormProvider { get; }

        public void BeginLongOperation(OperationProgress operationProgress, string message)
        {
            operationProgress.Begin();
            operationProgress.SetMessage(message);
        }

        public void EndLongOperation(OperationProgress operationProgress)
        {
            operationProgress.End();
        }

        public async Task ShowFormPage(FormPageAdapter parent, string PFPFID, string masterId)
        {
            var form = await FormProvider.LoadForm(PFPFID, masterId, null);
            if (form != null)
            {
                await PushAsync(new FormPage(new FormPageAdapter(this, form, masterId)));
            }
        }

        public async Task ShowInlineEdit(FormPageAdapter parent, Form form, ContainerItem dataItem, bool isInsert)
        {
            var pageAdapter = new FormPageAdapter(this, form, parent.MasterId);
            pageAdapter.SaveForm = async () =>
            {
                var record = form.DataModule.Datasets[0].Records[0];
                var dataset = parent.CurrencyManager.GetCurrentDataset(dataItem.DSPFID);
                if (isInsert)
                {
                    dataset.Records.Add(record);
                    // RecordCount is raised by hand next to the Add so that the two stay in step.
                    dataset.RecordCount++;
                }
                else
                {
                    parent.CurrencyManager.GetCurrentRecord(dataItem.DSPFID).FieldValues = record.FieldValues;
                }
                await parent.SaveForm();
                // The parent is saved before the editor is popped, so if SaveForm throws, the
                // editor stays open and the parent is not refreshed.
                await PopAsync();
                await parent.RaiseDataPropertiesChanged();
            };
            await PushAsync(new FormPage(pageAdapter));
            await pageAdapter.BeginEdit();
        }
    }
}
