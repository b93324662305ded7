/*
 * Drives the whole App against the HTTP server of ServerFixture, the way a person would. Each test
 * opens a connection from the home page, takes data contexts off the form page on top of the
 * navigation stack, runs their commands and checks the page stack, the files the server wrote and
 * the fixture's recording devices. The static Answer hooks of Page and ZXingScannerPage stand for
 * the person's reply to dialogs and scans: a test sets one before the command that shows that
 * dialog. Several tests build on the start form "Orders" and its first button, which opens "Order
 * detail" for master id "1".
 */
using FENDANIA;
using FENDANIA.DataModel;
using Plugin.FilePicker;
using Plugin.Media;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using ZXing.Net.Mobile.Forms;

/// <summary>
/// xUnit shares one ServerFixture across all tests of this class but builds a new AppTests for each
/// test, so the constructor is where the per-test reset has to happen.
/// </summary>
public class AppTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture server;
    private readonly App app;

    public AppTests(ServerFixture server)
    {
        this.server = server;
        // The server's state outlives a single test, so it is reset here before a new App starts.
        server.Reset();
        // Both Answer hooks are static and would otherwise carry a previous test's reply into this
        // one.
        Page.Answer = null;
        ZXingScannerPage.Answer = null;
        app = new App();
        app.SendStart();
    }

    /// <summary>
    /// The cast fails as soon as the app's main page is something other than MainNavigationPage.
    /// </summary>
    private MainNavigationPage Main => (MainNavigationPage)app.MainPage;

    /// <summary>
    /// The home page is the root of the navigation stack, so it stays reachable after forms are
    /// pushed.
    /// </summary>
    private HomePage Home => (HomePage)Main.NavigationStack[0];

    /// <summary>
    /// Throws InvalidCastException when the page on top is not a form page, e.g. while a connection
    /// detail page is showing.
    /// </summary>
    private FormPage Top => (FormPage)Main.CurrentPage;

    /// <summary>
    /// Matches the exact type because OfType&lt;T&gt; alone would also return contexts of classes
    /// derived from T. First throws if the page has no such context.
    /// </summary>
    private static T Context<T>(FormPage page)
    {
        return page.PageAdapter.DataContexts.OfType<T>().First(d => d.GetType() == typeof(T));
    }

    private async Task<FormPage> OpenStart(Connection connection = null)
    {
        // Each call without a connection creates a new one pointing at the fixture's server; a
        // passed connection is reused, which lets a test change its URL between opens.
        await Home.OpenCommand.ExecuteAsync(connection ?? new Connection { Name = "test", Url = server.Url });
        return Top;
    }

    private async Task<FormPage> OpenDetail()
    {
        // Runs the command of the start form's first button and returns whichever form page that
        // pushed.
        await Context<ButtonDataContext>(await OpenStart()).Command.ExecuteAsync(null);
        return Top;
    }

    /// <summary>
    /// Writes a file the way a person's own file would exist and returns its path, to be handed
    /// back by a picker's Answer hook.
    /// </summary>
    private string PersonsFile(string name, string content)
    {
        var path = Path.Combine(ServerFixture.Root, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task ConnectionAddedFromAScannedUrlIsKept()
    {
        await Home.AddCommand.ExecuteAsync(null);
        var detail = (ConnectionDetailDataContext)Main.CurrentPage.BindingContext;
        // The scanner page reads Answer when it appears, so the hook must be set before the
        // command opens it.
        ZXingScannerPage.Answer = () => server.Url;
        await detail.BarcodeCommand.ExecuteAsync(null);
        // The connection's name is expected to be the host part of the scanned URL.
        Assert.Equal("127.0.0.1", detail.Name);
        // An empty modal stack shows the scanner page was closed after the scan.
        Assert.Empty(Main.ModalStack);
        await detail.AcceptCommand.ExecuteAsync(null);
        Assert.Same(Home, Main.CurrentPage);
        // A fresh App becomes Application.Current and loads the stored configuration, so this
        // checks that the accepted connection was persisted, not just held in memory.
        new App().SendStart();
        Assert.Equal(server.Url, ((App)Application.Current).QISession.Configuration.Connections.Single().Url);
    }

    [Fact]
    public async Task ConnectionOpensItsStartFormOnlineAndFromTheCacheOffline()
    {
        var connection = new Connection { Name = "test", Url = server.Url };
        var start = await OpenStart(connection);
        Assert.Equal("Orders", start.Title);
        Assert.False(Main.NavigationContext.OfflineMode);
        // A free port has no listener, so the next open fails to reach the server and should
        // switch to offline mode, serving the start form cached by the first open.
        connection.Url = "http://127.0.0.1:" + ServerFixture.FreePort() + "/";
        var offline = await OpenStart(connection);
        Assert.True(Main.NavigationContext.OfflineMode);
        Assert.NotSame(start, offline);
        // The cached start form still holds its 3 rows, and its button is drawn at 0.1 opacity
        // while offline.
        Assert.Equal(3, Context<GridDataContext>(offline).Source.Count);
        Assert.Equal(0.1f, Context<ButtonDataContext>(offline).Opacity);
    }

    [Fact]
    public async Task FunctionButtonShowsItsFunctionAndOpensItsForm()
    {
        var button = Context<ButtonDataContext>(await OpenStart());
        Assert.True(button.Enabled);
        Assert.True(button.IsVisible);
        Assert.Equal(1f, button.Opacity);
        // The function colour and image come from the start form's function definition.
        Assert.Equal(Color.FromHex("#3366CC"), button.FunctionColor);
        Assert.NotNull(button.ImageSource);
        await button.Command.ExecuteAsync(null);
        Assert.Equal("Order detail", Top.Title);
        Assert.Equal("1", Top.PageAdapter.MasterId);
    }

    [Fact]
    public async Task GridFiltersOnTheServerOpensRowsAndInsertsInline()
    {
        var start = await OpenStart();
        var grid = Context<GridDataContext>(start);
        Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, grid.Source.Select(i => i.Record["NAME"]));
        // The filter is sent to the server, which keeps rows whose field values contain the text
        // ignoring case; "eps" leaves only Epsilon.
        await grid.FilterFor("eps");
        Assert.Equal("Epsilon", grid.Source.Single().Record["NAME"]);
        grid.SelectedItem = grid.Source[0];
        await grid.HandleSelectedItem(null);
        // Epsilon's row has master id "5", so opening it shows the detail for "5".
        Assert.Equal("5", Top.PageAdapter.MasterId);
        await Main.PopAsync();
        await grid.FilterFor("");
        // An empty filter removes the dataset's entry from DataFilter rather than storing empty
        // text.
        Assert.Empty(start.PageAdapter.DataFilter);
        await grid.DoInsert();
        var inline = Top;
        Assert.True(inline.PageAdapter.EditMode);
        Context<FieldViewDataContext<Edit>>(inline).Text = "Omega";
        await inline.SaveCommand.ExecuteAsync(null);
        Assert.Same(start, Top);
        Assert.Equal("Omega", grid.Source.Last().Record["NAME"]);
        // The server names saved forms PFPFID, underscore, master id; the start form has no master
        // id, so the file is "start_.json".
        Assert.Contains("Omega", File.ReadAllText(Path.Combine(server.Data, "saved", "start_.json")));
    }

    [Fact]
    public async Task GridRowWithoutAFunctionIsEditedInline()
    {
        var start = await OpenStart();
        // With no functions left, selecting a row cannot open another form and should open an
        // inline editor instead.
        start.PageAdapter.Form.Functions.Clear();
        var grid = Context<GridDataContext>(start);
        await grid.Source[1].GridItemSelected();
        Context<FieldViewDataContext<Edit>>(Top).Text = "Bravo";
        await Top.SaveCommand.ExecuteAsync(null);
        Assert.Same(start, Top);
        Assert.Equal("Bravo", grid.Source[1].Record["NAME"]);
        // The count stays 3 because the edit replaced the second row instead of adding one.
        Assert.Equal(3, grid.Source.Count);
    }

    [Fact]
    public async Task GridDefaultActionMakesTheRowCurrentAndExecutesItsFunction()
    {
        var start = await OpenStart();
        var grid = Context<GridDataContext>(start);
        // Setting the grid's action to a function's PFPFID makes that function the default action
        // for a selected row.
        grid.DataItem.Action = "detail";
        grid.SelectedItem = grid.Source[2];
        await grid.HandleSelectedItem(null);
        // The selected row must become the current record of dataset "orders" before the function
        // runs, since the opened form's master id, "3", is read from it.
        Assert.Same(grid.Source[2].Record, start.PageAdapter.CurrencyManager.GetCurrentRecord("orders"));
        Assert.Equal("3", Top.PageAdapter.MasterId);
    }

    [Fact]
    public async Task BarcodeFieldTakesTheScannedGS1DataAsText()
    {
        var detail = await OpenDetail();
        await detail.EditCommand.ExecuteAsync(null);
        ZXingScannerPage.Answer = () => "]d201095011010209171719050810ABCD1234\u001d21XYZ";
        var barcode = Context<BarcodeDataContext>(detail);
        await barcode.BarcodeCommand.ExecuteAsync(null);
        Assert.Equal("(01)09501101020917(17)190508(10)ABCD1234(21)XYZ", barcode.Text);
        Assert.Empty(Main.ModalStack);
    }

    [Fact]
    public async Task BitFieldIsASwitch()
    {
        var bit = Context<BitDataContext>(await OpenDetail());
        var converter = new BitDataContext.BitValueConverter();
        // The converter turns the stored text into the Switch's bool and back; false is written
        // back as the field's text.
        Assert.Equal(true, converter.Convert(bit.Text, typeof(bool), null, null));
        bit.Text = (string)converter.ConvertBack(false, typeof(string), null, null);
        Assert.Equal(false, converter.Convert(bit.Text, typeof(bool), null, null));
    }

    [Fact]
    public async Task CurrentLocalTimeIsStampedOnSave()
    {
        var detail = await OpenDetail();
        await detail.EditCommand.ExecuteAsync(null);
        await detail.SaveCommand.ExecuteAsync(null);
        // Reopening the detail reloads the saved form from the server, so the stamp shown comes
        // from the save and is parsed as a round-trip date to keep its kind.
        var stamp = DateTime.Parse(Context<CurrentLocalTimeDataContext>(await OpenDetail()).Text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // The stamp must be at most one minute old and not in the future.
        Assert.InRange(DateTime.Now - stamp, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task DateFieldsShowAndStoreThePickedValue()
    {
        var detail = await OpenDetail();
        var date = Context<DatePickerDataContext>(detail);
        Assert.Equal(new DateTime(2026, 12, 1), date.SelectedDate);
        date.SelectedDate = new DateTime(2026, 12, 24);
        // A picked day is stored as year-month-day text.
        Assert.Equal("2026-12-24", date.Text);
        var dateTime = Context<DateTimePickerDataContext>(detail);
        Assert.Equal(new TimeSpan(14, 30, 0), dateTime.SelectedTime);
        dateTime.SelectedTime = new TimeSpan(16, 5, 0);
        // Changing only the time keeps the stored day and writes year-month-day, then hours,
        // minutes and seconds.
        Assert.Equal("2026-12-01 16:05:00", dateTime.Text);
    }

    [Fact]
    public async Task DownloadFileIsFetchedIntoTheCacheAndOpened()
    {
        await Context<DownloadFileDataContext>(await OpenDetail()).DownloadFileCommand.ExecuteAsync(null);
        // The file is saved under its own name in the cache directory before it is handed to
        // Launcher.
        Assert.Equal(Path.Combine(FileSystem.CacheDirectory, "report.txt"), Launcher.Opened.File.FullPath);
        // The content type comes from the server's reply for the ".txt" name.
        Assert.Equal("text/plain", Launcher.Opened.File.ContentType);
        Assert.Equal(File.ReadAllText(Path.Combine(server.Data, "files", "report.txt")), File.ReadAllText(Launcher.Opened.File.FullPath));
    }

    [Fact]
    public async Task DownloadFileWithARefusedTicketOpensNothing()
    {
        var download = Context<DownloadFileDataContext>(await OpenDetail());
        // The server refuses any ticket it did not hand out at login, so the download request gets
        // status 403.
        app.QISession.Configuration.SessionTicket = "stale";
        await Launcher.OpenAsync(null);
        await download.DownloadFileCommand.ExecuteAsync(null);
        Assert.Null(Launcher.Opened);
        // The progress indicator must be stopped even though the download failed.
        Assert.False(download.PageAdapter.OperationProgress.IsRunning);
    }

    [Fact]
    public async Task OnlineAttachmentIsStoredThenUploadedAndRemovedOnSave()
    {
        var detail = await OpenDetail();
        await detail.EditCommand.ExecuteAsync(null);
        // "File" is the option picked from the attachment's choice dialog.
        Page.Answer = (title, buttons) => "File";
        CrossFilePicker.Current.Answer = () => PersonsFile("picked.pdf", "document");
        var attachment = Context<AttachmentDataContext>(detail);
        await attachment.AttachmentCommand.ExecuteAsync(null);
        var id = attachment.Text;
        // The attachment id keeps the picked file's extension.
        Assert.EndsWith(".pdf", id);
        Assert.True(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "attachments", id)));
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.Equal("document", File.ReadAllText(Path.Combine(server.Data, "attachments", id)));
        // After a successful upload on save the phone's copy is removed.
        Assert.False(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "attachments", id)));
    }

    [Fact]
    public async Task OnlineAttachmentWhoseUploadTimesOutStaysOnThePhone()
    {
        var detail = await OpenDetail();
        await detail.EditCommand.ExecuteAsync(null);
        var attachment = Context<AttachmentDataContext>(detail);
        attachment.Text = await app.QISession.AttachmentManager.AddAttachment(new MemoryStream(new byte[] { 1 }), "slow", ".pdf");
        // Port 0 gets a free port; the listener takes connections but never reads or answers, so
        // the upload runs until the request times out.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        app.QISession.Configuration.CurrentConnection.Url = "http://" + silent.LocalEndpoint + "/";
        await attachment.EndEdit();
        silent.Stop();
        // A timed-out upload leaves the file on the phone for a later attempt.
        Assert.True(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "attachments", "slow.pdf")));
        Assert.False(attachment.PageAdapter.OperationProgress.IsRunning);
    }

    [Fact]
    public async Task HtmlTextIsTheServersPageWithTheTicket()
    {
        var html = Context<HTMLTextDataContext>(await OpenDetail());
        var url = ((UrlWebViewSource)html.HTMLSource).Url;
        // The web view's URL is the server URL with the file name and the current session ticket
        // in the query.
        Assert.Equal(server.Url + "?file=page.html&cid=" + app.QISession.Configuration.SessionTicket, url);
        // Fetching that URL directly proves the ticket in it is accepted.
        Assert.Contains("<html", await new HttpClient().GetStringAsync(url));
    }

    [Fact]
    public async Task ICalEventIsImportedAndBadTextShowsAnAlert()
    {
        var ical = Context<ICalDataContext>(await OpenDetail());
        await ical.ImportCommand.ExecuteAsync(null);
        Assert.StartsWith("Delivery (Dock 3)", server.Calendar.Events.Last());
        string alert = null;
        // The alert's message is captured through the dialog hook.
        Page.Answer = (message, buttons) => alert = message;
        ical.Text = "not a calendar";
        await ical.ImportCommand.ExecuteAsync(null);
        Assert.StartsWith("The event could not be imported", alert);
    }

    [Fact]
    public async Task ImageIsPickedSharedEditedAndDeleted()
    {
        var detail = await OpenDetail();
        await detail.EditCommand.ExecuteAsync(null);
        var image = Context<ImageDataContext>(detail);
        // "Small" is the size picked from the image choice dialog.
        Page.Answer = (title, buttons) => "Small";
        // Only a "PickPhoto" request gets a file; any other media request gets null.
        CrossMedia.Current.Answer = request => request == "PickPhoto" ? PersonsFile("photo.png", "png") : null;
        await image.PickImageFromGalleryCommand.ExecuteAsync(null);
        Assert.Equal("png"u8.ToArray(), image.ImageData);
        await image.ShareImageCommand.ExecuteAsync(null);
        Assert.Equal("png"u8.ToArray(), server.Share.Image);
        await image.EditImageCommand.ExecuteAsync(null);
        // Editing opens the editor page modally inside its own navigation page.
        var editor = (ImageEditorPage)((QINavigationPage)Main.ModalStack.Single()).CurrentPage;
        // The editor's Save sends the bytes of its source image, so the text is set first to give
        // that save known bytes.
        image.Text = Convert.ToBase64String("edited"u8.ToArray());
        editor.Editor.Save();
        // The editor closes after saving, and the saved bytes become the image data.
        Assert.Empty(Main.ModalStack);
        Assert.Equal("edited"u8.ToArray(), image.ImageData);
        await image.DeleteImageCommand.ExecuteAsync(null);
        Assert.Null(image.Text);
    }

    [Fact]
    public async Task MBWBlueRequestsAreReadFromTheDevice()
    {
        var scale = Context<MBWBlueDataContext>(await OpenDetail());
        // The detail's request list starts with one of its two requests already answered.
        Assert.Equal("1 of 2", scale.FulfilledMessage);
        server.Scale.Measurements["weight"] = 72;
        await scale.ReadCommand.ExecuteAsync(null);
        // The device returns a value for "weight" only; "height" keeps its stored 180, and 72 is
        // written without decimals.
        Assert.Equal("1;weight;72|2;height;180", scale.Text);
        Assert.Equal("2 of 2", scale.FulfilledMessage);
    }

    [Fact]
    public async Task MemoIsCopiedToTheClipboard()
    {
        await Context<MemoDataContext>(await OpenDetail()).CopyCommand.ExecuteAsync(null);
        Assert.Equal("Deliver before noon", server.Clipboard.Text);
    }

    [Fact]
    public async Task PickerShowsCaptionsAndStoresTheValueWithItsColour()
    {
        var picker = Context<PickerDataContext>(await OpenDetail());
        // "(none)" is added as the first choice, so index 1 is the first value's caption.
        Assert.Equal(new[] { "(none)", "New", "Done" }, picker.Items);
        Assert.Equal(1, picker.SelectedIndex);
        await picker.SelectIndexCommand.ExecuteAsync(2);
        // Index 2 is "Done", which stores the value "D" and takes the colour paired with it.
        Assert.Equal("D", picker.Text);
        Assert.Equal(Color.FromHex("#AA0000"), picker.TextColor);
    }

    [Fact]
    public async Task EditedFormIsSavedToTheServer()
    {
        var detail = await OpenDetail();
        var name = Context<FieldViewDataContext<Edit>>(detail);
        // Fields stay disabled until the form is put in edit mode.
        Assert.False(name.Enabled);
        await detail.EditCommand.ExecuteAsync(null);
        Assert.True(name.Enabled);
        name.Text = "Changed";
        await detail.SaveCommand.ExecuteAsync(null);
        Assert.False(detail.PageAdapter.EditMode);
        // Opening the detail again loads the saved copy from the server, which shows the change
        // survived.
        Assert.Equal("Changed", Context<FieldViewDataContext<Edit>>(await OpenDetail()).Text);
    }

    [Fact]
    public async Task DebugPageShowsTheFormAsTextAndSharesIt()
    {
        var detail = await OpenDetail();
        await detail.DebugCommand.ExecuteAsync(null);
        var debug = (DebugPageDataContext)Main.CurrentPage.BindingContext;
        // The debug text is the form serialized to JSON.
        Assert.Contains("\"Caption\": \"Order detail\"", debug.Text);
        await debug.ShareCommand.ExecuteAsync(null);
        // The form's caption is the share title and the debug text is shared as is.
        Assert.Equal("Order detail", server.Share.Title);
        Assert.Equal(debug.Text, server.Share.Text);
    }

    [Fact]
    public async Task ConnectionsAreOrderedAndEmbeddedOnesStay()
    {
        var config = app.QISession.Configuration;
        var embedded = new Connection { Name = "embedded", Order = 5, IsEmbedded = true };
        config.Connections.Add(embedded);
        // The detail page is only a host here; the second connection is the one saved, and saving
        // places it among the stored connections by Order.
        await new ConnectionDetailDataContext(new ConnectionDetailPage(embedded), new Connection { Name = "second", Order = 2 }).SaveCurrentItem();
        await new ConnectionDetailDataContext(new ConnectionDetailPage(embedded), new Connection { Name = "first", Order = 1 }).SaveCurrentItem();
        // Orders 1, 2 and 5 give this sequence regardless of the order of adding.
        Assert.Equal(new[] { "first", "second", "embedded" }, config.Connections.Select(c => c.Name));
        await Main.PushAsync(new ConnectionDetailPage(embedded));
        var detail = (ConnectionDetailDataContext)Main.CurrentPage.BindingContext;
        // An embedded connection cannot be edited.
        Assert.False(detail.IsEditable);
        await detail.DeleteCommand.ExecuteAsync(null);
        new App().SendStart();
        // After a reload the embedded connection is still last, so the delete command did not
        // remove it.
        var kept = ((App)Application.Current).QISession.Configuration.Connections.Last();
        Assert.True(kept.IsEmbedded);
    }
}
