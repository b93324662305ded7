/*
 * Content pages that use a data object as their binding context. FormPage binds to its
 * FormPageAdapter, registers itself on it and exposes edit, save and debug commands. The other
 * pages show a form's debug data, a connection's details or an image editor.
 */
using FENDANIA.DataModel;
using Syncfusion.SfImageEditor.XForms;
using Xamarin.Forms;

namespace FENDANIA
{
    public class FormPage : ContentPage
    {
        public FormPage(FormPageAdapter pageAdapter)
        {
            PageAdapter = pageAdapter;
            pageAdapter.Page = this;
            Title = pageAdapter.Title;
            BindingContext = pageAdapter;
        }

        public FormPageAdapter PageAdapter { get; }

        public Command EditCommand
        {
            get
            {
                // A new Command is built on each read, so two reads of the property give two
                // different command objects.
                return new Command(async () => await PageAdapter.BeginEdit());
            }
        }

        public Command SaveCommand
        {
            get
            {
                return new Command(async () => await PageAdapter.EndEdit());
            }
        }

        public Command DebugCommand
        {
            get
            {
                return new Command(async () => await Navigation.PushAsync(new DebugPage(PageAdapter.Form)));
            }
        }
    }

    public class DebugPage : ContentPage
    {
        public DebugPage(Form form)
        {
            Title = form.Caption;
            BindingContext = new DebugPageDataContext(form);
        }
    }

    public class ConnectionDetailPage : ContentPage
    {
        public ConnectionDetailPage(Connection connection)
        {
            Title = connection.Name;
            BindingContext = new ConnectionDetailDataContext(this, connection);
        }
    }

    public class ImageEditorPage : ContentPage
    {
        public ImageEditorPage(string title)
        {
            Title = title;
        }

        public SfImageEditor Editor { get; } = new SfImageEditor();
    }
}
