/*
 * Exercises the XLSX export of committed reservation reports and checks the written package
 * against fixed expectations. Fixture rows from Row are grouped by Batch and committed through
 * Commit; then ReportWorkbookExport.Write or WriteModified produces a file that Inspect or
 * StyledChecks opens as a zip and reads as SpreadsheetML XML. Every assertion goes through Check,
 * which throws on the first failure and otherwise records its message in the shared checks list
 * that Run returns. State serializes the store before and after each export to show that exporting
 * writes nothing back. Run must be called first, because it creates the checks list that Check
 * appends to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace ReservasLocal
{
    public static class ReportWorkbookExportTests
    {
        /// <summary>
        /// SpreadsheetML main namespace, used for workbook, sheet and styles elements; Rel
        /// qualifies the r:id on a sheet, and PackageRel the Relationship elements in .rels parts.
        /// </summary>
        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Messages of passed checks, shared by every helper; Run replaces it with a new list on
        /// each call.
        /// </summary>
        static List<string> checks;
        /// <summary>
        /// Fixed day that all fixture dates derive from, so exported serials and dates can be
        /// compared exactly.
        /// </summary>
        static readonly System.DateTime Reference = new System.DateTime(2026, 10, 5);

        /// <summary>
        /// A false value throws with the message and a Spanish prefix, so only passed checks reach
        /// the list.
        /// </summary>
        static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("Exportación XLSX: " + message);
            checks.Add(message);
        }

        /// <summary>
        /// Counts as passed only when the action throws InvalidDataException or ArgumentException.
        /// Any other exception escapes unchanged, and normal completion fails the check.
        /// </summary>
        static void Reject(System.Action action, string message)
        {
            var ok = false;
            try { action(); }
            catch (InvalidDataException) { ok = true; }
            catch (System.ArgumentException) { ok = true; }
            Check(ok, message);
        }

        /// <summary>
        /// Builds one reservation whose prices depend on kind: "Modified" gives 150.25/190.50,
        /// anything else 100.25/120.50. SourceRow is index plus 2.
        /// </summary>
        static Reservation Row(string id, int index, string kind)
        {
            var item = new Reservation
            {
                Id = id,
                Brand = "Alamo",
                ProductCode = "PF1PY",
                ProductDescription = "PF 1 DAY INCL",
                VehicleClass = "ECAR",
                ContractId = "000123",
                ContractName = kind,
                Currency = "USD",
                Days = 2,
                SeatPrice = kind == "Modified" ? 150.25m : 100.25m,
                TotalPrice = kind == "Modified" ? 190.50m : 120.50m,
                Pickup = Reference.AddDays(120).AddHours(13),
                ReturnDate = Reference.AddDays(122).AddHours(13),
                CreatedDate = Reference.AddDays(-2),
                ModifiedDate = Reference.AddDays(-1),
                SourceRow = index + 2
            };
            // Ordinal keys, 28 entries, covering awkward cases: a key with a trailing space, null
            // and empty values, leading-zero IDs, potential formulas, a literal _xHHHH_ escape, a
            // control character and mixed whitespace. "Res Proj CO TS" holds text that is not a
            // date, while Inspect expects that column as a date serial equal to Pickup.
            item.Raw = new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                {"Reservation#", id},
                {"Days Reserved", "2"},
                {"Seat Price", item.SeatPrice.Value.ToString(CultureInfo.InvariantCulture)},
                {"Total Price", item.TotalPrice.Value.ToString(CultureInfo.InvariantCulture)},
                {"Currency Cd", "USD"},
                {"Exchange Rate", "1"},
                {"Brand Desc", "Alamo"},
                {"Res Proj CO TS", "1904-calendar-source-serial"},
                {"Res Proj CI TS", item.ReturnDate.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)},
                {"Prod Code", "PF1PY"},
                {"Prod Desc", "PF 1 DAY INCL"},
                {"Vehicle Class", "ECAR"},
                {"Contract ID", "000123"},
                {"Contract Name", kind},
                {"Member Num", "00004567890123456789"},
                {"Res Create Date", "2026-10-03"},
                {"Mod Date", "2026-10-04"},
                {"Cancel Date ", null},
                {"Status Desc", kind == "Modified" ? "Cancelled" : "Confirmed"},
                {"Dato extra ñ", " José & <Ana> 🏝 \r\n\túltima línea\rfin\n "},
                {"Fórmula =", "=1+1"},
                {"Fórmula +", "+SUM(A1:A3)"},
                {"Fórmula -", "-1+2"},
                {"Fórmula @", "  @SUM(A1:A3)"},
                {"Escape literal", "_x000A_ y _x005F_"},
                {"Control", "a\u0001b"},
                {"Blank", ""},
                {"Null", null}
            };
            return item;
        }

        /// <summary>
        /// Both import batches share the report's file name and a hash of the name, so different
        /// names give different hashes. The Modified sheet exists only when present is true.
        /// </summary>
        static ReportBatch Batch(string name, System.DateTime reference, bool present, List<Reservation> next, List<Reservation> modified)
        {
            var batch = new ReportBatch
            {
                FileName = name + ".xlsx",
                FileHash = CoreCodec.Hash(name),
                ModifiedPresent = present
            };
            batch.Next60 = new ImportBatch { FileName = batch.FileName, FileHash = batch.FileHash, Sheet = "Next 60 Days", Rows = next };
            if (present) batch.Modified = new ImportBatch { FileName = batch.FileName, FileHash = batch.FileHash, Sheet = "Modified Yesterday", Rows = modified };
            // Applied after both sheets are assigned.
            batch.SetReferenceDate(reference);
            return batch;
        }

        /// <summary>
        /// The preview must run first, because the commit is given the preview's CurrentReportId.
        /// Either step failing ends the run through Check.
        /// </summary>
        static long Commit(Store store, ReportBatch batch)
        {
            var preview = store.PreviewReport(batch);
            Check(preview.CanCommit, "fixture válida " + batch.FileName);
            // Commits against the report ID seen in the preview.
            var result = store.CommitReport(batch, preview.CurrentReportId);
            Check(result.CanCommit, "fixture confirmada " + batch.FileName);
            return result.ReportId;
        }

        /// <summary>
        /// SHA-256 of the file bytes as hex, used to show that a rejected export left an existing
        /// file untouched.
        /// </summary>
        static string Hash(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return CoreCodec.Hex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Serializes reports, every stored reservation, both snapshot kinds of each report, and
        /// two preferences into one string. Equal strings before and after an export mean the
        /// export changed none of them.
        /// </summary>
        static string State(Store store)
        {
            return CoreCodec.Serializer().Serialize(new object[] {
                store.GetReports(),
                store.GetReservations().Select(ReportSnapshotCodec.Encode).ToArray(),
                store.GetReports().SelectMany(r => new[] { "Next60Days", "ModifiedYesterday" }.Select(k => store.GetReportReservations(r.Id, k).Select(ReportSnapshotCodec.Encode).ToArray())).ToArray(),
                store.GetPreference("f09.filter"), store.GetPreference("f09.page")
            });
        }

        /// <summary>
        /// Loads one package part as XML; a missing entry makes GetEntry return null and Open fail.
        /// </summary>
        static XDocument Part(ZipArchive zip, string name) { using (var s = zip.GetEntry(name).Open()) return XDocument.Load(s); }

        /// <summary>
        /// Joins every &lt;t&gt; under the cell, so both inline strings and rich text runs read as
        /// one string. A numeric cell with only &lt;v&gt; yields "", and a missing cell yields
        /// null.
        /// </summary>
        static string Text(XElement cell)
        {
            return cell == null ? null : string.Concat(cell.Descendants(Main + "t").Select(t => (string)t));
        }

        /// <summary>
        /// Finds the header's column letters in the first row, then the cell at that column and
        /// row. Example: header "Reservation#" in A1 and row 2 give "A2". The header must appear
        /// exactly once, or Single throws.
        /// </summary>
        static XElement Cell(XDocument sheet, string header, int row)
        {
            var column = sheet.Descendants(Main + "row").First().Elements(Main + "c")
                .Single(c => Text(c) == header).Attribute("r").Value.TakeWhile(char.IsLetter).ToArray();
            // Returns null when the row has no cell in that column, as for null values.
            return sheet.Descendants(Main + "c").SingleOrDefault(c => (string)c.Attribute("r") == new string(column) + row);
        }

        /// <summary>
        /// The cell's s attribute indexes cellXfs; a cell without s cannot be resolved and the cast
        /// throws.
        /// </summary>
        static XElement Style(XDocument styles, XElement cell)
        {
            return styles.Root.Element(Main + "cellXfs").Elements().ElementAt((int)cell.Attribute("s"));
        }

        static XElement Font(XDocument styles, XElement cell)
        {
            return styles.Root.Element(Main + "fonts").Elements().ElementAt((int)Style(styles, cell).Attribute("fontId"));
        }

        /// <summary>
        /// Follows the cell's xf to its fill and returns the first fgColor rgb, or null for a fill
        /// without one.
        /// </summary>
        static string Fill(XDocument styles, XElement cell)
        {
            var fill = styles.Root.Element(Main + "fills").Elements().ElementAt((int)Style(styles, cell).Attribute("fillId"));
            return (string)fill.Descendants(Main + "fgColor").Select(e => e.Attribute("rgb")).FirstOrDefault();
        }

        /// <summary>
        /// Resolves the number format code of the cell's style.
        /// </summary>
        static string Format(XDocument styles, XElement cell)
        {
            var id = (string)Style(styles, cell).Attribute("numFmtId");
            // Built-in id 1 is the "0" integer format and has no numFmt entry. Other ids are
            // looked up only among custom numFmts, so another built-in id gives null.
            if (id == "1") return "0";
            return styles.Root.Element(Main + "numFmts").Elements()
                .Where(e => (string)e.Attribute("numFmtId") == id)
                .Select(e => (string)e.Attribute("formatCode")).FirstOrDefault();
        }

        /// <summary>
        /// Invokes the exporter's private static Verify on an existing file with count as its third
        /// argument. Only an InvalidDataException inside the invocation counts as a rejection;
        /// other inner exceptions return false, as does a normal return.
        /// </summary>
        static bool VerificationRejects(string path, int count)
        {
            try
            {
                // The 0 and true arguments are fixed for every call made here.
                typeof(ReportWorkbookExport).GetMethod("Verify", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { path, 0, count, true });
            }
            catch (TargetInvocationException ex) { return ex.InnerException is InvalidDataException; }
            return false;
        }

        /// <summary>
        /// Commits a batch of 151 Next 60 Days rows and 3 Modified rows, exports it with the
        /// two-sheet writer and inspects the package, then runs the styled Modified checks. Any
        /// failed check throws, so a returned dictionary always has "passed" true.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            // Reset on every call, so the returned checks cover only this run.
            checks = new List<string>();
            var catalog = new Catalog(catalogPath);
            using (var store = new Store(Path.Combine(dataDir, "reservas.sqlite")))
            {
                // More rows than one grid page. Only the last Next row carries an extra field, and
                // the first Modified row shares its ID with the first Next row.
                var next = Enumerable.Range(0, 151).Select(i => Row((i + 1).ToString("00000", CultureInfo.InvariantCulture), i, "Next")).ToList();
                // Only row 152 of the exported sheet gets this field, so the column exists only if
                // the export gathers headers from all rows.
                next[150].Raw.Add("Reserva sólo en última fila", "última fila");
                // IDs "00001" to "00003" repeat those of the first three Next rows, with different
                // prices.
                var modified = Enumerable.Range(0, 3).Select(i => Row((i + 1).ToString("00000", CultureInfo.InvariantCulture), i, "Modified")).ToList();
                var id = Commit(store, Batch("F11-completo", Reference, true, next, modified));
                // Captured before the export, so the comparison after Inspect covers everything
                // Write does.
                var state = State(store);
                var output = Path.Combine(dataDir, "F11-exportacion.xlsx");
                // Writes both sheets of the committed report to a new .xlsx in dataDir.
                var result = ReportWorkbookExport.Write(store, id, output);
                // The counts match the 151 and 3 fixture rows, and an empty warning means no value
                // needed a fallback.
                Check(result.ReportId == id && result.Next60Count == 151 && result.ModifiedCount == 3 && result.ModifiedPresent && result.Warning == "",
                    "resultado acredita lote y conteos exportados");
                Inspect(output, id);
                Check(State(store) == state, "exportar no reescribe datos, snapshots ni preferencias");
                // Rejected exports must leave the earlier file exactly as it was.
                var hash = Hash(output);
                // The destination extension is validated; a .csv path must throw one of the
                // exception types Reject accepts.
                Reject(() => ReportWorkbookExport.Write(store, id, Path.Combine(dataDir, "F11-exportacion.csv")), "destino sin extensión .xlsx rechazado");
                // An ID 1000 above the one just committed is assumed to be absent from this store.
                Reject(() => ReportWorkbookExport.Write(store, id + 1000, output), "lote inexistente rechazado");
                // Holds only if neither rejection touched the file written earlier.
                Check(Hash(output) == hash, "exportación rechazada no altera el archivo existente");
                // Runs on the same store, so the later batches sit next to the first report.
                StyledChecks(store, catalog, dataDir);
            }
            // Reached only when no check threw, so "passed" is always true here.
            return new Dictionary<string, object> { { "passed", true }, { "checks", checks }, { "count", checks.Count } };
        }

        /// <summary>
        /// Commits a report of nine Modified rows with edge-case statuses, amounts and rates, then
        /// exports selected columns with WriteModified. It checks fills, fonts and number formats,
        /// and finally checks Verify against a correct file and a tampered one.
        /// </summary>
        static void StyledChecks(Store store, Catalog catalog, string dataDir)
        {
            // IDs "0001" to "0009", which must stay text with the leading zeros kept.
            var modified = Enumerable.Range(0, 9).Select(i => Row("000" + (i + 1), i, "Modified")).ToList();
            var statuses = new[] { "Cancelled", "Confirmed", "Canceled", "Cancelada", "Cancelado", "Confirmada",
                "Pending", "Pending", "Pending" };
            for (int i = 0; i < modified.Count; i++)
            {
                modified[i].Raw["Status Desc"] = statuses[i];
                // Only the first row has zero advance days, so row 2 checks a zero integer and row
                // 3 a negative one.
                modified[i].Raw["Adv Book Days"] = i == 0 ? "0" : "-2";
                // The 45 and 35 seconds fall below the minute-level display, yet the exported
                // serial must still carry the time of day.
                modified[i].Pickup = modified[i].Pickup.Value.AddSeconds(45);
                modified[i].CreatedDate = Reference.AddHours(10).AddSeconds(35);
            }
            // Row 0 carries residual decimal and double digits. Its seat price must export as
            // 1142.15, its rate as 0.870625, and Diff and %Diff in sheet row 2 are expected red.
            modified[0].SeatPrice = 1142.1500000000001m; modified[0].TotalPrice = 1000m; modified[0].Raw["Exchange Rate"] = "0.87062499999999998";
            // 100 to 110 gives a %Diff of 0.1, which sheet row 3 must store as 0.1 while showing
            // the "iva" format.
            modified[1].SeatPrice = 100m; modified[1].TotalPrice = 110m; modified[1].Raw["Exchange Rate"] = "0.88261299999999998";
            modified[2].SeatPrice = 0m; modified[2].TotalPrice = 0m; modified[2].Raw["Exchange Rate"] = "0.83399999999999996";
            modified[3].SeatPrice = -12.5m; modified[3].TotalPrice = -13m;
            modified[4].SeatPrice = 1000m; modified[4].TotalPrice = 1100.01m;
            modified[5].Raw["Exchange Rate"] = "0.00000000000000012345678912";
            modified[6].Raw["Member Num"] = " ";
            // 17 significant digits cannot round-trip through a double with the cents intact, so
            // sheet row 9 must keep this amount as text and the export must warn.
            modified[7].Raw["Member Num"] = null; modified[7].SeatPrice = 123456789012345.67m; modified[7].TotalPrice = 123456789012345.67m;
            // Sheet row 10: a 15-digit amount also expected to stay text.
            modified[8].SeatPrice = 99999999999999.9m; modified[8].TotalPrice = 99999999999999.9m;
            // The reference date is 10 days later than the first batch and the file name differs,
            // so this commits as a separate report.
            var formattedId = Commit(store, Batch("F11-sintetico", Reference.AddDays(10), true,
                new List<Reservation> { Row("NEXT-F11", 0, "Next") }, modified));
            var state = State(store);
            var formatOutput = Path.Combine(dataDir, "F11-formato-sintetico.xlsx");
            // Seventeen headers (A to Q), mixing display names and raw field names, including
            // "Null" and a formula-like field.
            var formatResult = ReportWorkbookExport.WriteModified(store, formattedId, formatOutput, catalog, new[]
            {
                "Reserva", "Estado", "Seat Price", "Total Price", "Diff", "%Diff", "Daily Rate", "Exchange Rate", "Days Reserved",
                "Adv Book Days", "Retiro", "Creación", "Producto", "Incluye", "Member Num", "Null", "Fórmula ="
            });
            using (var zip = ZipFile.OpenRead(formatOutput))
            {
                // The only sheet is the Modified one, so it is sheet1.
                var sheet = Part(zip, "xl/worksheets/sheet1.xml"); var styles = Part(zip, "xl/styles.xml");
                var reservation = Cell(sheet, "Reserva", 1);
                Check(Fill(styles, reservation) == "FF18273D" && Font(styles, reservation).Element(Main + "b") != null &&
                    (string)Font(styles, reservation).Element(Main + "color").Attribute("rgb") == "FFFFFFFF", "F11 encabezado azul oscuro, blanco y negrita");
                // Sheet rows 2 to 7 hold the first six statuses in order.
                for (int row = 0; row < 6; row++)
                {
                    var status = Fill(styles, Cell(sheet, "Reserva", row + 2));
                    var expected = row == 1 || row == 5 ? "FFE8F4FC" : "FFFDE9E7";
                    Check(status == expected, "F11 alias de estado " + statuses[row]);
                }
                Check(Font(styles, Cell(sheet, "Total Price", 2)).Element(Main + "b") != null &&
                    Font(styles, Cell(sheet, "Total Price", 2)).Element(Main + "u") != null, "F11 combina negrita y subrayado");
                Check((string)Font(styles, Cell(sheet, "Diff", 2)).Element(Main + "color").Attribute("rgb") == "FFFF0000" &&
                    Font(styles, Cell(sheet, "Diff", 2)).Element(Main + "u") != null && Fill(styles, Cell(sheet, "Diff", 2)) == "FFFDE9E7",
                    "F11 negativo rojo, subrayado y cancelación combinados");
                Check((string)Font(styles, Cell(sheet, "%Diff", 2)).Element(Main + "color").Attribute("rgb") == "FFFF0000",
                    "F11 porcentaje negativo rojo");
                Check(Format(styles, Cell(sheet, "%Diff", 2)) == "0.00%",
                    "F11 porcentaje ordinario usa formato estándar interoperable");
                // Rows 8 and 9 have a blank and a null Member Num and are expected without
                // underline, unlike row 2. Both are neutral, and their fills must differ so
                // consecutive neutral rows alternate.
                Check(Font(styles, Cell(sheet, "Reserva", 8)).Element(Main + "u") == null &&
                    Font(styles, Cell(sheet, "Reserva", 9)).Element(Main + "u") == null &&
                    Fill(styles, Cell(sheet, "Reserva", 8)) != Fill(styles, Cell(sheet, "Reserva", 9)),
                    "F11 Member Num blanco no subraya y neutras alternan");
                // A null value still gets a styled cell with no <v>, unlike the plain export in
                // Inspect, where the cell is absent.
                Check(Cell(sheet, "Null", 2) != null && Cell(sheet, "Null", 2).Element(Main + "v") == null &&
                    Font(styles, Cell(sheet, "Null", 2)).Element(Main + "u") != null && Fill(styles, Cell(sheet, "Null", 2)) == "FFFDE9E7",
                    "F11 celda ausente conserva estilo sin convertirse en cero");
                // No t attribute means a numeric cell; 1142.1500000000001 must appear as exactly
                // 1142.15.
                Check(Cell(sheet, "Seat Price", 2).Attribute("t") == null && (string)Cell(sheet, "Seat Price", 2).Element(Main + "v") == "1142.15",
                    "F11 importe residual normalizado como número");
                Check((string)Cell(sheet, "Exchange Rate", 2).Element(Main + "v") == "0.870625" &&
                    (string)Cell(sheet, "Exchange Rate", 3).Element(Main + "v") == "0.882613" &&
                    (string)Cell(sheet, "Exchange Rate", 4).Element(Main + "v") == "0.834",
                    "F11 tipos de cambio numéricos sin residuos");
                Check(Format(styles, Cell(sheet, "Days Reserved", 2)) == "0" &&
                    Format(styles, Cell(sheet, "Adv Book Days", 2)) == "0" &&
                    (string)Cell(sheet, "Adv Book Days", 3).Element(Main + "v") == "-2", "F11 días enteros cero y negativos sin separador decimal");
                // The whole-number total 1000 gets a format without decimals, 1142.15 an
                // optional-decimal pattern, and the zero price in row 4 again none.
                Check(!Format(styles, Cell(sheet, "Total Price", 2)).Contains(".") &&
                    Format(styles, Cell(sheet, "Seat Price", 2)).Contains(".##") && !Format(styles, Cell(sheet, "Seat Price", 4)).Contains("."),
                    "F11 formatos monetarios enteros, fracciones y cero");
                // The "iva" format is a quoted literal over the numeric 0.1, so the stored
                // percentage stays exact.
                Check(Format(styles, Cell(sheet, "%Diff", 3)) == "\"iva\"" && (string)Cell(sheet, "%Diff", 3).Element(Main + "v") == "0.1" &&
                    Font(styles, Cell(sheet, "%Diff", 3)).Element(Main + "b") != null,
                    "F11 iva es formato sobre porcentaje numérico");
                // Row 6 comes from 1000 to 1100.01, giving 0.10001: still shown as "iva", but
                // stored unrounded.
                Check(Format(styles, Cell(sheet, "%Diff", 6)) == "\"iva\"" && (string)Cell(sheet, "%Diff", 6).Element(Main + "v") == "0.10001",
                    "F11 iva sigue redondeo de presentación sin cambiar porcentaje");
                // The tiny rate must parse back to the exact decimal, with a format of at least 26
                // optional digits so its significant digits show after the leading zeros.
                Check(decimal.Parse((string)Cell(sheet, "Exchange Rate", 7).Element(Main + "v"), NumberStyles.Float, CultureInfo.InvariantCulture) == 0.00000000000000012345678912m &&
                    Format(styles, Cell(sheet, "Exchange Rate", 7)).Count(ch => ch == '#') >= 26,
                    "F11 tipo de cambio pequeño conserva cifras útiles después de ceros");
                // Pickup includes 13:00:45, so its serial has a fractional part even though the
                // format stops at minutes.
                Check(Format(styles, Cell(sheet, "Retiro", 2)) == "dd/mm/yyyy hh:mm" && Format(styles, Cell(sheet, "Creación", 2)) == "dd/mm/yyyy" &&
                    decimal.Parse((string)Cell(sheet, "Retiro", 2).Element(Main + "v"), CultureInfo.InvariantCulture) % 1m != 0,
                    "F11 fechas sin segundos conservan hora subyacente");
                Check(Font(styles, Cell(sheet, "Producto", 2)).Element(Main + "b") != null && Font(styles, Cell(sheet, "Producto", 2)).Element(Main + "u") != null &&
                    (string)Font(styles, Cell(sheet, "Producto", 2)).Element(Main + "color").Attribute("rgb") == "FF00676F",
                    "F11 producto verde azulado en negrita combina subrayado");
                // The Fórmula = value starts with "=", yet the cell is an inline string and no <f>
                // exists anywhere in the sheet.
                Check(Text(Cell(sheet, "Reserva", 2)) == "0001" && Text(Cell(sheet, "Member Num", 2)) == "00004567890123456789" &&
                    (string)Cell(sheet, "Fórmula =", 2).Attribute("t") == "inlineStr" && !sheet.Descendants(Main + "f").Any(),
                    "F11 IDs y fórmulas potenciales permanecen literales");
                // Seventeen columns (A to Q) by a header plus nine data rows give A1:Q10; the
                // legend must sit in a row beyond 11, outside that range.
                Check((string)sheet.Root.Element(Main + "autoFilter").Attribute("ref") == "A1:Q10" &&
                    sheet.Descendants(Main + "row").Any(r => (int)r.Attribute("r") > 11) &&
                    sheet.Descendants(Main + "c").Select(Text).Any(t => t != null && t.Contains("Leyenda")),
                    "F11 leyenda separada y fuera de filtro y conteos");
                // The warning mentions "precisión", and the count still includes the row kept as
                // text.
                Check((string)Cell(sheet, "Seat Price", 9).Attribute("t") == "inlineStr" && Text(Cell(sheet, "Seat Price", 9)) == "123456789012345.67" &&
                    formatResult.Warning.Contains("precisión") && formatResult.ModifiedCount == 9,
                    "F11 importe que pierde centavos permanece texto con advertencia");
                Check((string)Cell(sheet, "Seat Price", 10).Attribute("t") == "inlineStr" &&
                    Text(Cell(sheet, "Seat Price", 10)) == "99999999999999.9",
                    "F11 importe de quince cifras con pérdida binaria de centavos permanece texto");
            }
            var hiddenOutput = Path.Combine(dataDir, "F11-controles-ocultos.xlsx");
            // Exports only three columns, so Estado and Member Num are absent from the sheet.
            ReportWorkbookExport.WriteModified(store, formattedId, hiddenOutput, catalog, new[] { "Reserva", "Total Price", "Null" });
            using (var zip = ZipFile.OpenRead(hiddenOutput))
            {
                var sheet = Part(zip, "xl/worksheets/sheet1.xml"); var styles = Part(zip, "xl/styles.xml");
                // Row 2 still shows the cancellation fill and the underline, so its styling does
                // not depend on those columns being exported.
                Check(Fill(styles, Cell(sheet, "Reserva", 2)) == "FFFDE9E7" &&
                    Font(styles, Cell(sheet, "Total Price", 2)).Element(Main + "u") != null &&
                    Cell(sheet, "Null", 2) != null, "F11 controles Estado/Member Num omitidos conservan estilo completo");
            }
            Check(State(store) == state, "F11 exportar no reescribe datos, snapshots ni preferencias");
            // The raw key gets extra inner and trailing spaces; the export must still treat it as
            // the exchange rate and keep the header as written.
            var aliasedRow = Row("ALIAS", 0, "Modified"); aliasedRow.Raw.Remove("Exchange Rate");
            aliasedRow.Raw.Add("Exchange   Rate ", "0.87062499999999998");
            var aliasedId = Commit(store, Batch("F11-alias", Reference.AddDays(11), true,
                new List<Reservation> { Row("NEXT-ALIAS", 0, "Next") }, new List<Reservation> { aliasedRow }));
            var aliasOutput = Path.Combine(dataDir, "F11-exchange-alias.xlsx");
            // The header is passed with the same spacing as the raw key.
            ReportWorkbookExport.WriteModified(store, aliasedId, aliasOutput, catalog, new[] { "Exchange   Rate " });
            using (var zip = ZipFile.OpenRead(aliasOutput))
                Check((string)Cell(Part(zip, "xl/worksheets/sheet1.xml"), "Exchange   Rate ", 2).Element(Main + "v") == "0.870625",
                    "F11 campo Exchange Rate tolera espacios de encabezado conservando nombre");
            // The file has nine data rows: 8 must be rejected and 9 accepted, with the legend rows
            // present in both cases.
            Check(VerificationRejects(formatOutput, modified.Count - 1) && !VerificationRejects(formatOutput, modified.Count),
                "F11 verificador rechaza conteos incorrectos aunque haya leyenda");
            // File.Copy without overwrite throws if this copy already exists in dataDir.
            var invalidFilter = Path.Combine(dataDir, "F11-filtro-invalido.xlsx"); File.Copy(formatOutput, invalidFilter);
            using (var zip = ZipFile.Open(invalidFilter, ZipArchiveMode.Update))
            {
                // Widens the filter to row 18 so that it covers the legend rows while the data
                // count stays the same.
                var sheet = Part(zip, "xl/worksheets/sheet1.xml"); sheet.Root.Element(Main + "autoFilter").SetAttributeValue("ref", "A1:Q18");
                // The entry is deleted and recreated so the saved XML fully replaces the old part
                // instead of overwriting it from the start.
                zip.GetEntry("xl/worksheets/sheet1.xml").Delete();
                using (var stream = zip.CreateEntry("xl/worksheets/sheet1.xml").Open()) sheet.Save(stream);
            }
            // Only the filter range changed, so this rejection comes from the filter covering the
            // legend.
            Check(VerificationRejects(invalidFilter, modified.Count),
                "F11 verificador rechaza leyenda dentro del filtro con conteo intacto");
        }

        /// <summary>
        /// Opens the two-sheet export written by Run and checks package structure, cell types,
        /// preserved raw values, provenance, layout and styles.
        /// </summary>
        static void Inspect(string path, long id)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                // Exactly these seven parts; any extra entry fails the count comparison.
                var expectedParts = new[] { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels",
                    "xl/styles.xml", "xl/worksheets/sheet1.xml", "xl/worksheets/sheet2.xml" };
                Check(expectedParts.All(n => zip.GetEntry(n) != null) && zip.Entries.Count == expectedParts.Length, "paquete OPC completo sin partes externas");
                // Each entry must parse as XML with a root, including the .rels and content-type
                // parts.
                foreach (var entry in zip.Entries) using (var s = entry.Open()) Check(XDocument.Load(s).Root != null, "XML válido: " + entry.FullName);
                var workbook = Part(zip, "xl/workbook.xml"); var sheets = workbook.Descendants(Main + "sheet").ToArray();
                Check(sheets.Length == 2 && (string)sheets[0].Attribute("name") == "Next 60 Days" &&
                    (string)sheets[1].Attribute("name") == "Modified Yesterday", "dos hojas exactas y ordenadas");
                var relations = Part(zip, "xl/_rels/workbook.xml.rels").Descendants(PackageRel + "Relationship").ToArray();
                // Each sheet's r:id must match a workbook relationship whose Target, prefixed with
                // "xl/", is an entry in the zip.
                Check(sheets.All(s => relations.Any(r => (string)r.Attribute("Id") == (string)s.Attribute(Rel + "id") && zip.GetEntry("xl/" + (string)r.Attribute("Target")) != null)), "relaciones de hojas resueltas");
                var next = Part(zip, "xl/worksheets/sheet1.xml"); var modified = Part(zip, "xl/worksheets/sheet2.xml");
                // One header row plus data rows: 151 + 1 = 152 and 3 + 1 = 4, with no page-size
                // cut-off.
                Check(next.Descendants(Main + "row").Count() == 152 && modified.Descendants(Main + "row").Count() == 4, "exporta 151 + 3 snapshots completos sin límite de página");
                // 28 raw fields plus 7 more cells give 35 headers, A to AI; the extra cells
                // include the last-row field and the lot-ID provenance column.
                Check(next.Descendants(Main + "row").First().Elements(Main + "c").Count() == Row("", 0, "Next").Raw.Count + 7,
                    "todos los campos originales y columna extra exclusiva conservados");
                Check(Text(Cell(next, "Reserva sólo en última fila", 152)) == "última fila", "campo de fila no visible exportado");
                Check(Text(Cell(next, "Reservation#", 2)) == "00001" && Text(Cell(modified, "Reservation#", 2)) == "00001", "ID compartido conservado como texto en ambas hojas");
                Check((string)Cell(next, "Reservation#", 2).Attribute("t") == "inlineStr" && Text(Cell(next, "Member Num", 2)) == "00004567890123456789", "identificadores largos y ceros iniciales intactos");
                Check((string)Cell(next, "Seat Price", 2).Element(Main + "v") == "100.25" &&
                    (string)Cell(modified, "Seat Price", 2).Element(Main + "v") == "150.25", "snapshots distintos nunca sustituidos por Acumulada ni concatenados");
                Check((string)Cell(next, "Days Reserved", 2).Element(Main + "v") == "2" && (string)Cell(next, "Seat Price", 2).Attribute("t") == null,
                    "días y precios conocidos son numéricos");
                // The cell holds an OLE Automation serial, which FromOADate converts back to a
                // DateTime.
                var pickupSerial = double.Parse((string)Cell(next, "Res Proj CO TS", 2).Element(Main + "v"), CultureInfo.InvariantCulture);
                var dateValue = DateTime.FromOADate(pickupSerial);
                // Within a millisecond of Pickup, and using style index 2.
                Check(Math.Abs((dateValue - Reference.AddDays(120).AddHours(13)).TotalSeconds) < .001 &&
                    (string)Cell(next, "Res Proj CO TS", 2).Attribute("s") == "2",
                    "fecha tipada desde snapshot acreditado sin reinterpretar calendario fuente");
                Check(Text(Cell(next, "Dato extra ñ", 2)) == Row("", 0, "Next").Raw["Dato extra ñ"], "UTF-8, símbolos, espacios y saltos originales conservados");
                // A literal _x000A_ must have its underscore escaped as _x005F_ so readers do not
                // decode it, and the control character U+0001 must be written as _x0001_.
                Check(Text(Cell(next, "Escape literal", 2)) == "_x005F_x000A_ y _x005F_x005F_" && Text(Cell(next, "Control", 2)) == "a_x0001_b", "escapes SpreadsheetML literales y controles preservados");
                // The null value produces no cell, while the empty string keeps a cell with empty
                // text.
                Check(Cell(next, "Null", 2) == null && Text(Cell(next, "Blank", 2)) == "", "vacío y valor ausente conservados sin cero");
                foreach (var key in new[] { "Fórmula =", "Fórmula +", "Fórmula -", "Fórmula @" })
                    Check((string)Cell(next, key, 2).Attribute("t") == "inlineStr" && Text(Cell(next, key, 2)) == Row("", 0, "Next").Raw[key], "fórmula potencial literal: " + key);
                Check(!next.Descendants(Main + "f").Any() && !modified.Descendants(Main + "f").Any(), "sin fórmulas ni vínculos ejecutables");
                // The provenance column at row 152 (the last data row) holds the exact committed
                // report ID.
                Check(Text(Cell(next, "Exportación: ID del lote", 152)) == id.ToString(CultureInfo.InvariantCulture), "procedencia acredita ID exacto del lote");
                // AI is the 35th column and row 152 the last, so dimension and filter span the
                // whole table.
                Check((string)next.Root.Element(Main + "dimension").Attribute("ref") == "A1:AI152" && (string)next.Root.Element(Main + "autoFilter").Attribute("ref") == "A1:AI152", "dimensión y filtro abarcan todas las filas/columnas");
                Check((string)next.Descendants(Main + "pane").Single().Attribute("state") == "frozen" && (string)next.Descendants(Main + "pane").Single().Attribute("topLeftCell") == "A2", "primera fila inmovilizada");
                Check(next.Descendants(Main + "col").All(c => (double)c.Attribute("width") >= 12 && (double)c.Attribute("width") <= 42), "anchos legibles acotados");
                var styles = Part(zip, "xl/styles.xml");
                // Five cell formats, and custom format id 164, the first id that SpreadsheetML
                // leaves free for custom formats.
                Check(styles.Descendants(Main + "cellXfs").Single().Elements().Count() == 5 && styles.Descendants(Main + "numFmt").Any(f => (string)f.Attribute("numFmtId") == "164"), "estilos completos para texto, encabezados, números y fechas");
            }
        }
    }
}
