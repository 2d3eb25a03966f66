/*
 * Holds calendar events and the rules for them: validation, a normalised copy, and expansion into
 * dated occurrences that fall inside a query range. Occurrences validates each event. A one-off
 * event is kept if its days overlap the range. An annual event is moved into each candidate year
 * with the same month, day and year span; any year where a date does not exist is skipped. The
 * result is sorted by start, end, name and id, so ties come out in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ReservasLocal
{
    public sealed class CalendarEvent
    {
        /// <summary>
        /// Id and Revision are both zero or both positive; Validate rejects every other
        /// combination.
        /// </summary>
        public long Id;
        public int Revision;
        public string Name;
        public string Note;
        /// <summary>
        /// Only the calendar day matters: every rule first removes the time and kind.
        /// </summary>
        public DateTime StartDate;
        public DateTime EndDate;
        public bool RepeatAnnually;
    }

    /// <summary>
    /// One dated placement of an event. For annual events these dates are moved to a given year and
    /// differ from the event's own dates.
    /// </summary>
    public sealed class CalendarOccurrence
    {
        public CalendarEvent Event;
        public DateTime StartDate;
        public DateTime EndDate;
    }

    public static class CalendarEventRules
    {
        public const int MaximumEvents = 1000;
        public const int MaximumNameLength = 120;
        public const int MaximumNoteLength = 1000;

        /// <summary>
        /// Removes the time of day and resets the kind to Unspecified, so Utc and Local values
        /// compare as plain calendar days.
        /// </summary>
        internal static DateTime Date(DateTime value) { return DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified); }

        internal static CalendarEvent Copy(CalendarEvent value)
        {
            Validate(value);
            // Validation runs first, so a copy only exists for a valid event; the name is trimmed,
            // a null note becomes empty, and both dates lose their time.
            return new CalendarEvent { Id = value.Id, Revision = value.Revision, Name = value.Name.Trim(), Note = value.Note ?? "", StartDate = Date(value.StartDate), EndDate = Date(value.EndDate), RepeatAnnually = value.RepeatAnnually };
        }

        /// <summary>
        /// Returns false for any control character, except CR, LF and tab when multiline is true,
        /// and for any surrogate that is not part of a high-then-low pair.
        /// </summary>
        private static bool ValidText(string text, bool multiline)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsControl(c) && (!multiline || (c != '\r' && c != '\n' && c != '\t'))) return false;
                if (char.IsHighSurrogate(c))
                {
                    // The pre-increment consumes the low surrogate, so a valid pair is checked
                    // only once.
                    if (i + 1 >= text.Length || !char.IsLowSurrogate(text[++i])) return false;
                    continue;
                }
                if (char.IsLowSurrogate(c)) return false;
            }
            return true;
        }

        public static void Validate(CalendarEvent value)
        {
            if (value == null) throw new InvalidDataException("Falta el evento.");
            // A new event is Id 0 with Revision 0; Id 5 with Revision 0, or Id 0 with Revision 2,
            // throws.
            if (value.Id < 0 || value.Revision < 0 || (value.Id == 0) != (value.Revision == 0)) throw new InvalidDataException("La identidad o revisión del evento es inválida.");
            // The length limit applies to the untrimmed name, while a name of only whitespace is
            // rejected.
            if (string.IsNullOrWhiteSpace(value.Name) || value.Name.Length > MaximumNameLength || !ValidText(value.Name, false)) throw new InvalidDataException("Escriba un nombre de hasta 120 caracteres sin caracteres de control.");
            if ((value.Note ?? "").Length > MaximumNoteLength || !ValidText(value.Note ?? "", true)) throw new InvalidDataException("La nota debe tener hasta 1000 caracteres válidos.");
            DateTime from = Date(value.StartDate), to = Date(value.EndDate);
            if (to < from) throw new InvalidDataException("Hasta debe ser igual o posterior a Desde.");
            if (value.RepeatAnnually)
            {
                // An annual event must end before the same month and day one year later. Start 10
                // Dec and end 9 Dec of the next year passes, end 10 Dec of the next year throws,
                // and any span of two years or more throws.
                int span = to.Year - from.Year;
                if (span > 1 || (span == 1 && (to.Month > from.Month || (to.Month == from.Month && to.Day >= from.Day))))
                    throw new InvalidDataException("Un evento anual debe abarcar menos de un año.");
            }
        }

        private static bool TryDate(int year, int month, int day, out DateTime date)
        {
            date = default(DateTime);
            // Fails instead of throwing for years outside 1–9999 or days past the end of the
            // month, such as 29 Feb in a non-leap year. The month always comes from a real date.
            if (year < 1 || year > 9999 || day > DateTime.DaysInMonth(year, month)) return false;
            date = new DateTime(year, month, day);
            return true;
        }

        public static List<CalendarOccurrence> Occurrences(IEnumerable<CalendarEvent> events, DateTime from, DateTime to)
        {
            if (events == null) throw new ArgumentNullException("events");
            from = Date(from); to = Date(to);
            if (to < from) throw new InvalidDataException("El rango de consulta está invertido.");
            var result = new List<CalendarOccurrence>();
            foreach (CalendarEvent value in events)
            {
                // An invalid event throws and ends the whole query; it is not skipped.
                Validate(value);
                DateTime start = Date(value.StartDate), end = Date(value.EndDate);
                if (!value.RepeatAnnually)
                {
                    // Overlap is inclusive on both ends, so an event ending on the first day of
                    // the range counts.
                    if (start <= to && end >= from) result.Add(new CalendarOccurrence { Event = value, StartDate = start, EndDate = end });
                    continue;
                }
                // A span of 1 means the event crosses the new year, for example 28 Dec to 3 Jan.
                int span = end.Year - start.Year;
                // Starts span years before the range, so a crossing occurrence that began the year
                // before the range and ends inside it is found. It never starts before the event's
                // own first year or before year 1.
                int firstYear = Math.Max(start.Year, Math.Max(1, from.Year - span));
                // Stops early enough that year + span stays within year 9999.
                int lastYear = Math.Min(to.Year, 9999 - span);
                for (int year = firstYear; year <= lastYear; year++)
                {
                    DateTime occurrenceStart, occurrenceEnd;
                    // A date missing in a given year, such as a 29 Feb start, produces no
                    // occurrence that year.
                    if (!TryDate(year, start.Month, start.Day, out occurrenceStart) || !TryDate(year + span, end.Month, end.Day, out occurrenceEnd)) continue;
                    if (occurrenceStart <= to && occurrenceEnd >= from) result.Add(new CalendarOccurrence { Event = value, StartDate = occurrenceStart, EndDate = occurrenceEnd });
                }
            }
            // Id is the final tie-breaker, after the culture-aware, case-insensitive name.
            return result.OrderBy(x => x.StartDate).ThenBy(x => x.EndDate).ThenBy(x => x.Event.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Event.Id).ToList();
        }
    }
}
