// Stand-in for Syncfusion.SfImageEditor.XForms: the editor holds an image; Save, the person's tap, raises
// ImageSaving with the image's bytes.
using System;
using System.IO;
using Xamarin.Forms;

namespace Syncfusion.SfImageEditor.XForms
{
    public class ImageSavingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }

        public Stream Stream { get; set; }
    }

    public class SfImageEditor
    {
        public ImageSource Source { get; set; }

        public event EventHandler<ImageSavingEventArgs> ImageSaving;

        public void Save()
        {
            var image = new MemoryStream();
            using (var source = ((StreamImageSource)Source).Stream())
            {
                source.CopyTo(image);
            }
            image.Position = 0;
            ImageSaving?.Invoke(this, new ImageSavingEventArgs { Stream = image });
        }
    }
}
