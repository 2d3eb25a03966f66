/*
 * Reads a .xlsx workbook into reservation batches. ReadWorkbook loads the whole file into memory
 * and hashes it. It then checks the ZIP's entry count, sizes and names, and parses shared strings,
 * workbook relationships, the date1904 flag and date styles. Next it picks the reservation sheet
 * by the name "Next 60 Days" or, failing that, by being the only sheet with the required header
 * row. LoadSheet turns a sheet's XML into a sparse row/column map and finds its header row;
 * ParseSheet maps each later row to a Reservation through Get, Text, Number and DateValue,
 * collecting per-row problems in the batch's Errors and Warnings instead of stopping. Structural
 * problems throw InvalidDataException inside ReadWorkbook and become a single report error through
 * ReadFailure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ReservasLocal
{
    public static class XlsxImporter
    {
        /// <summary>
        /// Limit on the file size on disk, checked before the file is copied into memory.
        /// </summary>
        private const long MaxFileBytes = 100L * 1024 * 1024;
        /// <summary>
        /// Limit on the sum of the declared uncompressed sizes of all ZIP entries. The sum is
        /// checked before any part is parsed.
        /// </summary>
        private const long MaxExpandedBytes = 150L * 1024 * 1024;
        /// <summary>
        /// Per-entry limit on the uncompressed size. Part also uses it as the XmlReader character
        /// cap.
        /// </summary>
        private const long MaxPartBytes = 50L * 1024 * 1024;
        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// One parsed cell. Kind is the raw "t" attribute: null for plain numbers, "s" and
        /// "inlineStr" for strings, "b" and "e" for booleans and errors. For "s" cells, Text
        /// already holds the shared string, not its index. Style is the cellXfs index (0 when
        /// absent), and Formula records whether an f element was present.
        /// </summary>
        sealed class Value { public string Text; public string Kind; public int Style; public bool Formula; }
        /// <summary>
        /// Rows is keyed by 1-based row number and then by 1-based column number, holding only
        /// cells present in the XML. Headers maps each normalized header label to its column, and
        /// OriginalHeaders maps a column back to its untrimmed label. Both stay null, and HeaderRow
        /// stays 0, when no header row was found.
        /// </summary>
        sealed class Worksheet { public string Name; public SortedDictionary<int, Dictionary<int, Value>> Rows; public Dictionary<string, int> Headers; public Dictionary<int, string> OriginalHeaders; public int HeaderRow; }
        /// <summary>
        /// Normalizes a label for matching: null becomes empty, the text is trimmed, whitespace
        /// runs collapse to one space, and the result is lower-cased, so "  Total   Price " becomes
        /// "total price".
        /// </summary>
        static string Header(string text) { return Regex.Replace((text ?? "").Trim(), @"\s+", " ").ToLowerInvariant(); }
        static int Column(string address)
        {
            // Only upper-case letters followed by a row number without leading zero are accepted,
            // so "$A$1", "a1" and "A01" all throw.
            var m = Regex.Match(address ?? "", @"^([A-Z]{1,3})([1-9][0-9]*)$");
            if (!m.Success) throw new InvalidDataException("Referencia de celda inválida.");
            int n = 0;
            // Base-26 with digits 1..26 and no zero: "AB" gives 1*26+2 = 28, and "XFD" gives
            // 16384, the last column Excel allows.
            foreach (char ch in m.Groups[1].Value) n = n * 26 + (ch - 'A' + 1);
            if (n > 16384) throw new InvalidDataException("Columna fuera del límite de Excel.");
            return n;
        }
        static XDocument Part(ZipArchive zip, string path)
        {
            var e = zip.GetEntry(path);
            if (e == null) throw new InvalidDataException("Falta una parte requerida del libro: " + path + ".");
            // Length is the entry's declared uncompressed size. MaxCharactersInDocument below
            // bounds what is actually read if that declaration understates it.
            if (e.Length > MaxPartBytes) throw new InvalidDataException("Parte del libro demasiado grande.");
            // DTDs are prohibited and no resolver is set, so entity declarations and external
            // references in a part make the load throw XmlException rather than expand.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxPartBytes, IgnoreComments = true };
            using (var s = e.Open()) using (var r = XmlReader.Create(s, settings)) return XDocument.Load(r, LoadOptions.None);
        }
        /// <summary>
        /// Resolves a relationship Target from xl/_rels/workbook.xml.rels to a ZIP entry name and
        /// confines it to xl/worksheets/.
        /// </summary>
        static string PathPart(string target)
        {
            // Backslashes and colons are rejected up front, so Windows-style paths and URI schemes
            // never reach the segment walk.
            if (string.IsNullOrWhiteSpace(target) || target.IndexOf('\\') >= 0 || target.IndexOf(':') >= 0) throw new InvalidDataException("Relación interna inválida.");
            // Relative targets are resolved against the xl/ folder that holds workbook.xml, and a
            // leading slash means the path is from the package root. Both "worksheets/sheet1.xml"
            // and "/xl/worksheets/sheet1.xml" give "xl/worksheets/sheet1.xml".
            string raw = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
            var parts = new List<string>();
            foreach (var part in raw.Split('/'))
            {
                if (part == "." || part == "") continue;
                // A ".." pops the previous segment and may not climb above the root. "/../x"
                // throws here, while "../x" becomes "x" and is rejected by the worksheets check
                // below.
                if (part == "..") { if (parts.Count == 0) throw new InvalidDataException("Relación fuera del libro."); parts.RemoveAt(parts.Count - 1); }
                else parts.Add(part);
            }
            var normalized = string.Join("/", parts);
            // The prefix check runs on the normalized path, so "worksheets/../sharedStrings.xml"
            // becomes "xl/sharedStrings.xml" and is refused.
            if (!normalized.StartsWith("xl/worksheets/", StringComparison.Ordinal)) throw new InvalidDataException("La hoja apunta fuera de worksheets.");
            return normalized;
        }
        /// <summary>
        /// strings is the shared-string table already read by ReadWorkbook, indexed by the value of
        /// "s" cells.
        /// </summary>
        static Worksheet LoadSheet(ZipArchive zip, string name, string path, List<string> strings)
        {
            var doc = Part(zip, path);
            var ws = new Worksheet { Name = name, Rows = new SortedDictionary<int, Dictionary<int, Value>>() };
            // Cell count across the whole sheet, not per row, so the 2,000,000 limit caps the
            // total work for one sheet.
            int cells = 0;
            foreach (var row in doc.Root.Element(Main + "sheetData").Elements(Main + "row"))
            {
                int rowNo;
                // Every row needs an explicit r attribute in Excel's 1..1048576 range, and each
                // number may appear only once.
                if (!int.TryParse((string)row.Attribute("r"), out rowNo) || rowNo < 1 || rowNo > 1048576 || ws.Rows.ContainsKey(rowNo)) throw new InvalidDataException("Fila XML inválida o repetida.");
                if (ws.Rows.Count >= 200000) throw new InvalidDataException("El libro supera 200.000 filas por hoja.");
                var dict = new Dictionary<int, Value>();
                foreach (var c in row.Elements(Main + "c"))
                {
                    if (++cells > 2000000) throw new InvalidDataException("El libro supera el límite de celdas de lectura.");
                    string address = (string)c.Attribute("r");
                    int col = Column(address);
                    var addressDigits = Regex.Match(address, @"([0-9]+)$");
                    // The row part of the cell reference must equal the enclosing row's number, so
                    // a cell "B6" inside row 5 is rejected, as is a second cell in the same
                    // column.
                    if (int.Parse(addressDigits.Value, CoreCodec.Invariant) != rowNo || dict.ContainsKey(col)) throw new InvalidDataException("Celda repetida o fuera de su fila.");
                    string kind = (string)c.Attribute("t");
                    string txt = (string)c.Element(Main + "v");
                    // Shared-string cells hold an index into strings; an index that does not parse
                    // or is out of range fails the whole sheet.
                    if (kind == "s") { int idx; if (!int.TryParse(txt, out idx) || idx < 0 || idx >= strings.Count) throw new InvalidDataException("Índice shared string inválido."); txt = strings[idx]; }
                    else if (kind == "inlineStr") txt = string.Concat(c.Descendants(Main + "t").Select(t => t.Value));
                    // A missing s attribute leaves the style at 0; a present but non-numeric one
                    // throws.
                    int style = 0; var sAttr = c.Attribute("s"); if (sAttr != null && !int.TryParse(sAttr.Value, out style)) throw new InvalidDataException("Estilo inválido.");
                    if (txt != null && txt.Length > 32767) throw new InvalidDataException("Texto supera el límite de celda de Excel.");
                    dict.Add(col, new Value { Text = txt, Kind = kind, Style = style, Formula = c.Element(Main + "f") != null });
                }
                ws.Rows.Add(rowNo, dict);
            }
            // A row counts as the header row only if its normalized values contain all six of
            // these labels, in any columns.
            string[] required = { "reservation#", "days reserved", "seat price", "total price", "currency cd", "exchange rate" };
            // Only the first 100 rows are searched, so a header further down leaves Headers null
            // and the sheet is treated as having no header.
            foreach (var r in ws.Rows.Where(r => r.Key <= 100))
            {
                var headerValues = r.Value.Values.Select(v => Header(v.Text)).ToList();
                if (required.All(headerValues.Contains))
                {
                    // Two qualifying rows make the sheet ambiguous and throw, instead of one
                    // silently taking precedence.
                    if (ws.Headers != null) throw new InvalidDataException("Hay más de un encabezado original en la hoja.");
                    ws.HeaderRow = r.Key;
                    ws.Headers = new Dictionary<string, int>(StringComparer.Ordinal);
                    ws.OriginalHeaders = new Dictionary<int, string>();
                    foreach (var cell in r.Value)
                        if (!string.IsNullOrWhiteSpace(cell.Value.Text))
                        {
                            var h = Header(cell.Value.Text);
                            // Labels that normalize equally, such as "Seat Price" and "seat
                            // price", count as duplicates. This keeps the Headers lookup
                            // one-to-one and makes the original labels used as Raw keys distinct.
                            if (ws.Headers.ContainsKey(h)) throw new InvalidDataException("Encabezado duplicado en la hoja original.");
                            ws.Headers.Add(h, cell.Key); ws.OriginalHeaders.Add(cell.Key, cell.Value.Text);
                        }
                }
            }
            return ws;
        }
        /// <summary>
        /// Returns a blank Value (null Text and Kind) when the sheet lacks the header or the row
        /// lacks that cell, so callers treat both cases as an empty cell.
        /// </summary>
        static Value Get(Worksheet s, Dictionary<int, Value> row, string header)
        {
            int col; Value v;
            if (!s.Headers.TryGetValue(Header(header), out col) || !row.TryGetValue(col, out v)) return new Value();
            return v;
        }
        /// <summary>
        /// Trimmed text that is never null; a missing column or cell gives "".
        /// </summary>
        static string Text(Worksheet s, Dictionary<int, Value> row, string header) { return (Get(s, row, header).Text ?? "").Trim(); }
        /// <summary>
        /// Returns null for a blank cell without adding an error. Callers that need a value must
        /// reject null themselves.
        /// </summary>
        static decimal? Number(Value value, string label, int row, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(value.Text)) return null;
            decimal n;
            // Boolean and error cells are refused even if their text parses. NumberStyles.Float
            // accepts a sign, a decimal point and an exponent but no group separators, so "1.5E2"
            // gives 150 while "1,234.5" is reported as invalid.
            if (value.Kind == "b" || value.Kind == "e" || !decimal.TryParse(value.Text.Trim(), NumberStyles.Float, CoreCodec.Invariant, out n)) { errors.Add("Número inválido en " + label + ", fila " + row + " (se requiere notación decimal inequívoca)."); return null; }
            return n;
        }
        /// <summary>
        /// Reads a date either from an Excel serial number, when the cell is numeric and its style
        /// is a date style, or from text in one of the fixed formats. Any other input adds an error
        /// and returns null.
        /// </summary>
        static DateTime? DateValue(Value value, bool date1904, HashSet<int> dateStyles, string label, int row, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(value.Text)) return null;
            DateTime d;
            string raw = value.Text.Trim();
            var formats = new[] { "M/d/yyyy h:mm:ss tt", "M/d/yyyy h:mm tt", "M/d/yyyy", "yyyy-MM-ddTHH:mm:ss.fffffff", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };
            // Numeric cells with a date style use only the serial path. If the serial is unusable
            // they fall through to the error and are not retried as text.
            if ((value.Kind == null || value.Kind == "n") && dateStyles.Contains(value.Style))
            {
                decimal serial;
                if (decimal.TryParse(raw, NumberStyles.Float, CoreCodec.Invariant, out serial))
                    try
                    {
                        // In the 1900 system, serial 60 is Excel's non-existent 29 February 1900,
                        // so any value from 60 up to just below 61 is rejected.
                        if (!date1904 && serial >= 60m && serial < 61m) throw new ArgumentException();
                        // Serials below 60 count from 1899-12-31, so serial 1 is 1900-01-01. From
                        // 61 on, the epoch moves back one day to absorb the fictitious leap day,
                        // so serial 61 is 1900-03-01. In the 1904 system, serial 0 is 1904-01-01.
                        var epoch = date1904 ? new DateTime(1904, 1, 1) : serial < 60m ? new DateTime(1899, 12, 31) : new DateTime(1899, 12, 30);
                        // The fractional part is the time of day: 864000000000 ticks per day, so
                        // 1.5 adds 1296000000000 ticks, that is one day and twelve hours.
                        long ticks = decimal.ToInt64(decimal.Round(serial * 864000000000m, 0, MidpointRounding.AwayFromZero));
                        return DateTime.SpecifyKind(epoch.AddTicks(ticks), DateTimeKind.Unspecified);
                    }
                    catch (Exception ex) { if (!(ex is ArgumentException || ex is OverflowException)) throw; }
            }
            else if (value.Kind != "b" && value.Kind != "e" && DateTime.TryParseExact(raw, formats, CoreCodec.Invariant, DateTimeStyles.None, out d)) return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
            errors.Add("Fecha inválida en " + label + ", fila " + row + ". Use el formato del reporte o ISO sin zona horaria.");
            return null;
        }
        /// <summary>
        /// Returns the cellXfs indexes whose number format displays a date or time. Those indexes
        /// are the values of a cell's s attribute.
        /// </summary>
        static HashSet<int> DateStyles(ZipArchive zip)
        {
            var result = new HashSet<int>();
            if (zip.GetEntry("xl/styles.xml") == null) return result;
            var doc = Part(zip, "xl/styles.xml");
            var formats = new Dictionary<int, string>();
            var numFmts = doc.Root.Element(Main + "numFmts");
            // Custom formats are keyed by numFmtId; a repeated id keeps its last formatCode.
            if (numFmts != null) foreach (var f in numFmts.Elements(Main + "numFmt")) formats[int.Parse((string)f.Attribute("numFmtId"), CoreCodec.Invariant)] = (string)f.Attribute("formatCode");
            var xfs = doc.Root.Element(Main + "cellXfs"); int i = 0;
            if (xfs != null) foreach (var xf in xfs.Elements(Main + "xf"))
            {
                // A missing numFmtId counts as 0, the general format, which is not a date.
                int id = int.Parse((string)xf.Attribute("numFmtId") ?? "0", CoreCodec.Invariant);
                // Built-in ids 14 to 22 and 45 to 47 are the SpreadsheetML built-in date and time
                // formats.
                bool date = (id >= 14 && id <= 22) || (id >= 45 && id <= 47);
                string code;
                if (formats.TryGetValue(id, out code))
                {
                    // A custom code with the same id replaces the built-in test. Quoted literals,
                    // escaped characters and bracketed sections such as [Red] or [h] are stripped
                    // first, so "\"days\" 0" is not a date while "yyyy-mm-dd" is.
                    var withoutLiterals = Regex.Replace(code, "\"[^\"]*\"|\\\\.|\\[[^\\]]*\\]", "");
                    date = Regex.IsMatch(withoutLiterals, "[ydhms]", RegexOptions.IgnoreCase);
                }
                if (date) result.Add(i);
                // The counter follows element position, because cellXfs is referenced by index and
                // not by an id attribute.
                i++;
            }
            return result;
        }
        /// <summary>
        /// Fills batch.Rows from the data rows below source.HeaderRow. It returns early, with
        /// errors, when headers are missing; otherwise it adds per-row errors and keeps going.
        /// allowEmpty is true only for the Modified Yesterday sheet.
        /// </summary>
        static void ParseSheet(ImportBatch batch, Worksheet source, bool date1904, HashSet<int> dateStyles, bool allowEmpty)
        {
            if (source.Headers == null) { batch.Errors.Add("La pestaña \"" + source.Name + "\" no contiene los encabezados requeridos del reporte original, incluidos moneda y tipo de cambio. No se importó otra pestaña."); return; }
            foreach (var required in new[] { "Brand Desc", "Res Proj CO TS", "Res Proj CI TS", "Prod Code", "Prod Desc", "Vehicle Class", "Contract ID", "Contract Name" })
                if (!source.Headers.ContainsKey(Header(required))) batch.Errors.Add("Falta el encabezado requerido " + required + ".");
            // Stops on any error already in the batch, not only the ones just added for missing
            // headers.
            if (batch.Errors.Count > 0) return;
            var fileDates = new List<DateTime>();
            // Only cells above the header row are scanned for a declared reference date, such as
            // "Report Date: yyyy-MM-dd".
            foreach (var cells in source.Rows.Where(r => r.Key < source.HeaderRow))
                foreach (var cell in cells.Value.Values)
                {
                    var m = Regex.Match(cell.Text ?? "", @"(?:Report Date|As of|Fecha del reporte|Fecha de referencia)\s*[:=]\s*(\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4})(?!\d)", RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    // Slashed dates are never parsed, because day and month order cannot be told
                    // apart. They only add a warning and leave the date to be chosen by hand.
                    if (m.Groups[1].Value.Contains("/")) batch.Warnings.Add("La fecha de referencia escrita con barras requiere selección manual para evitar ambigüedad de día y mes.");
                    else { DateTime parsed; if (DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd", CoreCodec.Invariant, DateTimeStyles.None, out parsed)) fileDates.Add(parsed.Date); else batch.Errors.Add("La fecha ISO de referencia declarada en el libro es inválida."); }
                }
            // All declared ISO dates must agree. A single date becomes DeclaredReportDate and also
            // ReportDate, unless ReportDate was already set.
            if (fileDates.Distinct().Count() > 1) batch.Errors.Add("La fuente declara varias fechas de referencia contradictorias."); else if (fileDates.Count > 0) { batch.DeclaredReportDate = DateTime.SpecifyKind(fileDates[0], DateTimeKind.Unspecified); if (!batch.ReportDate.HasValue) batch.ReportDate = batch.DeclaredReportDate; }
            // The lookup uses normalized keys, so a column titled "Seller", "Vendor" or "Vendedor"
            // in any case silences this warning.
            if (!source.Headers.ContainsKey("seller") && !source.Headers.ContainsKey("vendor") && !source.Headers.ContainsKey("vendedor")) batch.Warnings.Add("El reporte no declara vendedor independiente; se conserva Contract Name y Booking Source por separado.");
            var seen = new Dictionary<string, Reservation>(StringComparer.Ordinal);
            foreach (var rowPair in source.Rows.Where(r => r.Key > source.HeaderRow))
            {
                int rowNo = rowPair.Key; var cells = rowPair.Value;
                // Rows whose cells are all blank and carry no formula are skipped silently. A
                // blank formula cell keeps the row so that it is reported below.
                if (cells.Values.All(v => string.IsNullOrWhiteSpace(v.Text) && !v.Formula)) continue;
                // A row whose Reservation# cell repeats the header text is a repeated header, for
                // example from pasted report pages; it is skipped with a warning.
                if (Header(Text(source, cells, "Reservation#")) == Header("Reservation#")) { batch.Warnings.Add("Encabezado repetido omitido en fila " + rowNo + "."); continue; }
                // Formula and error cells anywhere in the row are errors. The row is still parsed
                // so that its other problems are reported too.
                foreach (var cell in cells) { if (cell.Value.Formula) batch.Errors.Add("Fórmula en datos originales de la fila " + rowNo + "; exporte valores calculados desde el sistema."); if (cell.Value.Kind == "e") batch.Errors.Add("Celda de error Excel en la fila " + rowNo + "."); }
                var reservationRaw = Get(source, cells, "Reservation#"); string reservation = (reservationRaw.Text ?? "").Trim();
                // A numeric Reservation# is normalized to an integer string, so "12345.0" and
                // "1.2345E4" both become "12345". A fractional value keeps its raw text and adds
                // an error.
                if ((reservationRaw.Kind == null || reservationRaw.Kind == "n") && !string.IsNullOrWhiteSpace(reservation))
                {
                    decimal numeric;
                    if (!decimal.TryParse(reservation, NumberStyles.Float, CoreCodec.Invariant, out numeric) || decimal.Truncate(numeric) != numeric) batch.Errors.Add("Número de reserva numérico no entero en fila " + rowNo + ".");
                    else reservation = numeric.ToString("0", CoreCodec.Invariant);
                }
                else if (reservationRaw.Kind == "b" || reservationRaw.Kind == "e") batch.Errors.Add("Tipo inválido de número de reserva en fila " + rowNo + ".");
                var days = Number(Get(source, cells, "Days Reserved"), "Days Reserved", rowNo, batch.Errors);
                int realDays = 0;
                // Days must be a whole number from 1 to int.MaxValue. The upper bound is checked
                // before ToInt32 so it cannot overflow. For "2.5" or a blank cell the error is
                // added and Days stays 0.
                if (days.HasValue && days.Value > 0 && days.Value <= int.MaxValue && decimal.Truncate(days.Value) == days.Value) realDays = decimal.ToInt32(days.Value);
                else batch.Errors.Add("Days Reserved vacío, fraccionario o inválido en fila " + rowNo + ".");
                // Exchange Rate is parsed only so that a non-numeric value is reported; the number
                // itself is not stored on the reservation.
                Number(Get(source, cells, "Exchange Rate"), "Exchange Rate", rowNo, batch.Errors);
                var advRaw = Get(source, cells, "Adv Book Days"); if (!string.IsNullOrWhiteSpace(advRaw.Text)) Number(advRaw, "Adv Book Days", rowNo, batch.Errors);
                var r = new Reservation
                {
                    Id = reservation,
                    Brand = Text(source, cells, "Brand Desc"), FirstName = Text(source, cells, "First Name"), LastName = Text(source, cells, "Last Name"),
                    ProductCode = Text(source, cells, "Prod Code"), ProductDescription = Get(source, cells, "Prod Desc").Text ?? "",
                    VehicleClass = Text(source, cells, "Vehicle Class"), ContractId = Text(source, cells, "Contract ID"), ContractName = Text(source, cells, "Contract Name"),
                    Currency = Text(source, cells, "Currency Cd").ToUpperInvariant(), Seller = Text(source, cells, source.Headers.ContainsKey("seller") ? "Seller" : source.Headers.ContainsKey("vendor") ? "Vendor" : "Vendedor"),
                    Days = realDays,
                    SeatPrice = Number(Get(source, cells, "Seat Price"), "Seat Price", rowNo, batch.Errors),
                    TotalPrice = Number(Get(source, cells, "Total Price"), "Total Price", rowNo, batch.Errors),
                    Pickup = DateValue(Get(source, cells, "Res Proj CO TS"), date1904, dateStyles, "Res Proj CO TS", rowNo, batch.Errors),
                    ReturnDate = DateValue(Get(source, cells, "Res Proj CI TS"), date1904, dateStyles, "Res Proj CI TS", rowNo, batch.Errors),
                    SourceFile = batch.FileName, SourceSheet = batch.Sheet, SourceRow = rowNo, ReportDate = batch.ReportDate
                };
                // The optional dates are read only when their column exists, so a report without
                // them adds no errors and leaves the properties unset.
                if (source.Headers.ContainsKey("res create date")) r.CreatedDate = DateValue(Get(source, cells, "Res Create Date"), date1904, dateStyles, "Res Create Date", rowNo, batch.Errors);
                if (source.Headers.ContainsKey("mod date")) r.ModifiedDate = DateValue(Get(source, cells, "Mod Date"), date1904, dateStyles, "Mod Date", rowNo, batch.Errors);
                if (source.Headers.ContainsKey("cancel date")) r.CancelDate = DateValue(Get(source, cells, "Cancel Date"), date1904, dateStyles, "Cancel Date", rowNo, batch.Errors);
                // Raw keeps every header column by its original label, with null where the row has
                // no cell. Labels are distinct because duplicates were rejected in LoadSheet, so
                // Add cannot collide.
                foreach (var pair in source.OriginalHeaders) { Value v; r.Raw.Add(pair.Value, cells.TryGetValue(pair.Key, out v) ? v.Text : null); }
                // Non-empty cells in columns without a header are kept under "__column_" plus the
                // column number, for example "__column_28" for column AB.
                foreach (var cell in cells.Where(v => !source.OriginalHeaders.ContainsKey(v.Key) && !string.IsNullOrEmpty(v.Value.Text))) r.Raw.Add("__column_" + cell.Key, cell.Value.Text);
                CoreCodec.Validate(r, batch.Errors, batch.Warnings);
                Reservation existing;
                // Duplicate ids are judged within this sheet only; the first row with an id stays,
                // and later rows are counted but never added.
                if (seen.TryGetValue(r.Id, out existing))
                {
                    batch.DuplicateCount++;
                    // A later row is a harmless repeat only when its Fingerprint and all three
                    // optional dates match the first row. Anything else is an error naming both
                    // rows.
                    if (CoreCodec.Fingerprint(existing) == CoreCodec.Fingerprint(r) && existing.CreatedDate == r.CreatedDate && existing.ModifiedDate == r.ModifiedDate && existing.CancelDate == r.CancelDate)
                        batch.Warnings.Add("Duplicado idéntico omitido en fila " + r.SourceRow + ".");
                    else batch.Errors.Add("Duplicado contradictorio entre filas " + existing.SourceRow + " y " + r.SourceRow + "; requiere resolución visible en el reporte.");
                    continue;
                }
                seen.Add(r.Id, r); batch.Rows.Add(r);
            }
            // An empty reservation sheet is an error, but the Modified Yesterday sheet may
            // legitimately have no rows.
            if (!allowEmpty && batch.Rows.Count == 0) batch.Errors.Add("El reporte no contiene reservas importables.");
        }
        /// <summary>
        /// Turns an exception into one user-facing message. InvalidDataException messages are shown
        /// as written, and other types get a generic message with the exception type name.
        /// </summary>
        static string ReadFailure(Exception ex)
        {
            if (ex is InvalidDataException) return ex.Message;
            if (ex is XmlException) return "XML inválido o DTD no permitido; no se importó el libro.";
            if (ex is UnauthorizedAccessException) return "No se puede leer el archivo seleccionado.";
            return "No se pudo validar el libro .xlsx (" + ex.GetType().Name + ").";
        }
        /// <summary>
        /// Reads only the reservation sheet and returns that batch with the workbook-level errors
        /// and warnings merged into it. It also reports an error when the date passed in disagrees
        /// with the date the workbook declares.
        /// </summary>
        public static ImportBatch Read(string path, DateTime? referenceDate)
        {
            var report = ReadWorkbook(path, referenceDate, false);
            var batch = report.Next60;
            batch.Errors.AddRange(report.Errors); batch.Warnings.AddRange(report.Warnings);
            if (batch.DeclaredReportDate.HasValue && batch.ReportDate.HasValue && batch.ReportDate.Value.Date != batch.DeclaredReportDate.Value.Date) batch.Errors.Add("La fecha seleccionada contradice la fecha de referencia declarada en el libro.");
            return batch;
        }

        /// <summary>
        /// Like Read, but also parses a Modified Yesterday sheet into report.Modified and returns
        /// the whole ReportBatch without merging into one batch.
        /// </summary>
        public static ReportBatch ReadReport(string path, DateTime? referenceDate) { return ReadWorkbook(path, referenceDate, true); }

        /// <summary>
        /// Errors never escape except OutOfMemoryException and StackOverflowException: structural
        /// failures become one entry in report.Errors, and row-level problems stay in the batches.
        /// </summary>
        static ReportBatch ReadWorkbook(string path, DateTime? referenceDate, bool includeModified)
        {
            var report = new ReportBatch { FileName = Path.GetFileName(path), Next60 = new ImportBatch() };
            var batch = report.Next60;
            // The reference date is applied before parsing, so batch.ReportDate and the Modified
            // batch created below start from it.
            batch.FileName = report.FileName; report.SetReferenceDate(referenceDate);
            try
            {
                if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Seleccione un archivo .xlsx.");
                using (var memory = new MemoryStream())
                {
                    // The file is copied into memory after the size check, so hashing and ZIP
                    // reading do not depend on the file after it is closed.
                    using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (input.Length > MaxFileBytes) throw new InvalidDataException("El libro supera 100 MB."); input.CopyTo(memory); }
                    // The hash covers every byte of the file. Position is reset before hashing and
                    // again before the ZIP reads the same stream.
                    memory.Position = 0; using (var sha = SHA256.Create()) report.FileHash = CoreCodec.Hex(sha.ComputeHash(memory)); batch.FileHash = report.FileHash; memory.Position = 0;
                    // leaveOpen is true because the outer using owns the MemoryStream.
                    using (var zip = new ZipArchive(memory, ZipArchiveMode.Read, true))
                    {
                if (zip.Entries.Count > 2048) throw new InvalidDataException("El libro contiene demasiadas partes.");
                // Every entry is screened before any XML is parsed. Names must be unique, the
                // checked sum of declared sizes turns overflow into an exception, and
                // external-link parts or a VBA project reject the workbook.
                long expanded = 0; var names = new HashSet<string>(StringComparer.Ordinal); foreach (var e in zip.Entries) { if (!names.Add(e.FullName)) throw new InvalidDataException("Parte ZIP duplicada."); expanded = checked(expanded + e.Length); if (expanded > MaxExpandedBytes || e.Length > MaxPartBytes) throw new InvalidDataException("Libro comprimido supera límites de lectura."); if (e.FullName.StartsWith("xl/externalLinks/", StringComparison.Ordinal) || e.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El libro contiene macros o vínculos externos; exporte un reporte de datos .xlsx."); }
                        var shared = new List<string>(); if (zip.GetEntry("xl/sharedStrings.xml") != null)
                            foreach (var si in Part(zip, "xl/sharedStrings.xml").Root.Elements(Main + "si")) { string t = string.Concat(si.Descendants(Main + "t").Select(x => x.Value)); if (shared.Count >= 2000000 || t.Length > 32767) throw new InvalidDataException("Shared strings excede límites de lectura."); shared.Add(t); }
                        var book = Part(zip, "xl/workbook.xml"); var rels = Part(zip, "xl/_rels/workbook.xml.rels");
                        var relMap = new Dictionary<string, string>(StringComparer.Ordinal);
                        // Relationship ids must be unique, and any relationship marked External
                        // rejects the whole workbook, not just the sheet that uses it.
                        foreach (var rel in rels.Root.Elements()) { string id = (string)rel.Attribute("Id"); if (relMap.ContainsKey(id)) throw new InvalidDataException("Relación del libro duplicada."); if ((string)rel.Attribute("TargetMode") == "External") throw new InvalidDataException("El libro usa relaciones externas no admitidas."); relMap.Add(id, (string)rel.Attribute("Target")); }
                        // A missing workbookPr is replaced by an empty element, so the attribute
                        // read yields null and the 1900 date system is used.
                        var date1904Raw = (string)(book.Root.Element(Main + "workbookPr") ?? new XElement("unused")).Attribute("date1904"); bool date1904 = date1904Raw == "1" || string.Equals(date1904Raw, "true", StringComparison.OrdinalIgnoreCase);
                        var numericDateStyles = DateStyles(zip);
                        var sheets = book.Root.Element(Main + "sheets").Elements(Main + "sheet").ToList();
                        Func<XElement,string> sheetName=sh=>(string)sh.Attribute("name")??"";
                        // Sheet names are compared after trimming and without regard to case, so "
                        // next 60 days " matches.
                        var reservationSheets=sheets.Where(sh=>string.Equals(sheetName(sh).Trim(),"Next 60 Days",StringComparison.OrdinalIgnoreCase)).ToList();
                        // These sheets are found even when includeModified is false, so the
                        // format-based search below always skips them.
                        var modifiedSheets=sheets.Where(sh=>string.Equals(sheetName(sh).Trim(),"Modified Yesterday",StringComparison.OrdinalIgnoreCase)).ToList();
                        // The Modified batch is created, before any sheet is parsed, only when
                        // ReadReport asked for it and such a sheet exists. Without it,
                        // report.Modified stays null, which the code below checks.
                        report.ModifiedPresent=includeModified&&modifiedSheets.Count>0; if(report.ModifiedPresent)report.Modified=new ImportBatch{FileName=report.FileName,FileHash=report.FileHash,Sheet=sheetName(modifiedSheets[0]),ReportDate=report.ReportDate};
                        if (reservationSheets.Count > 1) throw new InvalidDataException("Hay varias pestañas con el nombre Next 60 Days; deje una única fuente para importar.");
                        if (includeModified && modifiedSheets.Count > 1) throw new InvalidDataException("Hay varias pestañas con el nombre Modified Yesterday; no se puede elegir una fuente sin ambigüedad.");
                        // Resolves the sheet's r:id through the relationship map, confines the
                        // target to xl/worksheets/, and fully loads it. Any exception from a load
                        // ends the whole read in the outer catch.
                        Func<XElement,Worksheet> load=sh=>{string rid=(string)sh.Attribute(Rel+"id");string rp;if(!relMap.TryGetValue(rid,out rp))throw new InvalidDataException("Hoja sin relación válida.");return LoadSheet(zip,sheetName(sh),PathPart(rp),shared);};
                        Worksheet source;
                        if (reservationSheets.Count == 1) { batch.Sheet = sheetName(reservationSheets[0]); source = load(reservationSheets[0]); }
                        else
                        {
                            var candidates = new List<Worksheet>();
                            foreach (var sh in sheets)
                            {
                                // The modified sheet is always excluded from detection by format.
                                // It can never stand in for the reservation sheet.
                                if (modifiedSheets.Contains(sh)) continue;
                                var s = load(sh);
                                // Only sheets whose header row was found can be candidates.
                                if (s.Headers != null) candidates.Add(s);
                            }
                            // Exactly one candidate is required; none or several throw instead of
                            // guessing.
                            if (candidates.Count != 1) throw new InvalidDataException(candidates.Count == 0 ? "No se encontró Next 60 Days ni una hoja con el formato original de reservas, moneda y tipo de cambio. La hoja modificada no es una fuente importable." : "No se encontró Next 60 Days y hay varias hojas con el esquema original; no se puede elegir una fuente sin ambigüedad.");
                            source = candidates[0]; batch.Sheet = source.Name;
                            batch.Warnings.Add("No se encontró la pestaña Next 60 Days. Por compatibilidad con reportes anteriores, se detectó por formato la hoja \"" + source.Name + "\"; revísela antes de confirmar.");
                        }
                        // Reservation-sheet errors stay in batch, because ParseSheet does not
                        // throw for row-level problems.
                        ParseSheet(batch, source, date1904, numericDateStyles, false);
                        if (includeModified && report.ModifiedPresent)
                        {
                            try
                            {
                                // The Modified sheet is parsed with allowEmpty true, so an empty
                                // activity sheet is not an error.
                                var activity=load(modifiedSheets[0]); ParseSheet(report.Modified,activity,date1904,numericDateStyles,true);
                                var dates=new List<DateTime>();
                                // Only ISO activity dates above the header row are read. An
                                // unparseable one is an error in the Modified batch, and slashed
                                // dates are ignored.
                                foreach(var r in activity.Rows.Where(r=>r.Key<activity.HeaderRow))foreach(var cell in r.Value.Values){var m=Regex.Match(cell.Text??"",@"(?:Activity Date|Fecha de actividad)\s*[:=]\s*(\d{4}-\d{2}-\d{2})(?!\d)",RegexOptions.IgnoreCase);if(m.Success){DateTime d;if(DateTime.TryParseExact(m.Groups[1].Value,"yyyy-MM-dd",CoreCodec.Invariant,DateTimeStyles.None,out d))dates.Add(d);else report.Modified.Errors.Add("La fecha ISO de actividad declarada es inválida.");}}
                                if(dates.Distinct().Count()>1)report.Modified.Errors.Add("Hay fechas declaradas de actividad contradictorias.");else if(dates.Count>0)report.DeclaredActivityDate=dates[0];
                            }
                            catch (Exception ex) { if (ex is OutOfMemoryException || ex is StackOverflowException) throw; report.Modified.Errors.Add(ReadFailure(ex)); }
                        }
                        // Declared report dates from both sheets must agree after reducing to the
                        // date part; the Modified batch is skipped when it was never created.
                        var declared = new[] { batch, report.Modified }.Where(b => b != null && b.DeclaredReportDate.HasValue).Select(b => b.DeclaredReportDate.Value.Date).Distinct().ToList();
                        if (declared.Count > 1) report.Errors.Add("Las hojas declaran fechas de referencia contradictorias."); else if (declared.Count == 1) report.DeclaredReportDate = DateTime.SpecifyKind(declared[0], DateTimeKind.Unspecified);
                        // Applied again now that report.DeclaredReportDate may have been set from
                        // the sheets.
                        report.SetReferenceDate(referenceDate);
                        if (!report.ReportDate.HasValue) report.Warnings.Add("El reporte no declara fecha de referencia: selecciónela expresamente antes de confirmar.");
                        // In report mode, batch messages are copied to the report with sheet-name
                        // prefixes on errors. In Read mode, only a note is added here, and Read
                        // merges report messages into the batch itself.
                        if (includeModified) { report.Errors.AddRange(batch.Errors.Select(e => "Next 60 Days: " + e)); if (report.Modified != null) report.Errors.AddRange(report.Modified.Errors.Select(e => "Modified Yesterday: " + e)); report.Warnings.AddRange(batch.Warnings); if (report.Modified != null) report.Warnings.AddRange(report.Modified.Warnings); report.Warnings.Add(report.ModifiedPresent ? "Next 60 Days y Modified Yesterday se conservan como conjuntos separados del mismo reporte." : "Modified Yesterday no incluida en este reporte."); if (report.Modified != null && report.Modified.Rows.Count == 0 && report.Modified.Errors.Count == 0) report.Warnings.Add("Modified Yesterday presente, sin actividad informada."); }
                        else report.Warnings.Add("Se importa sólo la hoja \"" + source.Name + "\". Las demás pestañas y sus filas no se concatenan.");
                    }
                }
            }
            catch (Exception ex) { if (ex is OutOfMemoryException || ex is StackOverflowException) throw; report.Errors.Add(ReadFailure(ex)); }
            // Always returned, even after a failure, so callers read the outcome from Errors and
            // Warnings rather than from an exception.
            return report;
        }
    }
}
