/*
 * Runs an end-to-end self-test of report import. It writes small synthetic .xlsx workbooks to
 * disk, parses them with XlsxImporter.ReadReport, and drives the resulting batches through a
 * Store's preview, commit, backup, restore and legacy-migration paths on a fresh SQLite file.
 * Every assertion goes through Check, which throws on the first failure and otherwise appends its
 * message to the shared checks list. Later steps depend on reports, reservations and the backup
 * created by earlier ones, so the order of steps inside Run has to be kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace ReservasLocal {
    public static class ReportTests {
        /// <summary>
        /// SpreadsheetML main namespace, used for the workbook, sheet, row and cell elements of the
        /// generated fixtures.
        /// </summary>
        static readonly XNamespace Main=(XNamespace)"http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the id attribute on each sheet element, which points at the matching entry
        /// in workbook.xml.rels.
        /// </summary>
        static readonly XNamespace Rel=(XNamespace)"http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of the Relationships document written to xl/_rels/workbook.xml.rels.
        /// </summary>
        static readonly XNamespace PackageRel=(XNamespace)"http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Fixed reference date used by every fixture, so expected dates compare exactly and
        /// nothing depends on the clock.
        /// </summary>
        static readonly DateTime Reference=new DateTime(2026,9,30);
        /// <summary>
        /// Static list that Run resets on entry; Check appends to it, and the final dictionary
        /// reports it.
        /// </summary>
        static List<string> checks;
        /// <summary>
        /// Needs a data directory without reports.sqlite. It returns a summary only when every
        /// check passes and throws otherwise.
        /// </summary>
        public static Dictionary<string,object> Run(string catalogPath,string dataDir) {
            checks=new List<string>();Directory.CreateDirectory(dataDir);
            var db=Path.Combine(dataDir,"reports.sqlite");
            // Refuses a reused directory because later checks expect exact counts, for example
            // four reports on reopen. Fixture files are also created with FileMode.CreateNew,
            // which fails if they already exist.
            if(File.Exists(db)) throw new InvalidOperationException("F04 requiere un directorio nuevo de pruebas.");
            // Both selected tabs carry the same reservation ID, so one identity appears in both
            // sets. The third tab is malformed XML under an unrelated name, so Errors stays empty
            // only if that tab is never parsed.
            var both=Workbook(dataDir,"two-sheets",new Tab("Modified Yesterday","SHARED","cancelled"),new Tab("Next 60 Days","SHARED"),new Tab("Ignore","IGNORED","malformed"));
            var batch=XlsxImporter.ReadReport(both,Reference);Check(batch.Errors.Count==0&&batch.Next60.Rows.Count==1&&batch.ModifiedPresent&&batch.Modified.Rows.Count==1,"dos hojas seleccionadas por nombre sin leer pestañas ajenas");
            // The expected hash is a separate SHA-256 over the whole file's bytes, and it must
            // match the batch and both sheet batches.
            Check(batch.FileHash==FileHash(both)&&batch.Next60.FileHash==batch.FileHash&&batch.Modified.FileHash==batch.FileHash,"hash común corresponde al contenido completo leído");
            // The cancelled kind sets the create date to ten days before the reference date. The
            // trailing space in the "Cancel Date " header must survive as the Raw key.
            Check(batch.Modified.Rows[0].ModifiedDate==Reference&&batch.Modified.Rows[0].CancelDate==Reference&&batch.Modified.Rows[0].CreatedDate==Reference.AddDays(-10)&&batch.Modified.Rows[0].Raw.ContainsKey("Cancel Date "),"fechas auxiliares tipadas y encabezados originales preservados");
            // The encoded row must not contain a ModifiedDate property, so the older payload shape
            // is kept.
            Check(CoreCodec.Encode(batch.Modified.Rows[0]).IndexOf("\"ModifiedDate\"",StringComparison.Ordinal)<0,"payload histórico F01 conserva contrato sin fechas auxiliares");
            // With a null reference the ReportDate stays null, even though the file name and row
            // dates could supply one.
            var noReference=XlsxImporter.ReadReport(both,null);Check(noReference.ReportDate==null,"no infiere fecha de referencia del nombre, reloj ni fecha de actividad");
            // The absent workbook has no Modified tab at all. The empty workbook's Modified tab
            // has only its header row, because kind "empty" skips row 2.
            var absent=XlsxImporter.ReadReport(Workbook(dataDir,"absent",new Tab("Next 60 Days","ABSENT")),Reference);
            var empty=XlsxImporter.ReadReport(Workbook(dataDir,"empty",new Tab("Next 60 Days","EMPTY"),new Tab("Modified Yesterday","NONE","empty")),Reference);
            Check(!absent.ModifiedPresent&&absent.Modified==null&&absent.Warnings.Any(w=>w.Contains("no incluida")),"Modified ausente se informa y no usa datos anteriores");
            Check(empty.ModifiedPresent&&empty.Modified!=null&&empty.Modified.Rows.Count==0&&empty.Errors.Count==0,"Modified presente vacía con encabezados válidos es actividad vacía");
            var invalids=new List<ReportBatch>();
            // Each kind corrupts only the Modified tab while Next 60 Days stays valid, so any
            // error must come from Modified. ModifiedPresent must still be true.
            foreach(var kind in new[]{"bad-header","bad-row","bad-date","malformed"}) {
                var inv=XlsxImporter.ReadReport(Workbook(dataDir,"invalid-"+kind,new Tab("Next 60 Days","VALID"),new Tab("Modified Yesterday","INVALID",kind)),Reference);
                invalids.Add(inv);Check(inv.Errors.Count>0&&inv.ModifiedPresent,"contenido inválido de Modified bloquea todo: "+kind);
            }
            // The third tab name differs from "Modified Yesterday" only by case and surrounding
            // spaces, and two such matches must produce an error.
            var ambiguous=XlsxImporter.ReadReport(Workbook(dataDir,"ambiguous",new Tab("Next 60 Days","A"),new Tab("Modified Yesterday","B"),new Tab(" modified yesterday ","C")),Reference);
            invalids.Add(ambiguous);Check(ambiguous.Errors.Count>0,"nombres equivalentes de Modified ambiguos bloquean");
            using(var store=new Store(db)){
                // noReference has no ReportDate, so its preview must not be committable.
                Check(!store.PreviewReport(noReference).CanCommit,"preview exige selección expresa de referencia");
                var pv=store.PreviewReport(batch);Check(pv.CanCommit&&pv.Next60Count==1&&pv.ModifiedCount==1&&pv.CumulativeApplied&&pv.ActivityDate==Reference,"preview con conjuntos separados y actividad explícita");
                var saved=store.CommitReport(batch);Check(saved.CanCommit&&saved.ReportId>0&&saved.CumulativeApplied,"confirmación atómica guarda el reporte y aplica Next60 válido");
                // Each observation kind holds exactly one row for the shared ID; Single throws if
                // there are zero or several.
                var dualNext=store.GetReportReservations(saved.ReportId,"Next60Days").Single();var dualModified=store.GetReportReservations(saved.ReportId,"ModifiedYesterday").Single();
                // ContractName comes from the tab name in Sheet, so the two observations differ.
                // Only the cancelled Modified row has a cancel date.
                Check(dualNext.Id==dualModified.Id&&dualNext.ContractName!=dualModified.ContractName&&dualModified.CancelDate==Reference&&dualNext.CancelDate==null,"identidad compartida preserva ambas observaciones distintas sin propagación");
                // The cumulative reservation still matches the Next60 row, with Status "Sold", not
                // the cancelled Modified row.
                Check(store.GetReservations().Single().ContractName==dualNext.ContractName&&store.GetReservations().Single().Raw["Status"]=="Sold","Modified cancelada no sustituye base acumulada");
                // The imports count is taken before the replay, so the replay must leave it
                // unchanged.
                int imports=store.GetImports().Count;var replay=store.CommitReport(batch);
                Check(replay.AlreadyImported&&replay.ReportId==saved.ReportId&&store.GetReports().Count==1&&store.GetImports().Count==imports,"reimportación exacta idempotente también en metadatos e imports");
                // Same file hash but a changed TotalPrice: the commit must be refused instead of
                // being treated as an exact reimport.
                var copyMetadata=XlsxImporter.ReadReport(both,Reference);copyMetadata.Modified.Rows[0].TotalPrice++;Check(!store.CommitReport(copyMetadata).CanCommit,"mismo hash con observaciones distintas no se acepta como reimportación exacta");
                // A byte-identical copy under a new name has the same hash and must return the
                // existing report ID.
                var sameRenamed=Path.Combine(dataDir,"renamed.xlsx");File.Copy(both,sameRenamed);var replayRenamed=store.CommitReport(XlsxImporter.ReadReport(sameRenamed,Reference));Check(replayRenamed.AlreadyImported&&replayRenamed.ReportId==saved.ReportId,"contenido idéntico renombrado devuelve reporte existente sin alterar procedencia original");
                var nullRaw=Synthetic(Reference,"null-raw",Row("NULL-RAW"));nullRaw.Next60.Rows[0].Raw=null;Check(!store.CommitReport(nullRaw).CanCommit,"campos originales ausentes bloquean antes de serializar");
                // The invalid batches are committed again here. Counts staying at one report and
                // one reservation show that none of them wrote anything.
                Check(invalids.All(r=>!store.CommitReport(r).CanCommit)&&store.GetReports().Count==1&&store.GetReservations().Count==1,"cualquier hoja inválida bloquea sin inserciones parciales");
                var empty2=store.CommitReport(empty,saved.ReportId);var absent2=store.CommitReport(absent,empty2.ReportId);
                Check(empty2.CanCommit&&absent2.CanCommit&&store.GetReportReservations(empty2.ReportId,"ModifiedYesterday").Count==0&&store.GetReportReservations(absent2.ReportId,"ModifiedYesterday").Count==0,"vacía y ausente se guardan sin recuperar actividad de otro lote");
                // Same ID with a different brand and a reference one day before the committed one.
                // This batch is expected to be kept only as a document.
                var documentaryRow=Row("SHARED");documentaryRow.Brand="Hertz";var documentary=Synthetic(Reference.AddDays(-1),"documentary",documentaryRow);
                // The overall preview can commit while the Next60 sub-preview cannot, and a
                // warning must contain both "documental" and "NO".
                var documentaryPreview=store.PreviewReport(documentary);Check(documentaryPreview.CanCommit&&!documentaryPreview.CumulativeApplied&&!documentaryPreview.Next60Preview.CanCommit&&documentaryPreview.Warnings.Any(w=>w.Contains("documental")&&w.Contains("NO")),"conflictos cronológicos/identidad permiten sólo conservación documental con aviso inequívoco");
                // The report's own observation keeps the new brand, while the cumulative row keeps
                // the brand from the first commit.
                var documentarySaved=store.CommitReport(documentary);Check(documentarySaved.CanCommit&&!documentarySaved.CumulativeApplied&&store.GetReportReservations(documentarySaved.ReportId,"Next60Days").Single().Brand=="Hertz"&&store.GetReservations().Single(r=>r.Id=="SHARED").Brand=="Alamo","reporte documental no altera consulta acumulada");
                // Days set to zero must still block the commit, even for a batch that would only
                // be kept as a document.
                var invalidDocument=Synthetic(Reference.AddDays(-2),"invalid-document",Row("INVALID"));invalidDocument.Next60.Rows[0].Days=0;Check(!store.CommitReport(invalidDocument).CanCommit,"conservación documental no elude validaciones de contenido");
                // Snapshot of the report list and the reservation count, compared after the forced
                // failure and the restores.
                var reportSnapshot=CoreCodec.Serializer().Serialize(store.GetReports());var reservationCount=store.GetReservations().Count;
                // A trigger opened on a separate connection aborts inserts of ModifiedYesterday
                // observations, so the commit fails partway through.
                using(var fail=new NativeDatabase(db,false))fail.Exec("CREATE TRIGGER fail_report BEFORE INSERT ON report_observations WHEN NEW.kind='ModifiedYesterday' BEGIN SELECT RAISE(ABORT,'synthetic failure'); END");
                // The reference is one day after the committed one, so this batch is newer and
                // would otherwise update the cumulative data.
                var rollbackPath=Workbook(dataDir,"rollback",new Tab("Next 60 Days","ROLLBACK"),new Tab("Modified Yesterday","ROLLBACK"));var rollback=XlsxImporter.ReadReport(rollbackPath,Reference.AddDays(1));
                // Only IOException counts as rejection. Any other exception propagates and ends
                // Run.
                bool rejected=false;try{store.CommitReport(rollback);}catch(IOException){rejected=true;}
                // The trigger is dropped so the same batch can commit successfully in the
                // backup/restore step below.
                using(var fix=new NativeDatabase(db,false))fix.Exec("DROP TRIGGER fail_report");
                Check(rejected&&CoreCodec.Serializer().Serialize(store.GetReports())==reportSnapshot&&store.GetReservations().Count==reservationCount,"fallo en segunda hoja revierte reporte, observaciones y acumulación juntos");
                // The backup is taken while the preference is "conservar" and the report set
                // matches the snapshot. The preference is then changed and the rollback batch
                // committed, so Restore has both to undo.
                store.SetPreference("f04.preference","conservar");var backup=Path.Combine(dataDir,"backup.sqlite");store.Backup(backup);
                store.SetPreference("f04.preference","cambiada");store.CommitReport(rollback);store.Restore(backup);
                Check(store.GetPreference("f04.preference")=="conservar"&&CoreCodec.Serializer().Serialize(store.GetReports())==reportSnapshot,"backup/restore v4 recupera reportes y preferencias exactos");
                // A copy of the backup whose observation payloads are all replaced with '{}' must
                // be rejected.
                var corrupt=Path.Combine(dataDir,"corrupt.sqlite");File.Copy(backup,corrupt);using(var nb=new NativeDatabase(corrupt,false))nb.Exec("UPDATE report_observations SET payload='{}'");
                Reject(()=>store.Restore(corrupt),"restore rechaza snapshots corruptos");
                Check(CoreCodec.Serializer().Serialize(store.GetReports())==reportSnapshot,"restore rechazado conserva la base activa");
                // Each statement is applied to its own fresh copy of the backup. The counter
                // numbers both the file names and the messages from 1 to 5.
                int metadataAttack=0;foreach(var sql in new[]{"UPDATE reports SET next60_count=next60_count+1","UPDATE reports SET activity_date='2026-09-29' WHERE modified_present=1 AND modified_count>0","UPDATE report_observations SET source_row=source_row+50","CREATE INDEX foreign_report_index ON reports(file_hash)","CREATE TRIGGER foreign_report_trigger BEFORE INSERT ON reports BEGIN SELECT 1; END"}) {
                    string changed=Path.Combine(dataDir,"corrupt-"+(++metadataAttack)+".sqlite");File.Copy(backup,changed);using(var nb=new NativeDatabase(changed,false))nb.Exec(sql);
                    Reject(()=>store.Restore(changed),"restore rechaza metadatos u objetos SQL incoherentes: "+metadataAttack);
                }
                // Rebuilds report_observations from Store.SchemaSql without the source_row CHECK.
                // The names and columns are unchanged, so only the DDL text differs.
                var weak=Path.Combine(dataDir,"weak-reports.sqlite");File.Copy(backup,weak);using(var weakDb=new NativeDatabase(weak,false)){weakDb.Exec("DROP TABLE report_observations");weakDb.Exec(Store.SchemaSql["report_observations"].Replace("source_row INTEGER NOT NULL CHECK(source_row>0)","source_row INTEGER NOT NULL"));}
                Reject(()=>store.Restore(weak),"restore rechaza DDL debilitado aun con iguales nombres y columnas");
                // ReportDate must be non-increasing across GetReports, and reports sharing the
                // reference date must have descending IDs.
                Check(store.GetReports().Select(r=>r.ReportDate).SequenceEqual(store.GetReports().Select(r=>r.ReportDate).OrderByDescending(d=>d))&&store.GetReports().Where(r=>r.ReportDate==Reference).Select(r=>r.Id).SequenceEqual(store.GetReports().Where(r=>r.ReportDate==Reference).Select(r=>r.Id).OrderByDescending(id=>id)),"selector ordena referencia y luego ID descendentes");
            }
            // Four reports remain: the first commit, the empty one, the absent one and the
            // documentary one; the rollback commit was undone by Restore. The documentary report
            // has the earliest reference date, so it comes last.
            using(var reopened=new Store(db))Check(reopened.GetReports().Count==4&&reopened.GetReportReservations(reopened.GetReports().Last().Id,"Next60Days").Single().Brand=="Hertz","reapertura conserva pertenencias y datos documentales");
            var same=Path.Combine(dataDir,"concurrent.sqlite");var concurrentBatch=Synthetic(Reference,"concurrent",Row("CONCURRENT"));
            // Two Store instances on one file commit the same batch in parallel. Both must succeed
            // with one report ID, one report and one import.
            using(var s1=new Store(same))using(var s2=new Store(same)){ReportImportPreview left=null,right=null;System.Threading.Tasks.Task.WaitAll(System.Threading.Tasks.Task.Run(()=>left=s1.CommitReport(concurrentBatch)),System.Threading.Tasks.Task.Run(()=>right=s2.CommitReport(concurrentBatch)));Check(left.CanCommit&&right.CanCommit&&left.ReportId==right.ReportId&&s1.GetReports().Count==1&&s1.GetImports().Count==1,"dos conexiones confirman el mismo reporte sin duplicación");}
            foreach(var version in new[]{1,2}) {
                // The hash and full table dump are taken before any Store opens the legacy file,
                // because opening it upgrades it in place.
                var legacyPath=Path.Combine(dataDir,"legacy-v"+version+".sqlite");MakeLegacy(legacyPath,version,catalogPath);string legacyHash=FileHash(legacyPath);string legacyData=DatabaseData(legacyPath);
                string legacyPayload;using(var original=new NativeDatabase(legacyPath,true))legacyPayload=original.Scalar("SELECT payload FROM reservations");
                // restorePath is copied before the Store opens legacyPath, so it keeps the
                // untouched old schema. Only version 2 has a floor draft.
                var restorePath=Path.Combine(dataDir,"restore-v"+version+".sqlite");File.Copy(legacyPath,restorePath);using(var legacy=new Store(legacyPath))Check(legacy.GetReports().Count==0&&legacy.GetReservations().Count==1&&legacy.GetPreference("f04.legacy")=="preservada"&&(version==1||legacy.GetFloorDrafts("US").Count==1),"migración v"+version+" conserva datos y no inventa pertenencias");
                // After opening, user_version must be 5 and the reservation payload must be
                // byte-for-byte unchanged.
                using(var upgraded=new NativeDatabase(legacyPath,true)){Store.ValidateDatabase(upgraded);Check(upgraded.Scalar("PRAGMA user_version")=="5"&&upgraded.Scalar("SELECT payload FROM reservations")==legacyPayload,"upgrade v"+version+" a v5 conserva payload F01 exacto");}
                // Snapshots from the version 1 pass stay in the folder during the version 2 pass,
                // so a match needs both the same user_version and an identical data dump.
                var snapshots=Directory.GetFiles(Path.Combine(dataDir,"backups"),"antes-calendario-v5-*.sqlite");bool legacySnapshot=false;
                foreach(var snapshot in snapshots){using(var legacySnap=new NativeDatabase(snapshot,true))if(legacySnap.Scalar("PRAGMA user_version")==version.ToString()&&DatabaseData(snapshot)==legacyData){Store.ValidateDatabase(legacySnap);legacySnapshot=true;}}
                Check(legacySnapshot,"snapshot físico v"+version+" validado antes de DDL conserva todos los registros exactos");
                // Restores the untouched old copy into the main database, which must come out
                // upgraded without any reports.
                using(var current=new Store(db)){current.Restore(restorePath);Check(current.GetReports().Count==0&&current.GetPreference("f04.legacy")=="preservada","restore v"+version+" migra a v5 sin inventar reportes");}
                // The restore source file must be unchanged after Restore reads it.
                Check(FileHash(restorePath)==legacyHash,"restore no cambia fuente histórica v"+version);
            }
            // processBits is 32 or 64, taken from the pointer size.
            return new Dictionary<string,object>{{"passed",true},{"checks",checks.ToArray()},{"count",checks.Count},{"processBits",IntPtr.Size*8},{"sqliteVersion",NativeSqlite.Version},{"sqliteModule",NativeSqlite.ModulePath}};
        }
        /// <summary>
        /// Throws on the first false condition, so checks holds only messages of passed assertions.
        /// </summary>
        static void Check(bool condition,string message){if(!condition)throw new InvalidOperationException("Prueba F04 falló: "+message);checks.Add(message);}
        /// <summary>
        /// Only InvalidDataException counts as rejection. No exception fails the check, and any
        /// other exception type propagates.
        /// </summary>
        static void Reject(Action action,string message){bool rejected=false;try{action();}catch(InvalidDataException){rejected=true;}Check(rejected,message);}
        /// <summary>
        /// The column letter is 65 plus the index, so "A" for 0. This works only up to 26 columns,
        /// and the 18 headers use A through R. Cells are inline strings, so the workbook needs no
        /// shared string table.
        /// </summary>
        static XElement Cell(int column,int row,string text){return new XElement(Main+"c",new XAttribute("r",((char)(65+column)).ToString()+row),new XAttribute("t","inlineStr"),new XElement(Main+"is",new XElement(Main+"t",text)));}
        /// <summary>
        /// Builds a header row 1 and, unless the kind is "empty", one data row 2. Other kinds alter
        /// a single header or value.
        /// </summary>
        static XDocument Sheet(Tab tab) {
            var headers=new[]{"Reservation#","Days Reserved","Seat Price","Total Price","Currency Cd","Exchange Rate","Brand Desc","Res Proj CO TS","Res Proj CI TS","Prod Code","Prod Desc","Vehicle Class","Contract ID","Contract Name","Res Create Date","Mod Date","Cancel Date ","Status"};
            var values=new[]{tab.Id,"2","100.25","120.50","USD","1","Alamo","2027-01-15","2027-01-17","PF1PY","PF 1 DAY INCL","ECAR","SYNTHETIC",tab.Name,"2026-09-30","2026-09-30","","Sold"};
            // Index 4 is the currency header, value 1 is days, and value 15 is the Mod Date.
            if(tab.Kind=="bad-header") headers[4]="Invalid Currency";if(tab.Kind=="bad-row") values[1]="invalid";if(tab.Kind=="bad-date") values[15]="not a date";
            if(tab.Kind=="cancelled") {values[14]="2026-09-20";values[16]="2026-09-30";values[17]="Cancelled";}
            var data=new XElement(Main+"sheetData",new XElement(Main+"row",new XAttribute("r",1),headers.Select((v,i)=>Cell(i,1,v))));
            if(tab.Kind!="empty") data.Add(new XElement(Main+"row",new XAttribute("r",2),values.Select((v,i)=>Cell(i,2,v))));
            return new XDocument(new XElement(Main+"worksheet",data));
        }
        /// <summary>
        /// Writes one XML document as a new zip entry; the using block closes the entry stream
        /// before the next entry is created.
        /// </summary>
        static void Part(ZipArchive zip,string path,XDocument document) {using(var stream=zip.CreateEntry(path).Open())document.Save(stream);}
        /// <summary>
        /// Kind defaults to "valid". Any kind not tested in Sheet or Workbook produces a normal
        /// sheet.
        /// </summary>
        sealed class Tab {internal string Name,Id,Kind;internal Tab(string name,string id,string kind="valid"){Name=name;Id=id;Kind=kind;}}
        /// <summary>
        /// Writes a minimal workbook: workbook.xml listing the tabs in order, its rels file, and
        /// one worksheet entry per tab. CreateNew makes each name usable only once per directory.
        /// </summary>
        static string Workbook(string directory,string name,params Tab[] tabs) {
            var path=Path.Combine(directory,name+".xlsx");
            using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write))using(var zip=new ZipArchive(output,ZipArchiveMode.Create)) {
                var sheets=new XElement(Main+"sheets");var rels=new XElement(PackageRel+"Relationships");
                // Tab i gets relationship rId(i+1) and part worksheets/tab(i+1).xml, relative to
                // xl/. The sheet element and the relationship must carry the same ID.
                for(int i=0;i<tabs.Length;i++) {var id="rId"+(i+1);var target="worksheets/tab"+(i+1)+".xml";sheets.Add(new XElement(Main+"sheet",new XAttribute("name",tabs[i].Name),new XAttribute(Rel+"id",id)));rels.Add(new XElement(PackageRel+"Relationship",new XAttribute("Id",id),new XAttribute("Target",target)));
                    // The malformed kind writes unterminated XML instead of a sheet.
                    if(tabs[i].Kind=="malformed") using(var part=new StreamWriter(zip.CreateEntry("xl/"+target).Open()))part.Write("<invalid");else Part(zip,"xl/"+target,Sheet(tabs[i]));}
                Part(zip,"xl/workbook.xml",new XDocument(new XElement(Main+"workbook",sheets)));Part(zip,"xl/_rels/workbook.xml.rels",new XDocument(rels));
            }return path;
        }
        /// <summary>
        /// Builds a batch in memory with no file behind it. The hash comes from the name, so each
        /// distinct name gives a distinct report identity. No Modified set is attached.
        /// </summary>
        static ReportBatch Synthetic(DateTime date,string name,params Reservation[] next) {
            var batch=new ReportBatch{FileName=name+".xlsx",FileHash=CoreCodec.Hash(name),Next60=new ImportBatch{Sheet="Next 60 Days",Rows=next.ToList()}};
            // The Next60 sheet shares the batch file name and hash, matching what ReadReport
            // produces for real files.
            batch.SetReferenceDate(date);batch.Next60.FileName=batch.FileName;batch.Next60.FileHash=batch.FileHash;return batch;
        }
        /// <summary>
        /// One valid row, with pickup one day and return three days after the reference date, so
        /// Days 2 matches the gap.
        /// </summary>
        static Reservation Row(string id) {return new Reservation{Id=id,Brand="Alamo",ProductCode="PF1PY",Currency="USD",Days=2,SeatPrice=100,TotalPrice=120,Pickup=Reference.AddDays(1),ReturnDate=Reference.AddDays(3),SourceRow=2,Raw=new Dictionary<string,string>{{"fixture","synthetic"}}};}
        static string FileHash(string path) {using(var f=File.OpenRead(path))using(var h=SHA256.Create())return CoreCodec.Hex(h.ComputeHash(f));}
        /// <summary>
        /// Dumps every table in name order, rows in rowid order, and serializes the whole dump, so
        /// two files compare equal only if all stored data matches.
        /// </summary>
        static string DatabaseData(string path) {
            var result=new SortedDictionary<string,object>(StringComparer.Ordinal);
            using(var db=new NativeDatabase(path,true)){
                foreach(var table in db.Query("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name").Select(r=>r["name"]))result.Add(table,db.Query("SELECT * FROM "+table+" ORDER BY rowid"));
            }
            return CoreCodec.Serializer().Serialize(result);
        }
        /// <summary>
        /// Creates a current-schema store with one committed reservation and a preference, plus a
        /// floor draft for version 2. It then strips the newer tables and stamps the old
        /// user_version.
        /// </summary>
        static void MakeLegacy(string path,int version,string catalogPath) {
            using(var store=new Store(path)){var row=Row("OLD");Check(store.Commit(Synthetic(Reference,"legacy",row).Next60).CanCommit,"fixture histórica confirmada");store.SetPreference("f04.legacy","preservada");
                if(version==2)store.SaveFloorDraft(new FloorBook(new Catalog(catalogPath)).NewDraft("US"));}
            using(var db=new NativeDatabase(path,false)) {
                db.Exec("DROP TABLE calendar_events");db.Exec("DROP TABLE report_current");db.Exec("DROP TABLE report_observations");db.Exec("DROP TABLE reports");
                // Version 1 also drops the floor tables, which come later than version 1.
                if(version==1){db.Exec("DROP TABLE floor_activations");db.Exec("DROP TABLE floor_versions");db.Exec("DROP TABLE floor_drafts");}
                // The downgraded file must pass validation, so the legacy fixture is well formed
                // before the migration is tested.
                db.Exec("PRAGMA user_version="+version);Store.ValidateDatabase(db);
            }
        }
    }
}
