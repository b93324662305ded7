// Stand-in for Xamarin.Forms: commands, bindable objects, colours, image and web sources, the application
// and its pages with their navigation stacks. A person's answer to an alert or action sheet comes from Page.Answer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Command : ICommand
    {
        private readonly Func<object, Task> execute;

        public Command(Action execute) : this(o => { execute(); return Task.CompletedTask; })
        {
        }

        public Command(Action<object> execute) : this(o => { execute(o); return Task.CompletedTask; })
        {
        }

        /// <summary>
        /// Xamarin.Forms has no such overload, so there an async lambda becomes an Action whose
        /// task is dropped. Here the lambda binds to this overload, and ExecuteAsync can await it.
        /// </summary>
        public Command(Func<Task> execute) : this(o => execute())
        {
        }

        public Command(Func<object, Task> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        /// <summary>
        /// Always returns true, and CanExecuteChanged handlers are dropped, unlike Xamarin.Forms,
        /// whose Command can take a canExecute check and raise that event.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => ExecuteAsync(parameter);

        public Task ExecuteAsync(object parameter) => execute(parameter);
    }

    public class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is a plain property here: setting it raises no PropertyChanged, and children don't
        /// inherit it as they do in Xamarin.Forms.
        /// </summary>
        public object BindingContext { get; set; }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public struct Color
    {
        public static readonly Color Default = new Color(-1, -1, -1, -1);

        public Color(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public static Color FromHex(string hex)
        {
            var digits = hex?.Trim().TrimStart('#') ?? "";
            if (digits.Length == 3)
            {
                digits = string.Concat(digits[0], digits[0], digits[1], digits[1], digits[2], digits[2]);
            }
            if (digits.Length == 6)
            {
                digits = "FF" + digits;
            }
            if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            {
                return Default;
            }
            return new Color((argb >> 16 & 0xFF) / 255.0, (argb >> 8 & 0xFF) / 255.0, (argb & 0xFF) / 255.0, (argb >> 24) / 255.0);
        }
    }

    public abstract class ImageSource
    {
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = stream };
    }

    public class StreamImageSource : ImageSource
    {
        public Func<Stream> Stream { get; set; }
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class WebViewSource
    {
    }

    public class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; }
    }

    public class Application : BindableObject
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public Page MainPage { get; set; }

        protected virtual void OnStart()
        {
        }

        public void SendStart() => OnStart();
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task<Page> PopAsync();
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
    }

    public class NavigableElement : BindableObject
    {
        public INavigation Navigation { get; internal set; }
    }

    public class Page : NavigableElement
    {
        public static Func<string, string[], string> Answer { get; set; }

        public string Title { get; set; }

        public event EventHandler Disappearing;

        protected internal virtual void OnAppearing()
        {
        }

        protected internal virtual void OnDisappearing() => Disappearing?.Invoke(this, EventArgs.Empty);

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            // The destruction button is not passed to Answer, so it can never be chosen here,
            // unlike in Xamarin.Forms.
            return Task.FromResult(Answer?.Invoke(title, buttons) ?? cancel);
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            Answer?.Invoke(message, new[] { cancel });
            return Task.CompletedTask;
        }
    }

    public class ContentPage : Page
    {
    }

    public class NavigationPage : Page, INavigation
    {
        private readonly List<Page> stack = new List<Page>();
        private readonly List<Page> modalStack = new List<Page>();

        public NavigationPage(Page root)
        {
            Navigation = this;
            PushAsync(root);
        }

        public Page CurrentPage => stack[stack.Count - 1];

        public IReadOnlyList<Page> NavigationStack => stack;

        public IReadOnlyList<Page> ModalStack => modalStack;

        public Task PushAsync(Page page) => Push(stack, page);

        public Task<Page> PopAsync() => Pop(stack);

        public Task PushModalAsync(Page page) => Push(modalStack, page);

        public Task<Page> PopModalAsync() => Pop(modalStack);

        private Task Push(List<Page> pages, Page page)
        {
            page.Navigation = this;
            pages.Add(page);
            page.OnAppearing();
            return Task.CompletedTask;
        }

        private Task<Page> Pop(List<Page> pages)
        {
            var page = pages[pages.Count - 1];
            pages.RemoveAt(pages.Count - 1);
            page.OnDisappearing();
            return Task.FromResult(page);
        }
    }
}
