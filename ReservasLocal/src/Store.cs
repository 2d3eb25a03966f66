/*
 * Keeps this application's local data in one SQLite file through NativeDatabase: reservation
 * imports and their error log, floor drafts, versions and activations, daily reports with their
 * observation snapshots, calendar events and preferences. The constructor either creates the full
 * schema from SchemaSql or validates and upgrades an existing file. ValidateDatabase is reused to
 * check backups, restore candidates and upgrade copies. Public data methods lock gate and call
 * Ready before touching db. Writes run inside BEGIN IMMEDIATE with ROLLBACK on any exception.
 * Imports and reports are first turned into a plan that collects errors and counts, and a commit
 * rebuilds that plan inside its own transaction before writing anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReservasLocal
{
    /// <summary>
    /// Owns one NativeDatabase handle for the life of the instance. Every access to db is
    /// serialized through gate, and a null db means the store is disposed or its constructor
    /// failed.
    /// </summary>
    public sealed class Store : IDisposable
    {
        const int ApplicationId = 1381193292;
        const int SchemaVersion = 5;
        /// <summary>
        /// Strips all whitespace and trailing semicolons and upper-cases the text, so stored CREATE
        /// statements can be compared with SchemaSql regardless of spacing or case. For example,
        /// "create table t (a INT);" and "CREATE TABLE t(a int)" both become CREATETABLET(AINT). A
        /// null input is treated as empty.
        /// </summary>
        internal static string CanonicalSql(string sql) { return Regex.Replace(sql ?? "", @"\s+", "").TrimEnd(';').ToUpperInvariant(); }
        /// <summary>
        /// These are the exact CREATE statements for every table, keyed by table name. The
        /// constructor runs all of them on a new file, and UpgradeDatabase runs subsets of them.
        /// ValidateDatabase compares each stored definition with its entry here after CanonicalSql.
        /// Changing any statement therefore makes existing files fail validation unless a migration
        /// produces the same text. The CHECK clauses repeat rules that the C# code also enforces,
        /// such as calendar revision bounds and unique source rows per report and kind.
        /// </summary>
        internal static readonly Dictionary<string, string> SchemaSql = new Dictionary<string, string>
        {
            {"imports", "CREATE TABLE imports (id INTEGER PRIMARY KEY, file_name TEXT NOT NULL, file_hash TEXT NOT NULL, source_sheet TEXT NOT NULL, report_date TEXT NOT NULL, reference_origin TEXT NOT NULL, processed_at TEXT NOT NULL, new_count INTEGER NOT NULL, updated_count INTEGER NOT NULL, unchanged_count INTEGER NOT NULL, duplicate_count INTEGER NOT NULL)"},
            {"reservations", "CREATE TABLE reservations (id TEXT PRIMARY KEY NOT NULL, brand TEXT NOT NULL, payload TEXT NOT NULL, fingerprint TEXT NOT NULL, report_date TEXT NOT NULL, last_import_id INTEGER NOT NULL REFERENCES imports(id))"},
            {"preferences", "CREATE TABLE preferences (key TEXT PRIMARY KEY NOT NULL, value TEXT NOT NULL)"},
            {"import_errors", "CREATE TABLE import_errors (id INTEGER PRIMARY KEY, file_name TEXT, file_hash TEXT, source_sheet TEXT, report_date TEXT, processed_at TEXT NOT NULL, errors_json TEXT NOT NULL, warnings_json TEXT NOT NULL)"},
            {"floor_drafts", "CREATE TABLE floor_drafts (id INTEGER PRIMARY KEY, market TEXT NOT NULL, name TEXT NOT NULL, saved_at TEXT NOT NULL, payload TEXT NOT NULL, fingerprint TEXT NOT NULL)"},
            {"floor_versions", "CREATE TABLE floor_versions (id INTEGER PRIMARY KEY, name TEXT NOT NULL, valid_from TEXT NOT NULL, valid_to TEXT NOT NULL, saved_at TEXT NOT NULL, payload TEXT NOT NULL, fingerprint TEXT NOT NULL)"},
            {"floor_activations", "CREATE TABLE floor_activations (id INTEGER PRIMARY KEY, version_id INTEGER NOT NULL REFERENCES floor_versions(id), is_default INTEGER NOT NULL CHECK(is_default IN (0,1)), valid_from TEXT NOT NULL, valid_to TEXT NOT NULL, created_at TEXT NOT NULL, cancelled_at TEXT NOT NULL)"},
            {"reports", "CREATE TABLE reports (id INTEGER PRIMARY KEY, file_name TEXT NOT NULL, file_hash TEXT NOT NULL, report_date TEXT NOT NULL, reference_origin TEXT NOT NULL, processed_at TEXT NOT NULL, next60_sheet TEXT NOT NULL, modified_sheet TEXT NOT NULL, next60_count INTEGER NOT NULL CHECK(next60_count>0), modified_count INTEGER NOT NULL CHECK(modified_count>=0), modified_present INTEGER NOT NULL CHECK(modified_present IN (0,1)), cumulative_applied INTEGER NOT NULL CHECK(cumulative_applied IN (0,1)), activity_date TEXT, import_id INTEGER REFERENCES imports(id), UNIQUE(file_hash,report_date,next60_sheet,modified_sheet))"},
            {"report_observations", "CREATE TABLE report_observations (report_id INTEGER NOT NULL REFERENCES reports(id), kind TEXT NOT NULL CHECK(kind IN ('Next60Days','ModifiedYesterday')), reservation_id TEXT NOT NULL, source_row INTEGER NOT NULL CHECK(source_row>0), payload TEXT NOT NULL, fingerprint TEXT NOT NULL, PRIMARY KEY(report_id,kind,reservation_id), UNIQUE(report_id,kind,source_row))"},
            {"report_current", "CREATE TABLE report_current (report_date TEXT PRIMARY KEY NOT NULL, report_id INTEGER NOT NULL UNIQUE REFERENCES reports(id))"},
            {"calendar_events", "CREATE TABLE calendar_events (id INTEGER PRIMARY KEY AUTOINCREMENT, revision INTEGER NOT NULL CHECK(revision>0 AND revision<=2147483647), name TEXT NOT NULL CHECK(length(name)>0 AND length(name)<=120), start_date TEXT NOT NULL, end_date TEXT NOT NULL CHECK(end_date>=start_date), repeat_annually INTEGER NOT NULL CHECK(repeat_annually IN (0,1)), note TEXT NOT NULL CHECK(length(note)<=1000))"}
        };
        /// <summary>
        /// Column order must match what DecodeVersionRow reads. Callers append WHERE or ORDER BY
        /// clauses to this text.
        /// </summary>
        const string VersionSelect = "SELECT id,name,valid_from,valid_to,saved_at,payload,fingerprint FROM floor_versions";
        /// <summary>
        /// Column order must match what DecodeActivationRow reads. Callers append filters to this
        /// text.
        /// </summary>
        const string ActivationSelect = "SELECT id,version_id,is_default,valid_from,valid_to,created_at,cancelled_at FROM floor_activations";
        /// <summary>
        /// Holds the result of MakePlan: the preview, the deduplicated normalized rows, and the ids
        /// classified as new or changed. ApplyImportPlan inserts the ids in New and updates every
        /// other row in Rows, including unchanged ones, so all of them get the new report date and
        /// import id.
        /// </summary>
        sealed class Plan { internal ImportPreview Preview; internal List<Reservation> Rows = new List<Reservation>(); internal HashSet<string> Changed = new HashSet<string>(StringComparer.Ordinal); internal HashSet<string> New = new HashSet<string>(StringComparer.Ordinal); }
        /// <summary>
        /// Cumulative is the MakePlan result for the Next 60 Days batch and is set only when the
        /// report itself passes its checks. Next60 and Modified are the validated snapshot rows
        /// that CommitReport saves as observations.
        /// </summary>
        sealed class ReportPlan { internal Plan Cumulative; internal ReportImportPreview Preview = new ReportImportPreview(); internal List<Reservation> Next60 = new List<Reservation>(); internal List<Reservation> Modified = new List<Reservation>(); }

        /// <summary>
        /// Absolute path of the live file. It is used to place the backups folder and to stop
        /// Backup or Restore from targeting the live file.
        /// </summary>
        readonly string path;
        /// <summary>
        /// Set to null by Dispose or by a failed constructor; Ready turns that into
        /// ObjectDisposedException.
        /// </summary>
        NativeDatabase db;
        readonly object gate = new object();
        public Store(string dbPath)
        {
            path = Path.GetFullPath(dbPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // This is checked before the handle is opened, so the decision reflects the file as it
            // was found on disk.
            bool existedWithData = File.Exists(path) && new FileInfo(path).Length > 0;
            db = new NativeDatabase(path, false);
            try {
                // Validation runs before the upgrade, so a foreign or corrupt file is rejected
                // before any backup is written or any table is added.
                if (existedWithData) { ValidateDatabase(db); UpgradeDatabase(db, Path.Combine(Path.GetDirectoryName(path), "backups")); }
                else { db.Exec("BEGIN IMMEDIATE"); try { foreach (var kv in SchemaSql) db.Exec(kv.Value); db.Exec("PRAGMA application_id=" + ApplicationId); db.Exec("PRAGMA user_version=" + SchemaVersion); db.Exec("COMMIT"); } catch { db.Exec("ROLLBACK"); throw; } }
                // This runs on every open, after either branch, so a file last used in another
                // journal mode is switched back to rollback-journal mode.
                db.Exec("PRAGMA journal_mode=DELETE");
            }
            catch { db.Dispose(); db = null; throw; }
        }
        internal string DatabasePath { get { return path; } }
        void Ready() { if (db == null) throw new ObjectDisposedException("Store"); }
        /// <summary>
        /// Checks that a database belongs to this application at a known version. It checks
        /// application_id, a user_version of 1 to 5, an integrity_check result of exactly one "ok"
        /// row, and the absence of foreign key violations. It requires exactly the tables of that
        /// version, with matching columns and canonical CREATE text, and rejects triggers, views
        /// and explicit indexes. It then decodes the rows of reservations, floor data, reports, the
        /// current-report map and the calendar. It throws InvalidDataException at the first
        /// mismatch, and the checks shown here only read the database.
        /// </summary>
        internal static void ValidateDatabase(NativeDatabase candidate) {
            string v=candidate.Scalar("PRAGMA user_version"); string a=candidate.Scalar("PRAGMA application_id");
            // Versions are compared as text, so a value such as "05" is rejected.
            if(a!=ApplicationId.ToString(CoreCodec.Invariant) || (v!="1" && v!="2" && v!="3" && v!="4" && v!=SchemaVersion.ToString(CoreCodec.Invariant))) throw new InvalidDataException("El archivo no es un respaldo compatible de Reservas Local.");
            var ir=candidate.Query("PRAGMA integrity_check"); if(ir.Count!=1 || ir[0].Values.First()!="ok") throw new InvalidDataException("La comprobación de integridad SQLite falló.");
            if(candidate.Query("PRAGMA foreign_key_check").Count>0) throw new InvalidDataException("El respaldo contiene referencias inválidas.");
            // Starts with the four version-1 tables, and each later version adds its own. A
            // version-3 file must therefore hold exactly 9 tables and a version-5 file 11.
            var expected=new Dictionary<string,string[]>{{"reservations",new[]{"id","brand","payload","fingerprint","report_date","last_import_id"}},{"imports",new[]{"id","file_name","file_hash","source_sheet","report_date","reference_origin","processed_at","new_count","updated_count","unchanged_count","duplicate_count"}},{"preferences",new[]{"key","value"}},{"import_errors",new[]{"id","file_name","file_hash","source_sheet","report_date","processed_at","errors_json","warnings_json"}}};
            if(v=="2" || v=="3" || v=="4" || v==SchemaVersion.ToString(CoreCodec.Invariant))
            { expected.Add("floor_drafts", new[]{"id","market","name","saved_at","payload","fingerprint"}); expected.Add("floor_versions", new[]{"id","name","valid_from","valid_to","saved_at","payload","fingerprint"}); expected.Add("floor_activations", new[]{"id","version_id","is_default","valid_from","valid_to","created_at","cancelled_at"}); }
            if(v=="3" || v=="4" || v==SchemaVersion.ToString(CoreCodec.Invariant)) { expected.Add("reports",new[]{"id","file_name","file_hash","report_date","reference_origin","processed_at","next60_sheet","modified_sheet","next60_count","modified_count","modified_present","cumulative_applied","activity_date","import_id"}); expected.Add("report_observations",new[]{"report_id","kind","reservation_id","source_row","payload","fingerprint"}); }
            if(v=="4" || v==SchemaVersion.ToString(CoreCodec.Invariant)) expected.Add("report_current",new[]{"report_date","report_id"});
            if(v==SchemaVersion.ToString(CoreCodec.Invariant)) expected.Add("calendar_events",new[]{"id","revision","name","start_date","end_date","repeat_annually","note"});
            // sqlite_sequence is left out because AUTOINCREMENT on calendar_events makes SQLite
            // create it. Both name lists are sorted ordinally, so creation order does not matter.
            var actualTables=candidate.Query("SELECT name FROM sqlite_master WHERE type='table'").Select(r=>r["name"]).Where(name=>name!="sqlite_sequence").OrderBy(name=>name,StringComparer.Ordinal);
            if(!actualTables.SequenceEqual(expected.Keys.OrderBy(name=>name,StringComparer.Ordinal))) throw new InvalidDataException("El respaldo contiene tablas ajenas al esquema de Reservas Local.");
            foreach(var table in expected) {
                // table_info lists columns in declaration order, so a table with the same columns
                // in another order fails here.
                var actual=candidate.Query("PRAGMA table_info("+table.Key+")").Select(r=>r["name"]);
                if(!actual.SequenceEqual(table.Value)) throw new InvalidDataException("Esquema incompatible en el respaldo.");
                var createSql=candidate.Scalar("SELECT sql FROM sqlite_master WHERE type='table' AND name=?",table.Key);
                // This catches tables whose columns match but whose constraints, types or keys
                // differ from SchemaSql.
                if(CanonicalSql(createSql)!=CanonicalSql(SchemaSql[table.Key])) throw new InvalidDataException("Restricciones o definición de tabla incompatibles en el respaldo.");
            }
            if(candidate.Query("SELECT name FROM sqlite_master WHERE type='trigger' OR type='view'").Count>0) throw new InvalidDataException("El respaldo contiene objetos SQL no admitidos.");
            // The only indexes allowed are the automatic ones SQLite creates for PRIMARY KEY and
            // UNIQUE constraints, which carry a null sql column. Any named index, or any index
            // with sql text, is rejected.
            if(candidate.Query("SELECT name,sql FROM sqlite_master WHERE type='index'").Any(r=>!r["name"].StartsWith("sqlite_autoindex_", StringComparison.Ordinal) || r["sql"]!=null)) throw new InvalidDataException("El respaldo contiene índices SQL no admitidos.");
            foreach(var row in candidate.Query("SELECT id,brand,payload,fingerprint,report_date FROM reservations")) {
                var r=CoreCodec.Decode(row["payload"]);var errors=new List<string>();var warnings=new List<string>();CoreCodec.Validate(r,errors,warnings);
                // The decoded payload must pass CoreCodec.Validate with no errors. It must also
                // agree with the id, brand, fingerprint and report_date columns, and its report
                // date must be present and equal the column in yyyy-MM-dd form.
                if(errors.Count>0 || r.Id!=row["id"] || r.Brand!=row["brand"] || CoreCodec.Fingerprint(r)!=row["fingerprint"] || !r.ReportDate.HasValue || r.ReportDate.Value.Date.ToString("yyyy-MM-dd",CoreCodec.Invariant)!=row["report_date"]) throw new InvalidDataException("El respaldo contiene una reserva incompatible o corrupta.");
            }
            // Floor tables exist only from version 2, report tables from 3, report_current from 4
            // and calendar_events from 5. Each row-level check below is gated the same way as the
            // expected table list.
            if(v=="2" || v=="3" || v=="4" || v==SchemaVersion.ToString(CoreCodec.Invariant))
                foreach(var row in candidate.Query("SELECT id,market,name,saved_at,payload,fingerprint FROM floor_drafts"))
                    ValidateFloorRow(row);
            if(v=="2" || v=="3" || v=="4" || v==SchemaVersion.ToString(CoreCodec.Invariant)) ValidateFloorVersions(candidate);
            if(v=="3" || v=="4" || v==SchemaVersion.ToString(CoreCodec.Invariant)) ValidateReports(candidate);
            if(v=="4" || v==SchemaVersion.ToString(CoreCodec.Invariant)) ValidateReportCurrent(candidate);
            if(v==SchemaVersion.ToString(CoreCodec.Invariant)) ValidateCalendar(candidate);
        }
        /// <summary>
        /// Decodes the draft payload and requires the id, market, name and saved_at columns to
        /// equal the decoded values. The fingerprint must be the hash of the raw stored payload
        /// text, not of a re-encoding. The draft is returned so GetFloorDrafts can use this as its
        /// row selector.
        /// </summary>
        static FloorDraft ValidateFloorRow(Dictionary<string,string> row){var d=FloorCodec.Decode(row["payload"]);if(d.Id.ToString(CoreCodec.Invariant)!=row["id"]||d.Market!=row["market"]||d.Name!=row["name"]||d.SavedAt!=row["saved_at"]||CoreCodec.Hash(row["payload"])!=row["fingerprint"])throw new InvalidDataException("El respaldo contiene un borrador de pisos incompatible o corrupto.");return d;}
        /// <summary>
        /// Does nothing at the current version. Otherwise it validates the file, writes a full copy
        /// to a timestamped file in backupDirectory and validates that copy. It then migrates in
        /// one transaction: 1 to 2 adds floor tables, 2 to 3 adds report tables, 3 to 4 adds
        /// report_current, and 4 to 5 adds calendar_events. Each step rereads user_version, so a
        /// version-2 file runs three steps. A final validation before COMMIT rolls back any
        /// migration that leaves an invalid database.
        /// </summary>
        static void UpgradeDatabase(NativeDatabase candidate, string backupDirectory) {
            string version=candidate.Scalar("PRAGMA user_version");
            if(version==SchemaVersion.ToString(CoreCodec.Invariant)) return;
            ValidateDatabase(candidate);
            Directory.CreateDirectory(backupDirectory);
            // The version is read again so a change during the copy can be detected by comparing
            // it with the copy's own version.
            string oldVersion=candidate.Scalar("PRAGMA user_version");
            string backup=Path.Combine(backupDirectory,"antes-calendario-v5-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff",CoreCodec.Invariant)+"-"+Guid.NewGuid().ToString("N")+".sqlite");
            using(var copy=new NativeDatabase(backup,false)){
                NativeDatabase.Copy(candidate,copy);ValidateDatabase(copy);
                // If the copy's version differs and the candidate now reports the current version,
                // the upgrade is treated as done and nothing is migrated. Any other mismatch
                // throws before the transaction starts.
                if(copy.Scalar("PRAGMA user_version")!=oldVersion) {
                    if(candidate.Scalar("PRAGMA user_version")==SchemaVersion.ToString(CoreCodec.Invariant)) return;
                    throw new InvalidDataException("Cambió la versión durante el respaldo previo.");
                }
            }
            // Taking the write lock before validating again means the checks and the migrations
            // see the same state.
            candidate.Exec("BEGIN IMMEDIATE");
            try {
                ValidateDatabase(candidate);
                if(candidate.Scalar("PRAGMA user_version")=="1"){foreach(string name in new[]{"floor_drafts","floor_versions","floor_activations"})candidate.Exec(SchemaSql[name]);candidate.Exec("PRAGMA user_version=2");}
                if(candidate.Scalar("PRAGMA user_version")=="2"){foreach(string name in new[]{"reports","report_observations"})candidate.Exec(SchemaSql[name]);candidate.Exec("PRAGMA user_version=3");}
                // Seeds one current report per date from the highest report id. For example,
                // reports 3 and 7 on date D and report 5 on date E give the rows (D, 7) and (E,
                // 5).
                if(candidate.Scalar("PRAGMA user_version")=="3"){candidate.Exec(SchemaSql["report_current"]);candidate.Exec("INSERT INTO report_current(report_date,report_id) SELECT report_date,MAX(id) FROM reports GROUP BY report_date");candidate.Exec("PRAGMA user_version=4");}
                if(candidate.Scalar("PRAGMA user_version")=="4"){candidate.Exec(SchemaSql["calendar_events"]);candidate.Exec("PRAGMA user_version="+SchemaVersion);}
                ValidateDatabase(candidate);candidate.Exec("COMMIT");
            } catch { try{candidate.Exec("ROLLBACK");}catch{} throw; }
        }
        /// <summary>
        /// The market is checked against FloorBook.Markets before locking. Rows come newest id
        /// first, and each one passes ValidateFloorRow, so one corrupt draft makes the whole call
        /// throw.
        /// </summary>
        public List<FloorDraft> GetFloorDrafts(string market){if(!FloorBook.Markets.Contains(market))throw new ArgumentException("Mercado inválido.");lock(gate){Ready();return db.Query("SELECT id,market,name,saved_at,payload,fingerprint FROM floor_drafts WHERE market=? ORDER BY id DESC",market).Select(ValidateFloorRow).ToList();}}
        /// <summary>
        /// Validation runs on clean outside the lock, and null optional text fields become empty
        /// strings before encoding. Id and SavedAt are assigned inside the write transaction, and
        /// clean is what is returned.
        /// </summary>
        public FloorDraft SaveFloorDraft(FloorDraft draft){var clean=FloorBook.Clone(draft);FloorBook.Validate(clean);clean.Currency=clean.Currency??"";clean.ValidFrom=clean.ValidFrom??"";clean.ValidTo=clean.ValidTo??"";clean.Notes=clean.Notes??"";lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{
            // The next id is the maximum plus one, read under BEGIN IMMEDIATE so no other writer
            // can take it first. SavedAt is UTC with seven fractional digits and a Z suffix, and
            // ValidateFloorRow later requires the saved_at column to equal this exact text.
            clean.Id=long.Parse(db.Scalar("SELECT COALESCE(MAX(id),0)+1 FROM floor_drafts"),CoreCodec.Invariant);clean.SavedAt=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ",CoreCodec.Invariant);
            string payload=FloorCodec.Encode(clean); FloorCodec.Decode(payload); // read-back verification
            db.Exec("INSERT INTO floor_drafts(id,market,name,saved_at,payload,fingerprint) VALUES(?,?,?,?,?,?)",clean.Id,clean.Market,clean.Name,clean.SavedAt,payload,CoreCodec.Hash(payload));db.Exec("COMMIT");return clean;}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}

        /// <summary>
        /// Ordered by id text. The payloads are decoded without the column cross-checks that
        /// ValidateDatabase performs.
        /// </summary>
        public List<Reservation> GetReservations() { lock(gate) { Ready(); return db.Query("SELECT payload FROM reservations ORDER BY id").Select(row=>CoreCodec.Decode(row["payload"])).ToList(); } }
        /// <summary>
        /// Builds an import plan without writing anything. It copies the batch messages and
        /// requires an explicit reference date that agrees with any declared date, a file name, a
        /// sheet and a 64-character lowercase hex hash. It also requires 1 to 200000 rows. It
        /// returns early only for a null batch, no rows, or too many rows. Other problems are added
        /// to Errors and processing continues, so the preview lists them all.
        /// allowSameDateCorrection permits changed rows that carry the same reference date as their
        /// stored version.
        /// </summary>
        Plan MakePlan(ImportBatch batch, bool allowSameDateCorrection=false) {
            var p=new Plan { Preview=new ImportPreview() }; var pr=p.Preview;
            if(batch==null){pr.Errors.Add("No hay lote de importación.");return p;}
            pr.Errors.AddRange(batch.Errors?? new List<string>());pr.Warnings.AddRange(batch.Warnings?? new List<string>());pr.DuplicateCount=batch.DuplicateCount;
            if(!batch.ReportDate.HasValue) pr.Errors.Add("Seleccione expresamente la fecha de referencia del reporte antes de confirmar.");
            if(batch.DeclaredReportDate.HasValue && !(batch.ReportDate.HasValue && batch.ReportDate.Value.Date==batch.DeclaredReportDate.Value.Date)) pr.Errors.Add("La fecha seleccionada contradice la fecha de referencia declarada en la fuente.");
            if(string.IsNullOrWhiteSpace(batch.FileName) || string.IsNullOrWhiteSpace(batch.Sheet) || !Regex.IsMatch(batch.FileHash??"","^[a-f0-9]{64}$")) pr.Errors.Add("El lote carece de procedencia o hash válido.");
            if(batch.Rows == null || batch.Rows.Count==0) { pr.Errors.Add("No hay reservas válidas en el lote."); return p; }
            if(batch.Rows.Count>200000) { pr.Errors.Add("El lote supera el límite de reservas."); return p; }
            var inBatch=new Dictionary<string,Reservation>(StringComparer.Ordinal);
            foreach(var r in batch.Rows) {
                if(r==null){pr.Errors.Add("El lote contiene una fila nula.");continue;}
                // The row is rebuilt from its encoded form and then stamped with the batch date
                // (time dropped, kind Unspecified), file and sheet before validation. Validation
                // and the later encoding therefore see the batch's provenance.
                var safe=CoreCodec.Decode(CoreCodec.Encode(r));safe.ReportDate=batch.ReportDate.HasValue?(DateTime?)DateTime.SpecifyKind(batch.ReportDate.Value.Date,DateTimeKind.Unspecified):null;safe.SourceFile=batch.FileName;safe.SourceSheet=batch.Sheet;CoreCodec.Validate(safe,pr.Errors,pr.Warnings);
                // Rows without an id are neither counted, deduplicated nor stored.
                if(string.IsNullOrWhiteSpace(safe.Id))continue;
                Reservation existingInBatch;
                // The first occurrence of an id, compared ordinally, is kept, and each later one
                // adds to DuplicateCount. For example, rows A, A with the same fingerprint, and A
                // with a different fingerprint add 2 duplicates, one warning and one error.
                if(inBatch.TryGetValue(safe.Id,out existingInBatch)) {
                    pr.DuplicateCount++;
                    if(CoreCodec.Fingerprint(existingInBatch)!=CoreCodec.Fingerprint(safe)) pr.Errors.Add("El lote contiene un duplicado contradictorio en "+CoreCodec.RowLabel(safe)+".");
                    else pr.Warnings.Add("Duplicado idéntico del lote omitido en "+CoreCodec.RowLabel(safe)+".");
                    continue;
                }
                inBatch.Add(safe.Id,safe);p.Rows.Add(safe);
            }
            // Dates are compared as yyyy-MM-dd text, which sorts like the dates themselves. A
            // batch dated before the latest import is rejected, while an equal date passes this
            // check. With no imports, the null test skips the check.
            var maxText=db.Scalar("SELECT MAX(report_date) FROM imports");
            if(batch.ReportDate.HasValue && maxText!=null && string.CompareOrdinal(batch.ReportDate.Value.Date.ToString("yyyy-MM-dd",CoreCodec.Invariant),maxText)<0) pr.Errors.Add("Reporte antiguo: existe una carga con fecha de referencia posterior. No se aplicará este archivo.");
            // All stored reservations are loaded once and keyed by id, so classification does not
            // query per row.
            var existing=db.Query("SELECT id,brand,fingerprint,report_date FROM reservations").ToDictionary(r=>r["id"],StringComparer.Ordinal);
            foreach(var r in p.Rows) {
                // Each row is new, unchanged (same fingerprint) or updated. A brand mismatch with
                // the stored row is an error in every case.
                if(!existing.TryGetValue(r.Id,out var old)) { pr.NewCount++;p.New.Add(r.Id); continue; }
                if(old["brand"]!=r.Brand) pr.Errors.Add("Conflicto de identidad: marca distinta para una reserva existente en "+CoreCodec.RowLabel(r)+".");
                if(old["fingerprint"]==CoreCodec.Fingerprint(r)) pr.UnchangedCount++; else {
                    pr.UpdatedCount++;p.Changed.Add(r.Id);
                    // For an updated row, the batch date must be later than the stored
                    // report_date. An equal date passes only with allowSameDateCorrection. For
                    // example, a stored date of D and a batch dated D with a changed fingerprint
                    // is an error unless that flag is set. Without a batch date no error is added
                    // here, because one was already added above.
                    int cmp=batch.ReportDate.HasValue?string.CompareOrdinal(batch.ReportDate.Value.Date.ToString("yyyy-MM-dd",CoreCodec.Invariant),old["report_date"]):0;
                    if(batch.ReportDate.HasValue && (cmp<0 || (cmp==0 && !allowSameDateCorrection))) pr.Errors.Add("Cambios con fecha antigua o igual en "+CoreCodec.RowLabel(r)+"; requieren un reporte posterior o resolución explícita fuera de esta carga.");
                }
            }
            // Many rows can produce the same message, and Distinct keeps one copy of each.
            pr.Errors=pr.Errors.Distinct().ToList();pr.Warnings=pr.Warnings.Distinct().ToList();return p;
        }
        /// <summary>
        /// Plans under the lock but outside any transaction, so a later Commit can reach a
        /// different result if the data changes in between.
        /// </summary>
        public ImportPreview Preview(ImportBatch batch) { lock(gate) { Ready(); return MakePlan(batch).Preview; } }
        /// <summary>
        /// Rebuilds the plan inside BEGIN IMMEDIATE so its checks see the state that will be
        /// written. When the plan cannot commit, the transaction is rolled back before its errors
        /// go to import_errors, so that log entry is kept. On an exception it rolls back and tries
        /// to log a generic failure naming the exception type. If that log write also fails, its
        /// type name is stored in the original exception's Data under RegistroErrorNoGuardado
        /// before the original is rethrown.
        /// </summary>
        public ImportPreview Commit(ImportBatch batch) { lock(gate) { Ready();db.Exec("BEGIN IMMEDIATE");try{var p=MakePlan(batch);var pr=p.Preview;if(!pr.CanCommit){db.Exec("ROLLBACK");RecordErrors(batch,pr.Errors,pr.Warnings);return pr;}ApplyImportPlan(batch,p);db.Exec("COMMIT");return pr;} catch(Exception ex){try{db.Exec("ROLLBACK");}catch{}try{RecordErrors(batch,new List<string>{"Falló la transacción; no se aplicaron reservas ("+ex.GetType().Name+")."},new List<string>());}catch(Exception loggingEx){ex.Data["RegistroErrorNoGuardado"]=loggingEx.GetType().Name;}throw;}}}
        /// <summary>
        /// Must run inside the caller's transaction, and batch.ReportDate must have a value.
        /// MakePlan records an error when it does not, and callers apply only plans whose preview
        /// can commit. The imports row is written first so its rowid becomes last_import_id on
        /// every reservation. reference_origin records whether the date was declared in the source
        /// or chosen by the operator. The import id is returned so CommitReport can link it.
        /// </summary>
        long ApplyImportPlan(ImportBatch batch,Plan p) { var pr=p.Preview;string reference=batch.ReportDate.Value.Date.ToString("yyyy-MM-dd",CoreCodec.Invariant); db.Exec("INSERT INTO imports(file_name,file_hash,source_sheet,report_date,reference_origin,processed_at,new_count,updated_count,unchanged_count,duplicate_count) VALUES(?,?,?,?,?,?,?,?,?,?)",batch.FileName,batch.FileHash,batch.Sheet,reference,batch.DeclaredReportDate.HasValue?"declarada_fuente":"seleccionada_operador",DateTime.UtcNow.ToString("o",CoreCodec.Invariant),pr.NewCount,pr.UpdatedCount,pr.UnchangedCount,pr.DuplicateCount);long id=long.Parse(db.Scalar("SELECT last_insert_rowid()"),CoreCodec.Invariant);foreach(var r in p.Rows){string fp=CoreCodec.Fingerprint(r);string body=CoreCodec.Encode(r);if(p.New.Contains(r.Id)) db.Exec("INSERT INTO reservations(id,brand,payload,fingerprint,report_date,last_import_id) VALUES(?,?,?,?,?,?)",r.Id,r.Brand,body,fp,reference,id);else db.Exec("UPDATE reservations SET brand=?,payload=?,fingerprint=?,report_date=?,last_import_id=? WHERE id=?",r.Brand,body,fp,reference,id,r.Id);}return id; }
        /// <summary>
        /// Merges confirmed imports and logged failures into one list with display column names.
        /// Failure ids get an E prefix, zero counts, and their errors JSON as the cause. Ordering
        /// is by the processed time text, which sorts chronologically because every row uses the
        /// same round-trip UTC format.
        /// </summary>
        public List<Dictionary<string,string>> GetImports(){lock(gate){Ready();return db.Query("SELECT id AS Importación,'Confirmada' AS Resultado,file_name AS Archivo,source_sheet AS Hoja,report_date AS Referencia,reference_origin AS OrigenReferencia,processed_at AS ProcesadoUTC,new_count AS Nuevas,updated_count AS Actualizadas,unchanged_count AS SinCambios,duplicate_count AS Duplicados,'' AS Causas FROM imports UNION ALL SELECT 'E'||id,'Error',file_name,source_sheet,report_date,'',processed_at,0,0,0,0,errors_json FROM import_errors ORDER BY ProcesadoUTC DESC");}}
        /// <summary>
        /// Writes nothing when there are no errors. A null batch is allowed, and its provenance
        /// columns are then stored as null. It uses db directly, so the caller must already hold
        /// gate.
        /// </summary>
        void RecordErrors(ImportBatch batch,List<string> errors,List<string> warnings) { if(errors==null || errors.Count==0)return; db.Exec("INSERT INTO import_errors(file_name,file_hash,source_sheet,report_date,processed_at,errors_json,warnings_json) VALUES(?,?,?,?,?,?,?)",batch==null?null:batch.FileName,batch==null?null:batch.FileHash,batch==null?null:batch.Sheet,batch!=null && batch.ReportDate.HasValue?batch.ReportDate.Value.Date.ToString("yyyy-MM-dd",CoreCodec.Invariant):null,DateTime.UtcNow.ToString("o",CoreCodec.Invariant),CoreCodec.Serializer().Serialize(errors),CoreCodec.Serializer().Serialize(warnings??new List<string>())); }
        /// <summary>
        /// Plans the batch only to log its errors and warnings; no reservations are written.
        /// </summary>
        public void RecordImportErrors(ImportBatch batch) { lock(gate) { Ready(); var pr=MakePlan(batch).Preview; RecordErrors(batch,pr.Errors,pr.Warnings); } }

        public string GetPreference(string key) { lock(gate) { Ready(); return db.Scalar("SELECT value FROM preferences WHERE key=?",key); } }
        /// <summary>
        /// Keys must be non-blank and at most 200 characters, and values non-null and at most
        /// 1,000,000 characters. INSERT OR REPLACE overwrites an existing key.
        /// </summary>
        public void SetPreference(string key,string value){if(string.IsNullOrWhiteSpace(key)||key.Length>200||value==null||value.Length>1000000)throw new ArgumentException("Preferencia inválida.");lock(gate){Ready();db.Exec("INSERT OR REPLACE INTO preferences(key,value) VALUES(?,?)",key,value);}}
        /// <summary>
        /// Compares full paths case-insensitively, so two spellings of the same file that differ
        /// only in letter case count as the same path.
        /// </summary>
        static bool SamePath(string a,string b) { return string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase); }
        public void Backup(string destination) {
            // The live database is copied into a temporary file in the destination folder and
            // validated there before it takes the destination name. An existing destination is
            // kept under a .previous name with a timestamp and GUID through File.Replace. The
            // finally block deletes the temporary file if it is still present, for example after a
            // failed validation. Holding gate throughout keeps other Store calls from writing
            // during the copy.
            lock(gate) { Ready();string full=Path.GetFullPath(destination);if(SamePath(full,path))throw new InvalidOperationException("El respaldo debe guardarse fuera del archivo de base activo.");Directory.CreateDirectory(Path.GetDirectoryName(full));string tempPath=Path.Combine(Path.GetDirectoryName(full),"respaldo-pending-"+Guid.NewGuid().ToString("N")+".sqlite");try{using(var temp=new NativeDatabase(tempPath,false)) { NativeDatabase.Copy(db,temp);ValidateDatabase(temp); }if(File.Exists(full))File.Replace(tempPath,full,full+".previous-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff",CoreCodec.Invariant)+"-"+Guid.NewGuid().ToString("N"));else File.Move(tempPath,full);}finally{if(File.Exists(tempPath))File.Delete(tempPath);} }
        }
        public void Restore(string source) {
            // The source is validated first. The live database is then saved through Backup to a
            // timestamped safety file in the backups folder; Backup's lock is re-entered, which C#
            // lock allows on the same thread. The source is copied into a temporary file, which is
            // upgraded and validated, and only that result is copied over the live database. If
            // that last copy or its validation fails, the safety file is copied back and validated
            // before the original exception is rethrown. The temporary file is deleted in every
            // case.
            lock(gate) { Ready();string full=Path.GetFullPath(source);if(SamePath(full,path))throw new InvalidOperationException("Seleccione un respaldo distinto de la base activa.");if(!File.Exists(full))throw new FileNotFoundException("No existe el respaldo seleccionado.");using(var candidate=new NativeDatabase(full,true)){ValidateDatabase(candidate);string backupDirectory=Path.Combine(Path.GetDirectoryName(path),"backups");Directory.CreateDirectory(backupDirectory);string safety=Path.Combine(backupDirectory,"antes-restaurar-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff",CoreCodec.Invariant)+"-"+Guid.NewGuid().ToString("N")+".sqlite");Backup(safety);string tempPath=Path.Combine(backupDirectory,"restauracion-pending-"+Guid.NewGuid().ToString("N")+".sqlite");try{using(var upgraded=new NativeDatabase(tempPath,false)){NativeDatabase.Copy(candidate,upgraded);ValidateDatabase(upgraded);UpgradeDatabase(upgraded,backupDirectory);ValidateDatabase(upgraded);try{NativeDatabase.Copy(upgraded,db);ValidateDatabase(db);}catch{using(var failed=new NativeDatabase(safety,true))NativeDatabase.Copy(failed,db);ValidateDatabase(db);throw;}}}finally{if(File.Exists(tempPath))File.Delete(tempPath);}}}
        }
        /// <summary>
        /// This can be called more than once, and it does not call Ready.
        /// </summary>
        public void Dispose() { lock(gate) { if(db!=null) { db.Dispose();db=null; } } }

        /// <summary>
        /// Applies the same rules as ValidateFloorRow to a version row, also requiring valid_from
        /// and valid_to to match the decoded payload.
        /// </summary>
        static FloorVersion DecodeVersionRow(Dictionary<string,string> row) {var v=FloorVersionCodec.Decode(row["payload"]);if(v.Id.ToString(CoreCodec.Invariant)!=row["id"]||v.Name!=row["name"]||v.ValidFrom!=row["valid_from"]||v.ValidTo!=row["valid_to"]||v.SavedAt!=row["saved_at"]||CoreCodec.Hash(row["payload"])!=row["fingerprint"])throw new InvalidDataException("Versión de tarifario corrupta o incompatible.");return v;}
        /// <summary>
        /// Ids are parsed with NumberStyles.None, which rejects signs, spaces and separators, and
        /// must be positive. is_default must be "0" or "1". An empty cancelled_at means the
        /// activation is still enabled. Any other value must parse and must not be earlier than
        /// created_at.
        /// </summary>
        static FloorActivation DecodeActivationRow(Dictionary<string,string> row) {long id,versionId;if(!long.TryParse(row["id"],NumberStyles.None,CoreCodec.Invariant,out id)||id<=0 || !long.TryParse(row["version_id"],NumberStyles.None,CoreCodec.Invariant,out versionId)||versionId<=0||(row["is_default"]!="0"&&row["is_default"]!="1"))throw new InvalidDataException("Activación incompatible.");var created=FloorVersionCodec.ParseUtc(row["created_at"]);if(row["cancelled_at"]==null||(row["cancelled_at"]!=""&&FloorVersionCodec.ParseUtc(row["cancelled_at"])<created))throw new InvalidDataException("Cancelación de activación incompatible.");return new FloorActivation{Id=id,VersionId=versionId,IsDefault=row["is_default"]=="1",ValidFrom=row["valid_from"],ValidTo=row["valid_to"],CreatedAt=row["created_at"],CancelledAt=row["cancelled_at"]};}
        /// <summary>
        /// Checks that every activation points to a stored version and copies its date range
        /// exactly. Default activations have an empty valid_from and seasons a non-empty one, and
        /// no activation is created before its version was saved. At most one enabled default may
        /// exist. Enabled seasons sorted by valid_from must not touch, with both ends inclusive.
        /// For example, a season ending on day B followed by one starting on day B is an overlap.
        /// Date text is compared ordinally.
        /// </summary>
        static void ValidateFloorVersions(NativeDatabase candidate) {
            var versions=candidate.Query(VersionSelect).Select(DecodeVersionRow).ToDictionary(x=>x.Id);var activations=candidate.Query(ActivationSelect).Select(DecodeActivationRow).ToList();
            foreach(var a in activations){FloorVersion v;if(!versions.TryGetValue(a.VersionId,out v))throw new InvalidDataException("Activación sin versión guardada.");if(a.ValidFrom!=v.ValidFrom||a.ValidTo!=v.ValidTo||(a.IsDefault?a.ValidFrom!="":a.ValidFrom==""))throw new InvalidDataException("Vigencia de activación incompatible con su versión.");if(FloorVersionCodec.ParseUtc(a.CreatedAt)<FloorVersionCodec.ParseUtc(v.SavedAt))throw new InvalidDataException("Activación anterior al guardado de versión.");}
            var enabled=activations.Where(x=>x.CancelledAt=="").ToList();if(enabled.Count(x=>x.IsDefault)>1)throw new InvalidDataException("Hay más de un Default habilitado.");
            var seasons=enabled.Where(x=>!x.IsDefault).OrderBy(x=>x.ValidFrom,StringComparer.Ordinal).ToList();for(int i=1;i<seasons.Count;i++)if(string.CompareOrdinal(seasons[i].ValidFrom,seasons[i-1].ValidTo)<=0)throw new InvalidDataException("Hay temporadas habilitadas superpuestas.");
        }
        /// <summary>
        /// Newest first. Each row passes DecodeVersionRow, so one corrupt version fails the whole
        /// list.
        /// </summary>
        public List<FloorVersion> GetFloorVersions(){lock(gate){Ready();return db.Query(VersionSelect+" ORDER BY id DESC").Select(DecodeVersionRow).ToList();}}
        public FloorVersion SaveFloorVersion(FloorVersion version){FloorVersion clean=FloorVersionCodec.Normalize(version);lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{clean.Id=long.Parse(db.Scalar("SELECT COALESCE(MAX(id),0)+1 FROM floor_versions"),CoreCodec.Invariant);clean.SavedAt=FloorVersionCodec.Utc();string payload=FloorVersionCodec.Encode(clean);FloorVersionCodec.Decode(payload);db.Exec("INSERT INTO floor_versions(id,name,valid_from,valid_to,saved_at,payload,fingerprint) VALUES(?,?,?,?,?,?,?)",clean.Id,clean.Name,clean.ValidFrom,clean.ValidTo,clean.SavedAt,payload,CoreCodec.Hash(payload));db.Exec("COMMIT");return clean;}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}
        /// <summary>
        /// The whole floor state is validated first, so any inconsistency makes the list
        /// unavailable rather than partially shown.
        /// </summary>
        public List<FloorActivation> GetFloorActivations(){lock(gate){Ready();ValidateFloorVersions(db);return db.Query(ActivationSelect+" ORDER BY id DESC").Select(DecodeActivationRow).ToList();}}
        /// <summary>
        /// The version must exist, and its dates must fit the requested kind. If an identical
        /// enabled activation already exists, it is returned and nothing new is written, so
        /// repeating a request does not add rows. All checks and writes share one transaction, and
        /// a final ValidateFloorVersions rolls back any result that would break the floor rules.
        /// </summary>
        public FloorActivation ActivateFloorVersion(long versionId,bool asDefault){if(versionId<=0)throw new ArgumentException("Seleccione una versión guardada.");lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{ValidateFloorVersions(db);var vr=db.Query(VersionSelect+" WHERE id=?",versionId);if(vr.Count!=1)throw new ArgumentException("La versión no está guardada.");var v=DecodeVersionRow(vr[0]);if(asDefault?v.ValidFrom!="":v.ValidFrom=="")throw new ArgumentException(asDefault?"Default requiere una versión sin fechas.":"La temporada requiere fechas desde y hasta.");var existing=db.Query(ActivationSelect+" WHERE version_id=? AND is_default=? AND cancelled_at=''",versionId,asDefault?1:0);if(existing.Count==1){var same=DecodeActivationRow(existing[0]);db.Exec("COMMIT");return same;}
                // This is an inclusive range overlap test: an enabled season conflicts when it
                // starts on or before the new end and ends on or after the new start. For example,
                // [A, B] conflicts with [B, C].
                if(!asDefault && db.Query("SELECT id FROM floor_activations WHERE is_default=0 AND cancelled_at='' AND valid_from<=? AND valid_to>=?",v.ValidTo,v.ValidFrom).Count>0) throw new InvalidOperationException("La vigencia se superpone con otra temporada habilitada. Desactive la anterior antes de activar esta versión.");
                // Every enabled default is cancelled with the same timestamp that the new default
                // receives as created_at, so only one default stays enabled.
                string now=FloorVersionCodec.Utc();if(asDefault) db.Exec("UPDATE floor_activations SET cancelled_at=? WHERE is_default=1 AND cancelled_at=''",now);
                // The next id is the maximum plus one, read inside the write transaction.
                long aid=long.Parse(db.Scalar("SELECT COALESCE(MAX(id),0)+1 FROM floor_activations"),CoreCodec.Invariant);var a=new FloorActivation{Id=aid,VersionId=versionId,IsDefault=asDefault,ValidFrom=v.ValidFrom,ValidTo=v.ValidTo,CreatedAt=now,CancelledAt=""};
                db.Exec("INSERT INTO floor_activations(id,version_id,is_default,valid_from,valid_to,created_at,cancelled_at) VALUES(?,?,?,?,?,?,?)",aid,versionId,asDefault?1:0,a.ValidFrom,a.ValidTo,now,"");ValidateFloorVersions(db);db.Exec("COMMIT");return a;}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}
        /// <summary>
        /// An activation that is already cancelled keeps its original cancelled_at, and the
        /// transaction still commits. Validation runs before and after the change.
        /// </summary>
        public void DeactivateFloorActivation(long id){if(id<=0)throw new ArgumentException("Seleccione una activación guardada.");lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{ValidateFloorVersions(db);var r=db.Query(ActivationSelect+" WHERE id=?",id);if(r.Count!=1)throw new ArgumentException("No existe la activación.");var a=DecodeActivationRow(r[0]);if(a.CancelledAt=="")db.Exec("UPDATE floor_activations SET cancelled_at=? WHERE id=?",FloorVersionCodec.Utc(),id);ValidateFloorVersions(db);db.Exec("COMMIT");}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}
        /// <summary>
        /// A plain BEGIN makes validation and lookup read one consistent snapshot. The query
        /// matches the enabled default plus enabled seasons whose inclusive range contains the
        /// date. Ordering by is_default ascending puts a season before the default, so a season
        /// wins and the default is the fallback. It returns null when neither exists.
        /// </summary>
        public FloorVersion GetEffectiveFloorVersion(DateTime date) {
            string ds=date.Date.ToString("yyyy-MM-dd",CoreCodec.Invariant);
            lock(gate){Ready();db.Exec("BEGIN");try{ValidateFloorVersions(db);var r=db.Query("SELECT version_id FROM floor_activations WHERE cancelled_at='' AND (is_default=1 OR (valid_from<=? AND valid_to>=?)) ORDER BY is_default ASC",ds,ds);var v=r.Count==0?null:DecodeVersionRow(db.Query(VersionSelect+" WHERE id=?",r[0]["version_id"]).Single());db.Exec("COMMIT");return v;}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}
        }


        /// <summary>
        /// The yyyy-MM-dd text key used for every report_date and activity_date column.
        /// </summary>
        static string Reference(DateTime date) { return date.Date.ToString("yyyy-MM-dd", CoreCodec.Invariant); }
        /// <summary>
        /// Returns an empty string when the Modified sheet is absent. This value is part of the
        /// UNIQUE key on reports, so an absent sheet is stored and looked up as "".
        /// </summary>
        static string ModifiedSheet(ReportBatch report) { return report.ModifiedPresent && report.Modified!=null ? (report.Modified.Sheet ?? "") : ""; }
        /// <summary>
        /// Returns null when the Modified sheet is absent. A declared activity date is used only if
        /// every row that has a modified date matches it; otherwise a warning is added and null
        /// returned. Without a declaration, a single shared date is used only when every row has
        /// one. For example, rows dated D, D and one with no date give null and a warning. No rows
        /// and no declaration give null without a warning.
        /// </summary>
        static DateTime? ActivityDate(ReportBatch report,List<Reservation> rows,List<string> warnings) {
            if(!report.ModifiedPresent) return null;
            var dates=rows.Where(r=>r.ModifiedDate.HasValue).Select(r=>r.ModifiedDate.Value.Date).Distinct().ToList();
            if(report.DeclaredActivityDate.HasValue) {
                if(dates.Any(d=>d!=report.DeclaredActivityDate.Value.Date)) { warnings.Add("La fecha declarada de actividad no coincide con todas las modificaciones; no se presenta un día único."); return null; }
                return report.DeclaredActivityDate.Value.Date;
            }
            if(rows.Count>0 && dates.Count==1 && rows.All(r=>r.ModifiedDate.HasValue)) return DateTime.SpecifyKind(dates[0],DateTimeKind.Unspecified);
            if(rows.Count>0) warnings.Add("Modified Yesterday no acredita un único día de actividad para todas las filas; se conservan sus fechas originales.");
            return null;
        }
        /// <summary>
        /// allowEmpty is true only for the Modified sheet. It selects both the prefix put on copied
        /// errors and whether an empty sheet is allowed. The batch must match the report's file
        /// name, hash and both dates. A null row list or more than 200000 rows returns an empty
        /// list early. Each row is validated as received and again as a snapshot clone stamped with
        /// the report's file, sheet and date. The clones are what is returned.
        /// </summary>
        List<Reservation> ValidateReportSheet(ReportBatch report,ImportBatch batch,bool allowEmpty,List<string> errors,List<string> warnings) {
            var rows=new List<Reservation>();
            if(batch==null){errors.Add("Falta un conjunto requerido del reporte.");return rows;}
            errors.AddRange((batch.Errors ?? new List<string>()).Select(e=>(allowEmpty?"Modified Yesterday: ":"Next 60 Days: ")+e));warnings.AddRange(batch.Warnings ?? new List<string>());
            if(batch.FileName!=report.FileName || batch.FileHash!=report.FileHash || string.IsNullOrWhiteSpace(batch.Sheet))errors.Add("La procedencia de una hoja no coincide con el reporte seleccionado.");
            if(!Nullable.Equals(batch.ReportDate,report.ReportDate) || !Nullable.Equals(batch.DeclaredReportDate,report.DeclaredReportDate)) errors.Add("La fecha de una hoja no coincide con la referencia del reporte.");
            if(batch.Rows==null || batch.Rows.Count>200000){errors.Add("El conjunto contiene una cantidad inválida de filas.");return rows;}
            if(!allowEmpty && batch.Rows.Count==0)errors.Add("Next 60 Days no contiene reservas importables.");
            var ids=new Dictionary<string,Reservation>(StringComparer.Ordinal);var source=new HashSet<int>();
            foreach(var src in batch.Rows) {
                if(src==null){errors.Add("El conjunto contiene una fila nula.");continue;}
                // Created, modified and cancel dates must have DateTimeKind.Unspecified; a date
                // carrying a zone or UTC kind is an error.
                CoreCodec.Validate(src,errors,warnings);foreach(var d in new DateTime?[]{src.CreatedDate,src.ModifiedDate,src.CancelDate}) if(d.HasValue && d.Value.Kind!=DateTimeKind.Unspecified)errors.Add("Una fecha auxiliar contiene zona horaria no admitida.");
                // A clone failure other than out-of-memory becomes an error naming the exception
                // type, and that row is skipped.
                Reservation r; try { r=ReportSnapshotCodec.Clone(src); } catch(Exception ex) { if(ex is OutOfMemoryException || ex is StackOverflowException) throw; errors.Add("No se pudo validar el snapshot de una fila ("+ex.GetType().Name+")."); continue; } r.SourceFile=report.FileName;r.SourceSheet=batch.Sheet;r.ReportDate=report.ReportDate;CoreCodec.Validate(r,errors,warnings);
                // Source rows must be positive and unique within the sheet. For example, two rows
                // both reporting source row 12 add this error.
                if(r.SourceRow<=0 || !source.Add(r.SourceRow))errors.Add("La procedencia contiene filas inválidas o repetidas en "+batch.Sheet+".");
                if(string.IsNullOrWhiteSpace(r.Id))continue;
                Reservation previous;
                if(ids.TryGetValue(r.Id,out previous)) {
                    // Duplicate ids are identical only if their fingerprints and all three
                    // auxiliary dates match. Otherwise the duplicate is an error; an identical one
                    // is skipped with a warning.
                    if(CoreCodec.Fingerprint(previous)!=CoreCodec.Fingerprint(r) || !Nullable.Equals(previous.CreatedDate,r.CreatedDate) || !Nullable.Equals(previous.ModifiedDate,r.ModifiedDate) || !Nullable.Equals(previous.CancelDate,r.CancelDate))
                        errors.Add("Duplicado contradictorio en "+batch.Sheet+", "+CoreCodec.RowLabel(r)+".");
                    else warnings.Add("Duplicado idéntico omitido en "+batch.Sheet+", "+CoreCodec.RowLabel(r)+".");
                    continue;
                }
                ids.Add(r.Id,r);rows.Add(r);
            }
            return rows;
        }
        /// <summary>
        /// Checks the report header, validates both sheets and derives the activity date. If the
        /// report can still commit, it looks up the current report for that date and plans the
        /// cumulative Next 60 Days import. Finally it checks whether the same file, date and sheets
        /// were already stored. The result can commit as a document only, without updating
        /// reservations, when just the cumulative plan fails.
        /// </summary>
        ReportPlan MakeReportPlan(ReportBatch report) {
            var rp=new ReportPlan();var pr=rp.Preview;
            if(report==null){pr.Errors.Add("No hay reporte seleccionado.");return rp;}
            pr.Errors.AddRange(report.Errors ?? new List<string>());pr.Warnings.AddRange(report.Warnings ?? new List<string>());
            pr.ModifiedPresent=report.ModifiedPresent;
            if(!report.ReportDate.HasValue) pr.Errors.Add("Seleccione expresamente la fecha de referencia del reporte antes de confirmar.");
            else if(report.ReportDate.Value.TimeOfDay!=TimeSpan.Zero || report.ReportDate.Value.Kind!=DateTimeKind.Unspecified) pr.Errors.Add("La referencia debe ser una fecha sin hora ni zona horaria.");
            if(report.DeclaredReportDate.HasValue && !(report.ReportDate.HasValue && report.ReportDate.Value.Date==report.DeclaredReportDate.Value.Date)) pr.Errors.Add("La fecha seleccionada contradice la fecha de referencia declarada en la fuente.");
            if(string.IsNullOrWhiteSpace(report.FileName) || !Regex.IsMatch(report.FileHash ?? "","\\A[a-f0-9]{64}\\z")) pr.Errors.Add("El reporte carece de nombre o hash válido.");
            if(report.ModifiedPresent != (report.Modified!=null)) pr.Errors.Add("El estado de presencia de Modified Yesterday es incoherente.");
            rp.Next60=ValidateReportSheet(report,report.Next60,false,pr.Errors,pr.Warnings);
            if(report.ModifiedPresent) rp.Modified=ValidateReportSheet(report,report.Modified,true,pr.Errors,pr.Warnings);
            pr.Next60Count=rp.Next60.Count;pr.ModifiedCount=rp.Modified.Count;pr.ActivityDate=ActivityDate(report,rp.Modified,pr.Warnings);
            if(pr.CanCommit) {
                // A current report for the same date means this one would replace it, and
                // CommitReport later requires the caller to name that report.
                var current=db.Query("SELECT r.id,r.file_name FROM report_current c JOIN reports r ON r.id=c.report_id WHERE c.report_date=?",Reference(report.ReportDate.Value));
                if(current.Count>0){pr.CurrentReportId=long.Parse(current.Single()["id"],CoreCodec.Invariant);pr.CurrentReportFileName=current.Single()["file_name"];pr.RequiresReplacement=true;}
            }
            // When replacing a report for the same date, changed rows may carry that same date, so
            // same-date corrections are allowed for the cumulative plan.
            if(report.Next60!=null && pr.CanCommit) { rp.Cumulative=MakePlan(report.Next60,pr.RequiresReplacement);pr.Next60Preview=rp.Cumulative.Preview; }
            else pr.Next60Preview=new ImportPreview{Errors=new List<string>(pr.Errors)};
            pr.CumulativeApplied = pr.CanCommit && pr.Next60Preview.CanCommit;
            // A report that is valid but whose cumulative plan fails is still stored, and the
            // reasons become warnings rather than errors.
            if(pr.CanCommit && !pr.CumulativeApplied) {
                pr.Warnings.Add("Conservación sólo documental: este reporte NO actualizará la consulta acumulada de reservas. Next 60 Days no puede aplicarse por las reglas comerciales vigentes.");
                pr.Warnings.AddRange(pr.Next60Preview.Errors.Select(e=>"Consulta acumulada: "+e));
            }
            if(pr.CanCommit) {
                // The lookup uses the UNIQUE key of reports, so at most one row can match and
                // Single is enough.
                var existing=db.Query("SELECT id,file_name,cumulative_applied,activity_date,next60_count,modified_count FROM reports WHERE file_hash=? AND report_date=? AND next60_sheet=? AND modified_sheet=?",report.FileHash,Reference(report.ReportDate.Value),report.Next60.Sheet,ModifiedSheet(report));
                if(existing.Count>0) {
                    var old=existing.Single();long oldId=long.Parse(old["id"],CoreCodec.Invariant);
                    // The existing report counts as the same only if both observation sets and the
                    // activity date match. The preview then reports the stored report's ids and
                    // cumulative status, and the document-only warnings are removed because
                    // nothing will be written.
                    if(SameObservations(oldId,"Next60Days",rp.Next60,old["file_name"]) && SameObservations(oldId,"ModifiedYesterday",rp.Modified,old["file_name"]) && pr.ActivityDate==CoreCodec.ParseDate(old["activity_date"])) {
                        pr.AlreadyImported=true;pr.ReportId=oldId;pr.IsCurrent=pr.CurrentReportId==oldId;pr.RequiresReplacement=false;pr.CumulativeApplied=old["cumulative_applied"]=="1";pr.ActivityDate=CoreCodec.ParseDate(old["activity_date"]);
                        pr.Warnings.RemoveAll(w=>w.StartsWith("Conservación sólo documental:",StringComparison.Ordinal) || w.StartsWith("Consulta acumulada:",StringComparison.Ordinal));
                        pr.Warnings.Add("Este contenido y sus conjuntos ya fueron confirmados con la misma referencia. Se conserva el reporte existente.");
                        if(!pr.IsCurrent) pr.Warnings.Add("Esta revisión fue reemplazada: permanece en el historial y no se reactiva ni modifica la consulta acumulada.");
                    } else { pr.Errors.Add("El hash ya registrado corresponde a observaciones distintas. Seleccione nuevamente el archivo; no se confirmó este lote."); pr.CumulativeApplied=false; }
                }
            }
            pr.Errors=pr.Errors.Distinct().ToList();pr.Warnings=pr.Warnings.Distinct().ToList();return rp;
        }
        /// <summary>
        /// Stored payloads are compared with the new rows re-encoded under the original file name.
        /// A renamed copy of the same file therefore still counts as the same content. The counts
        /// must match before any row is compared.
        /// </summary>
        bool SameObservations(long reportId,string kind,List<Reservation> rows,string originalFileName) {
            var old=db.Query("SELECT reservation_id,payload FROM report_observations WHERE report_id=? AND kind=?",reportId,kind).ToDictionary(r=>r["reservation_id"],r=>r["payload"],StringComparer.Ordinal);
            if(old.Count!=rows.Count) return false;
            foreach(var r in rows){var c=ReportSnapshotCodec.Clone(r);c.SourceFile=originalFileName;string p;if(!old.TryGetValue(c.Id,out p)||ReportSnapshotCodec.Encode(c)!=p)return false;}
            return true;
        }
        public ReportImportPreview PreviewReport(ReportBatch report){lock(gate){Ready();return MakeReportPlan(report).Preview;}}
        /// <summary>
        /// Passing null means the caller expects no current report for this date.
        /// </summary>
        public ReportImportPreview CommitReport(ReportBatch report){return CommitReport(report,null);}
        /// <summary>
        /// Replans inside BEGIN IMMEDIATE. A report that cannot commit, or that was already
        /// imported, is rolled back and its preview returned. expectedCurrentReportId works as an
        /// optimistic check: it must equal the current report id seen in this transaction. A
        /// mismatch rolls back with a message that depends on whether the caller confirmed a
        /// replacement at all or the current report changed since the preview.
        /// </summary>
        public ReportImportPreview CommitReport(ReportBatch report,long? expectedCurrentReportId){lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{var rp=MakeReportPlan(report);var pr=rp.Preview;if(!pr.CanCommit){db.Exec("ROLLBACK");return pr;}if(pr.AlreadyImported){db.Exec("ROLLBACK");return pr;}if(pr.CurrentReportId!=expectedCurrentReportId){pr.Errors.Add(pr.RequiresReplacement && !expectedCurrentReportId.HasValue?"Ya existe un reporte vigente para esta fecha. Confirme expresamente su reemplazo en la vista previa.":"Cambió el reporte vigente desde la vista previa. Revise y confirme nuevamente el reemplazo; no se guardó este reporte.");db.Exec("ROLLBACK");return pr;}
                // The cumulative import is applied first so its id can be stored in import_id. It
                // stays null when only the document is kept.
                long? cumulativeImportId=pr.CumulativeApplied?(long?)ApplyImportPlan(report.Next60,rp.Cumulative):null;
                db.Exec("INSERT INTO reports(file_name,file_hash,report_date,reference_origin,processed_at,next60_sheet,modified_sheet,next60_count,modified_count,modified_present,cumulative_applied,activity_date,import_id) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?)",report.FileName,report.FileHash,Reference(report.ReportDate.Value),report.DeclaredReportDate.HasValue?"declarada_fuente":"seleccionada_operador",DateTime.UtcNow.ToString("o",CoreCodec.Invariant),report.Next60.Sheet,ModifiedSheet(report),pr.Next60Count,pr.ModifiedCount,pr.ModifiedPresent?1:0,pr.CumulativeApplied?1:0,pr.ActivityDate.HasValue?Reference(pr.ActivityDate.Value):null,cumulativeImportId);
                pr.ReportId=long.Parse(db.Scalar("SELECT last_insert_rowid()"),CoreCodec.Invariant);
                SaveObservations(pr.ReportId,"Next60Days",rp.Next60);SaveObservations(pr.ReportId,"ModifiedYesterday",rp.Modified);
                // Replacement updates report_current only where it still points at the previous
                // current report. changes() must then be 1, otherwise the whole report is rolled
                // back.
                if(pr.CurrentReportId.HasValue) db.Exec("UPDATE report_current SET report_id=? WHERE report_date=? AND report_id=?",pr.ReportId,Reference(report.ReportDate.Value),pr.CurrentReportId.Value); else db.Exec("INSERT INTO report_current(report_date,report_id) VALUES(?,?)",Reference(report.ReportDate.Value),pr.ReportId);
                if(pr.CurrentReportId.HasValue && db.Scalar("SELECT changes()")!="1") throw new InvalidDataException("No se pudo confirmar la vigencia del reporte.");
                // The preview is updated only after COMMIT succeeds, so it reflects stored state.
                db.Exec("COMMIT");pr.IsCurrent=true;pr.CurrentReportId=pr.ReportId;pr.CurrentReportFileName=report.FileName;return pr;
            }catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}
        /// <summary>
        /// Each fingerprint is the hash of the exact encoded payload. The table's primary key and
        /// UNIQUE constraint reject repeated ids or source rows within one report and kind.
        /// </summary>
        void SaveObservations(long id,string kind,IEnumerable<Reservation> rows){foreach(var r in rows){string b=ReportSnapshotCodec.Encode(r);db.Exec("INSERT INTO report_observations(report_id,kind,reservation_id,source_row,payload,fingerprint) VALUES(?,?,?,?,?,?)",id,kind,r.Id,r.SourceRow,b,CoreCodec.Hash(b));}}
        /// <summary>
        /// is_current comes from a LEFT JOIN on report_current. Ordering is newest reference date
        /// first, then newest id within a date.
        /// </summary>
        public List<StoredReport> GetReports(){lock(gate){Ready();return db.Query("SELECT r.*,CASE WHEN c.report_id IS NULL THEN 0 ELSE 1 END AS is_current FROM reports r LEFT JOIN report_current c ON c.report_id=r.id ORDER BY r.report_date DESC,r.id DESC").Select(r=>new StoredReport{Id=long.Parse(r["id"],CoreCodec.Invariant),FileName=r["file_name"],FileHash=r["file_hash"],ReportDate=CoreCodec.ParseDate(r["report_date"]).Value,ProcessedAt=r["processed_at"],Next60Count=int.Parse(r["next60_count"],CoreCodec.Invariant),ModifiedCount=int.Parse(r["modified_count"],CoreCodec.Invariant),ModifiedPresent=r["modified_present"]=="1",CumulativeApplied=r["cumulative_applied"]=="1",IsCurrent=r["is_current"]=="1",ActivityDate=CoreCodec.ParseDate(r["activity_date"])}).ToList();}}
        /// <summary>
        /// kind must pass ReportKinds.Valid. Rows come back in source-row order, with the
        /// reservation id breaking ties.
        /// </summary>
        public List<Reservation> GetReportReservations(long reportId,string kind){if(reportId<=0||!ReportKinds.Valid(kind))throw new ArgumentException("Reporte o conjunto inválido.");lock(gate){Ready();return db.Query("SELECT payload FROM report_observations WHERE report_id=? AND kind=? ORDER BY source_row,reservation_id",reportId,kind).Select(r=>ReportSnapshotCodec.Decode(r["payload"])).ToList();}}
        /// <summary>
        /// For each report row it checks the metadata formats and bounds, and that the flags agree
        /// with the sheet, counts, activity date and import_id. An applied report must match its
        /// imports row in provenance. Every observation must decode, validate, hash-match and carry
        /// the report's file, sheet and date, and the per-kind counts must equal the stored counts.
        /// </summary>
        internal static void ValidateReports(NativeDatabase candidate) {
            foreach(var row in candidate.Query("SELECT * FROM reports")){
                DateTime? reference=CoreCodec.ParseDate(row["report_date"]),activityDate=CoreCodec.ParseDate(row["activity_date"]);
                // processed_at must parse with the round-trip format as a UTC value. Counts must
                // lie within 1 to 200000 for Next 60 Days and 0 to 200000 for Modified.
                if(long.Parse(row["id"],CoreCodec.Invariant)<=0||!reference.HasValue||Reference(reference.Value)!=row["report_date"]||(activityDate.HasValue&&Reference(activityDate.Value)!=row["activity_date"])||!DateTime.TryParseExact(row["processed_at"],"o",CoreCodec.Invariant,DateTimeStyles.RoundtripKind,out DateTime processed)||processed.Kind!=DateTimeKind.Utc||string.IsNullOrWhiteSpace(row["file_name"])||!Regex.IsMatch(row["file_hash"] ?? "","\\A[a-f0-9]{64}\\z")||string.IsNullOrWhiteSpace(row["next60_sheet"])||!int.TryParse(row["next60_count"],out int next60)||next60<=0||next60>200000||!int.TryParse(row["modified_count"],out int modified)||modified<0||modified>200000||(row["reference_origin"]!="declarada_fuente"&&row["reference_origin"]!="seleccionada_operador")) throw new InvalidDataException("Metadatos de reporte inválidos.");
                bool presence=row["modified_present"]=="1",applied=row["cumulative_applied"]=="1";
                // Flags must be exactly "0" or "1". modified_present must agree with a non-blank
                // modified_sheet, and when it is 0 the modified count must be 0 with no activity
                // date. cumulative_applied must agree with a non-null import_id. For example,
                // modified_present 0 with modified_count 2 fails here.
                if((row["modified_present"]!="0"&&!presence)||(row["cumulative_applied"]!="0"&&!applied)||presence!=!string.IsNullOrWhiteSpace(row["modified_sheet"])||!presence&&(modified!=0||activityDate.HasValue)||applied!=(row["import_id"]!=null)) throw new InvalidDataException("Pertenencias o aplicación de reporte incoherentes.");
                if(applied){var imports=candidate.Query("SELECT file_name,file_hash,source_sheet,report_date,reference_origin FROM imports WHERE id=?",row["import_id"]);if(imports.Count!=1||imports[0]["file_name"]!=row["file_name"]||imports[0]["file_hash"]!=row["file_hash"]||imports[0]["source_sheet"]!=row["next60_sheet"]||imports[0]["report_date"]!=row["report_date"]||imports[0]["reference_origin"]!=row["reference_origin"]) throw new InvalidDataException("El reporte no coincide con su aplicación acumulada.");}
                var counts=new Dictionary<string,int>{{"Next60Days",0},{"ModifiedYesterday",0}};
                foreach(var o in candidate.Query("SELECT kind,reservation_id,source_row,payload,fingerprint FROM report_observations WHERE report_id=?",row["id"])){
                    if(!ReportKinds.Valid(o["kind"])) throw new InvalidDataException("Conjunto de reporte desconocido.");
                    var r=ReportSnapshotCodec.Decode(o["payload"]);var errors=new List<string>();CoreCodec.Validate(r,errors,new List<string>());string sheet=o["kind"]=="Next60Days"?row["next60_sheet"]:row["modified_sheet"];
                    if(errors.Count>0 || CoreCodec.Hash(o["payload"])!=o["fingerprint"] || r.Id!=o["reservation_id"] || r.SourceRow<=0 || r.SourceRow.ToString(CoreCodec.Invariant)!=o["source_row"] || r.SourceFile!=row["file_name"] || r.SourceSheet!=sheet || !Nullable.Equals(r.ReportDate,reference)) throw new InvalidDataException("Observación de reporte incompatible o corrupta.");
                    // When an activity date is stored, every Modified observation with a modified
                    // date must fall on that day.
                    if(o["kind"]=="ModifiedYesterday" && activityDate.HasValue && r.ModifiedDate.HasValue && r.ModifiedDate.Value.Date!=activityDate.Value.Date)throw new InvalidDataException("La fecha de actividad contradice las observaciones del reporte.");
                    counts[o["kind"]]++;
                }
                if(counts["Next60Days"]!=next60||counts["ModifiedYesterday"]!=modified)throw new InvalidDataException("Conteos de reporte incoherentes con sus observaciones.");
            }
        }
        /// <summary>
        /// Every current-report row must point to an existing report with the same date, and every
        /// date that has reports must have a current-report row.
        /// </summary>
        internal static void ValidateReportCurrent(NativeDatabase candidate) { if(candidate.Query("SELECT c.report_date FROM report_current c LEFT JOIN reports r ON r.id=c.report_id WHERE r.id IS NULL OR c.report_date<>r.report_date").Count>0 || candidate.Query("SELECT report_date FROM reports GROUP BY report_date EXCEPT SELECT report_date FROM report_current").Count>0) throw new InvalidDataException("El respaldo contiene una vigencia diaria de reportes incoherente."); }

        static string CalendarDate(DateTime value) { return value.ToString("yyyy-MM-dd",CoreCodec.Invariant); }
        /// <summary>
        /// Fields are parsed strictly: NumberStyles.None rejects signs and spaces, and dates must
        /// be exactly yyyy-MM-dd. The event must then pass CalendarEventRules.Validate, and its
        /// stored name must already be trimmed.
        /// </summary>
        static CalendarEvent CalendarRow(Dictionary<string,string> row) {
            long id; int revision; DateTime start,end;
            if(!long.TryParse(row["id"],NumberStyles.None,CoreCodec.Invariant,out id)||id<=0||!int.TryParse(row["revision"],NumberStyles.None,CoreCodec.Invariant,out revision)||revision<=0||!DateTime.TryParseExact(row["start_date"],"yyyy-MM-dd",CoreCodec.Invariant,DateTimeStyles.None,out start)||!DateTime.TryParseExact(row["end_date"],"yyyy-MM-dd",CoreCodec.Invariant,DateTimeStyles.None,out end)||row["repeat_annually"]!="0"&&row["repeat_annually"]!="1"||row["note"]==null||row["name"]==null) throw new InvalidDataException("El respaldo contiene un evento inválido.");
            var e=new CalendarEvent{Id=id,Revision=revision,Name=row["name"],Note=row["note"],StartDate=start,EndDate=end,RepeatAnnually=row["repeat_annually"]=="1"};CalendarEventRules.Validate(e);
            if(e.Name!=e.Name.Trim()) throw new InvalidDataException("El nombre persistido del evento no está normalizado.");
            return e;
        }
        /// <summary>
        /// The limit of CalendarEventRules.MaximumEvents matches the check in SaveCalendarEvent.
        /// </summary>
        static void ValidateCalendar(NativeDatabase candidate) { if(long.Parse(candidate.Scalar("SELECT COUNT(*) FROM calendar_events"),CoreCodec.Invariant)>CalendarEventRules.MaximumEvents) throw new InvalidDataException("El respaldo supera el límite de 1000 eventos."); foreach(var row in candidate.Query("SELECT id,revision,name,start_date,end_date,repeat_annually,note FROM calendar_events")) CalendarRow(row); }
        /// <summary>
        /// Each row passes CalendarRow, so one invalid event makes the whole list throw. Ties in
        /// start and end date are ordered by name and then id.
        /// </summary>
        public List<CalendarEvent> GetCalendarEvents(){lock(gate){Ready();return db.Query("SELECT id,revision,name,start_date,end_date,repeat_annually,note FROM calendar_events ORDER BY start_date,end_date,name,id").Select(CalendarRow).ToList();}}
        /// <summary>
        /// Works on the copy from CalendarEventRules.Copy and returns it. An Id of 0 creates a new
        /// event at revision 1 while the count is below the limit. Otherwise the update applies
        /// only where both id and revision still match, and the revision then increases by one. For
        /// example, saving an event read at revision 3 sets revision 4 only if the stored row is
        /// still at 3, and otherwise throws the conflict error. int.MaxValue is refused because the
        /// column CHECK caps revision at that value.
        /// </summary>
        public CalendarEvent SaveCalendarEvent(CalendarEvent value){CalendarEvent e=CalendarEventRules.Copy(value);lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{if(e.Id==0){if(long.Parse(db.Scalar("SELECT COUNT(*) FROM calendar_events"),CoreCodec.Invariant)>=CalendarEventRules.MaximumEvents)throw new InvalidOperationException("Se alcanzó el límite de 1000 eventos. Elimine uno para crear otro.");db.Exec("INSERT INTO calendar_events(revision,name,start_date,end_date,repeat_annually,note) VALUES(1,?,?,?,?,?)",e.Name,CalendarDate(e.StartDate),CalendarDate(e.EndDate),e.RepeatAnnually?1:0,e.Note);e.Id=long.Parse(db.Scalar("SELECT last_insert_rowid()"),CoreCodec.Invariant);e.Revision=1;}else{if(e.Revision==int.MaxValue)throw new InvalidOperationException("El evento alcanzó el máximo de revisiones.");db.Exec("UPDATE calendar_events SET revision=revision+1,name=?,start_date=?,end_date=?,repeat_annually=?,note=? WHERE id=? AND revision=?",e.Name,CalendarDate(e.StartDate),CalendarDate(e.EndDate),e.RepeatAnnually?1:0,e.Note,e.Id,e.Revision);if(db.Scalar("SELECT changes()")!="1")throw CalendarConflict();e.Revision++;}db.Exec("COMMIT");return e;}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}
        static InvalidOperationException CalendarConflict() { return new InvalidOperationException("El evento cambió o fue eliminado desde otra ventana. Actualice el calendario antes de volver a editarlo."); }
        /// <summary>
        /// Deletes only when the stored revision still equals expectedRevision. A missing or edited
        /// event raises the same conflict error as a failed save.
        /// </summary>
        public void DeleteCalendarEvent(long id,int expectedRevision){if(id<=0||expectedRevision<=0)throw new InvalidDataException("Identidad o revisión de evento inválida.");lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{db.Exec("DELETE FROM calendar_events WHERE id=? AND revision=?",id,expectedRevision);if(db.Scalar("SELECT changes()")!="1")throw CalendarConflict();db.Exec("COMMIT");}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}
        internal Dictionary<string,string> ReadClientPreferences(){lock(gate){Ready();return ClientPreferences();}}
        Dictionary<string,string> ClientPreferences(){var d=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var r in db.Query("SELECT key,value FROM preferences"))d.Add(r["key"],r["value"]);return d;}
        /// <summary>
        /// build receives the current preferences and runs inside the write transaction, so it sees
        /// the state that its result will replace. Only the returned entries are written, and keys
        /// left out of the result are not deleted. A null or oversized value rolls back every write
        /// in the call.
        /// </summary>
        internal void ChangeClientPreferences(Func<Dictionary<string,string>,Dictionary<string,string>> build){lock(gate){Ready();db.Exec("BEGIN IMMEDIATE");try{var next=build(ClientPreferences());foreach(var kv in next){if(kv.Value==null||kv.Value.Length>1000000)throw new ArgumentException("Configuración demasiado grande.");db.Exec("INSERT OR REPLACE INTO preferences(key,value) VALUES(?,?)",kv.Key,kv.Value);}db.Exec("COMMIT");}catch{try{db.Exec("ROLLBACK");}catch{}throw;}}}
    }
}
