/*
 * Lets a form field hold one attachment, picked from the gallery, the camera, video sources or the
 * file system. The attachment command builds the list of sources the device supports. It runs that
 * list straight away or shows it as an action sheet. Each source stores the picked content through
 * the session's attachment manager and puts the returned id into the field's Text. When editing
 * ends on a field whose action marks it as online, that id is uploaded, and it is deleted through
 * the same manager once the upload reports success.
 */
using FENDANIA.DataModel;
using FENDANIA.Utils;
using Plugin.FilePicker;
using Plugin.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using CorePCL;

namespace FENDANIA
{
    public class AttachmentDataContext : FieldViewDataContext<DataModel.Edit>
    {
        public AttachmentDataContext(FormPageAdapter pageAdapter, DataModel.Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        /// <summary>
        /// Runs the base end-of-edit first, then handles online attachment fields. An empty Text
        /// skips the upload, so nothing is sent for a field with no attachment.
        /// </summary>
        public override async Task EndEdit()
        {
            await base.EndEdit();
            if (this.DataItem.Action == "QIMobile.Attachment.Online" && !string.IsNullOrEmpty(Text))
            {
                // The progress indicator shows the attachment id as its message and is closed
                // after the upload and delete calls.
                this.PageAdapter.MainNavigationPage.BeginLongOperation(PageAdapter.OperationProgress, Text);
                // Save changes
                var status = await PageAdapter.FormProvider.QISession.AttachmentManager.UploadAttachment(Text);
                // DeleteAttachment is called only when UploadAttachment returns true, so a failed
                // upload keeps the attachment under the same id.
                if (status)
                {
                    await PageAdapter.FormProvider.QISession.AttachmentManager.DeleteAttachment(Text);
                }
                this.PageAdapter.MainNavigationPage.EndLongOperation(PageAdapter.OperationProgress);
            }
        }

        public Command AttachmentCommand
        {
            get
            {
                // A new Command is built on every read of the property. Each run rebuilds the
                // source list, so support checks are made again each time.
                return new Command(async (p) =>
                {
                    var actionAdapters = BuildAddAttachmentActionSheet();
                    // The file picker and the cancel entry are always added, so the list is never
                    // shorter than two.
                    if (actionAdapters.Count == 1) return;
                    // With exactly two entries, the file picker is the only real choice. It runs
                    // directly, without showing a sheet that has a single option.
                    if (actionAdapters.Count == 2)
                    {
                        actionAdapters.Find((i) => i.IsCancel == false).Execute();
                        return;
                    }

                    // The cancel entry's caption goes to the sheet's cancel button. The other
                    // captions become the buttons, and no destructive button is used.
                    string actionResult = await PageAdapter.MainNavigationPage.DisplayActionSheet(this.Localization.GetText("AddAttachmentButton"), actionAdapters.Find((a) => a.IsCancel).Caption, null, actionAdapters.FindAll((i) => i.IsCancel == false).ConvertAll(i => i.Caption).ToArray());
                    // An empty or null result means the sheet was dismissed without a choice.
                    // Entries are matched by caption, so with duplicate captions the first match
                    // runs.
                    if (!string.IsNullOrEmpty(actionResult))
                    {
                        actionAdapters.Find((i) => i.Caption == actionResult).Execute();
                    }
                });
            }
        }

        public string[] Files
        {
            get
            {
                if (Text != null)
                {
                    return Text.Split(';');
                }
                else
                {
                    return new string[0];
                }
            }
        }

        /// <summary>
        /// Builds the entries in a fixed order: gallery photo, camera photo, gallery video, camera
        /// video, file, cancel. Each media entry is added only if the media plugin reports support
        /// for it. The file and cancel entries are always added.
        /// </summary>
        private List<ActionAdapter> BuildAddAttachmentActionSheet()
        {
            List<ActionAdapter> actionAdapters = new List<ActionAdapter>();

            if (CrossMedia.Current.IsPickPhotoSupported)
            {
                actionAdapters.Add(new ActionAdapter(Localization.GetText("PickImageGallery"), execute: async () =>
                {
                    var file = await CrossMedia.Current.PickPhotoAsync();
                    if (file == null) return;
                    // Photos go through the rotated-stream helper, while the video and file
                    // sources use the plain stream. Each is stored under a new GUID name with the
                    // picked path's extension.
                    var fileId = await ((App)App.Current).QISession.AttachmentManager.AddAttachment(file.GetStreamWithImageRotatedForExternalStorage(), Guid.NewGuid().ToString(), Path.GetExtension(file.Path));
                    file.Dispose();
                    // SetFile replaces Text with the single new id, so picking again replaces the
                    // previous attachment rather than adding to it.
                    SetFile(fileId);
                }));
            }

            if (CrossMedia.Current.IsTakePhotoSupported)
            {
                actionAdapters.Add(new ActionAdapter(Localization.GetText("PickImageCamera"), execute: async () =>
                {
                    // Camera permission is checked first and requested only if it is not already
                    // granted. If it is still not granted after the request, the capture is
                    // abandoned without a message.
                    var permissionStatus = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>();
                    if (permissionStatus != PermissionStatus.Granted)
                    {
                        permissionStatus = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
                    }
                    if (permissionStatus != PermissionStatus.Granted)
                    {
                        return;
                    }

                    var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                    {
                        Directory = "QIMobile",
                        Name = "photo.jpg",
                        MaxWidthHeight = 2048,
                    });
                    if (file == null) return;
                    var fileId = await ((App)App.Current).QISession.AttachmentManager.AddAttachment(file.GetStreamWithImageRotatedForExternalStorage(), Guid.NewGuid().ToString(), Path.GetExtension(file.Path));
                    file.Dispose();
                    SetFile(fileId);
                }));
            }

            if (CrossMedia.Current.IsPickVideoSupported)
            {
                actionAdapters.Add(new ActionAdapter(Localization.GetText("PickVideoGallery"), execute: async () =>
                {
                    var file = await CrossMedia.Current.PickVideoAsync();
                    if (file == null) return;
                    var fileId = await ((App)App.Current).QISession.AttachmentManager.AddAttachment(file.GetStream(), Guid.NewGuid().ToString(), Path.GetExtension(file.Path));
                    file.Dispose();
                    SetFile(fileId);
                }));
            }

            if (CrossMedia.Current.IsTakeVideoSupported)
            {
                actionAdapters.Add(new ActionAdapter(Localization.GetText("PickVideoCamera"), execute: async () =>
                {

                    var permissionStatus = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.Camera>();
                    if (permissionStatus != PermissionStatus.Granted)
                    {
                        permissionStatus = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.Camera>();
                    }
                    if (permissionStatus != PermissionStatus.Granted)
                    {
                        return;
                    }

                    var file = await CrossMedia.Current.TakeVideoAsync(new Plugin.Media.Abstractions.StoreVideoOptions
                    {
                    });
                    if (file == null) return;
                    var fileId = await ((App)App.Current).QISession.AttachmentManager.AddAttachment(file.GetStream(), Guid.NewGuid().ToString(), Path.GetExtension(file.Path));
                    file.Dispose();
                    SetFile(fileId);
                }));
            }

            actionAdapters.Add(new ActionAdapter(Localization.GetText("PickFile"), execute: async () =>
            {
                // Only the file-picker path catches exceptions. It logs them and shows the
                // exception message in an alert titled with the app name.
                try
                {
                    var file = await CrossFilePicker.Current.PickFile();
                    if (file == null) return; // User cancelled
                    var fileId = await ((App)App.Current).QISession.AttachmentManager.AddAttachment(file.GetStream(), Guid.NewGuid().ToString(), Path.GetExtension(file.FilePath));
                    file.Dispose();
                    SetFile(fileId);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(ex.ToString());
                    await PageAdapter.MainNavigationPage.DisplayAlert(Localization.GetText("AppName"), ex.Message, this.Localization.GetText("CancelButton"));
                }
            }));

            // The cancel entry does nothing. It exists so the sheet has a cancel caption to show,
            // and so the count check can find it.
            actionAdapters.Add(new ActionAdapter(Localization.GetText("CancelButton"), execute: () =>
            {

            }, isCancel: true));

            return actionAdapters;
        }

        private void SetFile(string file)
        {
            this.Text = file;
        }
    }
}
