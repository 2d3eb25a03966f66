/*
 * Runs a self-contained suite of checks against the local report store. Each scenario builds
 * synthetic reports and drives Store through preview, commit, replacement, backup, restore and
 * migration. It then compares whole-database snapshots to show which writes did or did not happen.
 * Check records each passing label in the shared checks list and aborts the run on the first
 * failure, so Run must create that list before it calls the four scenarios in order. All scenarios
 * write their SQLite files into the one directory given to Run, and two of them search its backups
 * subfolder for the pre-migration copies they expect to find there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Tasks = System.Threading.Tasks;

namespace ReservasLocal {
    public static class ReportCurrentTests {
        /// <summary>
        /// Fixed reference date that every fixture is keyed on. Row sets pickup two days and return
        /// four days after it, and Day.AddDays(1) serves as the second report date wherever a later
        /// date is needed.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026,10,1);
        /// <summary>
        /// Shared by all scenarios and null until Run creates it, so calling Check before Run
        /// throws a NullReferenceException.
        /// </summary>
        private static List<string> checks;

        /// <summary>
        /// Throws before recording, so the list only ever holds labels whose condition held. The
        /// exception message carries the failing label, which is the only diagnostic a failed run
        /// produces.
        /// </summary>
        private static void Check(bool value, string label) {
            if (!value) throw new InvalidOperationException("Prueba F05 falló: " + label);
            checks.Add(label);
        }

        /// <summary>
        /// Every field except id, total price and source row is identical across rows. Two rows
        /// with the same id therefore differ only in price unless a test changes another field, as
        /// the identity-conflict case does with Brand.
        /// </summary>
        private static Reservation Row(string id, decimal price = 120, int sourceRow = 2) {
            return new Reservation { Id=id, Brand="Alamo", ProductCode="PF1PY", Currency="USD",
                Days=2, SeatPrice=100, TotalPrice=price, Pickup=Day.AddDays(2), ReturnDate=Day.AddDays(4),
                SourceRow=sourceRow, Raw=new Dictionary<string,string>{{"fixture","F05 sintética"}} };
        }

        /// <summary>
        /// File name and hash both derive from name. Two reports built with the same name count as
        /// the same file, and a different name is a different file even when the rows are
        /// identical. The inner batch copies the outer identity, and SetReferenceDate runs last,
        /// after the batch is complete.
        /// </summary>
        private static ReportBatch Report(DateTime date, string name, params Reservation[] rows) {
            var report=new ReportBatch { FileName=name+".xlsx", FileHash=CoreCodec.Hash(name),
                Next60=new ImportBatch{ Sheet="Next 60 Days", Rows=rows.ToList() } };
            report.Next60.FileName=report.FileName; report.Next60.FileHash=report.FileHash;
            report.SetReferenceDate(date);
            return report;
        }
        /// <summary>
        /// Attaches the Modified Yesterday sheet under the same file identity and marks it present.
        /// It then re-applies the report's existing date after the new batch is in place, the same
        /// order Report uses.
        /// </summary>
        private static void AddModified(ReportBatch report, params Reservation[] rows) {
            report.ModifiedPresent=true;
            report.Modified=new ImportBatch{FileName=report.FileName, FileHash=report.FileHash, Sheet="Modified Yesterday", Rows=rows.ToList()};
            report.SetReferenceDate(report.ReportDate);
        }

        /// <summary>
        /// Builds a comparable text snapshot of a database. Tables are listed from sqlite_master by
        /// name, rows come in rowid order, and the ordinal sorted dictionary fixes the
        /// serialization order, so equal strings mean the same rows in the same tables.
        /// withCurrent=false drops report_current and calendar_events, and tables limits the
        /// snapshot to a given set. This lets an older file be compared with its migrated copy
        /// without the tables that migration adds.
        /// </summary>
        private static string Logical(NativeDatabase db, bool withCurrent=true, ISet<string> tables=null) {
            var all=new SortedDictionary<string,object>(StringComparer.Ordinal);
            foreach(var name in db.Query("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name").Select(r=>r["name"])) {
                if(!withCurrent && (name=="report_current" || name=="calendar_events")) continue;
                if(tables!=null && !tables.Contains(name)) continue;
                all[name]=db.Query("SELECT * FROM " + name + " ORDER BY rowid");
            }
            return CoreCodec.Serializer().Serialize(all);
        }
        private static string Logical(string path, bool withCurrent=true) {
            using(var db=new NativeDatabase(path,true)) return Logical(db,withCurrent,null);
        }
        /// <summary>
        /// SHA-256 of the raw file bytes. It proves a restore source is unchanged byte for byte,
        /// which an equal Logical snapshot alone would not show.
        /// </summary>
        private static string Hash(string path) { using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return CoreCodec.Hex(sha.ComputeHash(stream)); }
        /// <summary>
        /// Only InvalidDataException counts as a rejection. Any other exception escapes and aborts
        /// the run, and a call that returns normally fails the check.
        /// </summary>
        private static void Reject(Action action,string label){ bool rejected=false; try{ action(); } catch(InvalidDataException){ rejected=true; } Check(rejected,label); }

        private static void Fixture(string path,int version,string catalogPath) {
            using(var store=new Store(path)) {
                store.SetPreference("f05.fixture","preservada-v"+version);
                if(version>=2) store.SaveFloorDraft(new FloorBook(new Catalog(catalogPath)).NewDraft("US"));
                // From version 3 on, LEGACY arrives through reports. fixture-B replaces fixture-A
                // on Day, confirmed with the id fixture-A received, and fixture-C adds a second
                // date. This leaves three reports, two of them current, which the migration checks
                // rely on.
                if(version>=3) {
                    var preview=store.CommitReport(Report(Day,"fixture-A",Row("LEGACY",120)));
                    store.CommitReport(Report(Day,"fixture-B",Row("LEGACY",121)), preview.ReportId);
                    store.CommitReport(Report(Day.AddDays(1),"fixture-C",Row("LEGACY",130)));
                } else Check(store.Commit(Report(Day,"fixture-legacy",Row("LEGACY",120)).Next60).CanCommit, "fixture acumulada v"+version);
            }
            using(var db=new NativeDatabase(path,false)) {
                // calendar_events is dropped for every version, since every fixture predates
                // schema version 5.
                db.Exec("DROP TABLE calendar_events");
                // Tables are dropped from newest to oldest: report_current, then the report
                // tables, then the floor tables, each below the version that introduced them.
                if(version<4) db.Exec("DROP TABLE report_current");
                if(version<3) { db.Exec("DROP TABLE report_observations"); db.Exec("DROP TABLE reports"); }
                if(version<2) { db.Exec("DROP TABLE floor_activations"); db.Exec("DROP TABLE floor_versions"); db.Exec("DROP TABLE floor_drafts"); }
                // Validation runs after the version stamp, so the downgraded file has to pass
                // ValidateDatabase as the older version it now claims to be.
                db.Exec("PRAGMA user_version="+version); Store.ValidateDatabase(db);
            }
        }

        /// <summary>
        /// Takes one database through the life of report dates. It covers a first report, a
        /// same-day correction that needs the current id as confirmation, idempotent and historical
        /// reimports, a later date, an older-date correction that stays documentary, and an
        /// identity conflict. Snapshots taken around each rejected commit show that a rejection
        /// writes nothing.
        /// </summary>
        private static void CurrentAndCorrections(string directory) {
            var path=Path.Combine(directory,"current.sqlite");
            // first holds SHARED at 120 and ABSENT at 140 from source row 3, while corrected holds
            // only SHARED at 125. The correction can therefore show that ABSENT survives in the
            // cumulative set.
            var first=Report(Day,"first",Row("SHARED",120),Row("ABSENT",140,3));
            var corrected=Report(Day,"corrected",Row("SHARED",125));
            // Modified row with price 999 and a cancel date. Later checks show it is kept only in
            // the report snapshot: neither the price nor the cancellation reaches the cumulative
            // SHARED reservation.
            var cancelled=Row("SHARED",999); cancelled.CancelDate=Day; cancelled.ModifiedDate=Day;
            AddModified(corrected,cancelled);
            long firstId;
            using(var store=new Store(path)) {
                // A freshly created file must start directly at schema version 5.
                using(var db=new NativeDatabase(path,true)) Check(db.Scalar("PRAGMA user_version")=="5","nueva base utiliza esquema v5");
                var firstPreview=store.PreviewReport(first);
                Check(firstPreview.CanCommit && !firstPreview.RequiresReplacement && !firstPreview.CurrentReportId.HasValue && !firstPreview.IsCurrent, "preview nueva fecha no exige reemplazo");
                var firstResult=store.CommitReport(first);
                firstId=firstResult.ReportId;
                Check(firstResult.CanCommit && firstResult.IsCurrent && firstResult.CurrentReportId==firstId && firstResult.CurrentReportFileName==first.FileName, "primer reporte confirmado devuelve vigente final");
                Check(store.GetReports().Single().IsCurrent, "historial identifica primer vigente");
                var replacementPreview=store.PreviewReport(corrected);
                Check(replacementPreview.CanCommit && replacementPreview.RequiresReplacement && replacementPreview.CurrentReportId==firstId && replacementPreview.CurrentReportFileName==first.FileName && !replacementPreview.IsCurrent, "otro archivo del mismo día identifica reemplazo explícito");
                Check(replacementPreview.CumulativeApplied && replacementPreview.Next60Preview.UpdatedCount==1, "corrección de igual día puede aplicar Next60");
                // Preview on the bare Next60 batch goes through the legacy importer, which still
                // refuses a same-day change. Only PreviewReport treats the change as a
                // replacement.
                Check(!store.Preview(corrected.Next60).CanCommit, "importador legado continúa rechazando cambios de igual día");
                var beforeRejected=Logical(path,true);
                // A commit without the expected current id is refused. The snapshot includes
                // report_current, so equality proves neither the pointer nor the cumulative data
                // moved.
                Check(!store.CommitReport(corrected).CanCommit && Logical(path,true)==beforeRejected, "sin confirmación no cambia vigente ni acumulada");
                // An id that is not the current one, here firstId plus 100, is refused the same
                // way.
                Check(!store.CommitReport(corrected,firstId+100).CanCommit && Logical(path,true)==beforeRejected, "ID no vigente rechaza sin escrituras");
                // Recommitting the file that is already current is accepted as AlreadyImported and
                // leaves the snapshot unchanged.
                var idempotent=store.CommitReport(first);
                Check(idempotent.CanCommit && idempotent.AlreadyImported && idempotent.IsCurrent && idempotent.CurrentReportId==firstId && Logical(path,true)==beforeRejected, "reimportación vigente exacta es idempotente");
                // Confirms the replacement with firstId, the id the preview reported as current
                // for Day.
                var secondResult=store.CommitReport(corrected,firstId);
                long secondId=secondResult.ReportId;
                Check(secondResult.CanCommit && secondResult.CumulativeApplied && secondResult.IsCurrent && secondResult.CurrentReportId==secondId && secondResult.CurrentReportFileName==corrected.FileName, "reemplazo confirmado devuelve nuevo vigente");
                Check(store.GetReports().Count==2 && store.GetReports().Single(r=>r.IsCurrent).Id==secondId && !store.GetReports().Single(r=>r.Id==firstId).IsCurrent, "ambas revisiones conservadas con un solo vigente");
                Check(store.GetReservations().Single(r=>r.Id=="SHARED").TotalPrice==125 && store.GetReservations().Any(r=>r.Id=="ABSENT"), "corrección actualiza importe y conserva reservas ausentes");
                Check(store.GetReportReservations(firstId,"Next60Days").Single(r=>r.Id=="SHARED").TotalPrice==120, "snapshot reemplazado conserva importe original");
                Check(store.GetReportReservations(secondId,"ModifiedYesterday").Single().TotalPrice==999 && !store.GetReservations().Single(r=>r.Id=="SHARED").CancelDate.HasValue, "Modified conserva snapshot sin aplicar cancelación o importe a acumulada");
                var historicalLogicalBefore=Logical(path,true);
                // first is now superseded. The preview reports its original id as AlreadyImported,
                // not current, and names secondId as the current report.
                var historicalPreview=store.PreviewReport(first);
                Check(historicalPreview.CanCommit && historicalPreview.AlreadyImported && !historicalPreview.IsCurrent && !historicalPreview.RequiresReplacement && historicalPreview.ReportId==firstId && historicalPreview.CurrentReportId==secondId, "preview histórico identifica reporte original y vigente actual");
                // Even with the correct current id, committing the historical file leaves
                // everything unchanged and does not make it current again.
                var historicalResult=store.CommitReport(first,secondId);
                Check(historicalResult.CanCommit && historicalResult.AlreadyImported && !historicalResult.IsCurrent && historicalResult.ReportId==firstId && historicalResult.CurrentReportId==secondId && Logical(path,true)==historicalLogicalBefore, "reimportación histórica no reactiva ni modifica acumulada");
                var later=Report(Day.AddDays(1),"later",Row("SHARED",200));
                // secondId is current for Day, but Day+1 has no current report yet. Passing it is
                // therefore a stale confirmation and must send the caller back to preview.
                Check(!store.CommitReport(later,secondId).CanCommit && Logical(path,true)==historicalLogicalBefore, "confirmación obsoleta para otra fecha exige volver a preview");
                var laterResult=store.CommitReport(later);
                Check(laterResult.CanCommit && laterResult.IsCurrent && !laterResult.RequiresReplacement && store.GetReports().Count(r=>r.IsCurrent)==2, "distintas fechas mantienen un vigente cada una");
                // A new Day correction arriving after a Day+1 report exists. It still requires
                // replacement, but it is not applied to cumulative data and its preview must carry
                // a warning. Once committed, it becomes current for Day while SHARED keeps 200
                // from the later date.
                var older=Report(Day,"older-correction",Row("SHARED",130));
                var oldPreview=store.PreviewReport(older);
                Check(oldPreview.CanCommit && oldPreview.RequiresReplacement && !oldPreview.CumulativeApplied && oldPreview.Warnings.Any(w=>w.Contains("documental") && w.Contains("NO")), "corrección anterior a carga posterior avisa conservación documental");
                var oldResult=store.CommitReport(older,secondId);
                Check(oldResult.CanCommit && !oldResult.CumulativeApplied && oldResult.IsCurrent && store.GetReservations().Single(r=>r.Id=="SHARED").TotalPrice==200, "corrección vieja conserva documento sin sobreescribir información posterior");
                // Same id as SHARED on Day+1 but with Brand changed to Hertz. The cumulative set
                // is not touched, so SHARED stays Alamo, yet the report still replaces the Day+1
                // current report.
                var conflict=Report(Day.AddDays(1),"identity-conflict",Row("SHARED",220));
                conflict.Next60.Rows[0].Brand="Hertz";
                Check(!store.PreviewReport(conflict).CumulativeApplied, "confirmación no elude conflicto de identidad");
                var conflictResult=store.CommitReport(conflict,laterResult.ReportId);
                Check(conflictResult.CanCommit && !conflictResult.CumulativeApplied && store.GetReservations().Single(r=>r.Id=="SHARED").Brand=="Alamo", "reporte con conflicto permanece sólo documental");
                var backup=Path.Combine(directory,"current-backup.sqlite");
                store.Backup(backup);
                // The live file is validated after the backup, while this Store is still open.
                using(var db=new NativeDatabase(path,true)) Store.ValidateDatabase(db);
            }
            // Five reports: first, corrected, later, older-correction and identity-conflict. Two
            // are current, older-correction for Day and identity-conflict for Day+1, and first's
            // snapshot still holds both of its rows after reopening.
            using(var store=new Store(path)) Check(store.GetReports().Count==5 && store.GetReports().Count(r=>r.IsCurrent)==2 && store.GetReportReservations(firstId,"Next60Days").Count==2, "reapertura conserva vigencias e históricos completos");
        }

        /// <summary>
        /// Opens two Store instances on one file to exercise concurrent imports and replacements,
        /// then forces failures inside a commit with temporary triggers. Finally it checks that the
        /// report_current constraints are enforced by SQLite itself rather than only by Store.
        /// </summary>
        private static void ConcurrencyAndRollback(string directory) {
            var path=Path.Combine(directory,"concurrent.sqlite");
            using(var storeA=new Store(path))
            using(var storeB=new Store(path)) {
                var initial=Report(Day,"concurrent-first",Row("CONCURRENT",120));
                ReportImportPreview left=null, right=null;
                // Both stores commit the same file at once. Both must succeed with the same
                // ReportId while only one report and one import exist, so one side has to detect
                // the other's write instead of inserting a duplicate.
                Tasks.Task.WaitAll(Tasks.Task.Run(()=>left=storeA.CommitReport(initial)),Tasks.Task.Run(()=>right=storeB.CommitReport(initial)));
                Check(left.CanCommit && right.CanCommit && left.ReportId==right.ReportId && storeA.GetReports().Count==1 && storeA.GetImports().Count==1, "dos conexiones importan archivo idéntico sin duplicación");
                var x=Report(Day,"concurrent-X",Row("CONCURRENT",130));
                var y=Report(Day,"concurrent-Y",Row("CONCURRENT",140));
                // The id both stores see as current for Day after the initial import; both
                // competing commits confirm against it.
                long expected=storeA.PreviewReport(x).CurrentReportId.Value;
                Check(storeB.PreviewReport(y).CurrentReportId==expected, "previews concurrentes observan mismo vigente");
                // x and y are different files confirming the same expected id, and exactly one may
                // win. The loser's CurrentReportId must name the winner so its caller can preview
                // again.
                Tasks.Task.WaitAll(Tasks.Task.Run(()=>left=storeA.CommitReport(x,expected)),Tasks.Task.Run(()=>right=storeB.CommitReport(y,expected)));
                var winner=left.CanCommit ? left : right;
                var loser=left.CanCommit ? right : left;
                Check(left.CanCommit != right.CanCommit && winner.IsCurrent && !loser.CanCommit && loser.CurrentReportId==winner.ReportId, "BEGIN IMMEDIATE permite un reemplazo y rechaza confirmación obsoleta");
                // Two reports and two imports: the initial one plus the winner, with nothing left
                // behind by the loser.
                Check(storeA.GetReports().Count==2 && storeA.GetReports().Count(r=>r.IsCurrent)==1 && storeA.GetImports().Count==2, "competencia no deja revisiones o imports parciales");
                Check(!storeA.CommitReport(left.CanCommit ? y : x,expected).CanCommit, "reintentar confirmación obsoleta continúa rechazado");

                // The Modified sheet lets the first trigger abort partway through a commit, on the
                // ModifiedYesterday observation insert. The second trigger aborts when the current
                // pointer is updated. In both cases the commit must raise IOException and leave
                // the snapshot as it was before.
                var failing=Report(Day,"rollback-replacement",Row("CONCURRENT",160));
                AddModified(failing,Row("MODIFIED",400));
                foreach(var trigger in new[] {
                    "CREATE TRIGGER fail_f05 BEFORE INSERT ON report_observations WHEN NEW.kind='ModifiedYesterday' BEGIN SELECT RAISE(ABORT,'F05 rollback'); END",
                    "CREATE TRIGGER fail_f05 BEFORE UPDATE ON report_current BEGIN SELECT RAISE(ABORT,'F05 pointer rollback'); END"}) {
                    // Logical lists only tables, so the trigger itself never enters the snapshot.
                    // It is also dropped before the comparison, which keeps it from affecting the
                    // next iteration.
                    var before=Logical(path,true);
                    using(var setup=new NativeDatabase(path,false)) setup.Exec(trigger);
                    bool failed=false;
                    try { storeA.CommitReport(failing,winner.ReportId); } catch(IOException) { failed=true; }
                    using(var cleanup=new NativeDatabase(path,false)) cleanup.Exec("DROP TRIGGER fail_f05");
                    // checks.Count is appended so the two iterations record distinct labels.
                    Check(failed && Logical(path,true)==before, "fallo transaccional revierte import, snapshots y vigencia: "+checks.Count);
                }
                using(var db=new NativeDatabase(path,false)) {
                    // Day already has a current row, so a second row for that date must violate
                    // uniqueness. IOException is how NativeDatabase surfaces the constraint error.
                    bool rejected=false; try { db.Exec("INSERT INTO report_current(report_date,report_id) VALUES(?,?)","2026-10-01",expected); } catch(IOException){ rejected=true; }
                    Check(rejected,"SQLite impone unicidad real de fecha vigente"); rejected=false;
                    // winner's id is already current for Day, so it cannot be current for another
                    // date as well.
                    try { db.Exec("INSERT INTO report_current(report_date,report_id) VALUES(?,?)","2026-10-02",winner.ReportId); } catch(IOException){ rejected=true; }
                    Check(rejected,"SQLite impone pertenencia única de reporte vigente"); rejected=false;
                    // An id that no report has must fail the foreign key.
                    try { db.Exec("INSERT INTO report_current(report_date,report_id) VALUES(?,?)","2026-10-03",999999); } catch(IOException){ rejected=true; }
                    Check(rejected,"SQLite impone FK del reporte vigente");
                    Store.ValidateDatabase(db);
                }
            }
        }

        /// <summary>
        /// For versions 1 to 4 this builds a fixture, records its hash and snapshot, and migrates a
        /// copy by opening a Store on it. It compares the pre-existing tables, checks the
        /// preferences and reports, backs up, finds the pre-migration backup, and restores the
        /// source into one long-lived target. Afterwards, damaged copies of a good backup must be
        /// rejected without changing that target.
        /// </summary>
        private static void MigrationAndRestore(string directory,string catalogPath) {
            var target=Path.Combine(directory,"restore-active.sqlite");
            using(var restoreTarget=new Store(target)) {
            for(int version=1;version<=4;version++) {
                var source=Path.Combine(directory,"source-v"+version+".sqlite");
                Fixture(source,version,catalogPath);
                var sourceHash=Hash(source); var sourceLogical=Logical(source,false);
                var migrated=Path.Combine(directory,"migrate-v"+version+".sqlite"); File.Copy(source,migrated);
                ISet<string> tableNames;
                // Table names are taken from the source before migration, so the migrated copy is
                // compared only on tables that already existed.
                using(var before=new NativeDatabase(source,true)) tableNames=new HashSet<string>(before.Query("SELECT name FROM sqlite_master WHERE type='table'").Select(r=>r["name"]),StringComparer.Ordinal);
                using(var store=new Store(migrated)) {
                    using(var db=new NativeDatabase(migrated,true)) {
                        Store.ValidateDatabase(db);
                        Check(db.Scalar("PRAGMA user_version")=="5" && Logical(db,false,tableNames)==sourceLogical, "migración v"+version+" conserva exactas todas las tablas previas");
                    }
                    Check(store.GetPreference("f05.fixture")=="preservada-v"+version && store.GetReservations().Single().Id=="LEGACY", "migración v"+version+" conserva acumulada y preferencias");
                    if(version>=3) {
                        var reports=store.GetReports();
                        // Day has two reports in the fixture. Migration must make the highest id
                        // current for Day, which is fixture-B over fixture-A.
                        Check(reports.Count==3 && reports.Count(r=>r.IsCurrent)==2 && reports.Single(r=>r.ReportDate==Day && r.IsCurrent).Id==reports.Where(r=>r.ReportDate==Day).Max(r=>r.Id), "migración duplicados v"+version+" elige MAX(id) por referencia");
                        // fixture-A is superseded, so recommitting it must stay historical and the
                        // report count stays at 3.
                        var r=Report(Day,"fixture-A",Row("LEGACY",120));
                        var preview=store.CommitReport(r);
                        Check(preview.AlreadyImported && !preview.IsCurrent && store.GetReports().Count==3, "reimportación histórica tras migración v"+version+" no reactiva");
                    }
                    else Check(store.GetReports().Count==0, "migración v"+version+" no inventa reportes");
                    var backup=Path.Combine(directory,"post-migration-backup-v"+version+".sqlite");
                    store.Backup(backup);
                    using(var db=new NativeDatabase(backup,true)) { Store.ValidateDatabase(db); Check(Logical(db)==Logical(migrated),"backup v5 posmigración v"+version+" exacto y válido"); }
                }
                if(version<5) {
                    bool validPreMigrationBackup=false;
                    // Backups from earlier iterations pile up in the same folder. Only a backup
                    // with the source's user_version and an identical snapshot counts as this
                    // version's pre-migration copy.
                    foreach(var backup in Directory.GetFiles(Path.Combine(directory,"backups"),"antes-calendario-v5-*.sqlite")) using(var db=new NativeDatabase(backup,true)) {
                        if(db.Scalar("PRAGMA user_version")==version.ToString() && Logical(db,false)==sourceLogical) { Store.ValidateDatabase(db); validPreMigrationBackup=true; }
                    }
                    Check(validPreMigrationBackup, "respaldo previo v"+version+" verifica datos antes de DDL");
                }
                // Each restore replaces the target's previous contents. After the last pass the
                // target holds the migrated version-4 source.
                restoreTarget.Restore(source);
                using(var restored=new NativeDatabase(target,true)) { Store.ValidateDatabase(restored); Check(restored.Scalar("PRAGMA user_version")=="5" && Logical(restored,false,tableNames)==sourceLogical, "restore v"+version+" conserva datos y migra a v5"); }
                // Restore must only read its source, so the source hash must match the one taken
                // before migration.
                Check(Hash(source)==sourceHash, "restore conserva intacta fuente v"+version);
                // Sources from version 3 on carry two current reports, and earlier ones carry
                // none.
                Check(restoreTarget.GetReports().Count(r=>r.IsCurrent)==(version>=3 ? 2 : 0), "restore v"+version+" conserva vigencia esperada");
            }
            // Each damaged copy starts from this known-good backup. The damages are: deleting the
            // pointers, moving Day's pointer to a date its report does not have, adding an index,
            // adding a trigger, and adding a column.
            var good=Path.Combine(directory,"good-v4.sqlite"); restoreTarget.Backup(good);
            var activeLogical=Logical(target,true); int corruptionNumber=0;
            foreach(var damage in new[] {
                "DELETE FROM report_current",
                "UPDATE report_current SET report_date='2026-10-03' WHERE report_date='2026-10-01'",
                "CREATE INDEX unexpected_f05 ON report_current(report_id)",
                "CREATE TRIGGER unexpected_f05 BEFORE UPDATE ON report_current BEGIN SELECT 1; END",
                "ALTER TABLE report_current ADD COLUMN unrelated TEXT"}) {
                var corrupt=Path.Combine(directory,"corrupt-current-"+(++corruptionNumber)+".sqlite");
                File.Copy(good,corrupt); using(var setup=new NativeDatabase(corrupt,false)) setup.Exec(damage);
                Reject(()=>restoreTarget.Restore(corrupt),"restore v4 rechaza vigencia/objetos/esquema inválidos "+corruptionNumber);
                // A rejected restore must leave the active database exactly as it was.
                Check(Logical(target,true)==activeLogical, "restore rechazado conserva base activa "+corruptionNumber);
            }
            var weak=Path.Combine(directory,"weak-current.sqlite"); File.Copy(good,weak);
            // Rebuilds report_current with the same column names but without a primary key or
            // foreign key. Matching columns alone must not be enough to pass.
            using(var setup=new NativeDatabase(weak,false)) { setup.Exec("DROP TABLE report_current"); setup.Exec("CREATE TABLE report_current (report_date TEXT,report_id INTEGER)"); }
            Reject(()=>restoreTarget.Restore(weak),"restore v4 rechaza DDL sin PK/FK aunque columnas coincidan");
            }
        }

        /// <summary>
        /// Hand-builds a version-3 file whose newest Day report is documentary only, with
        /// cumulative_applied 0 and no import id, plus its snapshot observation. Migration must
        /// still make the highest id current without recalculating the cumulative price of 120.
        /// Reimporting and restoring must preserve that choice too.
        /// </summary>
        private static void DocumentaryV3(string directory) {
            var source=Path.Combine(directory,"documentary-v3.sqlite");
            var restoreSource=Path.Combine(directory,"documentary-v3-source.sqlite");
            var firstReport=Report(Day,"v3-applied",Row("V3-DOCUMENTARY",120));
            var documentary=Report(Day,"v3-documentary",Row("V3-DOCUMENTARY",125));
            long firstId;
            using(var store=new Store(source)) {
                firstId=store.CommitReport(firstReport).ReportId;
            }
            long secondId;
            using(var db=new NativeDatabase(source,false)) {
                // The report insert, its observation, the drops and the version stamp share one
                // transaction, and validation runs inside it, before COMMIT.
                db.Exec("BEGIN IMMEDIATE");
                db.Exec("INSERT INTO reports(file_name,file_hash,report_date,reference_origin,processed_at,next60_sheet,modified_sheet,next60_count,modified_count,modified_present,cumulative_applied,activity_date,import_id) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?)",
                    documentary.FileName,documentary.FileHash,"2026-10-01","seleccionada_operador",DateTime.UtcNow.ToString("o",CoreCodec.Invariant),"Next 60 Days","",1,0,0,0,null,null);
                // The new report's id, which the observation row refers to.
                secondId=long.Parse(db.Scalar("SELECT last_insert_rowid()"),CoreCodec.Invariant);
                // The payload is the encoded row with its source file and sheet set, and the
                // fingerprint is the hash of that exact encoding.
                var row=ReportSnapshotCodec.Clone(documentary.Next60.Rows.Single()); row.SourceFile=documentary.FileName; row.SourceSheet="Next 60 Days";
                var encoded=ReportSnapshotCodec.Encode(row);
                db.Exec("INSERT INTO report_observations(report_id,kind,reservation_id,source_row,payload,fingerprint) VALUES(?,?,?,?,?,?)",
                    secondId,"Next60Days",row.Id,row.SourceRow,encoded,CoreCodec.Hash(encoded));
                db.Exec("DROP TABLE calendar_events"); db.Exec("DROP TABLE report_current"); db.Exec("PRAGMA user_version=3"); Store.ValidateDatabase(db); db.Exec("COMMIT");
            }
            // Taken without report_current and calendar_events, so it can be compared before and
            // after migration.
            var preMigrationLogical=Logical(source,false);
            // The copy is made before any Store opens source, so restoreSource stays at version 3
            // for the later restore.
            File.Copy(source,restoreSource); var hashBeforeRestore=Hash(restoreSource);
            using(var store=new Store(source)) {
                var reports=store.GetReports();
                Check(reports.Count==2 && reports.Single(r=>r.IsCurrent).Id==secondId && !reports.Single(r=>r.IsCurrent).CumulativeApplied && reports.Single(r=>r.Id==firstId).CumulativeApplied,
                    "v3 fiel elige MAX(id) documental y conserva aplicado previo");
                Check(Logical(source,false)==preMigrationLogical && store.GetReservations().Single().TotalPrice==120 && store.GetImports().Count==1,
                    "migración v3 documental no recalcula acumulada ni reescribe snapshots");
                // The documentary report is already imported and is current after migration.
                // Recommitting it must not now apply its price of 125 to the cumulative data.
                var preview=store.CommitReport(documentary);
                Check(preview.AlreadyImported && preview.IsCurrent && !preview.CumulativeApplied && Logical(source,false)==preMigrationLogical,
                    "reimportar vigente documental migrado no aplica corrección retroactiva");
                bool validPreMigrationBackup=false;
                foreach(var backup in Directory.GetFiles(Path.Combine(directory,"backups"),"antes-calendario-v5-*.sqlite")) using(var db=new NativeDatabase(backup,true)) {
                    if(db.Scalar("PRAGMA user_version")=="3" && Logical(db,false)==preMigrationLogical) { Store.ValidateDatabase(db); validPreMigrationBackup=true; }
                }
                Check(validPreMigrationBackup,"v3 documental conserva respaldo verificado anterior a migración");
                // Restoring the untouched version-3 copy migrates it again and must reach the same
                // current choice and cumulative price.
                store.Restore(restoreSource);
                Check(Logical(source,false)==preMigrationLogical && store.GetReports().Single(r=>r.IsCurrent).Id==secondId && store.GetReservations().Single().TotalPrice==120,"restore v3 documental conserva elección y acumulada anterior");
            }
            Check(Hash(restoreSource)==hashBeforeRestore,"restore no modifica fuente v3 documental");
        }

        /// <summary>
        /// Fixed file names make a fresh directory necessary: File.Copy without overwrite throws
        /// when a target exists, and leftover backups could satisfy the backup searches. The two
        /// backup-searching scenarios share one backups folder, so the scenarios run in a set
        /// order. processBits is IntPtr.Size times 8, so 32 or 64.
        /// </summary>
        public static Dictionary<string,object> Run(string catalogPath,string dataDir) {
            checks=new List<string>(); Directory.CreateDirectory(dataDir);
            if(Directory.GetFiles(dataDir,"*.sqlite").Length>0) throw new InvalidOperationException("F05 requiere un directorio nuevo de pruebas.");
            CurrentAndCorrections(dataDir);
            ConcurrencyAndRollback(dataDir);
            MigrationAndRestore(dataDir,catalogPath);
            DocumentaryV3(dataDir);
            return new Dictionary<string,object>{{"passed",true},{"checks",checks.ToArray()},{"count",checks.Count},{"processBits",IntPtr.Size*8},{"sqliteVersion",NativeSqlite.Version},{"sqliteModule",NativeSqlite.ModulePath}};
        }
    }
}
