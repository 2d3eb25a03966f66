/*
 * Runs a self-check suite for the client configuration feature. It creates throwaway SQLite stores
 * in a fresh folder and drives ClientConfigurationService through export, encode/decode, file
 * write/read, import, backup, reset and reopen, collecting the message of every passed assertion
 * into a list that Run returns. Check throws on the first false condition, so a returned list
 * contains only passing checks in execution order. Reject turns an expected InvalidDataException
 * into a passing check, while any other exception type escapes and aborts the run. State is
 * compared through the AllPreferences and OperationalSnapshot text snapshots, which is how the
 * suite shows that rejected or failed imports left preferences, operational tables and the schema
 * version untouched.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace ReservasLocal
{
    /// <summary>
    /// Holds no state of its own: every helper receives the shared checks list, so messages
    /// accumulate in call order across LiteralColumnNames and Run.
    /// </summary>
    public static class ClientConfigurationTests
    {
        /// <summary>
        /// Appends the message only when the condition holds; otherwise it throws
        /// InvalidOperationException with the message behind a fixed prefix, so the failing message
        /// is never added and the whole run stops there.
        /// </summary>
        private static void Check(List<string> checks, bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("F08: " + message);
            checks.Add(message);
        }
        /// <summary>
        /// Counts as passed only when the action throws InvalidDataException. If the action
        /// completes, the check fails and throws. Any other exception type, such as IOException, is
        /// not caught here and propagates out of the run.
        /// </summary>
        private static void Reject(List<string> checks, Action action, string message)
        {
            bool rejected = false;
            try { action(); }
            catch (InvalidDataException) { rejected = true; }
            Check(checks, rejected, message);
        }
        /// <summary>
        /// Flattens every stored preference into key=value lines sorted by key, so two snapshots
        /// compare equal regardless of the order ReadClientPreferences yields them.
        /// </summary>
        private static string AllPreferences(Store store)
        {
            return string.Join("\n", store.ReadClientPreferences().OrderBy(p => p.Key)
                .Select(p => p.Key + "=" + p.Value).ToArray());
        }
        private static string OperationalSnapshot(string path)
        {
            using (NativeDatabase db = new NativeDatabase(path, true))
                return string.Join("\n", Store.SchemaSql.Keys
                    .Where(k => k != "preferences").OrderBy(k => k)
                    .Select(k => k + ":" + new JavaScriptSerializer().Serialize(
                        db.Query("SELECT * FROM " + k))).ToArray()) + "\n" +
                    db.Scalar("PRAGMA user_version");
        }
        /// <summary>
        /// Deep copy made by round-tripping through the JSON codec, so tests can mutate the copy
        /// without touching the source document; only what Encode writes survives into the clone.
        /// </summary>
        private static ClientConfigurationDocument Clone(ClientConfigurationDocument doc)
        {
            return ClientConfigurationService.Decode(ClientConfigurationService.Encode(doc));
        }
        /// <summary>
        /// Verifies that column names and sort keys keep their exact text, including outer ASCII
        /// and non-breaking spaces, through export, encoding, file I/O, SQLite import, backup and
        /// reopen, and that invalid names, duplicates and padded option codes are still rejected.
        /// </summary>
        private static void LiteralColumnNames(List<string> checks, Catalog catalog, string directory)
        {
            string source = Path.Combine(directory, "literal-source.sqlite");
            string target = Path.Combine(directory, "literal-target.sqlite");
            // Five names that differ only by outer whitespace. The last is 254 x characters plus
            // two spaces, 256 in total, which is the largest accepted length. Any trimming would
            // merge the first three names or shorten the last.
            var names = new[] { "Campo", "Campo ", " Campo", "\u00A0Campo\u00A0",
                " " + new string('x', 254) + " " };
            string json;
            using (Store sourceStore = new Store(source))
            using (Store targetStore = new Store(target))
            {
                // Each view gets the same five columns with Index equal to the array position.
                // SortKey takes names[2] (" Campo") for activity and names[1] ("Campo ") for every
                // other view, which the SortKey check after export relies on.
                foreach (string view in ClientConfigurationService.ViewKeys)
                {
                    // Ordinal comparer keeps keys that differ only in whitespace as separate
                    // entries, so all five columns reach the stored preference.
                    var columns = new Dictionary<string, object>(StringComparer.Ordinal);
                    for (int i = 0; i < names.Length; i++)
                        columns.Add(names[i], new { Width = 100, Visible = true, Index = i });
                    sourceStore.SetPreference("grid.view." + view,
                        new JavaScriptSerializer().Serialize(new { Columns = columns,
                            SortKey = names[view == "activity" ? 2 : 1],
                            Descending = false }));
                }
                ClientConfigurationService service = new ClientConfigurationService(sourceStore, catalog);
                // All exports and imports in this method use 96 DPI, so widths are compared
                // without rescaling (Run shows the conversion at 168 DPI).
                ClientConfigurationDocument exported = service.Export(96);
                Check(checks, exported.Views.Values.All(v =>
                    v.Columns.Select(c => c.Name).SequenceEqual(names)),
                    "Export preserva nombres literales con espacios exteriores sin fusionar Campo/Campo espacio");
                Check(checks, exported.Views["next60"].SortKey == "Campo " &&
                    exported.Views["activity"].SortKey == " Campo",
                    "Export preserva SortKey literal inicial/final");
                // Reference encoding that every later roundtrip in this method must reproduce
                // byte-for-byte.
                json = ClientConfigurationService.Encode(exported);
                Check(checks, ClientConfigurationService.Encode(Clone(exported)) == json,
                    "Encode/Decode conserva identidad literal y límite 256 incluyendo espacios");
                string file = Path.Combine(directory, "literal.json");
                ClientConfigurationService.WriteFile(file, exported);
                Check(checks, ClientConfigurationService.Encode(
                    ClientConfigurationService.ReadFile(file)) == json,
                    "Archivo portable conserva nombres y SortKey literales");

                ClientConfigurationService targetService = new ClientConfigurationService(targetStore, catalog);
                targetService.Import(exported, 96);
                ClientConfigurationDocument roundtrip = targetService.Export(96);
                // ExportedAtUtc is copied from the reference before comparing, so the equality
                // covers every field except the export time.
                roundtrip.ExportedAtUtc = exported.ExportedAtUtc;
                Check(checks, ClientConfigurationService.Encode(roundtrip) == json,
                    "Import/export SQLite preserva columnas distintas y SortKey exacto");
                // A second import of the same document: its backup captures the state left by the
                // first import, so the backup must also encode to the reference json.
                ClientConfigurationImportResult imported = targetService.Import(exported, 96);
                ClientConfigurationDocument backup = ClientConfigurationService.ReadFile(imported.BackupPath);
                backup.ExportedAtUtc = exported.ExportedAtUtc;
                Check(checks, ClientConfigurationService.Encode(backup) == json,
                    "Respaldo previo verificado conserva nombres con espacios exteriores");

                // Preference snapshot and backup file count taken before the rejection cases; the
                // final check in this block requires both to be unchanged, so validation has to
                // fail before any write or backup.
                string before = AllPreferences(targetStore);
                int backups = Directory.GetFiles(Path.GetDirectoryName(imported.BackupPath), "*.json").Length;
                int invalidCase = 0;
                // Invalid values: empty, an ASCII space, only non-breaking and ideographic spaces,
                // a trailing tab, a trailing DEL control, a lone high surrogate, and 257
                // characters (one over the limit). Each value is tried as a column name and as a
                // sort key.
                foreach (string invalid in new[] { "", " ", "\u00A0\u3000", "Campo\t",
                    "Campo\u007F", "Campo\uD800", new string('x', 257) })
                {
                    ClientConfigurationDocument column = Clone(exported);
                    column.Views["next60"].Columns[0].Name = invalid;
                    Reject(checks, () => targetService.Import(column, 96),
                        "Columna inválida sigue rechazada caso " + invalidCase);
                    ClientConfigurationDocument sort = Clone(exported);
                    sort.Views["next60"].SortKey = invalid;
                    // The counter is incremented only after the second Reject, so the column and
                    // SortKey messages for the same value share one case number.
                    Reject(checks, () => targetService.Import(sort, 96),
                        "SortKey inválido sigue rechazado caso " + invalidCase++);
                }
                // Setting column 1 to "Campo" duplicates column 0 exactly.
                ClientConfigurationDocument duplicate = Clone(exported);
                duplicate.Views["next60"].Columns[1].Name = "Campo";
                Reject(checks, () => targetService.Import(duplicate, 96),
                    "Nombre exactamente duplicado sigue rechazado");
                duplicate = Clone(exported);
                // "campo" differs from "Campo" only by case; uniqueness ignores case, while outer
                // spaces still keep names distinct.
                duplicate.Views["next60"].Columns[1].Name = "campo";
                Reject(checks, () => targetService.Import(duplicate, 96),
                    "Unicidad ordinal sin distinguir mayúsculas sigue vigente");
                duplicate = Clone(exported);
                // "CAMPO " matches the column "Campo " only when case is ignored; a sort key must
                // match a column exactly, so it is rejected.
                duplicate.Views["next60"].SortKey = "CAMPO ";
                Reject(checks, () => targetService.Import(duplicate, 96),
                    "SortKey exige referencia literal incluso con espacios");
                duplicate = Clone(exported);
                // Unlike column names, option codes may not have outer spaces, so appending one
                // space to a code must fail.
                duplicate.Options[0].Code += " ";
                Reject(checks, () => targetService.Import(duplicate, 96),
                    "Opciones siguen rechazando espacios exteriores");
                Check(checks, before == AllPreferences(targetStore) &&
                    Directory.GetFiles(Path.GetDirectoryName(imported.BackupPath), "*.json").Length == backups,
                    "Rechazos conservan SQLite y no generan respaldos");
            }
            // Reopens the target file with a fresh Store to show that the imported layout was
            // persisted, not just cached by the previous instance.
            using (Store reopened = new Store(target))
            {
                ClientConfigurationDocument roundtrip = new ClientConfigurationService(reopened, catalog).Export(96);
                ClientConfigurationDocument expected = ClientConfigurationService.Decode(json);
                roundtrip.ExportedAtUtc = expected.ExportedAtUtc;
                Check(checks, ClientConfigurationService.Encode(roundtrip) == json,
                    "Reapertura SQLite mantiene identidad literal de todas las columnas y ordenación");
            }
        }
        /// <summary>
        /// Builds a document at the tested maxima: the given base codes topped up to 128 options,
        /// 512 products that each include every option, and 512 visible columns of width 96 in
        /// every view, all sorted by Col0.
        /// </summary>
        private static ClientConfigurationDocument LargeDocument(IEnumerable<string> baseCodes)
        {
            var doc = new ClientConfigurationDocument();
            foreach (var code in baseCodes) doc.Options.Add(new ClientCoverageOption { Code = code });
            // The loop condition is on Options.Count, so exactly 128 minus the base count codes
            // C0, C1 and so on are appended.
            for (int i = 0; doc.Options.Count < 128; i++) doc.Options.Add(new ClientCoverageOption { Code = "C" + i });
            for (int i = 0; i < 512; i++)
            {
                // Two-letter product names: i = 27 gives 'A'+1 and 'A'+1, so "BB". The range 0 to
                // 511 yields AA through TR (511 / 26 = 19 is T, 511 % 26 = 17 is R), all distinct.
                string product = ((char)('A' + i / 26)).ToString() + (char)('A' + i % 26);
                // ToDictionary throws on keys that are equal when case is ignored, so the option
                // codes must be unique in that sense.
                doc.Products.Add(product, doc.Options.ToDictionary(o => o.Code, o => true, StringComparer.OrdinalIgnoreCase));
            }
            foreach (string view in ClientConfigurationService.ViewKeys)
            {
                var layout = new ClientViewLayout { SortKey = "Col0" };
                for (int i = 0; i < 512; i++) layout.Columns.Add(new ClientColumnLayout
                {
                    Name = "Col" + i, Visible = true, Index = i, Width96 = 96
                });
                doc.Views.Add(view, layout);
            }
            return doc;
        }
        /// <summary>
        /// Entry point. Runs the literal-name suite, then the size limits, the two-store transfer
        /// scenario, reopen persistence and the backup-failure case, and finally confirms the
        /// catalog file is unchanged. It returns the messages of all passed checks.
        /// </summary>
        public static List<string> Run(string catalogPath, string dataDir)
        {
            List<string> checks = new List<string>();
            Catalog catalog = new Catalog(catalogPath);
            // The "N" format gives 32 hex digits without hyphens, so each run works in its own new
            // folder and never sees files from an earlier run.
            string work = Path.Combine(dataDir, "client-configuration-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            LiteralColumnNames(checks, catalog, work);
            // The base codes come from Resolve for PF with its last argument true; the sparse
            // import check later relies on the same count.
            ClientConfigurationDocument large = LargeDocument(
                ClientConfigurationService.Resolve(catalog, null, "PF", true).Select(c => c.Code));
            string largeJson = ClientConfigurationService.Encode(large);
            // 1 MiB is 1,048,576 bytes; the oversize test further down shows that ReadFile rejects
            // a file one byte larger.
            Check(checks, Encoding.UTF8.GetByteCount(largeJson) < 1024 * 1024,
                "Documento de límites máximos cabe en 1 MiB");
            Check(checks, ClientConfigurationService.Encode(Clone(large)) == largeJson,
                "Roundtrip de máximos 512 productos,128 opciones y512 columnas por vista");
            string largeFile = Path.Combine(work, "large.json");
            ClientConfigurationService.WriteFile(largeFile, large);
            Check(checks, ClientConfigurationService.Encode(
                ClientConfigurationService.ReadFile(largeFile)) == largeJson, "Archivo máximo verificado se vuelve a leer íntegro");
            string largeDatabasePath = Path.Combine(work, "large.sqlite");
            ClientConfigurationService largeService;
            string before;
            using (Store largeStore = new Store(largeDatabasePath))
            {
                largeService = new ClientConfigurationService(largeStore, catalog);
                // The snapshot is taken before the import, so the later equality proves that even
                // a maximum-size import touches only preferences.
                before = OperationalSnapshot(largeDatabasePath);
                largeService.Import(large, 96);
                Check(checks, largeService.Load().Products.Count == 512 &&
                    largeService.Load().Options.Count == 128,
                    "Import máximo persiste512 productos128 opciones sin impedir Load");
                ClientConfigurationDocument largeRoundtrip = largeService.Export(96);
                largeRoundtrip.ExportedAtUtc = large.ExportedAtUtc;
                Check(checks, ClientConfigurationService.Encode(largeRoundtrip) == largeJson &&
                    OperationalSnapshot(largeDatabasePath) == before,
                    "SQLite máximo conserva roundtrip exacto y datos operativos");
            }
            string source = Path.Combine(work, "source.sqlite");
            string destination = Path.Combine(work, "destination.sqlite");
            string transfer = Path.Combine(work, "portable.json");
            // Hash of the catalog text, compared at the very end to show that no step wrote to the
            // catalog file.
            string originalCatalogHash = CoreCodec.Hash(File.ReadAllText(catalogPath));
            using (Store sourceStore = new Store(source))
            using (Store destinationStore = new Store(destination))
            {
                ClientConfigurationService sourceService = new ClientConfigurationService(sourceStore, catalog);
                ClientConfigurationService destinationService = new ClientConfigurationService(destinationStore, catalog);
                // A fresh store yields no views from Load, while the option checks below show that
                // the catalog's initial option codes are present.
                Check(checks, sourceService.Load().Views.Count == 0, "Load no captura vistas");
                foreach (string code in new[] { "CDW", "TPL", "DP", "CDW-TP", "TPL1", "RSP", "KM LIBRE", "TAX", "SEGUROS (grupo)" })
                    Check(checks, sourceService.Load().Options.Any(o => o.Code == code), "Opción inicial " + code);
                // PF has the catalog's evidence for CDW, TPL and DP, while the unknown prefix 88
                // gets no inferred inclusion and no customization.
                Check(checks, sourceService.GetCoverageChoices("PF", false).Where(c => c.Included).Select(c => c.Code)
                    .SequenceEqual(new[] { "CDW", "TPL", "DP" }), "PF conserva evidencia explícita");
                Check(checks, sourceService.GetCoverageChoices("88", false).All(c => !c.Included && !c.Customized),
                    "Desconocido no infiere inclusiones");
                Check(checks, sourceService.GetCoverageChoices("PF", false).First(c => c.Code == "CDW").StateText == "Incluida según evidencia",
                    "Estado evidencia diferenciado");

                // Distinct synthetic reservations in each store. If operational data leaked, it
                // would show up in the snapshots or in GetReservations on the destination.
                Reservation r1 = new Reservation { Id = "F08-SOURCE", Brand = "Alamo", ProductCode = "PFTEST", Days = 2,
                    Currency = "USD", Pickup = new DateTime(2026, 12, 1), ReturnDate = new DateTime(2026, 12, 3),
                    SeatPrice = 10m, TotalPrice = 12m, Raw = new Dictionary<string, string>() };
                ImportBatch b1 = new ImportBatch { Rows = new List<Reservation> { r1 }, FileName = "synthetic.xlsx",
                    FileHash = CoreCodec.Hash("f08-source"), Sheet = "Next 60 Days", ReportDate = new DateTime(2026, 10, 5) };
                Check(checks, sourceStore.Commit(b1).CanCommit, "Reserva sintética fuente guardada para detectar filtración");
                Reservation r2 = new Reservation { Id = "F08-TARGET", Brand = "Alamo", ProductCode = "PZTEST", Days = 2,
                    Currency = "USD", Pickup = new DateTime(2026, 12, 1), ReturnDate = new DateTime(2026, 12, 3),
                    SeatPrice = 20m, TotalPrice = 24m, Raw = new Dictionary<string, string>() };
                ImportBatch b2 = new ImportBatch { Rows = new List<Reservation> { r2 }, FileName = "target.xlsx",
                    FileHash = CoreCodec.Hash("f08-target"), Sheet = "Next 60 Days", ReportDate = new DateTime(2026, 10, 5) };
                Check(checks, destinationStore.Commit(b2).CanCommit, "Reserva sintética destino distinta guardada");
                // Operational snapshots are taken before any preference work; every later
                // comparison against them must still match.
                string sourceBefore = OperationalSnapshot(source);
                string destinationTablesBefore = OperationalSnapshot(destination);
                // The source layout mixes portable fields (Columns, SortKey, Descending) with
                // transient ones (Search, selected reservation, Filters, Page, HorizontalOffset).
                // Only the portable fields may reach the export file. Its widths are in 168 DPI
                // pixels.
                sourceStore.SetPreference("grid.view.next60",
                    "{\"Columns\":{\"Reserva\":{\"Width\":210,\"Visible\":true,\"Index\":1},\"Incluye\":{\"Width\":140,\"Visible\":false,\"Index\":0}},\"SortKey\":\"Incluye\",\"Descending\":true,\"Search\":\"SOURCE-PRIVATE\",\"SelectedReservationId\":\"F08-SOURCE\",\"Filters\":{\"Estado\":\"Sold\"},\"Page\":7,\"HorizontalOffset\":95}");
                // Destination transient fields plus an unrelated key and a cumulative view entry,
                // which the import must keep as they are.
                destinationStore.SetPreference("grid.view.next60",
                    "{\"Search\":\"TARGET-PRIVATE\",\"SelectedReservationId\":\"F08-TARGET\",\"Filters\":{\"Marca\":\"Alamo\"},\"Page\":3,\"HorizontalOffset\":22}");
                destinationStore.SetPreference("unrelated", "KEEP-LOCAL");
                destinationStore.SetPreference("grid.view.cumulative", "{\"Search\":\"LOCAL-CUMULATIVE\"}");

                // TAX becomes a customized positive choice, and CDW is no longer included; the
                // check after this one requires CDW's state text to say it was unselected by the
                // client, not that its evidence changed.
                sourceService.SaveProduct("PF", new[] { "TPL", "TAX" });
                var choices = sourceService.GetCoverageChoices("PF", false);
                Check(checks, choices.First(c => c.Code == "TAX").Included &&
                    choices.First(c => c.Code == "TAX").Customized &&
                    choices.First(c => c.Code == "TAX").StateText == "Seleccionada por el cliente", "Guardar distingue elección positiva");
                Check(checks, !choices.First(c => c.Code == "CDW").Included && choices.First(c => c.Code == "CDW").StateText ==
                    "No seleccionada por el cliente", "Desmarcar no altera evidencia");
                // Hides TAX and adds a new custom option. The SaveProduct call that follows names
                // only DP, and the next check shows that the hidden TAX selection survives because
                // it is visible only when the last argument is true.
                sourceService.SaveOptions(new ClientCoverageOption { Code = "TAX", Hidden = true },
                    new ClientCoverageOption { Code = "ASISTENCIA CLIENTE" });
                sourceService.SaveProduct("PF", new[] { "DP" });
                Check(checks, !sourceService.GetCoverageChoices("PF", false).Any(c => c.Code == "TAX") &&
                    sourceService.GetCoverageChoices("PF", true).First(c => c.Code == "TAX").Included,
                    "Oculta preserva selección al guardar otras visibles");
                // Passing only TAX to SaveOptions un-hides it without removing other options, as
                // the following check on ASISTENCIA CLIENTE confirms.
                sourceService.SaveOptions(new ClientCoverageOption { Code = "TAX", Hidden = false });
                Check(checks, sourceService.GetCoverageChoices("PF", false).First(c => c.Code == "TAX").Included,
                    "Volver a mostrar restaura selección");
                Check(checks, sourceService.Load().Options.Any(o => o.Code == "ASISTENCIA CLIENTE"),
                    "SaveOptions no elimina opciones omitidas");
                // An unknown prefix can still store an explicit selection of a custom option.
                sourceService.SaveProduct("88", new[] { "ASISTENCIA CLIENTE" });
                Check(checks, sourceService.GetCoverageChoices("88", false).Single(c => c.Included).Code ==
                    "ASISTENCIA CLIENTE", "Prefijo desconocido admite configuración explícita");

                // Exporting at 168 DPI converts stored pixels to 96 DPI units: Reserva 210 * 96 /
                // 168 = 120.
                ClientConfigurationDocument document = sourceService.Export(168);
                Check(checks, document.Views.Count == 3 && document.Views["next60"].Columns.First(c => c.Name == "Reserva").Width96 == 120,
                    "Export convierte DPI 168 a width96");
                string json = ClientConfigurationService.Encode(document);
                // Reverses the product order, each product's codes, the view order and every
                // column list. Identical bytes afterwards show that Encode orders its output
                // itself.
                ClientConfigurationDocument reordered = Clone(document);
                reordered.Products = reordered.Products.Reverse().ToDictionary(p => p.Key,
                    p => p.Value.Reverse().ToDictionary(c => c.Key, c => c.Value));
                reordered.Views = reordered.Views.Reverse().ToDictionary(v => v.Key, v => v.Value);
                foreach (ClientViewLayout layout in reordered.Views.Values) layout.Columns.Reverse();
                Check(checks, ClientConfigurationService.Encode(reordered) == json,
                    "Bytes JSON estables ante orden de diccionarios y columnas");
                // Forces garbage collection, reflects over DTO fields in reverse order and
                // serializes each DTO with the stock serializer. All results are discarded; the
                // next check only requires Encode to still produce identical bytes after this
                // disturbance.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                foreach (Type dtoType in new[] { typeof(ClientConfigurationDocument), typeof(ClientColumnLayout),
                    typeof(ClientViewLayout), typeof(ClientCoverageOption) })
                {
                    FieldInfo[] fields = dtoType.GetFields().Reverse().ToArray();
                    foreach (FieldInfo field in fields) dtoType.GetField(field.Name);
                    object dto = dtoType == typeof(ClientConfigurationDocument) ? (object)document :
                        dtoType == typeof(ClientCoverageOption) ? (object)document.Options[0] :
                        dtoType == typeof(ClientViewLayout) ? (object)document.Views["next60"] :
                        (object)document.Views["next60"].Columns[0];
                    new JavaScriptSerializer().Serialize(dto);
                }
                Check(checks, ClientConfigurationService.Encode(document) == json,
                    "Encoder explícito conserva bytes tras GC y reflexión de DTO");
                // In the stored preference Reserva comes first with Index 1 and Incluye second
                // with Index 0; the exported list must be ordered by Index, giving 0 then 1.
                Check(checks, document.Views["next60"].Columns.Select(c => c.Index)
                    .SequenceEqual(new[] { 0, 1 }), "Export normaliza orden coherente");
                ClientConfigurationService.WriteFile(transfer, document);
                ClientConfigurationDocument parsed = ClientConfigurationService.ReadFile(transfer);
                string raw = File.ReadAllText(transfer);
                // The written file may carry only whitelisted fields: none of the source's search
                // text, reservation id, filters or scroll offset.
                Check(checks, !raw.Contains("SOURCE-PRIVATE") && !raw.Contains("F08-SOURCE") && !raw.Contains("Filters") && !raw.Contains("HorizontalOffset"),
                    "Archivo sólo contiene lista blanca portable");
                // Captures the destination before importing, to compare against the backup the
                // import writes.
                ClientConfigurationDocument targetBefore = destinationService.Export(96);
                ClientConfigurationImportResult result = destinationService.Import(parsed, 96);
                // Two products (PF and 88 were configured in the source) and all three views are
                // summarized.
                Check(checks, result.ViewCount == 3 && result.ProductCount == 2 &&
                    result.OptionCount == document.Options.Count, "Resumen de importación coherente");
                ClientConfigurationDocument backup = ClientConfigurationService.ReadFile(result.BackupPath);
                backup.ExportedAtUtc = targetBefore.ExportedAtUtc;
                Check(checks, File.Exists(result.BackupPath) && ClientConfigurationService.Encode(backup) == ClientConfigurationService.Encode(targetBefore),
                    "Respaldo previo JSON verificado");
                // Import replaces only the portable part of the destination's next60 entry; its
                // search, selection, filters and page remain.
                Check(checks, destinationStore.GetPreference("grid.view.next60").Contains("TARGET-PRIVATE") &&
                    destinationStore.GetPreference("grid.view.next60").Contains("F08-TARGET") &&
                    destinationStore.GetPreference("grid.view.next60").Contains("Alamo") &&
                    destinationStore.GetPreference("grid.view.next60").Contains("\"Page\":3"),
                    "Import conserva búsqueda filtros selección y página locales");
                Check(checks, destinationStore.GetPreference("unrelated") == "KEEP-LOCAL" &&
                    destinationStore.GetPreference("grid.view.cumulative").Contains("LOCAL-CUMULATIVE"),
                    "Import conserva otras preferencias y transitorios cumulative");
                // Importing 120 at 96 DPI stores 120 physical pixels, and exporting back at 96
                // returns 120.
                Check(checks, destinationService.Export(96).Views["next60"].Columns.First(c => c.Name == "Reserva").Width96 == 120 &&
                    destinationStore.GetPreference("grid.view.next60").Contains("\"Width\":120"),
                    "Import aplica píxeles DPI destino");
                // The source never configured activity, so it exports with no columns and the
                // default sort "Estado", and import keeps that default.
                Check(checks, destinationService.Export(96).Views["activity"].Columns.Count == 0 &&
                    destinationService.Export(96).Views["activity"].SortKey == "Estado",
                    "Vista no configurada conserva default activity");
                Check(checks, destinationService.GetCoverageChoices("PF", false).Where(c => c.Included).Select(c => c.Code)
                    .SequenceEqual(sourceService.GetCoverageChoices("PF", false).Where(c => c.Included).Select(c => c.Code)),
                    "Ida y vuelta conserva inclusiones");
                Check(checks, sourceBefore == OperationalSnapshot(source) &&
                    destinationTablesBefore == OperationalSnapshot(destination) &&
                    destinationStore.GetReservations().Single().Id == "F08-TARGET",
                    "No transfiere ni altera tablas operativas ni esquema v4");
                // Preference snapshot that every rejection below must leave unchanged.
                string prefsBeforeReject = AllPreferences(destinationStore);
                // 128 custom codes alone are within the limit, but together with the catalog's
                // base codes they exceed it, so the import must fail before writing preferences or
                // a backup.
                ClientConfigurationDocument customOnly = new ClientConfigurationDocument();
                for (int i = 0; i < 128; i++) customOnly.Options.Add(new ClientCoverageOption { Code = "CUSTOM" + i });
                foreach (string view in ClientConfigurationService.ViewKeys)
                    customOnly.Views.Add(view, new ClientViewLayout { SortKey = view == "activity" ? "Estado" : "Retiro" });
                int backupsBeforeReject = Directory.GetFiles(Path.GetDirectoryName(result.BackupPath), "*.json").Length;
                Reject(checks, () => destinationService.Import(customOnly, 96),
                    "Import rechaza unión de128 custom con catálogo antes de persistir");
                Check(checks, prefsBeforeReject == AllPreferences(destinationStore) &&
                    destinationTablesBefore == OperationalSnapshot(destination) &&
                    Directory.GetFiles(Path.GetDirectoryName(result.BackupPath), "*.json").Length == backupsBeforeReject,
                    "Rechazo de unión conserva SQLite completo y no genera respaldo");
                // Keeps only CUSTOM0. The import adds the catalog's base codes, so OptionCount
                // must equal the base count plus one, while the received document still has one
                // option.
                ClientConfigurationDocument sparse = Clone(customOnly);
                sparse.Options.RemoveRange(1, sparse.Options.Count - 1);
                string sparsePath = Path.Combine(work, "sparse.sqlite");
                using (Store sparseStore = new Store(sparsePath))
                {
                    ClientConfigurationService sparseService = new ClientConfigurationService(sparseStore, catalog);
                    ClientConfigurationImportResult sparseResult = sparseService.Import(sparse, 96);
                    Check(checks, sparse.Options.Count == 1 && sparseResult.OptionCount == sparseService.Load().Options.Count &&
                        sparseResult.OptionCount == ClientConfigurationService.Resolve(catalog, null, "PF", true).Count + 1,
                        "Import normaliza opciones base y resumen sin mutar documento recibido");
                    Check(checks, sparseService.Load().Options.Any(o => o.Code == "CDW") &&
                        sparseService.Load().Options.Any(o => o.Code == "CUSTOM0"),
                        "Import parcial conserva custom y códigos del catálogo");
                }
                ClientConfigurationDocument invalid = Clone(document); invalid.SchemaVersion = 99;
                Reject(checks, () => destinationService.Import(invalid, 96), "Rechaza esquema incompatible");
                // Column 1's Index is set to 0, matching column 0, so two columns claim the same
                // position.
                invalid = Clone(document); invalid.Views["next60"].Columns[1].Index = 0;
                Reject(checks, () => destinationService.Import(invalid, 96), "Rechaza índices duplicados");
                // Includes a code that is not defined among the options.
                invalid = Clone(document); invalid.Products["PF"]["NO-DEFINIDA"] = true;
                Reject(checks, () => destinationService.Import(invalid, 96), "Rechaza referencia de inclusión ausente");
                // "cdw" equals the catalog's "CDW" when case is ignored, so the code counts as a
                // duplicate.
                invalid = Clone(document); invalid.Options.Add(new ClientCoverageOption { Code = "cdw" });
                Reject(checks, () => destinationService.Import(invalid, 96), "Rechaza duplicado casefold de código");
                // With no views the document lacks the three required view keys.
                invalid = Clone(document); invalid.Views.Clear();
                Reject(checks, () => destinationService.Import(invalid, 96), "Import exige tres vistas");
                invalid = Clone(document); invalid.Views["next60"].SortKey = "Inexistente";
                Reject(checks, () => destinationService.Import(invalid, 96), "Rechaza sort huérfano");
                // A width of 0 lies outside the accepted range.
                invalid = Clone(document); invalid.Views["next60"].Columns[0].Width96 = 0;
                Reject(checks, () => destinationService.Import(invalid, 96), "Rechaza anchura fuera de rango");
                Reject(checks, () => sourceService.SaveProduct("PF", new[] { "NO-DEFINIDA" }), "Guardar rechaza selección desconocida");
                // A non-finite DPI would make any pixel conversion meaningless, so it must be
                // rejected.
                Reject(checks, () => destinationService.Import(document, float.NaN), "Rechaza DPI no finito");
                // Each entry breaks the file format in one way: truncated JSON, a string or
                // decimal schema version, a case-variant duplicate key, a string boolean, an
                // unknown member, a wrong Kind or AppId, trailing text, a boolean width, or arrays
                // nested 17 deep. The Width96 value 80 exists because Incluye's 140 px at 168 DPI
                // converts to 140 * 96 / 168 = 80.
                string[] invalidJson = new[] { "{", raw.Replace("\"SchemaVersion\":1", "\"SchemaVersion\":\"1\""),
                    raw.Replace("\"SchemaVersion\":1", "\"SchemaVersion\":1.0"),
                    raw.Replace("\"SchemaVersion\":1", "\"SchemaVersion\":1,\"schemaVersion\":1"),
                    raw.Replace("\"Hidden\":false", "\"Hidden\":\"false\""),
                    raw.Replace("\"Products\":", "\"reservations\":[],\"Products\":"),
                    raw.Replace("\"Kind\":\"client-configuration\"", "\"Kind\":\"other\""), raw + " trailing",
                    raw.Replace("\"Width96\":80", "\"Width96\":true"),
                    raw.Replace("\"DP\":true", "\"DP\":true,\"dp\":false"),
                    raw.Replace("\"AppId\":\"SyteFenLocal\"", "\"AppId\":\"Other\""),
                    new string('[', 17) + new string(']', 17) };
                for (int i = 0; i < invalidJson.Length; i++)
                {
                    string bad = Path.Combine(work, "invalid-" + i + ".json");
                    // UTF8Encoding(false) writes no byte order mark, so only the JSON content is
                    // being tested.
                    File.WriteAllText(bad, invalidJson[i], new UTF8Encoding(false));
                    Reject(checks, () => ClientConfigurationService.ReadFile(bad), "Rechaza JSON no confiable caso " + i);
                }
                string oversized = Path.Combine(work, "oversize.json");
                // 1,048,577 zero bytes is one byte over 1 MiB; the size limit must trigger before
                // any parsing.
                File.WriteAllBytes(oversized, new byte[1048577]);
                Reject(checks, () => ClientConfigurationService.ReadFile(oversized), "Rechaza más de 1 MiB");
                string badUtf8 = Path.Combine(work, "badutf8.json");
                // 0xFF never occurs in valid UTF-8, and FF FE would be read as a UTF-16 byte order
                // mark by encoding detection, so only strict UTF-8 decoding rejects this file.
                File.WriteAllBytes(badUtf8, new byte[] { 0xff, 0xfe, 0xff });
                Reject(checks, () => ClientConfigurationService.ReadFile(badUtf8), "Rechaza UTF8 inválido");
                // Confirms that all of the rejections above, including the file-level ones, left
                // preferences and operational tables unchanged.
                Check(checks, prefsBeforeReject == AllPreferences(destinationStore) &&
                    destinationTablesBefore == OperationalSnapshot(destination),
                    "Todos los rechazos dejan preferencias y datos intactos");
                // The trigger aborts inserts of the cumulative view key into preferences. The
                // import below writes several keys, and the check after it requires the failure to
                // appear as an IOException with every earlier preference write rolled back.
                using (NativeDatabase fail = new NativeDatabase(destination, false))
                    fail.Exec("CREATE TRIGGER f08_fail BEFORE INSERT ON preferences WHEN NEW.key='grid.view.cumulative' BEGIN SELECT RAISE(ABORT,'F08 injected'); END");
                bool injected = false;
                try { destinationService.Import(document, 120); }
                catch (IOException) { injected = true; }
                Check(checks, injected && prefsBeforeReject == AllPreferences(destinationStore) &&
                    destinationTablesBefore == OperationalSnapshot(destination),
                    "Fallo SQLite real revierte toda la transacción de preferencias");
                // Removes the trigger so that later imports on this file can succeed.
                using (NativeDatabase fail = new NativeDatabase(destination, false))
                    fail.Exec("DROP TRIGGER f08_fail");
                // Overwriting the transfer file must keep the previous content as exactly one
                // old-*.json file in the same folder, with identical text.
                string transferBefore = File.ReadAllText(transfer);
                ClientConfigurationService.WriteFile(transfer, destinationService.Export(96));
                string oldPath = Directory.GetFiles(work, "old-*.json").Single();
                Check(checks, File.ReadAllText(oldPath) == transferBefore,
                    "Sobrescribir export conserva archivo previo completo");
                // A document with an unsupported schema version must be rejected before the
                // existing file is replaced.
                ClientConfigurationDocument badWrite = Clone(document); badWrite.SchemaVersion = 99;
                string transferAfter = File.ReadAllText(transfer);
                Reject(checks, () => ClientConfigurationService.WriteFile(transfer, badWrite),
                    "Export inválido rechazado antes de sobrescribir");
                Check(checks, File.ReadAllText(transfer) == transferAfter, "Export fallido conserva destino intacto");
                ClientConfigurationDocument destinationExport = destinationService.Export(96);
                // Importing at 168 DPI converts back to physical pixels: 120 * 168 / 96 = 210, the
                // source's original Reserva width, while its local search text survives.
                sourceService.Import(destinationExport, 168);
                Check(checks, sourceStore.GetPreference("grid.view.next60").Contains("\"Width\":210") &&
                    sourceStore.GetPreference("grid.view.next60").Contains("SOURCE-PRIVATE"),
                    "Vuelta 96 a168 restaura anchura física y conserva transitorio origen");
                Check(checks, sourceBefore == OperationalSnapshot(source) && destinationTablesBefore == OperationalSnapshot(destination),
                    "Vuelta no altera reservas de ningún dispositivo");
                // Lowercase "pf" shows that reset matches the prefix regardless of case. PF
                // returns to its evidence (CDW, TPL, DP) with no customization, and 88 keeps its
                // selection.
                destinationService.ResetProduct("pf");
                Check(checks, destinationService.GetCoverageChoices("PF", false).Where(c => c.Included).Select(c => c.Code)
                    .SequenceEqual(new[] { "CDW", "TPL", "DP" }) && destinationService.GetCoverageChoices("PF", false).All(c => !c.Customized),
                    "Restaurar quita sólo elecciones personales del prefijo");
                Check(checks, destinationService.GetCoverageChoices("88", false).Any(c => c.Included),
                    "Restaurar no altera otro producto");
                // Hides the custom option before the store is disposed, so the reopen checks can
                // see a hidden but still selected option.
                destinationService.SaveOptions(new ClientCoverageOption { Code = "ASISTENCIA CLIENTE", Hidden = true });
            }
            using (Store destinationStore = new Store(destination))
            {
                ClientConfigurationService reopened = new ClientConfigurationService(destinationStore, catalog);
                // After reopening, PF's reset removed its product entry and 88 remains. Load still
                // reports no views, while Export below shows the imported "Incluye" sort survived.
                Check(checks, reopened.Load().Products.ContainsKey("88") && !reopened.Load().Products.ContainsKey("PF") &&
                    reopened.Load().Views.Count == 0, "Reapertura persiste elecciones y restauración");
                Check(checks, reopened.Export(96).Views["next60"].SortKey == "Incluye", "Reapertura persiste columnas y ordenación");
                Check(checks, !reopened.GetCoverageChoices("88", false).Any(c => c.Included) &&
                    reopened.GetCoverageChoices("88", true).Single(c => c.Included).Code == "ASISTENCIA CLIENTE",
                    "Reapertura conserva opción oculta y selección guardada");
            }
            // Isolated store in its own folder, paired with the source store to supply a valid
            // document to import.
            string noBackupDir = Path.Combine(work, "no-backup");
            Directory.CreateDirectory(noBackupDir);
            string noBackupDb = Path.Combine(noBackupDir, "isolated.sqlite");
            using (Store isolatedStore = new Store(noBackupDb))
            using (Store sourceStore = new Store(source))
            {
                ClientConfigurationService isolatedService = new ClientConfigurationService(isolatedStore, catalog);
                isolatedStore.SetPreference("untouched", "yes");
                string prefsBefore = AllPreferences(isolatedStore);
                // A plain file named cfg-backups is placed next to the database. The import is
                // expected to fail with IOException and leave preferences unchanged, showing that
                // the backup happens before any write.
                File.WriteAllText(Path.Combine(noBackupDir, "cfg-backups"), "synthetic obstruction");
                bool backupFailed = false;
                try { isolatedService.Import(new ClientConfigurationService(sourceStore, catalog).Export(96), 96); }
                catch (IOException) { backupFailed = true; }
                Check(checks, backupFailed && prefsBefore == AllPreferences(isolatedStore),
                    "Respaldo imposible impide cualquier mutación de preferencias");
            }
            // Confirms that the whole run never rewrote the catalog file it read.
            Check(checks, CoreCodec.Hash(File.ReadAllText(catalogPath)) == originalCatalogHash,
                "Catálogo fuente inmutable");
            return checks;
        }
    }
}
