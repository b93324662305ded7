/*
 * The base for data contexts, giving them Xamarin.Forms bindable change notification.
 */
using Xamarin.Forms;

namespace Core.PCL
{
    public abstract class DataContext : BindableObject
    {
    }
}
