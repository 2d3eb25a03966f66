/*
 * Runs an isolated compatibility check of an earlier-version QA backup against the current x86
 * native SQLite build, and returns a report dictionary describing what was verified. Run restores
 * the backup into a fresh test directory, takes a new backup of it, reopens both files and
 * re-imports the same reservations into another copy. After each step it compares the result with
 * a snapshot of the original, both by raw table rows and through the Store API. Every passed check
 * appends its label to a shared list, and the first failed check throws and ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ReservasLocal {
    // Aislado por directorio único: no usa ni requiere la base real del usuario.
    public static class CompatibilityTests {
        /// <summary>
        /// Pass order matters: the backup is opened once with read-only sharing for the whole run,
        /// so its SHA-256 taken at the start and at the end covers every restore, backup and import
        /// step in between. Any failure surfaces as an exception rather than a "passed" false
        /// entry.
        /// </summary>
        public static Dictionary<string, object> Run(string legacyBackup,
                                                     string isolatedDirectory) {
            string backup = Path.GetFullPath(legacyBackup);
            string isolated = Path.GetFullPath(isolatedDirectory);
            // Both the backup and the test directory are checked against this fixed subfolder of
            // local application data, so the run can never read or write inside it.
            string protectedData = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SyteFenLocal"));
            if (IsWithin(isolated, protectedData) ||
                IsWithin(backup, protectedData))
                throw new InvalidOperationException(
                    "La prueba de compatibilidad requiere archivos y directorios aislados " +
                    "de la base del usuario.");
            if (!File.Exists(backup))
                throw new FileNotFoundException(
                    "Falta el respaldo de QA de la versión anterior.");
            // Draws "c-" plus 12 hex characters of a new GUID until the name is unused, so each
            // run writes into its own empty directory.
            string test;
            do {
                test = Path.Combine(isolated, "c-" + Guid.NewGuid().
                    ToString("N").Substring(0, 12));
            } while (Directory.Exists(test));
            Directory.CreateDirectory(test);
            List<string> checks = new List<string>();
            // These checks pin the loaded native library: a 4-byte pointer size, an exact version
            // string, a non-empty source ID, and a module path equal to native\x86\sqlite3.dll
            // beside the assembly, compared case-insensitively.
            Assert(NativeSqlite.PointerSize == 4,
                "Proceso real x86", checks);
            Assert(NativeSqlite.Version == "3.53.4",
                "SQLite oficial 3.53.4 cargado", checks);
            Assert(!String.IsNullOrEmpty(NativeSqlite.SourceId),
                "Source ID nativo disponible", checks);
            string expectedModule = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(typeof(NativeSqlite).Assembly.Location), "native",
                "x86", "sqlite3.dll"));
            Assert(String.Equals(NativeSqlite.ModulePath, expectedModule,
                StringComparison.OrdinalIgnoreCase),
                "Módulo cargado desde la distribución exacta", checks);

            // FileShare.Read lets other handles only read the file while this stream is open, and
            // the same stream feeds both hashes.
            using (FileStream stream = new FileStream(backup, FileMode.Open,
                FileAccess.Read, FileShare.Read)) {
                string hashBefore = FileHash(stream);
                Snapshot original = Capture(backup);
                // Later steps, including the Max over report dates, need at least one reservation,
                // so an empty backup is rejected here.
                Assert(original.Reservations.Count > 0,
                    "Respaldo previo con reservas para comparación", checks);
                string restored = Path.Combine(test, "restored.sqlite");
                string roundtrip = Path.Combine(test, "roundtrip-backup.sqlite");

                using (Store restoredStore = new Store(restored)) {
                    // A unique preference key written before Restore marks the destination's own
                    // data: it must disappear from the live store but survive in the automatic
                    // pre-restore backup.
                    string sentinel = "compatibility-sentinel-" +
                        Guid.NewGuid().ToString("N");
                    restoredStore.SetPreference(sentinel, "Prueba aislada: áéíóú ñ 🚗");
                    restoredStore.Restore(backup);
                    Assert(restoredStore.GetPreference(sentinel) == null,
                        "Restore reemplaza preferencias de destino", checks);
                    CompareApi(restoredStore, original, checks,
                        "Restore x64 → x86");
                    Compare(original, Capture(restored), checks,
                        "Restore conserva todas las tablas y esquema");
                    // Exactly one "antes-restaurar-*.sqlite" file is expected under the test
                    // directory's backups folder. The earlier sentinel write is what Restore saved
                    // there, so that file holds no reservations and a single preference row.
                    string[] preBackups = Directory.GetFiles(Path.Combine(test,
                        "backups"), "antes-restaurar-*.sqlite");
                    Assert(preBackups.Length == 1,
                        "Restore produjo un respaldo previo aislado", checks);
                    Snapshot preBackup = Capture(preBackups[0]);
                    Assert(preBackup.Reservations.Count == 0 &&
                        preBackup.Parts["preferences"].Count == 1 &&
                        preBackup.Parts["preferences"][0]["key"] == sentinel,
                        "Respaldo previo válido conserva sólo el destino sintético",
                        checks);
                    // The new backup is written while the restored store is still open, and it is
                    // compared only after the store is disposed.
                    restoredStore.Backup(roundtrip);
                }
                Compare(original, Capture(roundtrip), checks,
                    "Backup x86 conserva tablas completas del respaldo x64");
                // Disposing and reopening the restored file checks that nothing depended on the
                // first session. The following Compare then re-reads the raw tables after this
                // second session.
                using (Store reopened = new Store(restored)) {
                    CompareApi(reopened, original, checks,
                        "Cierre y reapertura de destino");
                }
                Compare(original, Capture(restored), checks,
                    "Reapertura conserva cada valor persistido");
                using (Store directRoundTrip = new Store(roundtrip)) {
                    CompareApi(directRoundTrip, original, checks,
                        "Apertura directa del nuevo respaldo");
                }
                Compare(original, Capture(roundtrip), checks,
                    "Apertura del nuevo respaldo conserva cada valor");
                // Reimportación comercial idempotente en una copia adicional; se restaura de nuevo el respaldo original.
                string idempotency = Path.Combine(test, "idempotency",
                    "reservas.sqlite");
                using (Store importCopy = new Store(idempotency)) {
                    importCopy.Restore(backup);
                    // Uses the latest report date among the original reservations; Nullable.Value
                    // throws if any reservation has no ReportDate.
                    DateTime reportDate = original.Reservations.Max(
                        r => r.ReportDate.Value.Date);
                    // Each row is passed through Encode and Decode, so the batch carries fresh
                    // copies with the same encoded content. The fixed file name and 64-character
                    // hash mark the batch as synthetic.
                    ImportBatch repeat = new ImportBatch {
                        FileName = "compatibility-synthetic-repeat.xlsx",
                        Sheet = "Original",
                        FileHash = new string('a', 64),
                        ReportDate = reportDate,
                        Rows = original.Reservations.Select(r =>
                            CoreCodec.Decode(CoreCodec.Encode(r))).ToList()
                    };
                    // An idempotent re-import must report zero new and zero updated rows, with
                    // every row unchanged, and leave the reservation count as it was.
                    ImportPreview preview = importCopy.Commit(repeat);
                    Assert(preview.CanCommit && preview.NewCount == 0 &&
                        preview.UpdatedCount == 0 &&
                        preview.UnchangedCount == original.Reservations.Count &&
                        importCopy.GetReservations().Count ==
                        original.Reservations.Count,
                        "Reimportación equivalente en copia adicional conserva " +
                        "idempotencia y número de reservas", checks);
                    // Both fingerprint lists are sorted ordinally before SequenceEqual, so this
                    // comparison ignores row order but not content.
                    Assert(importCopy.GetReservations().Select(
                        CoreCodec.Fingerprint).OrderBy(x => x, StringComparer.Ordinal
                        ).SequenceEqual(original.Reservations.Select(
                        CoreCodec.Fingerprint).OrderBy(x => x, StringComparer.Ordinal)),
                        "Reimportación conserva todos los valores comerciales y Raw",
                        checks);
                }
                Capture(idempotency); // Integridad y claves foráneas de la copia usada.
                checks.Add("Copia usada para idempotencia conserva integridad, FK y " +
                    "esquema versión 1");

                // Resets the shared stream to position 0 and rehashes it, so any change to the
                // backup during the run shows up as a different digest.
                string hashAfter = FileHash(stream);
                Assert(hashBefore == hashAfter,
                    "SHA256 del respaldo previo permanece idéntico", checks);
                // Counts non-null field values in every captured part, schema SQL included, that
                // contain any character above code 127. For example, a value of "ñ" counts once,
                // while "abc" does not count.
                int unicodeValueCount = original.Parts.Values.SelectMany(
                    rows => rows).SelectMany(row => row.Values)
                    .Count(value => value != null && value.Any(c => c > 127));
                // Several entries restate the original snapshot. For example, decimalPriceCount
                // counts a reservation whose seat price is 12.50, because it differs from its
                // truncation 12, but not one priced 12.00, because decimal equality treats 12.00
                // as equal to 12.
                return new Dictionary<string, object> {
                { "passed", true },
                { "checks", checks },
                { "checkCount", checks.Count },
                { "processPointerSize", NativeSqlite.PointerSize },
                { "sqliteVersion", NativeSqlite.Version },
                { "sqliteSourceId", NativeSqlite.SourceId },
                { "sqliteModulePath", NativeSqlite.ModulePath },
                { "sqliteExpectedSha256", null },
                { "legacyFileSha256Before", hashBefore },
                { "legacyFileSha256After", hashAfter },
                { "contentSha256", original.Digest },
                { "reservationCount", original.Reservations.Count },
                { "days", original.Reservations.Sum(r => r.Days) },
                { "seatSum", original.Reservations.Sum(r => r.SeatPrice ?? 0m) },
                { "totalSum", original.Reservations.Sum(r => r.TotalPrice ?? 0m) },
                { "decimalPriceCount", original.Reservations.Count(r =>
                    (r.SeatPrice.HasValue && r.SeatPrice.Value !=
                        decimal.Truncate(r.SeatPrice.Value)) ||
                    (r.TotalPrice.HasValue && r.TotalPrice.Value !=
                        decimal.Truncate(r.TotalPrice.Value))) },
                { "unicodeValueCount", unicodeValueCount },
                { "preferenceCount", original.Parts["preferences"].Count },
                { "unicodeCrossVersionCoverage", unicodeValueCount > 0
                    ? "OBSERVADO" : "NO OBSERVADO" },
                { "preferenceCrossVersionCoverage", original.Parts["preferences"].Count > 0
                    ? "OBSERVADO" : "NO OBSERVADO" },
                { "confirmedImportCount", original.Parts["imports"].Count },
                { "importErrorCount", original.Parts["import_errors"].Count },
                { "applicationId", 1381193292 },
                { "schemaVersion", 1 },
                { "integrityCheck", "ok" },
                { "foreignKeyViolationCount", 0 },
                { "isolatedTestDirectory", test }
                };
            }
        }

        /// <summary>
        /// Trailing separators are trimmed before comparing, so "C:\A\" equals "C:\A". The prefix
        /// test appends a separator, so "C:\A\DataX" is not within "C:\A\Data" while "C:\A\Data\x"
        /// is. Both comparisons ignore case.
        /// </summary>
        static bool IsWithin(string path, string parent) {
            string fullParent = parent.TrimEnd(Path.DirectorySeparatorChar);
            string fullPath = path.TrimEnd(Path.DirectorySeparatorChar);
            return String.Equals(fullPath, fullParent, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullParent + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parts maps a part name to its query rows, each row mapping a column name to a string
        /// value. The ordinal sorted keys give Digest a fixed part order.
        /// </summary>
        sealed class Snapshot {
            public readonly SortedDictionary<string, List<Dictionary<string, string>>>
                Parts = new SortedDictionary<string, List<Dictionary<string, string>>>(
                    StringComparer.Ordinal);
            public List<Reservation> Reservations;
            public string Digest;
        }

        /// <summary>
        /// Store.ValidateDatabase runs before any query. Each table query has an ORDER BY so that
        /// Compare can match rows by position. Reservations are decoded from each row's "payload"
        /// column rather than from the individual columns.
        /// </summary>
        static Snapshot Capture(string path) {
            Snapshot state = new Snapshot();
            using (NativeDatabase db = new NativeDatabase(path, true)) {
                Store.ValidateDatabase(db);
                state.Parts.Add("application", db.Query(
                    "SELECT (SELECT application_id FROM pragma_application_id) " +
                    "AS application_id, (SELECT user_version FROM pragma_user_version) AS user_version"));
                state.Parts.Add("schema", db.Query(
                    "SELECT type,name,tbl_name,sql FROM sqlite_master ORDER BY type,name"));
                state.Parts.Add("reservations", db.Query("SELECT * FROM reservations ORDER BY id"));
                state.Parts.Add("imports", db.Query("SELECT * FROM imports ORDER BY id"));
                state.Parts.Add("import_errors", db.Query("SELECT * FROM import_errors ORDER BY id"));
                state.Parts.Add("preferences", db.Query("SELECT * FROM preferences ORDER BY key"));
            }
            state.Reservations = state.Parts["reservations"].Select(row =>
                CoreCodec.Decode(row["payload"])).ToList();
            state.Digest = Digest(state);
            return state;
        }

        /// <summary>
        /// Writes every part name, row count, field count, field name, a null flag and the field
        /// value, with BinaryWriter length-prefixing each string. This keeps boundaries
        /// unambiguous: a null value and an empty string hash differently, and so do "ab"+"c" and
        /// "a"+"bc".
        /// </summary>
        static string Digest(Snapshot state) {
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory, Encoding.UTF8))
            using (SHA256 sha = SHA256.Create()) {
                foreach (KeyValuePair<string, List<Dictionary<string, string>>> part in
                         state.Parts) {
                    writer.Write(part.Key);
                    writer.Write(part.Value.Count);
                    foreach (Dictionary<string, string> row in part.Value) {
                        writer.Write(row.Count);
                        foreach (KeyValuePair<string, string> field in
                                 row.OrderBy(pair => pair.Key, StringComparer.Ordinal)) {
                            writer.Write(field.Key);
                            writer.Write(field.Value != null);
                            if (field.Value != null) writer.Write(field.Value);
                        }
                    }
                }
                writer.Flush();
                // The stream must be rewound after writing, or ComputeHash would read from the end
                // and hash nothing.
                memory.Position = 0;
                return CoreCodec.Hex(sha.ComputeHash(memory));
            }
        }

        static string FileHash(FileStream source) {
            source.Position = 0;
            using (SHA256 sha = SHA256.Create()) {
                return CoreCodec.Hex(sha.ComputeHash(source));
            }
        }

        /// <summary>
        /// Matches rows by index within each part of the expected snapshot, requiring the same
        /// field count and ordinally equal values per column. A mismatch throws directly without
        /// adding a label, and the label is recorded only after the digests also agree.
        /// </summary>
        static void Compare(Snapshot expected, Snapshot actual,
                            List<string> checks, string label) {
            foreach (KeyValuePair<string, List<Dictionary<string, string>>> pair in
                     expected.Parts) {
                List<Dictionary<string, string>> other;
                if (!actual.Parts.TryGetValue(pair.Key, out other) ||
                    other.Count != pair.Value.Count)
                    throw new InvalidDataException(
                        "Compatibilidad: cambió el número de filas en " + pair.Key + ".");
                for (int i = 0; i < pair.Value.Count; i++) {
                    Dictionary<string, string> a = pair.Value[i], b = other[i];
                    if (a.Count != b.Count || a.Any(field => !b.ContainsKey(field.Key) ||
                        !String.Equals(field.Value, b[field.Key], StringComparison.Ordinal)))
                        throw new InvalidDataException(
                            "Compatibilidad: cambió un valor persistido en " + pair.Key + ".");
                }
            }
            Assert(expected.Digest == actual.Digest, label +
                ": contenido SHA256 idéntico; integrity_check y FK aprobados", checks);
        }

        /// <summary>
        /// Checks the same data through Store instead of raw SQL. Reservations are compared by
        /// their encoded form in sequence order. Each preference key is looked up individually.
        /// GetImports must return one row per import plus one per import error, and the rows whose
        /// "Resultado" is "Confirmada" must equal the import count.
        /// </summary>
        static void CompareApi(Store store, Snapshot expected, List<string> checks,
                               string label) {
            List<Reservation> reservations = store.GetReservations();
            Assert(reservations.Count == expected.Reservations.Count &&
                reservations.Select(CoreCodec.Encode).SequenceEqual(
                    expected.Reservations.Select(CoreCodec.Encode)),
                label + ": todos los campos, decimales y Raw de reservas idénticos",
                checks);
            Assert(expected.Parts["preferences"].All(row =>
                String.Equals(store.GetPreference(row["key"]), row["value"], StringComparison.Ordinal)),
                label + ": valores de preferencias idénticos", checks);
            List<Dictionary<string, string>> imports = store.GetImports();
            Assert(imports.Count == expected.Parts["imports"].Count +
                expected.Parts["import_errors"].Count && imports.Count(row =>
                row["Resultado"] == "Confirmada") == expected.Parts["imports"].Count,
                label + ": historial de éxitos y errores accesible", checks);
        }

        /// <summary>
        /// The first false condition throws, so checks only ever holds the labels of passed checks,
        /// in the order they ran.
        /// </summary>
        static void Assert(bool condition, string label, List<string> checks) {
            if (!condition)
                throw new InvalidDataException("Compatibilidad: " + label + ".");
            checks.Add(label);
        }
    }
}
