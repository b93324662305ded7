/*
 * Shows a form serialized to text on a debug page and shares that text, with the form caption as
 * its title, through the share service registered in the service locator.
 */
using CorePCL;
using Xamarin.Forms;
using FENDANIA.DataModel;

namespace FENDANIA
{
    public class DebugPageDataContext : Core.PCL.DataContext
    {
        public DebugPageDataContext(Form form)
        {
            Form = form;
            Text = FormHelper.Serialize(form);
        }

        public Form Form { get; private set; }

        private string mText;
        public string Text
        {
            get
            {
                return mText;
            }
            set
            {
                // Raises the change notification only when the value actually differs.
                if (value != mText)
                {
                    mText = value;
                    OnPropertyChanged("Text");
                }
            }
        }

        public Command ShareCommand
        {
            get
            {
                return new Command(() =>
                {
                    var shareService = ServiceLocator.Instance.GetService<IShareService>();
                    shareService.ShareText(Form.Caption, this.Text);
                });
            }
        }
    }
}
