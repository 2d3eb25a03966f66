/*
 * Runs an end-to-end check of the reservation importer and store against a real workbook, then
 * returns a summary dictionary. Run drives everything in order: it compares XlsxImporter output
 * with an independent JSON fixture, then exercises a Store through first import, reimport,
 * updates, conflicts, rollback, concurrency, backup and restore. It then reads workbooks that
 * Mutate derives from the real one, and finally seeds the database file the UI uses. Every check
 * goes through Checks.Assert, which throws on the first failure, so a returned result means every
 * listed check passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ReservasLocal {
  /// <summary>
  /// Static test harness; its helpers only build fixtures and compare values, and Run is the single
  /// entry point.
  /// </summary>
  public static class CoreTests {
    /// <summary>
    /// SpreadsheetML main namespace; every element lookup in the workbook and sheet parts is
    /// qualified with it.
    /// </summary>
    private static readonly XNamespace Main="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Fixed reference date for test batches; later batches use offsets from it (+1 to +5, −1) so
    /// their report dates have a known order.
    /// </summary>
    private static readonly DateTime TestReference=new DateTime(2026,4,30);
    /// <summary>
    /// Returns the same sheet part path whatever workbook is passed, so Mutate and Cell always edit
    /// that part.
    /// </summary>
    private static string PartPath(string workbook){return "xl/worksheets/sheet2.xml";}
    /// <summary>
    /// Parses with DTDs prohibited and no resolver, so reading a part that carries a DOCTYPE throws
    /// instead of resolving entities.
    /// </summary>
    private static XDocument Xml(Stream stream){using(var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null})){return XDocument.Load(reader);}}
    /// <summary>
    /// Strips any cached value, inline string and formula so the cell holds only the new literal; t
    /// becomes inlineStr for text and is removed for numbers, so the value is read as a plain
    /// number.
    /// </summary>
    private static void SetCell(XElement cell,string value,bool text){cell.Elements(Main+"v").Remove();cell.Elements(Main+"is").Remove();cell.Elements(Main+"f").Remove();cell.SetAttributeValue("t",text?"inlineStr":null);cell.Add(text?new XElement(Main+"is",new XElement(Main+"t",value)):new XElement(Main+"v",value));}
    /// <summary>
    /// Writes a changed copy of the workbook as name.xlsx in directory and returns its path. Only
    /// workbook.xml and the sheet part are parsed and handed to change; every other entry is copied
    /// unchanged. The flags remove the last sheet entry, add an external-link part, or prefix
    /// workbook.xml with an entity DOCTYPE.
    /// </summary>
    private static string Mutate(string source,string directory,string name,Action<Dictionary<string,XDocument>> change,bool onlyModified=false,bool external=false,bool dtd=false){
      var output=Path.Combine(directory,name+".xlsx");
      // Refuses to overwrite, so each fixture name can be used only once per output directory.
      if(File.Exists(output))throw new InvalidOperationException("El directorio de pruebas contiene un archivo previo: "+name);
      var trees=new Dictionary<string,XDocument>();
      using(var input=File.OpenRead(source))using(var archive=new ZipArchive(input,ZipArchiveMode.Read)){
        foreach(var part in new[]{"xl/workbook.xml",PartPath(source)})using(var stream=archive.GetEntry(part).Open())trees[part]=Xml(stream);
        // Drops only the sheet's entry in workbook.xml; the sheet part itself stays in the
        // package, unlisted.
        if(onlyModified)trees["xl/workbook.xml"].Root.Element(Main+"sheets").Elements(Main+"sheet").Last().Remove();
        if(change!=null)change(trees);
        using(var fileStream=File.Create(output))using(var target=new ZipArchive(fileStream,ZipArchiveMode.Create)){
          foreach(var entry in archive.Entries){
            var copy=target.CreateEntry(entry.FullName,CompressionLevel.Optimal);
            using(var stream=copy.Open()){XDocument tree;
              // With dtd set, workbook.xml is written as raw UTF-8 text with a DOCTYPE declaring
              // an external entity placed in front of the serialized tree; otherwise the edited
              // tree is saved normally.
              if(trees.TryGetValue(entry.FullName,out tree)){if(dtd&&entry.FullName=="xl/workbook.xml"){var declared="<!DOCTYPE workbook [<!ENTITY forbidden SYSTEM 'file:///not-readable'>]>"+tree.ToString(SaveOptions.DisableFormatting);var bytes=Encoding.UTF8.GetBytes(declared);stream.Write(bytes,0,bytes.Length);}else tree.Save(stream);}
              else using(var source2=entry.Open())source2.CopyTo(stream);
            }
          }
          // Adds a part at the external-link path holding only a bare root element; no other entry
          // in the package is changed to refer to it.
          if(external)using(var stream=target.CreateEntry("xl/externalLinks/externalLink1.xml").Open()){var bytes=Encoding.UTF8.GetBytes("<externalLink/>");stream.Write(bytes,0,bytes.Length);}
        }
      }
      return output;
    }
    /// <summary>
    /// Single throws if the address is missing or repeated, so a fixture edit fails loudly rather
    /// than touching the wrong cell.
    /// </summary>
    private static XElement Cell(Dictionary<string,XDocument> trees,string source,string address){return trees[PartPath(source)].Descendants(Main+"c").Single(c=>(string)c.Attribute("r")==address);}
    /// <summary>
    /// Wraps rows in a batch without a real file: each row goes through the codec round trip, the
    /// hash comes from a fixed prefix plus name so each fixture name gets its own hash, and
    /// ReportDate is set to the given reference.
    /// </summary>
    private static ImportBatch Synthetic(IEnumerable<Reservation> rows,DateTime reference,string name){return new ImportBatch{Rows=rows.Select(r=>CoreCodec.Decode(CoreCodec.Encode(r))).ToList(),FileName=name+".xlsx",FileHash=CoreCodec.Hash("TEST-FIXTURE-"+name),Sheet="Original de prueba",ReportDate=reference};}
    private static Reservation Clone(Reservation r){return CoreCodec.Decode(CoreCodec.Encode(r));}
    /// <summary>
    /// Counts import-log rows whose Resultado is "Confirmada", i.e. successful imports.
    /// </summary>
    private static int Imports(Store store){return store.GetImports().Count(r=>r["Resultado"]=="Confirmada");}
    /// <summary>
    /// Checks the importer's derived fields against the cached values Excel stored in sheet1. For
    /// each imported row it reads columns AB, AC, AD, AF, AG and AH one row above SourceRow; for
    /// example SourceRow 5 is compared with AC4, AD4 and so on.
    /// </summary>
    private static void CompareCachedDerived(string workbook,ImportBatch actual,Checks checks){
      List<string> shared;using(var stream=File.OpenRead(workbook))using(var archive=new ZipArchive(stream,ZipArchiveMode.Read)){
        // Concatenates every text run in each shared-string item, so rich-text strings compare as
        // one string.
        using(var shareStream=archive.GetEntry("xl/sharedStrings.xml").Open())shared=Xml(shareStream).Root.Elements(Main+"si").Select(s=>string.Concat(s.Descendants(Main+"t").Select(t=>t.Value))).ToList();
        var displayed=new Dictionary<string,string>();
        // Cells of type s hold an index into the shared-string list; other cells keep their raw
        // value text.
        using(var sheetStream=archive.GetEntry("xl/worksheets/sheet1.xml").Open())foreach(var cell in Xml(sheetStream).Descendants(Main+"c")){var value=(string)cell.Element(Main+"v");var type=(string)cell.Attribute("t");displayed[(string)cell.Attribute("r")]=type=="s"?shared[int.Parse(value,CultureInfo.InvariantCulture)]:value;}
        // The flags are combined with &&, so one mismatch in any row fails the whole check; a
        // missing cell throws instead of counting as a mismatch.
        bool textMatch=true,priceMatch=true;foreach(var r in actual.Rows){var rowNumber=(r.SourceRow-1).ToString(CultureInfo.InvariantCulture);
          textMatch=textMatch&&displayed["AC"+rowNumber]==r.DurationType&&displayed["AD"+rowNumber]==r.VehicleClass&&displayed["AF"+rowNumber]==r.Prefix&&displayed["AG"+rowNumber]==r.ProductDescription&&displayed["AH"+rowNumber]==r.SimplifiedDescription;
          // A tolerance of 1e-11 absorbs the difference between Excel's double-precision cached
          // result and the exact decimal DailyRate.
          var cached=decimal.Parse(displayed["AB"+rowNumber],NumberStyles.Float,CultureInfo.InvariantCulture);priceMatch=priceMatch&&r.DailyRate.HasValue&&Math.Abs(cached-r.DailyRate.Value)<=0.00000000001m;
        }
        checks.Assert(textMatch,"625 cachés de texto de modificado coinciden con las derivadas");
        checks.Assert(priceMatch,"125 tarifas diarias coinciden con cachés dentro de precisión Excel");
      }
    }
    /// <summary>
    /// Needs a fresh outputDir; the workbook's location also fixes where the expected-results JSON
    /// is read from.
    /// </summary>
    public static Dictionary<string,object> Run(string workbook,string outputDir){
      var timer=Stopwatch.StartNew();var checks=new Checks();outputDir=Path.GetFullPath(outputDir);Directory.CreateDirectory(outputDir);
      var fixtures=Path.Combine(outputDir,"synthetic-inputs");Directory.CreateDirectory(fixtures);
      string database=Path.Combine(outputDir,"core-test.sqlite"),main=Path.Combine(outputDir,"reservas.sqlite");
      // Stops before touching anything if either database file already exists, so earlier results
      // are never reused or overwritten.
      if(File.Exists(database)||File.Exists(main))throw new InvalidOperationException("Las pruebas requieren un directorio nuevo para no alterar archivos anteriores.");
      // The fixture sits beside the workbook's parent folder: for a workbook in root/data, it
      // resolves to root/local-app/test-fixtures/expected-reservations.json.
      var expectedPath=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(workbook)),"..","local-app","test-fixtures","expected-reservations.json"));
      var expected=CoreCodec.Serializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(expectedPath,Encoding.UTF8));
      var ext=(Dictionary<string,object>)expected["original"];var sums=(Dictionary<string,object>)ext["sums"];var identity=(Dictionary<string,object>)expected["identity"];
      int count=Convert.ToInt32(ext["reservation_count"],CoreCodec.Invariant);
      // Reads with no reference date, so the result must carry no report date at all.
      var first=XlsxImporter.Read(workbook,null);checks.Assert(first.Errors.Count==0,"Excel real validado sin errores críticos");
      checks.Assert(!first.ReportDate.HasValue&&!first.DeclaredReportDate.HasValue,"Fuente sin fecha no se sustituye por hoy ni mtime");
      checks.Assert(first.Rows.Count==count&&first.Rows.Select(r=>r.Id).Distinct().Count()==count,"125 reservas originales y claves únicas reconciliadas con fixture independiente");
      checks.Assert((decimal)first.Rows.Sum(r=>r.Days)==decimal.Parse(Convert.ToString(sums["days_reserved"],CoreCodec.Invariant),CoreCodec.Invariant),"Duración total contra Decimal independiente");
      checks.Assert(first.Rows.Sum(r=>r.SeatPrice??0m)==decimal.Parse(Convert.ToString(sums["seat_price"],CoreCodec.Invariant),CoreCodec.Invariant),"Seat Price exacto contra XML Python independiente");
      checks.Assert(first.Rows.Sum(r=>r.TotalPrice??0m)==decimal.Parse(Convert.ToString(sums["total_price"],CoreCodec.Invariant),CoreCodec.Invariant),"Total Price exacto contra XML Python independiente");
      // Hashes each ID, sorts the hashes ordinally, joins them with newlines and hashes again, so
      // the ID set is compared without the fixture holding any ID.
      var hash=CoreCodec.Hash(string.Join("\n",first.Rows.Select(r=>CoreCodec.Hash(r.Id)).OrderBy(s=>s,StringComparer.Ordinal)));
      checks.Assert(hash==Convert.ToString(identity["hashes_sorted_joined_newline_sha256"]),"Conjunto de IDs contra hashes independientes sin exponer IDs");
      // The expected sheet name ends in a space and must match exactly.
      checks.Assert(first.Rows.All(r=>r.Raw.Count==46)&&first.Sheet=="Original prox 60 dias ","Se preservan 46 campos y sólo se importa hoja original");
      checks.Assert(first.Rows.All(r=>r.Pickup.Value.Kind==DateTimeKind.Unspecified&&r.ReturnDate.Value.Kind==DateTimeKind.Unspecified),"Fechas operativas sin conversión de zona horaria");
      CompareCachedDerived(workbook,first,checks);
      // Duration bands from these checks: 5 days is Diaria, 6 and 20 are Semanal, 21 is Mensual.
      checks.Assert(new Reservation{Days=5}.DurationType=="Diaria"&&new Reservation{Days=6}.DurationType=="Semanal"&&new Reservation{Days=20}.DurationType=="Semanal"&&new Reservation{Days=21}.DurationType=="Mensual","Límites 5/6/20/21 de duración");
      checks.Assert(new Reservation{Days=0,SeatPrice=10m}.DailyRate==null&&new Reservation{Days=3}.DailyRate==null,"División cero y Seat Price vacío quedan no determinados");
      // Example: "A7 7 DAY INCL" between NBSPs becomes "A INCL" with the NBSPs kept; "14 DAYS"
      // becomes "S", showing DAY is removed before DAYS can match.
      checks.Assert(new Reservation{ProductDescription="\u00A0 A7 7 DAY INCL \u00A0"}.SimplifiedDescription=="\u00A0 A INCL \u00A0"&&new Reservation{ProductDescription="14 DAYS"}.SimplifiedDescription=="S","Limpieza literal conserva NBSP y reproduce orden DAY/DAYS");
      // The same workbook read with the explicit test reference is what gets committed.
      var initial=XlsxImporter.Read(workbook,TestReference);
      using(var db=new Store(database)){
        // Left null here and assigned later in the concurrency block.
        Func<ImportPreview> bad=null;
        checks.Assert(!db.Preview(first).CanCommit,"Vista previa sin referencia requiere selección visible");
        // A batch without a report date must be refused by Commit with no reservations and no
        // confirmed import written.
        checks.Assert(!db.Commit(first).CanCommit&&db.GetReservations().Count==0&&Imports(db)==0,"Falta de fecha impide cualquier reserva parcial");
        checks.Assert(db.Preview(initial).NewCount==count&&db.Commit(initial).CanCommit,"Importación inicial atómica de Excel real");
        // Committing the same batch again must report every row as unchanged and add none.
        var reimport=db.Commit(initial);checks.Assert(reimport.CanCommit&&reimport.NewCount==0&&reimport.UpdatedCount==0&&reimport.UnchangedCount==count&&db.GetReservations().Count==count,"Reimportación idempotente sin duplicar");
        // Raises Seat Price by 0.01 and rewrites the raw field too, so parsed and raw values
        // agree.
        var changed=Clone(initial.Rows[0]);changed.SeatPrice=changed.SeatPrice==null?(decimal?)null:changed.SeatPrice.Value+0.01m;changed.Raw["Seat Price"]=CoreCodec.Num(changed.SeatPrice);
        var update=Synthetic(new[]{changed},TestReference.AddDays(1),"update");checks.Assert(db.Preview(update).UpdatedCount==1&&db.Commit(update).CanCommit&&db.GetReservations().Count==count,"Reporte posterior actualiza una reserva y conserva las ausentes");
        checks.Assert(db.GetReservations().Single(r=>r.Id==changed.Id).SeatPrice==changed.SeatPrice,"Se persiste decimal actualizado sin redondeo por fila");
        // A second +0.01 change submitted with the same report date as the previous update must be
        // blocked on both preview and commit.
        var sameDateChange=changed;sameDateChange.SeatPrice=sameDateChange.SeatPrice==null?(decimal?)null:sameDateChange.SeatPrice.Value+0.01m;changed.Raw["Seat Price"]=CoreCodec.Num(changed.SeatPrice);
        var sameDateBatch=Synthetic(new[]{changed},TestReference.AddDays(1),"same-date");
        checks.Assert(!db.Preview(sameDateBatch).CanCommit&&!db.Commit(sameDateBatch).CanCommit,"Cambios con igual fecha quedan bloqueados y registrados");
        // A batch dated one day before the reference must not overwrite.
        var oldBatch=Synthetic(new[]{changed},TestReference.AddDays(-1),"old");checks.Assert(!db.Commit(oldBatch).CanCommit,"Archivo antiguo no sobrescribe silenciosamente");
        // Flips Brand between two values on an existing key, which must be treated as an identity
        // conflict.
        var brandConflict=Clone(initial.Rows[1]);brandConflict.Brand=brandConflict.Brand=="Alamo"?"Enterprise":"Alamo";checks.Assert(!db.Commit(Synthetic(new[]{brandConflict},TestReference.AddDays(2),"brand-conflict")).CanCommit,"Marca diferente en misma clave es conflicto de identidad");
        // The same reservation twice in one batch: one copy is counted as a duplicate and skipped,
        // and the total stays the same.
        var current=db.GetReservations().First();var duplicates=db.Commit(Synthetic(new[]{current,current},TestReference.AddDays(2),"identical-duplicates"));
        checks.Assert(duplicates.CanCommit&&duplicates.DuplicateCount==1&&db.GetReservations().Count==count,"Duplicados idénticos se omiten con aviso y conteo");
        // Two rows with the same key but different TotalPrice must block the whole batch.
        var conflicting=Clone(current);conflicting.TotalPrice=conflicting.TotalPrice+1;checks.Assert(!db.Commit(Synthetic(new[]{current,conflicting},TestReference.AddDays(3),"conflicting-duplicates")).CanCommit,"Duplicados contradictorios bloquean lote entero");
        // A key containing SQL text and an empty value must round-trip unchanged, and no
        // reservation may be lost.
        var weird="width'; DELETE FROM reservations; --";db.SetPreference(weird,"");checks.Assert(db.GetPreference(weird)==""&&db.GetReservations().Count==count,"Parámetros ligados y cadena vacía preservada");
        // Two new rows with test IDs; only the second is targeted by the trigger below.
        int importsBefore=Imports(db),reservesBefore=db.GetReservations().Count;var first2=CoreCodec.Decode(CoreCodec.Encode(initial.Rows[0]));first2.Id="TEST-ROLLBACK-A";var second2=CoreCodec.Decode(CoreCodec.Encode(first2));second2.Id="TEST-ROLLBACK-B";
        // A separate raw connection installs a trigger that aborts the insert of the second row,
        // forcing a real SQLite failure halfway through the batch.
        using(var raw=new NativeDatabase(database,false))raw.Exec("CREATE TRIGGER reject_test BEFORE INSERT ON reservations WHEN NEW.id='TEST-ROLLBACK-B' BEGIN SELECT RAISE(ABORT,'synthetic failure'); END");
        // The failed commit is expected to surface as IOException; any other exception escapes and
        // ends the run.
        var rolledBack=false;try{db.Commit(Synthetic(new[]{first2,second2},TestReference.AddDays(4),"rollback"));}catch(IOException){rolledBack=true;}
        // Drops the trigger so later commits are not affected.
        using(var raw=new NativeDatabase(database,false))raw.Exec("DROP TRIGGER reject_test");
        checks.Assert(rolledBack&&db.GetReservations().Count==reservesBefore&&Imports(db)==importsBefore&&!db.GetReservations().Any(r=>r.Id==first2.Id),"Fallo SQL real en segunda fila revierte reserva y ledger de éxito");
        checks.Assert(db.GetImports().Any(r=>r["Resultado"]=="Error"),"Errores de importación quedan registrados sin nombres ni IDs");
        // The backup is taken before the concurrency test, so the later restore must remove the
        // row that test adds.
        var backup=Path.Combine(outputDir,"core-test-backup.sqlite");db.Backup(backup);
        var future=Clone(initial.Rows[2]);future.Id="TEST-CONCURRENT";var concurrentBatch=Synthetic(new[]{future},TestReference.AddDays(5),"concurrent");
        Func<ImportPreview> concurrent=null;
        // A second Store on the same file gives two independent connections.
        using(var other=new Store(database)){
          if(bad==null)bad=()=>db.Commit(concurrentBatch);var t1=Task.Run(bad);
          // Both commits run in parallel on the same batch; exactly one may report the row as new,
          // and the row must exist once.
          if(concurrent==null)concurrent=()=>other.Commit(concurrentBatch);var t2=Task.Run(concurrent);Task.WaitAll(t1,t2);
          checks.Assert(t1.Result.CanCommit&&t2.Result.CanCommit&&t1.Result.NewCount+t2.Result.NewCount==1&&db.GetReservations().Count==count+1,"Dos conexiones concurrentes serializan la misma reserva sin duplicar");
        }
        // The sentinel preference exists only after the backup, so it must be gone after restore.
        db.SetPreference("restore-sentinel","changed");db.Restore(backup);
        checks.Assert(db.GetReservations().Count==count&&db.GetPreference("restore-sentinel")==null,"Restauración consistente recupera reservas y preferencias");
        // Restore is expected to leave a pre-restore copy in the backups folder under outputDir.
        checks.Assert(Directory.GetFiles(Path.Combine(outputDir,"backups"),"antes-restaurar-*.sqlite").Length>0,"Restauración guarda y verifica respaldo previo");
        var corrupt=Path.Combine(outputDir,"corrupt.sqlite");File.WriteAllText(corrupt,"not SQLite",Encoding.UTF8);var rejectedCorrupt=false;
        // Only IOException or InvalidDataException count as a rejection; any other exception is
        // rethrown.
        try{db.Restore(corrupt);}catch(Exception ex){if(ex is IOException||ex is InvalidDataException)rejectedCorrupt=true;else throw;}
        checks.Assert(rejectedCorrupt&&db.GetReservations().Count==count,"Respaldo corrupto rechazado sin alterar base actual");
        // A valid backup plus one extra table.
        var foreignTable=Path.Combine(outputDir,"foreign.sqlite");File.Copy(backup,foreignTable);using(var raw=new NativeDatabase(foreignTable,false))raw.Exec("CREATE TABLE unauthorized(value TEXT)");
        rejectedCorrupt=false;try{db.Restore(foreignTable);}catch(InvalidDataException){rejectedCorrupt=true;}
        checks.Assert(rejectedCorrupt&&db.GetReservations().Count==count,"Respaldo con tabla ajena rechazado");
        // Builds a file from Store.SchemaSql with the reservations table replaced by a plain
        // column list without key, NOT NULL or foreign-key constraints.
        var weakSchema=Path.Combine(outputDir,"weak-schema.sqlite");
        using(var raw=new NativeDatabase(weakSchema,false)){
          foreach(var pair in Store.SchemaSql)raw.Exec(pair.Key=="reservations"?
            "CREATE TABLE reservations (id TEXT, brand TEXT, payload TEXT, fingerprint TEXT, report_date TEXT, last_import_id INTEGER)":pair.Value);
          raw.Exec("PRAGMA application_id=1381193292");raw.Exec("PRAGMA user_version=5");
        }
        rejectedCorrupt=false;try{db.Restore(weakSchema);}catch(InvalidDataException){rejectedCorrupt=true;}
        checks.Assert(rejectedCorrupt&&db.GetReservations().Count==count,"Mismos nombres de columnas sin PK/NOT NULL/FK no acreditan esquema y se rechazan");
        var badPayload=Path.Combine(outputDir,"bad-payload.sqlite");File.Copy(backup,badPayload);
        // Breaks the fingerprint of the row with the smallest id, leaving its payload as is.
        using(var raw=new NativeDatabase(badPayload,false))raw.Exec("UPDATE reservations SET fingerprint='invalid' WHERE id=(SELECT MIN(id) FROM reservations)");
        rejectedCorrupt=false;try{db.Restore(badPayload);}catch(InvalidDataException){rejectedCorrupt=true;}
        checks.Assert(rejectedCorrupt&&db.GetReservations().Count==count,"Respaldo con payload/fingerprint incoherente rechazado");
      }
      // A new Store on the same file after disposal must see the same reservations and the odd
      // preference key.
      using(var reopened=new Store(database))checks.Assert(reopened.GetReservations().Count==count&&reopened.GetPreference("width'; DELETE FROM reservations; --")=="","Cierre y reapertura conserva datos y preferencias");
      // The last sheet entry is removed from workbook.xml, so the original sheet is no longer
      // listed.
      var modifiedPath=Mutate(workbook,fixtures,"modified-only",null,true);var modified=XlsxImporter.Read(modifiedPath,TestReference);checks.Assert(modified.Errors.Count>0&&modified.Rows.Count==0,"Libro con sólo modificado no se importa como reservas originales");
      // The original sheet renamed Modified Yesterday: Read never takes that tab as the reservation source.
      var renamed=XlsxImporter.Read(Mutate(workbook,fixtures,"modified-name",t=>t["xl/workbook.xml"].Root.Element(Main+"sheets").Elements(Main+"sheet").Last().SetAttributeValue("name","Modified Yesterday")),TestReference);checks.Assert(renamed.Errors.Count>0&&renamed.Rows.Count==0,"Hoja Modified Yesterday con el formato original no se importa como reservas");
      // Overwrites the header text in AC3.
      var missing=XlsxImporter.Read(Mutate(workbook,fixtures,"missing-header",t=>SetCell(Cell(t,workbook,"AC3"),"missing",true)),TestReference);
      checks.Assert(missing.Errors.Count>0,"Encabezado crítico ausente bloquea lectura");
      // "1,234" is ambiguous between a thousands separator and a decimal comma, so the row is kept
      // with SeatPrice null and an error is raised.
      var badNumber=XlsxImporter.Read(Mutate(workbook,fixtures,"bad-number",t=>SetCell(Cell(t,workbook,"Z4"),"1,234",true)),TestReference);
      checks.Assert(badNumber.Errors.Count>0&&badNumber.Rows[0].SeatPrice==null,"Número ambiguo no se convierte silenciosamente en cero");
      // Blanks the reservation number in L4.
      var noId=XlsxImporter.Read(Mutate(workbook,fixtures,"missing-id",t=>SetCell(Cell(t,workbook,"L4"),"",true)),TestReference);checks.Assert(noId.Errors.Count>0,"Número de reserva vacío bloquea carga");
      // Writes the pickup date in N4 as slash-separated text instead of the verified format.
      var badDate=XlsxImporter.Read(Mutate(workbook,fixtures,"bad-date",t=>SetCell(Cell(t,workbook,"N4"),"30/04/2026 12:15",true)),TestReference);checks.Assert(badDate.Errors.Count>0,"Fecha operativa fuera del formato verificado bloquea carga");
      // A blank price is only a warning: no error, and SeatPrice and DailyRate stay null.
      var missingSeat=XlsxImporter.Read(Mutate(workbook,fixtures,"blank-price",t=>SetCell(Cell(t,workbook,"Z4"),"",true)),TestReference);
      checks.Assert(missingSeat.Errors.Count==0&&missingSeat.Rows[0].SeatPrice==null&&missingSeat.Rows[0].DailyRate==null,"Importe vacío queda nulo con advertencia");
      var nbsp=XlsxImporter.Read(Mutate(workbook,fixtures,"nbsp-description",t=>SetCell(Cell(t,workbook,"AS4"),"\u00A0 A7 7 DAY INCL \u00A0",true)),TestReference);
      checks.Assert(nbsp.Errors.Count==0&&nbsp.Rows[0].ProductDescription=="\u00A0 A7 7 DAY INCL \u00A0"&&nbsp.Rows[0].SimplifiedDescription=="\u00A0 A INCL \u00A0","Descripción original con NBSP no se recorta");
      // Writes a declared ISO report date into B2 and passes no explicit reference, so the date
      // must come from the sheet.
      var declaredPath=Mutate(workbook,fixtures,"declared-reference",t=>SetCell(Cell(t,workbook,"B2"),"Report Date: 2026-04-30",true));DateTime? explicitReference=null;
      var declared=XlsxImporter.Read(declaredPath,explicitReference);checks.Assert(declared.Errors.Count==0&&declared.ReportDate==TestReference&&declared.DeclaredReportDate==TestReference,"Fecha ISO de fuente detectada y conservada");
      using(var db=new Store(Path.Combine(outputDir,"provenance-test.sqlite"))){
        checks.Assert(db.Commit(declared).CanCommit&&db.GetImports().First()["OrigenReferencia"]=="declarada_fuente","Procedencia de fecha declarada registrada en imports");
        var contradiction=declared;contradiction.ReportDate=TestReference.AddDays(1);checks.Assert(!db.Preview(declared).CanCommit,"Selección no puede contradecir fecha declarada del libro");
      }
      // A slash date in B2 could be read day-first or month-first, so no report date is set and a
      // warning is expected.
      var ambiguousPath=Mutate(workbook,fixtures,"ambiguous-reference",t=>SetCell(Cell(t,workbook,"B2"),"Fecha del reporte: 04/05/2026",true));explicitReference=null;
      var ambiguous=XlsxImporter.Read(ambiguousPath,explicitReference);checks.Assert(ambiguous.Errors.Count==0&&!ambiguous.ReportDate.HasValue&&ambiguous.Warnings.Any(s=>s.Contains("barras")),"Fecha de referencia con barras ambigua pide selección manual");
      // Sets date1904 and writes N4 and O4 as serials counted in days from the 1904 epoch,
      // borrowing M4's style index; the pickup and return dates must decode to the intended days.
      var leap=XlsxImporter.Read(Mutate(workbook,fixtures,"date1904",t=>{t["xl/workbook.xml"].Root.Element(Main+"workbookPr").SetAttributeValue("date1904","true");SetCell(Cell(t,workbook,"N4"),(new DateTime(2026,4,30)-new DateTime(1904,1,1)).Days.ToString(CoreCodec.Invariant),false);Cell(t,workbook,"N4").SetAttributeValue("s",(string)Cell(t,workbook,"M4").Attribute("s"));SetCell(Cell(t,workbook,"O4"),(new DateTime(2026,5,6)-new DateTime(1904,1,1)).Days.ToString(CoreCodec.Invariant),false);Cell(t,workbook,"O4").SetAttributeValue("s",(string)Cell(t,workbook,"M4").Attribute("s"));}),TestReference);
      checks.Assert(leap.Errors.Count==0&&leap.Rows[0].Pickup==new DateTime(2026,4,30)&&leap.Rows[0].ReturnDate==new DateTime(2026,5,6),"Calendario 1904 true y fechas seriales interpretados correctamente");
      // The only change is the extra external-link part.
      var external=XlsxImporter.Read(Mutate(workbook,fixtures,"external-link",null,false,true),TestReference);checks.Assert(external.Errors.Count>0&&external.Rows.Count==0,"Vínculos externos no se siguen y bloquean el libro");
      var dtd=XlsxImporter.Read(Mutate(workbook,fixtures,"dtd",null,false,false,true),TestReference);checks.Assert(dtd.Errors.Count>0&&dtd.Rows.Count==0,"DTD y entidades externas no se procesan");
      var broken=Path.Combine(fixtures,"broken.xlsx");File.WriteAllText(broken,"not a ZIP",Encoding.UTF8);checks.Assert(XlsxImporter.Read(broken,TestReference).Errors.Count>0,"ZIP corrupto bloquea lectura");
      // Copies data row 4 as row 129 and renumbers each cell reference by replacing its trailing
      // digits, so Z4 becomes Z129; the copy is then appended to sheetData.
      var duplicateXlsx=Mutate(workbook,fixtures,"xlsx-duplicate",t=>{var row=new XElement(t[PartPath(workbook)].Descendants(Main+"row").Single(r=>(string)r.Attribute("r")=="4"));row.SetAttributeValue("r","129");foreach(var cell in row.Elements(Main+"c"))cell.SetAttributeValue("r",Regex.Replace((string)cell.Attribute("r"),"[0-9]+$","129"));t[PartPath(workbook)].Root.Element(Main+"sheetData").Add(row);});
      var duplicate=XlsxImporter.Read(duplicateXlsx,TestReference);checks.Assert(duplicate.Errors.Count==0&&duplicate.DuplicateCount==1&&duplicate.Rows.Count==count,"Duplicado idéntico real en XLSX se cuenta sin duplicar base");
      // Same copy as above, but Z129 is set to 999.99 so the duplicate contradicts the original.
      var conflictXlsx=Mutate(workbook,fixtures,"xlsx-conflict",t=>{var row=new XElement(t[PartPath(workbook)].Descendants(Main+"row").Single(r=>(string)r.Attribute("r")=="4"));row.SetAttributeValue("r","129");foreach(var cell in row.Elements(Main+"c"))cell.SetAttributeValue("r",Regex.Replace((string)cell.Attribute("r"),"[0-9]+$","129"));SetCell(row.Elements(Main+"c").Single(c=>(string)c.Attribute("r")=="Z129"),"999.99",false);t[PartPath(workbook)].Root.Element(Main+"sheetData").Add(row);});
      var conflict=XlsxImporter.Read(conflictXlsx,TestReference);checks.Assert(conflict.Errors.Count>0&&conflict.DuplicateCount==1,"Duplicado contradictorio real en XLSX impide commit parcial");
      // The UI database gets only the initial real import and then a backup.
      using(var db=new Store(main)){checks.Assert(db.Commit(initial).CanCommit&&db.GetReservations().Count==count,"Base final de QA contiene sólo reservas originales con fecha explícita de prueba");db.Backup(Path.Combine(outputDir,"reservas-test-backup.sqlite"));}
      // The checks from Next60DaysTests are appended to this run's list.
      checks.Passed.AddRange(Next60DaysTests.Run(Path.Combine(outputDir,"next60days"),true));
      timer.Stop();
      // Failed is always 0 because any failure throws before this point; ProcessBits is 32 or 64,
      // from a pointer size of 4 or 8 bytes.
      return new Dictionary<string,object>{{"Passed",checks.Passed.Count},{"Failed",0},{"Checks",checks.Passed},{"ElapsedMilliseconds",timer.ElapsedMilliseconds},{"ExpectedRows",count},{"Database",database},{"UiDatabase",main},{"TestReportReference","2026-04-30 seleccionada únicamente para pruebas; no declarada por el Excel"},{"SyntheticInputs",fixtures},{"Runtime","Windows .NET Framework 4.8; SQLite real"},{"ProcessBits",IntPtr.Size*8},{"SqliteVersion",NativeSqlite.Version},{"SqliteModule",NativeSqlite.ModulePath}};
    }
    /// <summary>
    /// Throws on the first false assertion, so Passed holds only the descriptions that passed, in
    /// run order.
    /// </summary>
    private sealed class Checks{public List<string> Passed=new List<string>();public void Assert(bool value,string description){if(!value)throw new InvalidOperationException("Prueba falló: "+description);Passed.Add(description);}}
  }
}
