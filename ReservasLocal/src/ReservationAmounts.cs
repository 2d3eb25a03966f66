/*
 * Builds the `xl/styles.xml` part of a spreadsheet zip and works out price differences for
 * reservations. `ReportWorkbookStyles` gives each distinct (number format, font, fill) triple a
 * cell style index from `Get`, and `Write` then emits every registered triple in that order.
 * `ReservationAmounts` returns the total-minus-seat difference and its ratio to the seat price, or
 * null when they cannot be computed. Its paired error methods return a message for the same
 * overflow cases and an empty string otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml;

namespace ReservasLocal
{
    internal sealed class ReportWorkbookStyles
    {
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Font flags combine as bits, so a font id is their sum; for example, `Bold | Red` gives
        /// font 5. `Write` emits all 32 combinations.
        /// </summary>
        internal const int Bold = 1, Underline = 2, Red = 4, Teal = 8, White = 16;
        /// <summary>
        /// These are fill indexes into the `fills` list in `Write`. `Normal` uses fill 0, and index
        /// 1 is the `gray125` entry.
        /// </summary>
        internal const int Normal = 0, Header = 2, Cancelled = 3, Confirmed = 4, Alternate = 5;
        /// <summary>
        /// Entry i is written with `numFmtId` 164 + i, so the order must match the ids below:
        /// `Date` is 164 and `Iva` is 170.
        /// </summary>
        private static readonly string[] Formats = {"dd/mm/yyyy","dd/mm/yyyy hh:mm","\"$ \"0;\"$ \"-0;\"$ \"0","\"$ \"0.##;\"$ \"-0.##;\"$ \"0","0.############################","0.00%","\"iva\""};
        internal const int General = 0, Integer = 1, Date = 164, DateTime = 165;
        internal const int MoneyInteger = 166, MoneyFraction = 167, Rate = 168, Percent = 169, Iva = 170;
        private readonly List<int[]> styles = new List<int[]>();
        private readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Registering (General, 0, Normal) first makes cell style 0 the plain default that
        /// unstyled cells use.
        /// </summary>
        internal ReportWorkbookStyles() { Get(General, 0, Normal); }

        /// <summary>
        /// Returns the existing index for a repeated triple. A new triple gets the current list
        /// count, so indexes follow `cellXfs` order. For example, `Get(Date, Bold, Header)` uses
        /// the key "164:1:2".
        /// </summary>
        internal int Get(int format, int font, int fill)
        {
            string key = format + ":" + font + ":" + fill; int id;
            if (ids.TryGetValue(key, out id)) return id;
            id = styles.Count; styles.Add(new[] { format, font, fill }); ids.Add(key, id); return id;
        }

        /// <summary>
        /// Attributes are name/value pairs, so an odd-length list throws
        /// `IndexOutOfRangeException`.
        /// </summary>
        private static void Element(XmlWriter w, string name, params string[] attributes)
        {
            w.WriteStartElement(name);
            for (int i = 0; i < attributes.Length; i += 2) w.WriteAttributeString(attributes[i], attributes[i + 1]);
            w.WriteEndElement();
        }

        /// <summary>
        /// Styles registered after this call are not written, because the `cellXfs` count and
        /// entries are taken from `styles` here. `CloseOutput` closes the zip entry stream when the
        /// writer is disposed.
        /// </summary>
        internal void Write(ZipArchive zip)
        {
            using (XmlWriter w = XmlWriter.Create(zip.CreateEntry("xl/styles.xml", CompressionLevel.Optimal).Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true }))
            {
                w.WriteStartElement("styleSheet", Main);
                w.WriteStartElement("numFmts"); w.WriteAttributeString("count", Formats.Length.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < Formats.Length; i++) Element(w, "numFmt", "numFmtId", (Date + i).ToString(CultureInfo.InvariantCulture), "formatCode", Formats[i]);
                w.WriteEndElement();
                w.WriteStartElement("fonts"); w.WriteAttributeString("count", "32");
                for (int i = 0; i < 32; i++)
                {
                    w.WriteStartElement("font");
                    if ((i & Bold) != 0) Element(w, "b"); if ((i & Underline) != 0) Element(w, "u"); Element(w, "sz", "val", "11");
                    // When several colour flags are set, the first match wins in this order:
                    // white, red, teal, then the default dark colour.
                    Element(w, "color", "rgb", (i & White) != 0 ? "FFFFFFFF" : (i & Red) != 0 ? "FFFF0000" : (i & Teal) != 0 ? "FF00676F" : "FF18273D");
                    Element(w, "name", "val", "Calibri"); w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("fills"); w.WriteAttributeString("count", "6");
                string[] fills = { "none", "gray125", "FF18273D", "FFFDE9E7", "FFE8F4FC", "FFF8FAFD" };
                // Fills other than `none` and `gray125` become solid fills with that RGB
                // foreground.
                for (int i = 0; i < fills.Length; i++) { string c = fills[i]; w.WriteStartElement("fill"); w.WriteStartElement("patternFill"); w.WriteAttributeString("patternType", c == "none" || c == "gray125" ? c : "solid"); if (c != "none" && c != "gray125") { Element(w, "fgColor", "rgb", c); Element(w, "bgColor", "indexed", "64"); } w.WriteEndElement(); w.WriteEndElement(); }
                w.WriteEndElement();
                w.WriteStartElement("borders"); w.WriteAttributeString("count", "1"); w.WriteStartElement("border");
                foreach (string edge in new[] { "left", "right", "top", "bottom", "diagonal" }) Element(w, edge);
                w.WriteEndElement(); w.WriteEndElement();
                w.WriteStartElement("cellStyleXfs"); w.WriteAttributeString("count", "1"); Element(w, "xf", "numFmtId", "0", "fontId", "0", "fillId", "0", "borderId", "0"); w.WriteEndElement();
                w.WriteStartElement("cellXfs"); w.WriteAttributeString("count", styles.Count.ToString(CultureInfo.InvariantCulture));
                // Each `xf` refers to font and fill indexes that the loops above must have
                // produced, which means 0–31 and 0–5.
                foreach (int[] st in styles)
                    Element(w, "xf", "numFmtId", st[0].ToString(CultureInfo.InvariantCulture), "fontId", st[1].ToString(CultureInfo.InvariantCulture), "fillId", st[2].ToString(CultureInfo.InvariantCulture), "borderId", "0", "xfId", "0", "applyNumberFormat", "1", "applyFont", "1", "applyFill", "1");
                w.WriteEndElement();
                w.WriteStartElement("cellStyles"); w.WriteAttributeString("count", "1"); Element(w, "cellStyle", "name", "Normal", "xfId", "0", "builtinId", "0"); w.WriteEndElement();
                w.WriteEndElement();
            }
        }
    }
    public static class ReservationAmounts
    {
        /// <summary>
        /// Returns null when either price is missing, the difference is zero or the subtraction
        /// overflows. For example, a total of 120 and a seat price of 100 give 20.
        /// </summary>
        public static decimal? Difference(Reservation reservation)
        {
            if (reservation == null || !reservation.SeatPrice.HasValue || !reservation.TotalPrice.HasValue) return null;
            try { decimal d = reservation.TotalPrice.Value - reservation.SeatPrice.Value; return d == 0m ? (decimal?)null : d; }
            catch (OverflowException) { return null; }
        }

        /// <summary>
        /// With the 20-over-100 example this gives 0.2. A null reservation is handled because
        /// `Difference` returns null first, before `SeatPrice` is read.
        /// </summary>
        public static decimal? DifferenceRatio(Reservation reservation)
        {
            decimal? d = Difference(reservation);
            // A zero seat price returns null instead of dividing.
            if (!d.HasValue || !reservation.SeatPrice.HasValue || reservation.SeatPrice.Value == 0m) return null;
            try { return d.Value / reservation.SeatPrice.Value; } catch (OverflowException) { return null; }
        }

        /// <summary>
        /// Performs the same subtraction as `Difference` only to detect overflow; the result is
        /// discarded.
        /// </summary>
        public static string DifferenceError(Reservation reservation)
        {
            if (reservation == null || !reservation.SeatPrice.HasValue || !reservation.TotalPrice.HasValue) return "";
            try { decimal.Subtract(reservation.TotalPrice.Value, reservation.SeatPrice.Value); return ""; }
            catch (OverflowException) { return "La diferencia supera el rango numérico admitido. Los precios originales se conservan."; }
        }

        public static string PercentageError(Reservation reservation)
        {
            // A subtraction overflow is reported with a prefix, ahead of any division check.
            string differenceError = DifferenceError(reservation); if (differenceError.Length > 0) return "No se puede calcular el porcentaje: " + differenceError;
            // `SeatPrice.Value` is reached only when the difference exists, which implies both
            // prices are present. A zero difference or a zero seat price gives no error.
            decimal? d = Difference(reservation); if (!d.HasValue || reservation.SeatPrice.Value == 0m) return "";
            try { decimal.Divide(d.Value, reservation.SeatPrice.Value); return ""; }
            catch (OverflowException) { return "El porcentaje supera el rango numérico admitido. Los precios originales se conservan."; }
        }
    }
}
