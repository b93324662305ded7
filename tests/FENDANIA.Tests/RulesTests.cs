/*
 * Tests the app's rules on forms built in code, with no server: GS1 barcode text, iCal parsing,
 * function expressions, grid column converters, local grid filtering, button enabling, pickers and
 * the device request list. Row and OrdersForm build records and a three-row "orders" form, and
 * Adapter wraps a form in a FormPageAdapter on a fresh navigation page and session. The assembly
 * attribute turns off parallel test runs for the whole test assembly, so these tests never run
 * while AppTests changes static state such as the dialog hooks or Application.Current.
 */
using CorePCL;
using FENDANIA;
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;
using Record = FENDANIA.DataModel.Record;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RulesTests
{
    /// <summary>
    /// Takes names and values in pairs, e.g. Row("ID", "7", "STATUS", "N") sets ID to "7" and
    /// STATUS to "N". An odd count throws IndexOutOfRangeException on the last name.
    /// </summary>
    public static Record Row(params string[] nameValues)
    {
        var record = new Record();
        for (int i = 0; i < nameValues.Length; i += 2)
        {
            record[nameValues[i]] = nameValues[i + 1];
        }
        return record;
    }

    public static FormPageAdapter Adapter(Form form)
    {
        // No page or session setup beyond the constructors is done, so rules that need a server or
        // stored configuration are out of reach here.
        return new FormPageAdapter(new MainNavigationPage(new ContentPage(), new QISession()), form, null);
    }

    /// <summary>
    /// Values and DisplayValues pair by position: "N" shows as "New" and "D" as "Done".
    /// </summary>
    private static readonly FieldDef Status = new FieldDef { Name = "STATUS", Type = FieldType.Enum, Values = "N,D", DisplayValues = "New,Done" };

    [Theory]
    [InlineData("]d201095011010209171719050810ABCD1234\u001d21XYZ", "(01)09501101020917(17)190508(10)ABCD1234(21)XYZ")]
    [InlineData("]C13103000123", "(3103)000123")]
    [InlineData("https://example.org", "https://example.org")]
    public void GS1BarcodeBecomesApplicationIdentifierText(string raw, string expected)
    {
        // The "]C1" case carries identifier 3103 with six digits; text without a GS1 prefix comes
        // back unchanged.
        Assert.Equal(expected, GS1BarcodeTool.ConvertGS1Barcode(raw));
    }

    [Fact]
    public void ICalReaderReadsAllDayUtcFoldedAndEscapedEvents()
    {
        // The second line of the summary is folded: a line break followed by a space continues the
        // previous line, and unfolding drops the break and one space, so "Long" and " summary"
        // join as "Long summary". The backslash before the comma in the location is an escape and
        // is removed.
        var calendar = iCalReader.Parse("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:Long\r\n  summary\r\nLOCATION:Dock 3\\, north\r\nDTSTART;VALUE=DATE:20261201\r\nDTEND;VALUE=DATE:20261202\r\nEND:VEVENT\r\n"
            + "BEGIN:VEVENT\r\nDTSTART:20261201T090000Z\r\nDTEND:20261201T100000\r\nEND:VEVENT\r\nEND:VCALENDAR");
        var allDay = calendar.Events[0];
        Assert.Equal("Long summary", allDay.Summary);
        Assert.Equal("Dock 3, north", allDay.Location);
        Assert.True(allDay.IsAllday);
        // An all-day event keeps its end date as written, the day after its start.
        Assert.Equal(new DateTime(2026, 12, 2), allDay.End);
        var timed = calendar.Events[1];
        Assert.False(timed.IsAllday);
        // A time ending in "Z" is UTC and is converted to local time.
        Assert.Equal(new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(), timed.Start);
        // A time without "Z" is taken as written, with no conversion.
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), timed.End);
    }

    [Theory]
    [InlineData("SUMMARY:no calendar")]
    [InlineData("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nDTSTART:2026-12-01\r\nEND:VEVENT\r\nEND:VCALENDAR")]
    [InlineData("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nDTSTART:20261201T090000\r\nEND:VCALENDAR")]
    public void ICalReaderRefusesMalformedText(string text)
    {
        // The cases are text with no calendar, a date written with dashes, and an event that is
        // never closed before the calendar ends.
        Assert.Throws<FormatException>(() => iCalReader.Parse(text));
    }

    [Fact]
    public void FunctionExpressionsTestTheRecordsField()
    {
        var function = new Function { PFPFID = "detail", EnableExpr = "STATUS=N", VisibleExpr = "", MasterIdField = "ID" };
        // EnableExpr compares the record's field with the given value, so only STATUS "N" enables
        // the function.
        Assert.True(function.IsFunctionEnabledForRecord(Row("ID", "7", "STATUS", "N")));
        Assert.False(function.IsFunctionEnabledForRecord(Row("ID", "7", "STATUS", "D")));
        // With no record there is nothing to test, and the function counts as enabled.
        Assert.True(function.IsFunctionEnabledForRecord(null));
        // An empty VisibleExpr places no condition, so every record shows the function.
        Assert.True(function.IsFunctionVisibleForRecord(Row("STATUS", "D")));
        Assert.Equal("7", function.GetRecordMasterId(Row("ID", "7")));
        // A function with no PFPFID set is not available.
        Assert.False(new Function().IsAvailable());
    }

    [Fact]
    public void GridColumnConvertersShowCaptionsAndFormattedDates()
    {
        var culture = CultureInfo.GetCultureInfo("de-DE");
        var record = Row("STATUS", "D", "SET", "N;D", "DUE", "2026-12-24T18:30:00", "TEXT", "free");
        // The converter parameter names the record field to read; "D" is shown by its caption.
        Assert.Equal("Done", new GridColumnAdapter.RecordTextToEnumValueConvertor(Status).Convert(record, typeof(string), "STATUS", culture));
        // A set field holds values separated by ";" and shows their captions joined by ", ".
        Assert.Equal("New, Done", new GridColumnAdapter.RecordTextToSetValueConvertor(Status).Convert(record, typeof(string), "SET", culture));
        Assert.Equal("free", new GridColumnAdapter.RecordTextToBitStringCaptionConvertor(new FieldDef()).Convert(record, typeof(string), "TEXT", culture));
        // The "d" pattern of de-DE puts the day first, separated by dots.
        Assert.Equal("24.12.2026", new GridColumnAdapter.RecordTextToDateTimeValueConvertor(Status, "d").Convert(record, typeof(string), "DUE", culture));
        // The time converter shows only hours and minutes in the given culture.
        Assert.Equal("18:30", new GridColumnAdapter.RecordTextToTimeValueConvertor(Status).Convert(record, typeof(string), "DUE", culture));
    }

    public static Form OrdersForm(int recordCount)
    {
        // recordCount is set apart from the rows, so a test can claim more rows than the form
        // holds.
        var dataset = new Dataset { DSPFID = "orders", RecordCount = recordCount };
        dataset.Header.FieldDefs.Add(new FieldDef { Name = "ID", Hidden = 1 });
        dataset.Header.FieldDefs.Add(new FieldDef { Name = "NAME" });
        dataset.Header.FieldDefs.Add(Status);
        dataset.Records.AddRange(new[] { Row("ID", "1", "NAME", "Alpha", "STATUS", "N"), Row("ID", "2", "NAME", "Beta", "STATUS", "D"), Row("ID", "3", "NAME", "Gamma", "STATUS", "N") });
        var form = new Form { PFID = "start", Caption = "Orders" };
        form.DataModule.Datasets.Add(dataset);
        form.Items.Add(new Grid { DSPFID = "orders" });
        return form;
    }

    [Fact]
    public async Task GridFiltersLocallyOnVisibleCaptions()
    {
        var grid = (GridDataContext)Adapter(OrdersForm(3)).DataContexts[0];
        // Filtering here runs on the form's own rows and matches the captions shown, ignoring
        // case: "done" finds Beta through the caption of its STATUS "D".
        await grid.FilterFor("done");
        Assert.Equal(new[] { "Beta" }, grid.Source.Select(i => i.Record["NAME"]));
        // No row is left although Beta's ID is "2", because ID is a hidden column and hidden
        // values are not searched.
        await grid.FilterFor("2");
        Assert.Empty(grid.Source);
        await grid.FilterFor("");
        Assert.Equal(3, grid.Source.Count);
    }

    [Fact]
    public void GridWaitingForServerRowsShowsNoList()
    {
        // Six rows are announced but none are loaded, so the grid has to wait for the server.
        var form = OrdersForm(6);
        form.DataModule.Datasets[0].Records.Clear();
        var grid = (GridDataContext)Adapter(form).DataContexts[0];
        Assert.Null(grid.Source);
        Assert.False(grid.ListIsVisible);
    }

    /// <summary>
    /// Columns are function type, special function type, enable expression, edit mode and the
    /// expected result. Types 0 and 1 are enabled; type 2 is enabled only in edit mode or with
    /// special type 1, and special type 2 disables it. The expression "STATUS=D" fails here,
    /// leaving the button disabled.
    /// </summary>
    [Theory]
    [InlineData(0, 0, null, false, true)]
    [InlineData(1, 0, null, false, true)]
    [InlineData(2, 0, null, false, false)]
    [InlineData(2, 0, null, true, true)]
    [InlineData(2, 1, null, false, true)]
    [InlineData(2, 2, null, false, false)]
    [InlineData(1, 0, "STATUS=D", false, false)]
    public async Task ButtonEnabledFollowsFunctionTypeAndExpression(int functionType, int specFunctionType, string enableExpr, bool editMode, bool expected)
    {
        var form = OrdersForm(3);
        form.Functions.Add(new Function { PFPFID = "detail", DSPFID = "orders", FunctionType = functionType, SpecFunctionType = specFunctionType, EnableExpr = enableExpr });
        form.Items.Add(new FENDANIA.DataModel.Button { PFPFID = "detail" });
        var adapter = Adapter(form);
        if (editMode)
        {
            await adapter.BeginEdit();
        }
        // The grid is item 0, so the button's context is item 1.
        Assert.Equal(expected, ((ButtonDataContext)adapter.DataContexts[1]).Enabled);
    }

    [Fact]
    public void PickersAndDatePickersWithoutAValue()
    {
        var form = OrdersForm(3);
        // FontColor lists one colour per value of STATUS, in the same order as its values.
        form.Items.Add(new Edit { DSPFID = "orders", FieldName = "STATUS", Action = "QIMobile.Picker", FontColor = "#00AA00,#AA0000" });
        form.Items.Add(new Edit { DSPFID = "orders", FieldName = "DAY", Action = "QIMobile.DatePicker" });
        form.Items.Add(new Edit { DSPFID = "orders", FieldName = "MEETING", Action = "QIMobile.DateTimePicker" });
        var contexts = Adapter(form).DataContexts;
        var picker = (PickerDataContext)contexts[1];
        picker.Text = null;
        // A null value selects index 0, "(none)", and uses the default text colour.
        Assert.Equal(0, picker.SelectedIndex);
        Assert.Equal(Color.Default, picker.TextColor);
        picker.SelectedIndex = 1;
        Assert.Equal("N", picker.Text);
        picker.SelectedIndex = 0;
        // Picking "(none)" stores null, not empty text.
        Assert.Null(picker.Text);
        var date = (DatePickerDataContext)contexts[2];
        // A date field without a value shows "Not set" instead of a date.
        Assert.Equal("Not set", date.Format);
        date.SelectedDate = DateTime.Now.Date;
        // Picking the current day, which the empty field already shows, stores nothing.
        Assert.Null(date.Text);
        var dateTime = (DateTimePickerDataContext)contexts[3];
        Assert.Equal("Not set", dateTime.TimeFormat);
        dateTime.SelectedTime = TimeSpan.Zero;
        // Setting midnight on a field with no value stores nothing as well.
        Assert.Null(dateTime.Text);
        dateTime.SelectedDate = new DateTime(2026, 1, 2);
        // Setting a date stores it with a midnight time.
        Assert.Equal("2026-01-02 00:00:00", dateTime.Text);
    }

    [Fact]
    public void MBSRequestListParsesAndSerializesRequests()
    {
        var list = MBSRequestList.Parse("1;weight|2;height;180.4|broken");
        // "broken" has no ";" and is dropped, leaving two requests.
        Assert.Equal(2, list.Count);
        // Only the height request carries a value.
        Assert.Equal(1, list.FulfilledCount);
        // The height 180.4 is written back as 180.
        Assert.Equal("1;weight|2;height;180", list.Serialize());
    }
}
