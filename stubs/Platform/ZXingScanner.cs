// Stand-in for ZXing.Net.Mobile.Forms: the scanner page reads the text that ZXingScannerPage.Answer gives when
// it appears; with no text the person goes back and the page is popped.
using System;
using Xamarin.Forms;

namespace ZXing
{
    public class Result
    {
        public string Text { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        public static Func<string> Answer { get; set; }

        public event ScanResultDelegate OnScanResult;

        protected internal override void OnAppearing()
        {
            var text = Answer?.Invoke();
            if (text == null)
            {
                Navigation.PopModalAsync();
            }
            else
            {
                OnScanResult?.Invoke(new Result { Text = text });
            }
        }
    }
}
