/*
 * Fills a field from a scanned barcode. The page adapter's scanner returns the raw code,
 * GS1BarcodeTool.ConvertGS1Barcode turns it into the stored text, and the bound data properties
 * are then refreshed.
 */
using FENDANIA.DataModel;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace FENDANIA
{
    public class BarcodeDataContext : FieldViewDataContext<DataModel.ContainerItem>
    {
        public BarcodeDataContext(FormPageAdapter pageAdapter, DataModel.ContainerItem dataItem) : base(pageAdapter, dataItem)
        {
        }

        public Command BarcodeCommand
        {
            get
            {
                return new Command(async (a) =>
                {
                    this.Text = GS1BarcodeTool.ConvertGS1Barcode(await FormPageAdapter.ScanBarcode(PageAdapter.Page));
                    await RaiseDataPropertiesChanged();
                });
            }
        }
    }
}
