/*
 * Runs an end-to-end acceptance test of one spreadsheet report against a new SQLite store. It
 * hashes the source file, reads both sheets and compares counts, sums and column widths with fixed
 * expected values. It then commits the batch, re-imports it, reopens the database, and does a
 * backup and restore, checking stored rows against the parsed rows each time. Each check throws
 * with its title on failure or adds the title to the list that is returned. The backup must be
 * written inside the first store's block because the restore step reads that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;

namespace ReservasLocal {
public static class ManifestAcceptance {
 public static Dictionary<string,object> Run(string source,string outputDirectory){
  Directory.CreateDirectory(outputDirectory);
  string database=Path.Combine(outputDirectory,"manifest.sqlite");
  // An existing database would add earlier reports, so checks like a single stored report and 147
  // accumulated reservations could not hold.
  if(File.Exists(database)) throw new IOException("La aceptación del manifiesto exige una base aislada nueva.");
  string sourceHash=Hash(source);
  var checks=new List<string>();
  // Any file whose SHA-256 differs from this fixed digest fails here, before parsing starts.
  Check(checks,sourceHash=="0749c162a975fae3bdab14ef4abca2d0517b212c2b523264d2247408c642e6db","Evidencia original coincide con hash previamente verificado");

  var batch=XlsxImporter.ReadReport(source,null);
  Check(checks,batch.Errors.Count==0 && batch.Next60.Errors.Count==0 && batch.Modified!=null && batch.Modified.Errors.Count==0,"Ambas hojas del manifiesto se leen sin errores");
  Check(checks,batch.Next60.Rows.Count==147 && batch.Modified.Rows.Count==12,"Conteos independientes conciliados: 147 y 12");
  // Null prices count as 0m. Decimal equality is exact, so any drift in parsing or summation fails
  // the check.
  Check(checks,batch.Next60.Rows.Sum(r=>r.SeatPrice??0m)==64865.96000000000001m && batch.Next60.Rows.Sum(r=>r.TotalPrice??0m)==70228.16000000000002m && batch.Next60.Rows.Sum(r=>r.Days)==1307,"Totales Next 60 Days conciliados exactamente con XML/Decimal independiente");
  Check(checks,batch.Modified.Rows.Sum(r=>r.SeatPrice??0m)==5126.09000000000008m && batch.Modified.Rows.Sum(r=>r.TotalPrice??0m)==5573.54000000000003m && batch.Modified.Rows.Sum(r=>r.Days)==96,"Totales Modified Yesterday conciliados exactamente con XML/Decimal independiente");
  // Intersect removes duplicates, so this counts distinct ids present in both sheets.
  Check(checks,batch.Next60.Rows.Select(r=>r.Id).Intersect(batch.Modified.Rows.Select(r=>r.Id)).Count()==7,"Siete números presentes en ambas hojas conservan pertenencia");
  Check(checks,batch.Modified.Rows.Count(r=>r.CancelDate!=null)==2 && batch.Modified.Rows.All(r=>r.ModifiedDate==new DateTime(2026,9,30)),"Dos cancelaciones y fecha de actividad fuente tipadas");
  Check(checks,batch.Modified.Rows.Count(r=>r.Pickup>=new DateTime(2026,12,1))==3,"Tres retiros posteriores a los próximos 60 días no se pierden");
  Check(checks,batch.Next60.Rows.All(r=>r.Raw.Count==46) && batch.Modified.Rows.All(r=>r.Raw.Count==46),"Las 46 columnas de cada hoja se conservan");

  // The date is set before the first commit, so the committed batch and the repeated commit both
  // carry it.
  batch.SetReferenceDate(new DateTime(2026,9,30));
  long reportId;
  using(var store=new Store(database)){
   var first=store.CommitReport(batch); reportId=first.ReportId;
   Check(checks,first.CanCommit && reportId>0,"Confirmación conjunta sobre SQLite real aislado");
   Check(checks,store.GetReservations().Count==147,"Sólo Next 60 Days alimenta la consulta acumulada");
   CheckRows(checks,batch.Next60.Rows,store.GetReportReservations(reportId,"Next60Days"),"Next 60 Days");
   CheckRows(checks,batch.Modified.Rows,store.GetReportReservations(reportId,"ModifiedYesterday"),"Modified Yesterday");
   // Committing the same batch again must report AlreadyImported with the first report id and must
   // not add a report.
   var repeated=store.CommitReport(batch);
   Check(checks,repeated.CanCommit && repeated.AlreadyImported && repeated.ReportId==reportId && store.GetReports().Count==1,"Reimportación exacta conserva un único reporte");
   store.Backup(Path.Combine(outputDirectory,"manifest-backup.sqlite"));
  }
  // A new Store on the same file, after the first was disposed, shows the rows persisted and were
  // not only held in memory.
  using(var restarted=new Store(database)) CheckRows(checks,batch.Modified.Rows,restarted.GetReportReservations(reportId,"ModifiedYesterday"),"Modified Yesterday tras reinicio");
  // The store opens a separate file, and Restore fills it from the backup, so the earlier reportId
  // must still find every row.
  using(var restored=new Store(Path.Combine(outputDirectory,"restored.sqlite"))){
   restored.Restore(Path.Combine(outputDirectory,"manifest-backup.sqlite"));
   CheckRows(checks,batch.Next60.Rows,restored.GetReportReservations(reportId,"Next60Days"),"Next 60 Days restaurado");
   CheckRows(checks,batch.Modified.Rows,restored.GetReportReservations(reportId,"ModifiedYesterday"),"Modified Yesterday restaurado");
  }
  // Hashing again confirms that the whole run left the source file unchanged.
  Check(checks,Hash(source)==sourceHash,"Excel original intacto al terminar");
  // Passed is always true here because any failed check has already thrown.
  return new Dictionary<string,object>{["passed"]=true,["checks"]=checks,["next60Count"]=147,["modifiedCount"]=12,["sourceSha256"]=sourceHash};
 }
 static void CheckRows(List<string> checks,List<Reservation> source,List<Reservation> stored,string title){
  // Counts must match, and every source row needs a stored row with the same Id, the same
  // CoreCodec encoding and the same three dates.
  Check(checks,source.Count==stored.Count && source.All(a=>stored.Any(b=>a.Id==b.Id && CoreCodec.Encode(a)==CoreCodec.Encode(b) && a.CreatedDate==b.CreatedDate && a.ModifiedDate==b.ModifiedDate && a.CancelDate==b.CancelDate)),"Valores, fechas y procedencia íntegros: "+title);
 }
 /// <summary>
 /// FileShare.ReadWrite lets the file open even while another process has it open for writing. The
 /// digest is returned as hex.
 /// </summary>
 static string Hash(string path){using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){using(var sha=SHA256.Create())return CoreCodec.Hex(sha.ComputeHash(input));}}
 /// <summary>
 /// The first failing check throws, so the list holds only titles that passed, in the order they
 /// ran.
 /// </summary>
 static void Check(List<string> checks,bool ok,string title){ if(!ok)throw new InvalidOperationException(title); checks.Add(title); }
}}
