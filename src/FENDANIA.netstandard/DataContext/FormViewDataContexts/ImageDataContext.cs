/*
 * Edits an image field whose text holds the picture as Base64. ImageData decodes and encodes that
 * text, and ImageSource wraps the bytes for display. The camera and gallery commands either ask
 * for a size through an action sheet or use a size chosen from the field's Action, then store the
 * rotated photo bytes through ImageData. Share, delete and edit all work on the same bytes, and
 * the editor page returns its saved stream through ImageData before closing. BeginEdit also
 * initializes the media plugin.
 */
using Plugin.Media.Abstractions;
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Media;
using System.IO;
using Xamarin.Forms;
using CorePCL;
using Xamarin.Essentials;
using Syncfusion.SfImageEditor.XForms;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class ImageDataContext : FieldViewDataContext<FENDANIA.DataModel.Image>
    {
        public ImageDataContext(FormPageAdapter pageAdapter, FENDANIA.DataModel.Image dataItem) : base(pageAdapter, dataItem) { }

		public override async Task BeginEdit()
		{
			await base.BeginEdit();
			await CrossMedia.Current.Initialize();
		}

		/// <summary>
		/// Needs the field to be enabled and the device to have a camera that supports taking
		/// photos.
		/// </summary>
		public bool CameraAvailable { get { return Enabled && CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported; } }


		public override async Task RaiseDataPropertiesChanged()
		{
			await base.RaiseDataPropertiesChanged();

			RaisePropertyChanged(nameof(ImageSource));
			RaisePropertyChanged(nameof(ImageData));
			RaisePropertyChanged(nameof(CameraAvailable));
		}

        #region Get Image from source
        public ImageSource ImageSource
        {
            get
            {
                // ImageData is read once and the array captured, so each stream FromStream asks
                // for is a new MemoryStream over the same bytes; null text gives a null source.
                var data = this.ImageData;
                return data != null ? ImageSource.FromStream(() => new MemoryStream(data)) : null;
            }
        }

        /// <summary>
        /// The bytes are decoded from Text on every get. Setting null clears Text. The setter
        /// raises ImageSource itself, since the displayed image comes from these bytes.
        /// </summary>
        public byte[] ImageData
        {
            get
            {
                return this.Text != null ? Convert.FromBase64String(this.Text) : null;
            }
            set
            {
                if (value == null)
                    this.Text = null;
                else
                    this.Text = Convert.ToBase64String(value);
                this.RaisePropertyChanged(nameof(ImageSource));
            }
        }
        #endregion Get Image from source

        #region Pick image from camera
        /// <summary>
        /// Asks for a size first; cancelling the sheet leaves the image as it was.
        /// </summary>
        public Command PickImageFromCameraCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var size = await ShowPhotoSizeSheet();
                    if (size.HasValue)
                        await PickImageFromCamera(size.Value);
                });
            }
        }

        public Command PickOriginalImageFromCameraCommand
        {
            get
            {
                // Thumbnail fields (Action "QIMobile.Image.Thumbnail") take a small photo. Other
                // fields use MaxWidthHeight, which PickImageFromCamera sets to 2048.
                return new Command(async () => await PickImageFromCamera(this.DataItem.Action == "QIMobile.Image.Thumbnail" ? PhotoSize.Small : PhotoSize.MaxWidthHeight));
            }
        }

        /// <summary>
        /// Requests camera permission only when it is not already granted, and returns quietly if
        /// it is still refused. A cancelled capture returns null and also changes nothing.
        /// </summary>
        private async Task PickImageFromCamera(PhotoSize photoSize)
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.Camera>();
            }
            if (status != PermissionStatus.Granted)
            {
                return;
            }

            var result = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                Directory = "QIMobile",
                Name = "photo.jpg",
                PhotoSize = photoSize,
                MaxWidthHeight = 2048
            });

            if (result == null)
                return;

            // The rotated stream is read into ImageData before the media file is disposed.
            var fileStream = result.GetStreamWithImageRotatedForExternalStorage();
            ImageData = GetDataFromStream(fileStream);
            result.Dispose();
        }
        #endregion Pick image from camera

        #region Pick image from gallery
        public Command PickImageFromGalleryCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var size = await ShowPhotoSizeSheet();
                    if (size.HasValue)
                        await PickImageFromGallery(size.Value);
                });
            }
        }

        public Command PickOriginalImageFromGalleryCommand
        {
            get
            {
                // For a non-thumbnail field, a gallery pick keeps the full size, whereas the
                // camera path caps it by MaxWidthHeight.
                return new Command(async () => await PickImageFromGallery(this.DataItem.Action == "QIMobile.Image.Thumbnail" ? PhotoSize.Small : PhotoSize.Full));
            }
        }

        /// <summary>
        /// A cancelled pick returns null and leaves the image as it was.
        /// </summary>
        private async Task PickImageFromGallery(PhotoSize photoSize)
        {
            var picked = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
            {
                PhotoSize = photoSize
            });

            if (picked == null)
                return;
            
            var fileStream = picked.GetStreamWithImageRotatedForExternalStorage();
            ImageData = GetDataFromStream(fileStream);
            picked.Dispose();
        }

        /// <summary>
        /// Sizes are offered from original (Full) down to Small. The tapped caption is mapped back
        /// to its PhotoSize; Cancel, or a result matching no caption, gives null.
        /// </summary>
        async Task<PhotoSize?> ShowPhotoSizeSheet()
        {
            var options = new List<Tuple<string, PhotoSize>>
            {
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeOriginal"), PhotoSize.Full),
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeLarge"), PhotoSize.Large),
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeMedium"), PhotoSize.Medium),
                new Tuple<string, PhotoSize>(Localization.GetText("PhotoSizeSmall"), PhotoSize.Small),
            };
            var actionResult = await PageAdapter.MainNavigationPage.DisplayActionSheet(Localization.GetText("PhotoSizeActionButton"), "Cancel", null, options.Select(o => o.Item1).ToArray());
            return options.Find(x => x.Item1 == actionResult)?.Item2;
        }
        #endregion Pick image from gallery

        #region Share image
        public Command ShareImageCommand
        {
            get
            {
                return new Command(() =>
                {
                    ServiceLocator.Instance.GetService<IShareService>().ShareImageStream(new MemoryStream(this.ImageData), this.PageAdapter.Title, this.PageAdapter.Subtitle);
                });
            }
        }
        #endregion Share image

        #region Delete image
        public Command DeleteImageCommand
        {
            get
            {
                // Setting ImageData to null clears the field text and raises ImageSource.
                return new Command(() => this.ImageData = null);
            }
        }
        #endregion Delete image

        #region Edit image

        public Command EditImageCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Opens the image editor as a modal navigation page, titled like the current
                    // page and loaded with the current bytes.
                    var imageEditorPage = new ImageEditorPage
                    (
                        PageAdapter.Page.Title
                    )
                    {
                        Editor =
                        {
                            Source = ImageSource.FromStream(() => new MemoryStream(ImageData))
                        }
                    };

                    imageEditorPage.Editor.ImageSaving += async(s,e)=>
                    {
                        // Setting Cancel stops the editor from saving on its own. The edited
                        // stream is stored in ImageData instead, and then the modal page is
                        // closed.
                        e.Cancel = true;
                        ImageData = GetDataFromStream(e.Stream);
                        await PageAdapter.Page.Navigation.PopModalAsync();

                    };

                    var navPage = new QINavigationPage(imageEditorPage);

                    await PageAdapter.Page.Navigation.PushModalAsync(navPage);
                });
            }
        }
        #endregion

        /// <summary>
        /// Allocates a buffer of stream.Length bytes, logs that length, and reads into it from the
        /// stream's current position; the stream is not disposed here.
        /// </summary>
        public byte[] GetDataFromStream(Stream stream)
        {
            byte[] data = new byte[stream.Length];
            Log.WriteLine(stream.Length.ToString());
            stream.Read(data, 0, data.Length);
            return data;        
        }
    }
}
