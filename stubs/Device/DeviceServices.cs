// Stand-ins for the phone's clipboard, share sheet, calendar and MBW Blue scale: each keeps and prints what it gets.
using CorePCL;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Device
{
    public class Clipboard : IClipboard
    {
        public string Text { get; private set; }

        public void CopyToClipboard(string text)
        {
            Text = text;
            Console.WriteLine("Clipboard: " + text);
        }
    }

    public class ShareService : IShareService
    {
        public string Title { get; private set; }

        public string Text { get; private set; }

        public byte[] Image { get; private set; }

        public void ShareText(string title, string text)
        {
            Title = title;
            Text = text;
            Console.WriteLine("Shared: " + title + Environment.NewLine + text);
        }

        public void ShareImageStream(Stream stream, string title, string subtitle)
        {
            Title = title;
            Text = subtitle;
            using (var image = new MemoryStream())
            {
                stream.CopyTo(image);
                Image = image.ToArray();
            }
            Console.WriteLine($"Shared image of {Image.Length} bytes: {title} {subtitle}");
        }
    }

    public class CalendarService : ICalendarService
    {
        public List<string> Events { get; } = new List<string>();

        public void ImportEvent(string summary, string description, string location, bool allDay, DateTime start, DateTime end)
        {
            var text = $"{summary} ({location}) {start:g} - {end:g}{(allDay ? " all day" : "")}";
            Events.Add(text);
            Console.WriteLine("Calendar: " + text);
        }
    }

    public class MBWBlueConnector : IMBWBlueConnector
    {
        public Dictionary<string, double> Measurements { get; } = new Dictionary<string, double>();

        public Task<string> Read(string requests)
        {
            var rows = requests.Split('|').Select(row => row.Split(';')).Select(request =>
                Measurements.TryGetValue(request[1], out var value) ? string.Join(";", request[0], request[1], value.ToString(CultureInfo.InvariantCulture)) : string.Join(";", request));
            var result = string.Join("|", rows);
            Console.WriteLine("MBW Blue: " + result);
            return Task.FromResult(result);
        }
    }
}
