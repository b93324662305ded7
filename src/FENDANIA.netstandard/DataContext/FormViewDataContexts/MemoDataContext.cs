/*
 * Memo field view whose extra command copies the field text to the clipboard through the
 * registered clipboard service.
 */
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class MemoDataContext : FieldViewDataContext<Memo>
    {

		public MemoDataContext(FormPageAdapter pageAdapter, Memo dataItem) : base(pageAdapter, dataItem) { }

		#region Commands
		public Command CopyCommand
        {
            get
            {
                return new Command(()=> CorePCL.ServiceLocator.Instance.GetService<CorePCL.IClipboard>().CopyToClipboard(this.Text));
            }
        }
		#endregion
	}
}
