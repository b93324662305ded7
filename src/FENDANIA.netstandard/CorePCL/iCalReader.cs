/*
 * Reads iCalendar text into a Calendar of Events. It keeps only SUMMARY, DESCRIPTION, LOCATION,
 * DTSTART and DTEND from each VEVENT. The text is first unfolded into logical lines, then walked
 * as a small state machine: ev is null outside an event, and depth counts nested components inside
 * one so that their properties are skipped. Malformed input raises FormatException: empty text, a
 * missing header, a line without a colon, an event without DTSTART, or an event left open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CorePCL
{
    public class Calendar
    {
        public List<Event> Events { get; } = new List<Event>();
    }

    public class Event
    {
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public bool IsAllday { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public static class iCalReader
    {
        public static Calendar Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                throw new FormatException("Empty iCalendar text.");
            // Unfolding: CRLF becomes LF, then a newline followed by a space or tab is removed, so
            // "SUMMARY:Hel\n lo" becomes "SUMMARY:Hello".
            string[] lines = text.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split('\n');
            // Only the first line is checked; it must read BEGIN:VCALENDAR, in any case and with
            // surrounding whitespace.
            if (!lines[0].Trim().Equals("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Missing BEGIN:VCALENDAR.");
            var calendar = new Calendar();
            Event ev = null;
            bool hasStart = false, hasEnd = false;
            int depth = 0;
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0)
                    continue;
                // Splitting at the first colon keeps later colons in the value, such as a time
                // written inside a description.
                int colon = line.IndexOf(':');
                if (colon < 0)
                    throw new FormatException("Invalid content line: " + line);
                // head[0] is the property name and the remaining items are parameters, such as
                // VALUE=DATE, which ParseDate reads.
                string[] head = line.Substring(0, colon).Split(';');
                string name = head[0].Trim().ToUpperInvariant();
                string value = line.Substring(colon + 1);
                bool isEvent = value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase);
                // Outside an event every line is ignored except BEGIN:VEVENT, including timezone
                // blocks and END:VCALENDAR.
                if (ev == null)
                {
                    if (name == "BEGIN" && isEvent)
                    {
                        ev = new Event();
                        hasStart = hasEnd = false;
                        depth = 0;
                    }
                }
                else if (name == "BEGIN")
                    depth++;
                else if (name == "END" && depth > 0)
                    depth--;
                else if (name == "END" && isEvent)
                {
                    if (!hasStart)
                        throw new FormatException("VEVENT without DTSTART.");
                    // Without DTEND, an all-day event ends at the next midnight and a timed event
                    // gets zero length.
                    if (!hasEnd)
                        ev.End = ev.IsAllday ? ev.Start.AddDays(1) : ev.Start;
                    calendar.Events.Add(ev);
                    ev = null;
                }
                else if (depth == 0)
                {
                    bool allDay;
                    switch (name)
                    {
                        case "SUMMARY":
                            ev.Summary = Unescape(value);
                            break;
                        case "DESCRIPTION":
                            ev.Description = Unescape(value);
                            break;
                        case "LOCATION":
                            ev.Location = Unescape(value);
                            break;
                        case "DTSTART":
                            ev.Start = ParseDate(head, value, out allDay);
                            ev.IsAllday = allDay;
                            hasStart = true;
                            break;
                        case "DTEND":
                            // The all-day flag parsed from DTEND is discarded; only DTSTART sets
                            // IsAllday.
                            ev.End = ParseDate(head, value, out allDay);
                            hasEnd = true;
                            break;
                    }
                }
            }
            // An event left open at the end of the text throws, and the events already parsed are
            // lost.
            if (ev != null)
                throw new FormatException("BEGIN:VEVENT without END:VEVENT.");
            return calendar;
        }

        /// <summary>
        /// A VALUE=DATE parameter selects the date-only format. A trailing Z is read as UTC and,
        /// without AdjustToUniversal, returned converted to local time. Any other value is read as
        /// local time. ParseExact throws FormatException for other shapes, such as a value with the
        /// seconds missing.
        /// </summary>
        private static DateTime ParseDate(string[] head, string value, out bool allDay)
        {
            value = value.Trim();
            allDay = Array.Exists(head, p => p.Trim().Equals("VALUE=DATE", StringComparison.OrdinalIgnoreCase));
            if (allDay)
                return DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
            if (value.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
                return DateTime.ParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            return DateTime.ParseExact(value, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
        }

        /// <summary>
        /// A backslash drops itself and keeps the next character, except that n or N becomes a
        /// newline: "\," gives "," and "\\" gives one backslash. A lone trailing backslash is kept.
        /// </summary>
        private static string Unescape(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    c = value[++i];
                    if (c == 'n' || c == 'N')
                        c = '\n';
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
