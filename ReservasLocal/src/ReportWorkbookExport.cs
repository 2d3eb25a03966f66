/*
 * Exports a stored batch of reservations to an .xlsx file by writing the Open XML parts by hand
 * into a ZipArchive. WriteModified writes one styled Modified Yesterday sheet with a legend. The
 * Write overload that takes a catalog writes typed Next 60 Days and Modified Yesterday sheets from
 * ReservationTable data, and the overload without one writes each reservation's raw values plus
 * six metadata columns. Each entry point checks its arguments, confirms that the stored counts
 * match the loaded snapshots and checks XLSX limits before writing; it then builds the package in
 * a uniquely named temporary file beside the target, reopens it with Verify, and only then
 * replaces or creates the target. Package writes the shared package and workbook parts, each sheet
 * writer adds one worksheet part, and Cell, Column, ExcelDate and SpreadsheetText turn values into
 * cell XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ReservasLocal {
  public static class ReportWorkbookExport {
    /// <summary>
    /// Invariant culture keeps decimal points, dates and row numbers in the XML the same on every
    /// machine regardless of regional settings, as the XLSX format needs for numeric values and
    /// references.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Main is the SpreadsheetML namespace used for workbook and worksheet elements and matched
    /// again in Verify; Rel qualifies the r:id attribute on sheet entries; PackageRel is the
    /// namespace of the .rels parts.
    /// </summary>
    const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    const string PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Headers appended after the raw columns by Sheet; their order must match the per-row values
    /// array there: reservation id, batch id, source file, source sheet, source row and the batch
    /// reference date.
    /// </summary>
    static readonly string[] Metadata = new[] {
      "Exportación: reserva del snapshot", "Exportación: ID del lote",
      "Exportación: archivo fuente", "Exportación: hoja fuente",
      "Exportación: fila fuente", "Exportación: fecha de referencia"
    };
    /// <summary>
    /// Excel's per-sheet limits of 1,048,576 rows and 16,384 columns and 32,767 characters per
    /// cell; row checks subtract the header row, and WriteModified also subtracts the blank row and
    /// the legend.
    /// </summary>
    const int MaxRows = 1048576;
    const int MaxColumns = 16384;
    const int MaxText = 32767;
    /// <summary>
    /// Notices written as the single row under an "Estado de la hoja" header instead of a table:
    /// Missing when the batch did not include the Modified Yesterday sheet, Empty when it did but
    /// had no rows. Missing is also added to the warnings.
    /// </summary>
    const string Missing = "Modified Yesterday no incluida en este lote; no se puede afirmar que no hubo actividad.";
    const string Empty = "Modified Yesterday incluida sin registros (sin actividad en la hoja importada).";
    /// <summary>
    /// Legend lines written one per row below the styled sheet; StyledTableSheet picks each legend
    /// row's fill and font by its index, so reordering these entries means changing that mapping
    /// too.
    /// </summary>
    static readonly string[] Legend = {
      "Leyenda", "Cancelada / cancelado: fondo rosado.",
      "Confirmada: fondo azul claro.", "Member Num informado: fila subrayada.",
      "Total Price: negrita.", "Diff y %Diff negativos: rojo.",
      "iva: %Diff mostrado como 10,00 %."
    };

    /// <summary>
    /// Writes a workbook holding only the Modified Yesterday sheet, with row fills, fonts and a
    /// legend. columns picks and orders the exported columns; null exports every column of the
    /// built table.
    /// </summary>
    public static ReportWorkbookExportResult WriteModified(Store store, long reportId, string path, Catalog catalog,
        IList<string> columns) {
      if (store == null) throw new ArgumentNullException("store");
      if (catalog == null) throw new ArgumentNullException("catalog");
      if (reportId <= 0) throw new ArgumentException("Seleccione un lote para exportar.");
      if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException("El destino debe ser un archivo .xlsx.");
      // SingleOrDefault throws if more than one report has this id, so ids in store.GetReports()
      // are expected to be unique.
      var report = store.GetReports().SingleOrDefault(r => r.Id == reportId);
      if (report == null) throw new InvalidDataException("El lote seleccionado no existe.");
      var modified = store.GetReportReservations(reportId, "ModifiedYesterday");
      // The snapshot must hold exactly the stored ModifiedCount rows, and a batch without the
      // Modified sheet must have none; a mismatch stops the export before any file is touched.
      if (modified.Count != report.ModifiedCount || (!report.ModifiedPresent && modified.Count != 0))
        throw new InvalidDataException("Los conteos de Modified no coinciden con sus snapshots.");
      var warnings = new List<string>();
      if (!report.ModifiedPresent) warnings.Add(Missing);
      var data = ReservationTable.Build(modified, modified, catalog);
      var selected = SelectColumns(data, columns, "Modified Yesterday", warnings);
      ValidateTable(data, selected);
      // The sheet needs the header row, the data rows, one blank row and the legend; with 7 legend
      // lines at most MaxRows − 9 data rows fit.
      if (data.Rows.Count > MaxRows - Legend.Length - 2)
        throw new InvalidDataException("El lote y su leyenda superan el límite de filas de XLSX.");
      string target = Path.GetFullPath(path);
      string directory = Path.GetDirectoryName(target);
      if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("La carpeta de destino no existe.");
      // The temporary file lives in the target's folder under a random name and is opened with
      // CreateNew, so it never overwrites an existing file and File.Replace and File.Move stay on
      // one volume.
      string temporary = Path.Combine(directory, ".reservas-export-" + Guid.NewGuid().ToString("N") + ".tmp");
      try {
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
          // styles is created per export and passed to StyledTableSheet, which asks it for a style
          // id cell by cell; Package is told styled is true so it skips its own fixed styles.xml.
          var styles = new ReportWorkbookStyles();
          Package(zip, true, true);
          // The notice argument chooses what the sheet shows: null for the table when the Modified
          // sheet was present with rows, Empty when present with zero rows, and Missing when
          // absent.
          StyledTableSheet(zip, data, selected,
            report.ModifiedPresent ? (modified.Count == 0 ? Empty : null) : Missing, styles, warnings);
          // styles.Write is called after StyledTableSheet, once every styles.Get call for the
          // sheet has been made.
          styles.Write(zip);
        }
        // Verify runs after both using blocks close, because the archive writes its ZIP central
        // directory only when disposed; until Verify passes, the target file is left unchanged.
        Verify(temporary, 0, modified.Count, true);
        // File.Replace swaps the new file in when the target exists; otherwise File.Move renames
        // the temporary file. Either way the temporary path is gone afterwards, so the finally
        // block deletes it only when writing, verifying or moving failed.
        if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
      return new ReportWorkbookExportResult {
        ReportId = reportId, Next60Count = 0, ModifiedCount = modified.Count,
        ModifiedPresent = report.ModifiedPresent, Warning = string.Join(Environment.NewLine, warnings)
      };
    }

    /// <summary>
    /// The return value is a fill index for styles.Get. Cancelled statuses get Cancelled and
    /// confirmed ones Confirmed, checked in Spanish and English regardless of case. All other rows
    /// alternate between Normal and Alternate by their position in the table.
    /// </summary>
    static int RowFill(DataRow row, int index) {
      string status = Convert.ToString(row["Estado"], Invariant).Trim();
      if (new[] { "Cancelled", "Canceled", "Cancelada", "Cancelado" }.Any(s => string.Equals(s, status, StringComparison.OrdinalIgnoreCase))) return ReportWorkbookStyles.Cancelled;
      if (new[] { "Confirmed", "Confirmada" }.Any(s => string.Equals(s, status, StringComparison.OrdinalIgnoreCase))) return ReportWorkbookStyles.Confirmed;
      return index % 2 == 0 ? ReportWorkbookStyles.Normal : ReportWorkbookStyles.Alternate;
    }
    /// <summary>
    /// Returns true when any column whose name, after dropping an optional "Excel:" prefix and all
    /// whitespace, equals "MemberNum" ignoring case holds a non-blank value in this row; "Excel:
    /// Member Num" and "member num" both match. The result underlines the whole row.
    /// </summary>
    static bool HasMember(DataRow row) {
      return row.Table.Columns.Cast<DataColumn>().Any(c => {
        string columnName = c.ColumnName;
        if (columnName.StartsWith("Excel:", StringComparison.OrdinalIgnoreCase)) columnName = columnName.Substring(6);
        string normalized = string.Concat(columnName.Where(ch => !char.IsWhiteSpace(ch)));
        return string.Equals(normalized, "MemberNum", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(Convert.ToString(row[c], Invariant));
      });
    }
    /// <summary>
    /// Turns one cell value into the text written to the sheet and chooses its number format;
    /// numeric tells Cell whether the text goes in as a number or an inline string. A null result
    /// means no value, but the caller still writes a styled empty cell.
    /// </summary>
    static string StyledValue(object value, string header, List<string> warnings, out int format, out bool numeric) {
      format = ReportWorkbookStyles.General; numeric = false;
      if (value == null || value == DBNull.Value) return null;
      // Dates before 1900 cannot be Excel serials, so they are kept as text. Creation,
      // modification and cancellation dates always use format Date. Pickup and return dates, and
      // any date with a time part, use DateTime.
      if (value is DateTime) { var d = (DateTime)value; if (d < new DateTime(1900,1,1)) return d.ToString("dd/MM/yyyy HH:mm", Invariant); numeric = true; bool date = header=="Creación" || header=="Modificación" || header=="Cancelación"; format = !date && (header=="Retiro"||header=="Devolución" || d.TimeOfDay!=TimeSpan.Zero)?ReportWorkbookStyles.DateTime:ReportWorkbookStyles.Date; return ExcelDate(d); }
      // Only decimals, ints and the text columns Exchange Rate and Adv Book Days (header
      // whitespace collapsed, case ignored) are tried as numbers; anything else, or text that does
      // not parse, is returned unchanged as a string.
      string text = Convert.ToString(value, Invariant); decimal result;
      string normalized = Regex.Replace(header.Trim(), "\\s+", " ");
      bool numericCandidate = value is decimal || value is int || string.Equals(normalized, "Exchange Rate", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "Adv Book Days", StringComparison.OrdinalIgnoreCase);
      if (!numericCandidate || !decimal.TryParse(text.Trim(), NumberStyles.Float, Invariant, out result)) return text;
      // Rounding through "G15" keeps at most 15 significant digits, the precision Excel keeps for
      // numbers: 1234567890123.456 becomes 1234567890123.46. exact records whether
      // DisplayFormats.Money shows the original and the rounded value the same way.
      decimal roundTrip = decimal.Parse(result.ToString("G15", Invariant), NumberStyles.Float, Invariant);
      bool exact = DisplayFormats.Money(result) == DisplayFormats.Money(roundTrip);
      // Money values of 10^13 or more in magnitude are also passed through double, the type Excel
      // stores numbers in, and must still display the same through DisplayFormats.Money.
      if (DisplayFormats.IsMoneyColumn(header) && (roundTrip >= 10000000000000m || roundTrip <= -10000000000000m)) {
        decimal rebuilt; exact = exact && decimal.TryParse(((double)roundTrip).ToString("G17", Invariant), NumberStyles.Float, Invariant, out rebuilt) && DisplayFormats.Money(result) == DisplayFormats.Money(rebuilt);
      }
      // A money value that would display differently after this rounding is written as text; the
      // warning naming the column is added only once per header, however many cells hit it.
      if (DisplayFormats.IsMoneyColumn(header) && !exact) {
        string message = "Se conservaron como texto importes de " + header + " que exceden la precisión numérica de Excel para no perder centavos.";
        if (!warnings.Contains(message)) warnings.Add(message); return text;
      }
      // A positive %Diff whose display is exactly "10,00 %" gets format Iva, which is also made
      // bold below. Money columns pick MoneyInteger or MoneyFraction depending on whether the value
      // rounds to a whole number at 2 decimals. Other numbers use built-in format Integer for
      // integers, or Rate otherwise.
      numeric = true; if (header=="%Diff") format = result > 0 && DisplayFormats.Percent(result)=="10,00 %" ? ReportWorkbookStyles.Iva : ReportWorkbookStyles.Percent;
      else if (DisplayFormats.IsMoneyColumn(header)) format = decimal.Truncate(decimal.Round(roundTrip, 2, MidpointRounding.AwayFromZero)) == decimal.Round(roundTrip, 2, MidpointRounding.AwayFromZero) ? ReportWorkbookStyles.MoneyInteger : ReportWorkbookStyles.MoneyFraction;
      else format = decimal.Truncate(roundTrip) == roundTrip ? ReportWorkbookStyles.Integer : ReportWorkbookStyles.Rate; return roundTrip.ToString("G29", Invariant);
    }
    /// <summary>
    /// Writes sheet1 for WriteModified: a frozen header row styled bold and white on the Header
    /// fill, then either the data rows or one notice row, a blank row, and the legend. Every style
    /// id comes from styles.Get with a number format, font flags and a fill.
    /// </summary>
    static void StyledTableSheet(ZipArchive zip, DataTable table, string[] selected, string notice, ReportWorkbookStyles styles, List<string> warnings) {
      var headers = notice == null ? selected : new[] { "Estado de la hoja" };
      // tableLastRow is the last row of the header-plus-data block: row count plus 1 for a table,
      // or 2 for header plus notice. With 3 data rows it is 4, the legend fills rows 6 to 12 and
      // the dimension ends at row 12.
      int tableLastRow = notice == null ? table.Rows.Count + 1 : 2;
      using (var x = Writer(zip, "xl/worksheets/sheet1.xml")) {
        x.WriteStartElement("worksheet", Main);
        Element(x, "dimension", "ref", "A1:" + Column(headers.Length) + (tableLastRow + Legend.Length + 1).ToString(Invariant));
        x.WriteStartElement("sheetViews"); x.WriteStartElement("sheetView"); x.WriteAttributeString("workbookViewId", "0");
        Element(x, "pane", "ySplit", "1", "topLeftCell", "A2", "activePane", "bottomLeft", "state", "frozen");
        Element(x, "selection", "pane", "bottomLeft", "activeCell", "A2", "sqref", "A2"); x.WriteEndElement(); x.WriteEndElement();
        Element(x, "sheetFormatPr", "defaultRowHeight", "20");
        x.WriteStartElement("cols");
        for (int c = 0; c < headers.Length; c++) {
          // Width is 23 for pickup and return dates, 42 for Incluye, and otherwise header length
          // plus 4 clamped to 15..42 ("Total Price" gives 15); a notice column is 100 wide.
          int width = headers[c] == "Retiro" || headers[c] == "Devolución"
            ? 23 : (headers[c] == "Incluye" ? 42 : Math.Max(15, Math.Min(42, headers[c].Length + 4)));
          Element(x, "col", "min", (c+1).ToString(Invariant), "max", (c+1).ToString(Invariant), "width", notice == null ? width.ToString(Invariant) : "100", "customWidth", "1");
        }
        x.WriteEndElement();
        x.WriteStartElement("sheetData"); x.WriteStartElement("row"); x.WriteAttributeString("r", "1");
        x.WriteAttributeString("ht", "24"); x.WriteAttributeString("customHeight", "1");
        for (int c=0;c<headers.Length;c++) Cell(x, Column(c+1)+"1", headers[c], styles.Get(ReportWorkbookStyles.General,ReportWorkbookStyles.Bold|ReportWorkbookStyles.White,ReportWorkbookStyles.Header), false); x.WriteEndElement();
        if (notice != null) { x.WriteStartElement("row"); x.WriteAttributeString("r","2"); Cell(x,"A2",notice,0,false); x.WriteEndElement(); }
        else for (int r=0;r<table.Rows.Count;r++) {
          // The row's fill comes from its status or position, and a non-blank member number
          // underlines every cell in the row; per-column font flags are added on top of this
          // below.
          DataRow row = table.Rows[r]; int rowFill=RowFill(row,r); int rowStyle=HasMember(row)?ReportWorkbookStyles.Underline:0;
          x.WriteStartElement("row"); x.WriteAttributeString("r", (r+2).ToString(Invariant));
          for (int c=0;c<headers.Length;c++) {
            // row[h] needs h to be a column of the table, which SelectColumns guarantees for every
            // selected header.
            string h=headers[c]; object value=row[h]; int format; bool numeric;
            string text=StyledValue(value,h,warnings,out format,out numeric); int style=rowStyle;
            // The style value is the font flag set for styles.Get; Teal is only ever set together
            // with Bold here.
            if (h=="Total Price" || format==ReportWorkbookStyles.Iva) style|=ReportWorkbookStyles.Bold;
            if (h=="Prod" || h=="Producto" || h=="Incluye") style|=ReportWorkbookStyles.Teal|ReportWorkbookStyles.Bold;
            // Only decimal values are checked for sign here, so a negative Diff held as text is
            // not shown in red.
            if ((h=="Diff" || h=="%Diff") && value is decimal && (decimal)value<0) style|=ReportWorkbookStyles.Red;
            int styleId;
            // When StyledValue returns null a bare c element carrying only the style is written,
            // because Cell writes nothing for a null value; this keeps the row fill and underline
            // continuous across empty cells.
            if (text == null) {
              styleId = styles.Get(format, style, rowFill);
              x.WriteStartElement("c"); x.WriteAttributeString("r", Column(c+1) + (r + 2).ToString(Invariant));
              x.WriteAttributeString("s", styleId.ToString(Invariant)); x.WriteEndElement();
            } else {
              styleId = styles.Get(format, style, rowFill);
              Cell(x, Column(c+1) + (r + 2).ToString(Invariant), text, styleId, numeric);
            }
          } x.WriteEndElement();
        }
        for (int i=0;i<Legend.Length;i++) {
          // Each legend row gets the look it describes: index 1 the Cancelled fill, 2 the
          // Confirmed fill, 3 underline, 5 red, and 0, 4 and 6 bold.
          int r=tableLastRow+2+i; int fill=i==2?ReportWorkbookStyles.Confirmed:(i==1?ReportWorkbookStyles.Cancelled:ReportWorkbookStyles.Normal); int style=i==0||i==4||i==6?ReportWorkbookStyles.Bold:(i==5?ReportWorkbookStyles.Red:(i==3?ReportWorkbookStyles.Underline:0));
          x.WriteStartElement("row"); x.WriteAttributeString("r",r.ToString(Invariant));
          Cell(x,"A"+r.ToString(Invariant),Legend[i],styles.Get(ReportWorkbookStyles.General,style,fill),false);
          x.WriteEndElement();
        }
        x.WriteEndElement();
        // The autofilter covers only the header and data rows (row 1 alone for a notice), so the
        // legend below is never filtered or sorted with the data; Verify checks this range
        // exactly.
        Element(x, "autoFilter", "ref", "A1:" + Column(headers.Length) + (notice==null?tableLastRow:1).ToString(Invariant));
        x.WriteEndElement();
      }
    }
    /// <summary>
    /// Writes the two-sheet workbook, Next 60 Days and Modified Yesterday, from tables built with
    /// the catalog, using the five fixed styles from Package; each sheet has its own column
    /// selection, with null meaning all columns.
    /// </summary>
    public static ReportWorkbookExportResult Write(Store store, long reportId, string path, Catalog catalog,
        IList<string> nextColumns, IList<string> modifiedColumns) {
      if (store == null) throw new ArgumentNullException("store");
      if (catalog == null) throw new ArgumentNullException("catalog");
      if (reportId <= 0) throw new ArgumentException("Seleccione un lote para exportar.");
      if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException("El destino debe ser un archivo .xlsx.");
      var report = store.GetReports().SingleOrDefault(r => r.Id == reportId);
      if (report == null) throw new InvalidDataException("El lote seleccionado no existe.");
      var next = store.GetReportReservations(reportId, "Next60Days");
      var modified = store.GetReportReservations(reportId, "ModifiedYesterday");
      // All three count rules must hold before anything is written: both snapshots match the
      // stored counts, and an absent Modified sheet has no rows.
      if (next.Count != report.Next60Count || modified.Count != report.ModifiedCount || (!report.ModifiedPresent && modified.Count != 0))
        throw new InvalidDataException("Los conteos del lote no coinciden con sus snapshots.");
      var warnings = new List<string>();
      if (!report.ModifiedPresent) warnings.Add(Missing);
      var nextData = ReservationTable.Build(next, next, catalog);
      var modifiedData = ReservationTable.Build(modified, modified, catalog);
      var nextHeaders = SelectColumns(nextData, nextColumns, "Next 60 Days", warnings);
      var modifiedHeaders = SelectColumns(modifiedData, modifiedColumns, "Modified Yesterday", warnings);
      ValidateTable(nextData, nextHeaders);
      ValidateTable(modifiedData, modifiedHeaders);
      string target = Path.GetFullPath(path); string directory = Path.GetDirectoryName(target);
      if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("La carpeta de destino no existe.");
      string temporary = Path.Combine(directory, ".reservas-export-" + Guid.NewGuid().ToString("N") + ".tmp");
      try {
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
          Package(zip);
          // The Next 60 Days sheet never gets a notice, so with zero rows it holds only the header
          // row, which is what Verify expects (nextCount + 1).
          TableSheet(zip, 1, nextData, nextHeaders, null);
          TableSheet(zip, 2, modifiedData, modifiedHeaders, report.ModifiedPresent ? (modified.Count == 0 ? Empty : null) : Missing);
        }
        Verify(temporary, next.Count, modified.Count);
        if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
      return new ReportWorkbookExportResult { ReportId = reportId, Next60Count = next.Count, ModifiedCount = modified.Count, ModifiedPresent = report.ModifiedPresent, Warning = string.Join(Environment.NewLine, warnings) };
    }
    /// <summary>
    /// Returns the requested columns that exist in the table, in request order and without ordinal
    /// duplicates; null or unknown names are listed in one warning for the sheet. Requesting
    /// Estado, X, Estado from a table with Estado yields Estado and warns about X. It throws only
    /// when the table has rows and nothing is left.
    /// </summary>
    static string[] SelectColumns(DataTable table, IList<string> requested, string sheet, List<string> warnings) {
      if (requested == null) return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
      var available = new HashSet<string>(table.Columns.Cast<DataColumn>().Select(c => c.ColumnName), StringComparer.Ordinal);
      string[] selected = requested.Where(c => c != null && available.Contains(c)).Distinct(StringComparer.Ordinal).ToArray();
      string[] omitted = requested.Where(c => c == null || !available.Contains(c)).Distinct(StringComparer.Ordinal).ToArray();
      if (omitted.Length > 0) warnings.Add(sheet + ": se omitieron columnas sin datos en este lote: " + string.Join(", ", omitted.Select(c => c ?? "(sin nombre)")) + ".");
      if (table.Rows.Count > 0 && selected.Length == 0) throw new InvalidDataException(sheet + ": ninguna de las columnas seleccionadas está disponible en el lote.");
      return selected;
    }
    /// <summary>
    /// Checks the row count against MaxRows minus the header row, the column count, and the length
    /// of every header and of every string cell in the selected columns; values of other types are
    /// not length-checked.
    /// </summary>
    static void ValidateTable(DataTable table, string[] headers) {
      if (table.Rows.Count > MaxRows - 1 || headers.Length > MaxColumns) throw new InvalidDataException("El lote supera los límites de filas o columnas de XLSX.");
      foreach (string h in headers) TextLimit(h);
      foreach (DataRow row in table.Rows) foreach (string h in headers) if (row[h] is string) TextLimit((string)row[h]);
    }
    /// <summary>
    /// Writes one plain worksheet for the catalog-based Write, using the cellXfs indices Package
    /// defines: 1 bold header, 2 date-time, 3 general number, 4 percent.
    /// </summary>
    static void TableSheet(ZipArchive zip, int index, DataTable table, string[] selected, string notice) {
      var headers = notice == null ? selected : new[] { "Estado de la hoja" };
      int tableLastRow = notice == null ? table.Rows.Count + 1 : 2;
      using (var x = Writer(zip, "xl/worksheets/sheet" + index + ".xml")) {
        x.WriteStartElement("worksheet", Main);
        Element(x, "dimension", "ref", "A1:" + Column(headers.Length) + tableLastRow.ToString(Invariant));
        x.WriteStartElement("sheetViews"); x.WriteStartElement("sheetView"); x.WriteAttributeString("workbookViewId", "0");
        Element(x, "pane", "ySplit", "1", "topLeftCell", "A2", "activePane", "bottomLeft", "state", "frozen");
        Element(x, "selection", "pane", "bottomLeft", "activeCell", "A2", "sqref", "A2"); x.WriteEndElement(); x.WriteEndElement();
        Element(x, "sheetFormatPr", "defaultRowHeight", "15");
        x.WriteStartElement("cols");
        for (int c = 0; c < headers.Length; c++) {
          int width = notice == null ? Math.Max(12, Math.Min(42, headers[c].Length + 3)) : 100;
          Element(x, "col", "min", (c+1).ToString(Invariant), "max", (c+1).ToString(Invariant), "width", width.ToString(Invariant), "customWidth", "1");
        }
        x.WriteEndElement();
        x.WriteStartElement("sheetData"); x.WriteStartElement("row"); x.WriteAttributeString("r", "1");
        for (int c = 0; c < headers.Length; c++) Cell(x, Column(c+1) + "1", headers[c], 1, false); x.WriteEndElement();
        if (notice != null) { x.WriteStartElement("row"); x.WriteAttributeString("r", "2"); Cell(x, "A2", notice, 0, false); x.WriteEndElement(); }
        else for (int r = 0; r < table.Rows.Count; r++) {
          string rowId = (r + 2).ToString(Invariant);
          x.WriteStartElement("row"); x.WriteAttributeString("r", rowId);
          for (int c = 0; c < headers.Length; c++) {
            object value = table.Rows[r][headers[c]];
            // DBNull cells are skipped and leave no c element, unlike StyledTableSheet, which
            // writes styled empty cells.
            if (value == DBNull.Value) continue;
            int style = 0; bool number = false; string text;
            if (value is DateTime) {
              var d = (DateTime)value;
              // Dates before 1900 have no Excel serial and are written as full-precision text
              // instead.
              if (d >= new DateTime(1900, 1, 1)) { text = ExcelDate(d); style = 2; number = true; }
              else text = d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Invariant);
            } else if (value is decimal || value is int) {
              text = (value is decimal ? ((decimal)value).ToString("G29", Invariant) : Convert.ToString(value, Invariant));
              bool alwaysNumeric = headers[c]=="Diff" || headers[c]=="%Diff" || headers[c]=="Daily Rate";
              // A number is written as numeric when its column is Diff, %Diff or Daily Rate, or
              // when it has at most 15 digits after removing the point, sign and leading zeros
              // ("-1234.5" counts 5). Longer ones stay text, since Excel keeps only 15 significant
              // digits.
              if (alwaysNumeric || text.Replace(".", "").TrimStart('-', '0').Length <= 15) { style = headers[c] == "%Diff" ? 4 : 3; number = true; }
            } else { text = Convert.ToString(value, Invariant); if (headers[c] == "Exchange Rate" || headers[c] == "Adv Book Days") { decimal n; if (!string.IsNullOrWhiteSpace(text) && "=+-@".IndexOf(text.TrimStart()[0]) < 0 && decimal.TryParse(text.Trim(), NumberStyles.Float, Invariant, out n)) { string norm = n.ToString("G29", Invariant); if (norm.Replace(".", "").TrimStart('0').Length <= 15) { text = norm; style = 3; number = true; } } } }
            Cell(x, Column(c + 1) + rowId, text, style, number);
          }
          x.WriteEndElement();
        }
        x.WriteEndElement();
        Element(x, "autoFilter", "ref", "A1:" + Column(headers.Length) + (notice == null ? tableLastRow : 1).ToString(Invariant));
        x.WriteEndElement();
      }
    }
    /// <summary>
    /// Writes the two sheets from each reservation's raw values instead of a built table, adding
    /// the six Metadata columns; Warning holds only the Missing notice, since this path collects no
    /// other warnings.
    /// </summary>
    public static ReportWorkbookExportResult Write(Store store, long reportId, string path) {
      if (store == null) throw new ArgumentNullException("store");
      if (reportId <= 0) throw new ArgumentException("Seleccione un lote para exportar.");
      if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)) {
        throw new ArgumentException("El destino debe ser un archivo .xlsx.");
      }
      var report = store.GetReports().SingleOrDefault(r => r.Id == reportId);
      if (report == null) throw new InvalidDataException("El lote seleccionado no existe.");
      var next = store.GetReportReservations(reportId, "Next60Days");
      var modified = store.GetReportReservations(reportId, "ModifiedYesterday");
      if (next.Count != report.Next60Count || modified.Count != report.ModifiedCount || (!report.ModifiedPresent && modified.Count != 0)) {
        throw new InvalidDataException("Los conteos del lote no coinciden con sus snapshots.");
      }
      string[] nextHeaders = Headers(next), modifiedHeaders = Headers(modified);
      Validate(next, nextHeaders); Validate(modified, modifiedHeaders);
      string target = Path.GetFullPath(path), directory = Path.GetDirectoryName(target);
      if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("La carpeta de destino no existe.");
      string temporary = Path.Combine(directory, ".reservas-export-" + Guid.NewGuid().ToString("N") + ".tmp");
      try {
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
          Package(zip);
          Sheet(zip, 1, next, nextHeaders, report, null);
          Sheet(zip, 2, modified, modifiedHeaders, report, report.ModifiedPresent ? (modified.Count == 0 ? Empty : null) : Missing);
        }
        Verify(temporary, next.Count, modified.Count);
        if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
      return new ReportWorkbookExportResult { ReportId = reportId, Next60Count = next.Count, ModifiedCount = modified.Count, ModifiedPresent = report.ModifiedPresent, Warning = report.ModifiedPresent ? "" : Missing };
    }
    /// <summary>
    /// Collects every raw key from all rows, removes duplicates and sorts them ordinally, so
    /// columns are ordered by code point rather than by source order, and a row lacking a key
    /// leaves that cell empty.
    /// </summary>
    static string[] Headers(List<Reservation> rows) {
      return rows.SelectMany(r => r.Raw.Keys).Distinct(StringComparer.Ordinal).OrderBy(h => h, StringComparer.Ordinal).ToArray();
    }
    static void Validate(List<Reservation> rows, string[] headers) {
      // Six columns are reserved for Metadata, so the raw headers may use at most MaxColumns − 6
      // columns.
      if (rows.Count > MaxRows - 1 || headers.Length > MaxColumns - Metadata.Length) throw new InvalidDataException("El lote supera los límites de filas o columnas de XLSX.");
      foreach (string h in headers) TextLimit(h);
      // Every raw value and the id, file and sheet strings written as metadata are length-checked;
      // the batch id, row number and date are formatted from numbers and a date.
      foreach (Reservation row in rows) { foreach (string v in row.Raw.Values) TextLimit(v); TextLimit(row.Id); TextLimit(row.SourceFile); TextLimit(row.SourceSheet); }
    }
    /// <summary>
    /// A null value passes; an over-long value fails the whole export rather than being truncated.
    /// </summary>
    static void TextLimit(string value) { if (value != null && value.Length > MaxText) throw new InvalidDataException("Una celda supera el límite XLSX de 32.767 caracteres; no se exportó ni truncó el lote."); }
    /// <summary>
    /// Each part is a new ZIP entry whose XmlWriter closes the entry stream on dispose. Output is
    /// UTF-8 without a byte order mark, CheckCharacters rejects characters invalid in XML, and
    /// Entitize writes line breaks as character references so reading the XML does not normalize
    /// them away.
    /// </summary>
    static XmlWriter Writer(ZipArchive zip, string name) {
      var e = zip.CreateEntry(name, CompressionLevel.Optimal);
      return XmlWriter.Create(e.Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput=true, CheckCharacters=true, NewLineHandling = NewLineHandling.Entitize });
    }
    /// <summary>
    /// attributes must come as name, value pairs in order; each pair becomes one attribute of an
    /// empty element.
    /// </summary>
    static void Element(XmlWriter writer, string name, params string[] attributes) {
      writer.WriteStartElement(name);
      for (int i=0;i<attributes.Length;i+=2) writer.WriteAttributeString(attributes[i], attributes[i+1]);
      writer.WriteEndElement();
    }
    /// <summary>
    /// Writes the content types, the root relationships, the workbook with its sheet list and the
    /// workbook relationships; sheets get rId1..rIdN and styles rId(N+1). With styled true it
    /// returns before writing the fixed styles.xml, leaving styles to the caller.
    /// </summary>
    static void Package(ZipArchive zip, bool modifiedOnly=false, bool styled=false) {
      int sheets = modifiedOnly ? 1 : 2;
      using (var x = Writer(zip, "[Content_Types].xml")) {
        x.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
        Element(x, "Default", "Extension", "rels", "ContentType", "application/vnd.openxmlformats-package.relationships+xml");
        Element(x, "Default", "Extension", "xml", "ContentType", "application/xml");
        Element(x, "Override", "PartName", "/xl/workbook.xml", "ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
        Element(x, "Override", "PartName", "/xl/styles.xml", "ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
        for (int i=1;i<=sheets;i++) Element(x, "Override", "PartName", "/xl/worksheets/sheet"+i+".xml", "ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
        x.WriteEndElement();
      }
      using (var x = Writer(zip, "_rels/.rels")) { x.WriteStartElement("Relationships", PackageRel); Element(x, "Relationship", "Id", "rId1", "Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "Target", "xl/workbook.xml"); x.WriteEndElement(); }
      using (var x = Writer(zip, "xl/workbook.xml")) {
        // date1904 off selects the 1900 date system, which the serials from ExcelDate assume.
        x.WriteStartElement("workbook", Main); Element(x, "workbookPr", "date1904", "0");
        x.WriteStartElement("sheets");
        // Because && binds tighter than ||, sheet 1 is Modified Yesterday in single-sheet mode; in
        // two-sheet mode sheet 1 is Next 60 Days and sheet 2 Modified Yesterday.
        for (int i=1;i<=sheets;i++) { x.WriteStartElement("sheet"); x.WriteAttributeString("name", modifiedOnly && i==1 || i==2 ? "Modified Yesterday" : "Next 60 Days"); x.WriteAttributeString("sheetId", i.ToString(Invariant)); x.WriteAttributeString("r", "id", Rel, "rId" + i); x.WriteEndElement(); }
        x.WriteEndElement(); x.WriteEndElement();
      }
      using (var x = Writer(zip, "xl/_rels/workbook.xml.rels")) {
        x.WriteStartElement("Relationships", PackageRel);
        for (int i=1;i<=sheets;i++) Element(x, "Relationship", "Id", "rId"+i, "Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "Target", "worksheets/sheet"+i+".xml");
        Element(x, "Relationship", "Id", "rId" + (sheets + 1), "Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "Target", "styles.xml");
        x.WriteEndElement();
      }
      if (styled) return;
      using (var x = Writer(zip, "xl/styles.xml")) {
        x.WriteStartElement("styleSheet", Main);
        // Custom formats: 164 date and time, 165 plain numbers with up to 15 decimals, 166 percent
        // with two decimals; font 1 is bold Calibri.
        x.WriteStartElement("numFmts"); x.WriteAttributeString("count", "3");
        Element(x, "numFmt", "numFmtId", "164", "formatCode", "yyyy-mm-dd hh:mm:ss");
        Element(x, "numFmt", "numFmtId", "165", "formatCode", "0.###############");
        Element(x, "numFmt", "numFmtId", "166", "formatCode", "0.00%"); x.WriteEndElement();
        x.WriteStartElement("fonts"); x.WriteAttributeString("count", "2");
        x.WriteStartElement("font"); Element(x, "sz", "val", "11"); Element(x, "name", "val", "Calibri"); x.WriteEndElement();
        x.WriteStartElement("font"); Element(x, "b"); Element(x, "sz", "val", "11"); Element(x, "name", "val", "Calibri"); x.WriteEndElement(); x.WriteEndElement();
        x.WriteStartElement("fills"); x.WriteAttributeString("count", "2"); x.WriteStartElement("fill"); Element(x, "patternFill", "patternType", "none"); x.WriteEndElement(); x.WriteStartElement("fill"); Element(x, "patternFill", "patternType", "gray125"); x.WriteEndElement(); x.WriteEndElement();
        x.WriteStartElement("borders"); x.WriteAttributeString("count", "1"); x.WriteStartElement("border");
        foreach (var side in new[] { "left", "right", "top", "bottom", "diagonal" }) Element(x, side);
        x.WriteEndElement(); x.WriteEndElement();
        x.WriteStartElement("cellStyleXfs"); x.WriteAttributeString("count", "1"); Element(x, "xf", "numFmtId", "0", "fontId", "0", "fillId", "0", "borderId", "0"); x.WriteEndElement();
        // Five cell formats, indexed by the style numbers TableSheet, Sheet and Original use: 0
        // default, 1 bold, 2 format 164, 3 format 165, 4 format 166. The two fills are the none
        // and gray125 entries SpreadsheetML reserves as the first two.
        x.WriteStartElement("cellXfs"); x.WriteAttributeString("count", "5");
        for (int i=0;i<5;i++) Element(x, "xf", "numFmtId", i==4?"166":(i==3?"165":(i==2?"164":"0")), "fontId", i==1?"1":"0", "fillId", "0", "borderId", "0", "xfId", "0", "applyNumberFormat", i>=2 ? "1" : "0");
        x.WriteEndElement();
        x.WriteStartElement("cellStyles"); x.WriteAttributeString("count", "1"); Element(x, "cellStyle", "name", "Normal", "xfId", "0", "builtinId", "0"); x.WriteEndElement();
        x.WriteEndElement();
      }
    }
    /// <summary>
    /// Writes one raw-value worksheet: the original columns in Headers order, then the Metadata
    /// columns; Original decides per cell whether the raw text becomes a date or a number. A notice
    /// replaces all headers with a single "Estado de la hoja" column.
    /// </summary>
    static void Sheet(ZipArchive zip, int index, List<Reservation> rows, string[] originals, StoredReport report, string notice) {
      var headers = notice == null ? originals.Concat(Metadata).ToArray() : new[] { "Estado de la hoja" };
      int lastRow = notice == null ? rows.Count + 1 : 2, rowCount = notice == null ? rows.Count : 1;
      string last = Column(headers.Length) + lastRow.ToString(Invariant);
      using (var x = Writer(zip, "xl/worksheets/sheet"+index+".xml")) {
        x.WriteStartElement("worksheet", Main);
        Element(x, "dimension", "ref", "A1:" + last);
        x.WriteStartElement("sheetViews"); x.WriteStartElement("sheetView"); x.WriteAttributeString("workbookViewId","0");
        Element(x, "pane", "ySplit", "1", "topLeftCell", "A2", "activePane", "bottomLeft", "state", "frozen");
        Element(x, "selection", "pane", "bottomLeft", "activeCell", "A2", "sqref", "A2"); x.WriteEndElement(); x.WriteEndElement();
        Element(x, "sheetFormatPr", "defaultRowHeight", "15");
        x.WriteStartElement("cols"); for (int c=0;c<headers.Length;c++) { int width = notice == null ? Math.Max(12, Math.Min(42, headers[c].Length + 3)) : 100; Element(x, "col", "min", (c+1).ToString(Invariant), "max", (c+1).ToString(Invariant), "width", width.ToString(Invariant), "customWidth", "1"); } x.WriteEndElement();
        x.WriteStartElement("sheetData"); x.WriteStartElement("row"); x.WriteAttributeString("r","1");
        for (int c=0;c<headers.Length;c++) Cell(x, Column(c+1)+"1", headers[c], 1, false); x.WriteEndElement();
        if (notice != null) { x.WriteStartElement("row"); x.WriteAttributeString("r","2"); Cell(x, "A2", notice, 0, false); x.WriteEndElement(); }
        else for (int r=0;r<rows.Count;r++) {
          Reservation row=rows[r]; string rowId=(r+2).ToString(Invariant); x.WriteStartElement("row"); x.WriteAttributeString("r", rowId);
          // TryGetValue leaves value null when this row lacks the key; Original passes null
          // through and Cell then writes no cell.
          for (int c=0;c<originals.Length;c++) { string value; row.Raw.TryGetValue(originals[c], out value); int style; bool number; string p=Original(row, originals[c], value, out style, out number); Cell(x, Column(c + 1) + rowId, p, style, number); }
          // Metadata values are always written as text with style 0, including the batch id and
          // source row.
          string[] values={row.Id, report.Id.ToString(Invariant), row.SourceFile, row.SourceSheet, row.SourceRow.ToString(Invariant), report.ReportDate.ToString("yyyy-MM-dd", Invariant)};
          for (int m=0;m<values.Length;m++) Cell(x, Column(originals.Length + m + 1) + rowId, values[m], 0, false);
          x.WriteEndElement();
        }
        x.WriteEndElement();
        Element(x, "autoFilter", "ref", "A1:" + Column(headers.Length) + (notice==null?lastRow:1).ToString(Invariant));
        x.WriteEndElement();
      }
    }
    /// <summary>
    /// Text that starts with =, +, - or @ after leading whitespace is returned unchanged as text,
    /// which also keeps negative numbers as text. Pickup, return, creation, modification and cancel
    /// columns take their date from the parsed reservation fields instead of the raw text.
    /// </summary>
    static string Original(Reservation row, string header, string raw, out int style, out bool number) {
      style=0; number=false; if (string.IsNullOrWhiteSpace(raw) || "=+-@".IndexOf(raw.TrimStart()[0])>=0) return raw;
      string normalized=Regex.Replace(header.Trim(), "\\s+", " ").ToLowerInvariant();
      DateTime? date = normalized=="res proj co ts"?row.Pickup:normalized=="res proj ci ts"?row.ReturnDate:normalized=="res create date"?row.CreatedDate:normalized=="mod date"?row.ModifiedDate:normalized=="cancel date"?row.CancelDate:null;
      // A missing parsed date or one before 1900 falls through to the numeric check and then to
      // the raw text.
      if (date.HasValue && date.Value>=new DateTime(1900,1,1)) { style=2; number=true; return ExcelDate(date.Value); }
      // Days reserved, adv book days, seat price, total price and exchange rate become numbers
      // with style 3 when they parse and have at most 15 significant digits: "1234.5" qualifies,
      // while "1234567890.123456" (16 digits) stays text.
      if (normalized=="days reserved" || normalized=="adv book days" || normalized=="seat price" || normalized=="total price" || normalized=="exchange rate") { decimal n; if (decimal.TryParse(raw.Trim(), NumberStyles.Float, Invariant, out n)) { string text=n.ToString("G29", Invariant); string significant=text.Replace(".","").TrimStart('0'); if (significant.Length<=15) { style=3; number=true; return text; } } }
      return raw;
    }
    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26: 1 is A and 26 is Z; for
    /// 28, 27 gives B, then 1 becomes 0 and gives A, so "AB".
    /// </summary>
    static string Column(int column) { string s=""; for(;column>0;column/=26){ column--; s=(char)(65+column%26)+s;} return s; }
    /// <summary>
    /// Returns the day count as a decimal, dividing by 864000000000 ticks per day, so times become
    /// fractions. Excel's 1900 system counts a nonexistent 29 February 1900, so from 1 March the
    /// baseline moves a day earlier: 1900-01-01 is 1, 1900-01-01 12:00 is 1.5 and 1900-03-01 is 61.
    /// </summary>
    static string ExcelDate(DateTime value) { DateTime baseline=value<new DateTime(1900,3,1)?new DateTime(1899,12,31):new DateTime(1899,12,30); return (((decimal)value.Ticks-(decimal)baseline.Ticks)/864000000000m).ToString("G29", Invariant); }
    static string SpreadsheetText(string text) {
      // Literal text shaped like _xHHHH_ would be read by Excel as an escaped character, so its
      // leading underscore is itself escaped as _x005F_: "_x0041_" becomes "_x005F_x0041_".
      string protectedSequences = Regex.Replace(text, "_x[0-9a-fA-F]{4}_", m => "_x005F_" + m.Value.Substring(1));
      var value = new StringBuilder();
      for (int i = 0; i < protectedSequences.Length; i++) {
        char c = protectedSequences[i];
        // Valid surrogate pairs are copied together; a lone surrogate or any other character XML
        // cannot hold becomes _xHHHH_ with its UTF-16 code, so the writer's character check does
        // not fail on cell text.
        if (char.IsHighSurrogate(c) && i + 1 < protectedSequences.Length && char.IsLowSurrogate(protectedSequences[i + 1])) {
          value.Append(c); value.Append(protectedSequences[++i]);
        } else if (!XmlConvert.IsXmlChar(c)) {
          value.Append("_x" + ((int)c).ToString("X4", Invariant) + "_");
        } else value.Append(c);
      }
      return value.ToString();
    }
    /// <summary>
    /// A null value writes nothing. Numbers go in a v element; all other text is written as an
    /// inline string with xml:space preserve so leading and trailing spaces are kept, and no shared
    /// strings part is needed.
    /// </summary>
    static void Cell(XmlWriter w, string reference, string value, int style, bool number) {
      if (value == null) return; w.WriteStartElement("c"); w.WriteAttributeString("r", reference); w.WriteAttributeString("s", style.ToString(Invariant));
      if (number) { w.WriteStartElement("v"); w.WriteString(value); w.WriteEndElement(); }
      else { w.WriteAttributeString("t", "inlineStr"); w.WriteStartElement("is"); w.WriteStartElement("t"); w.WriteAttributeString("xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve"); w.WriteString(SpreadsheetText(value)); w.WriteEndElement(); w.WriteEndElement(); }
      w.WriteEndElement();
    }
    /// <summary>
    /// Reopens the finished temporary file and reads every entry as XML with DTDs prohibited,
    /// rejecting formula elements, rows whose number is missing, signed or repeated, and row counts
    /// that differ from the expected ones. Entries other than worksheets must contain no rows at
    /// all.
    /// </summary>
    static void Verify(string path, int nextCount, int modifiedCount, bool modifiedOnly=false) {
      using (var zip = ZipFile.OpenRead(path)) {
        // Package writes four parts, plus styles.xml when not styled, and each sheet writer adds
        // one, so the two-sheet workbook has seven entries and the single-sheet one six.
        if (zip.Entries.Count != (modifiedOnly ? 6 : 7)) throw new InvalidDataException("El XLSX exportado está incompleto.");
        foreach (var entry in zip.Entries) using (var stream = entry.Open())
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null })) {
          int rows=0; var seen=new HashSet<int>(); string filter=null, dimension=null;
          while (reader.Read()) {
            if (reader.NodeType == XmlNodeType.Element) {
              if (reader.LocalName=="f" && reader.NamespaceURI == Main) throw new InvalidDataException("El XLSX contiene una fórmula inesperada.");
              if (reader.LocalName=="row" && reader.NamespaceURI == Main) { rows++; int value; if (!int.TryParse(reader.GetAttribute("r"), NumberStyles.None, Invariant, out value) || !seen.Add(value)) throw new InvalidDataException("El XLSX contiene filas inválidas o duplicadas."); }
              if (reader.LocalName=="autoFilter" && reader.NamespaceURI == Main) filter=reader.GetAttribute("ref");
              if (reader.LocalName=="dimension" && reader.NamespaceURI == Main) dimension=reader.GetAttribute("ref");
            }
          }
          // Expected rows: the single-sheet Modified sheet has header plus data rows, or one
          // notice row, plus the legend; the two-sheet Next sheet has header plus its rows; the
          // two-sheet Modified sheet has at least 2 because a notice takes a row. Three modified
          // rows in single-sheet mode expect 4 + 7 = 11.
          int expected = entry.FullName=="xl/worksheets/sheet1.xml"
                        ? (modifiedOnly ? Math.Max(2, modifiedCount + 1) + Legend.Length : nextCount + 1)
                        : (entry.FullName=="xl/worksheets/sheet2.xml" && !modifiedOnly ? Math.Max(2, modifiedCount + 1) : 0);
          if (rows != expected) throw new InvalidDataException("La verificación del XLSX no coincide con los conteos del lote.");
          if (modifiedOnly && entry.FullName=="xl/worksheets/sheet1.xml") {
            // For the single-sheet layout the exact row numbers are checked too: with 3 rows, last
            // is 4, rows 1–4 and 6–12 must exist, the filter ends at row 4 and the dimension at
            // row 12; with no rows the filter ends at row 1 and the dimension at 10.
            int last=Math.Max(2,modifiedCount+1), filterRow=modifiedCount==0?1:modifiedCount+1;
            var expectedRows=new HashSet<int>(Enumerable.Range(1,last).Concat(Enumerable.Range(last+2,Legend.Length)));
            string prefix="A1:";
            if (!seen.SetEquals(expectedRows) || filter==null || dimension==null || !filter.StartsWith(prefix, StringComparison.Ordinal))
              throw new InvalidDataException("La leyenda o el rango del XLSX no coincide con los datos.");
            // The column letters are read from the filter range and must be repeated in the
            // dimension, so both ranges span the same columns.
            string columnReference=new string(filter.Substring(prefix.Length).TakeWhile(char.IsLetter).ToArray());
            if (columnReference.Length==0 || filter != prefix+columnReference+filterRow.ToString(Invariant) || dimension != prefix+columnReference+(last+Legend.Length+1).ToString(Invariant))
              throw new InvalidDataException("El autofiltro incluye una leyenda o un conteo incorrecto.");
          }
        }
      }
    }
  }
}
