/*
 * Self-checks for the calendar feature. Run drives three stages in order: pure date rules through
 * CalendarEventRules, persistence through Store with revision-based conflict detection, backup,
 * restore and a 1000-event cap, and finally schema migration from databases shaped like versions 1
 * to 5 plus rejection of corrupt files. Every passed assertion appends its label to the shared
 * checks list, and the first failed one throws, which ends the run. Logical compares databases by
 * row content, while Hash compares raw file bytes to prove a file was left untouched.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace ReservasLocal {
/// <summary>
/// Static harness whose only public entry is Run, and Run must come first because it creates the
/// list that Check writes into.
/// </summary>
public static class CalendarEventsTests {
  /// <summary>
  /// Labels of passed checks in execution order. Run resets it, and until Run assigns it any Check
  /// call fails with a null reference.
  /// </summary>
  static List<string> checks;
  static DateTime Day(int y, int m, int d) { return new DateTime(y, m, d); }
  /// <summary>
  /// Every fixture gets the same non-empty note, so tests that care about the note overwrite it
  /// explicitly.
  /// </summary>
  static CalendarEvent Event(string name, DateTime from, DateTime to, bool annual = false) {
    return new CalendarEvent { Name = name, StartDate = from, EndDate = to, RepeatAnnually = annual, Note = "Nota sintética" };
  }
  /// <summary>
  /// Because a false value throws before the label is added, the returned list never contains a
  /// failed label.
  /// </summary>
  static void Check(bool value, string label) {
    if (!value) throw new InvalidOperationException("Calendario: " + label);
    checks.Add(label);
  }
  /// <summary>
  /// Passes only when the action throws InvalidDataException or InvalidOperationException. Any
  /// other exception type escapes and aborts the run, and no exception at all fails the check with
  /// the same label.
  /// </summary>
  static void Reject(Action action, string label) {
    bool rejected = false;
    try { action(); } catch (InvalidDataException) { rejected = true; } catch (InvalidOperationException) { rejected = true; }
    Check(rejected, label);
  }
  /// <summary>
  /// SHA-256 over the file's raw bytes, hex-encoded, so even a change that leaves every table's
  /// rows the same alters the result.
  /// </summary>
  static string Hash(string path) { using (var s = File.OpenRead(path)) using (var sha = SHA256.Create()) return CoreCodec.Hex(sha.ComputeHash(s)); }
  /// <summary>
  /// Serializes each table's rows, ordered by rowid, into one string keyed by table name in ordinal
  /// order, so two files compare equal when their contents match even if their pages differ. When
  /// tables is given, only those names are included, which lets migrated files be compared while
  /// tables added by migration are ignored.
  /// </summary>
  static string Logical(string path, ISet<string> tables = null) {
    using (var db = new NativeDatabase(path, true)) {
      var data = new SortedDictionary<string, object>(StringComparer.Ordinal);
      foreach (string name in db.Query("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name").Select(x => x["name"]))
        if (tables == null || tables.Contains(name)) data[name] = db.Query("SELECT * FROM " + name + " ORDER BY rowid");
      return CoreCodec.Serializer().Serialize(data);
    }
  }
  /// <summary>
  /// Exercises validation and occurrence expansion in memory, with no database involved.
  /// </summary>
  static void Rules() {
    // Día único: un evento en una fecha existe solo cuando se consulta esa fecha.
    CalendarEvent oneDay = Event("Día", Day(2026, 10, 15).AddHours(20), Day(2026, 10, 15).AddHours(1));
    // The end time (01:00) is earlier than the start time (20:00) on the same day, yet Validate
    // accepts it, so the comparison is made on dates alone.
    CalendarEventRules.Validate(oneDay);
    // Taken as a timestamp, the query start of 23:00 lies after its midnight end. One result with
    // both dates at midnight shows that times are dropped from events and from queries.
    var oneResult = CalendarEventRules.Occurrences(new[] { oneDay }, Day(2026, 10, 15).AddHours(23), Day(2026, 10, 15));
    Check(oneResult.Count == 1 && oneResult[0].StartDate == Day(2026, 10, 15) && oneResult[0].EndDate == Day(2026, 10, 15), "día único y consultas ignoran horas");
    Check(CalendarEventRules.Occurrences(new[] { oneDay }, Day(2026, 10, 16), Day(2027, 10, 15)).Count == 0, "evento único no repite ni coincide fuera del rango");

    CalendarEvent range = Event("Rango", Day(2026, 10, 15), Day(2026, 10, 18));
    // The query 18–18 touches only the event's last day and 14–15 touches only its first day, so
    // each bound counts as inclusive.
    Check(CalendarEventRules.Occurrences(new[] { range }, Day(2026, 10, 18), Day(2026, 10, 18)).Count == 1
      && CalendarEventRules.Occurrences(new[] { range }, Day(2026, 10, 14), Day(2026, 10, 15)).Count == 1,
      "ambos extremos inclusivos e intersección parcial");

    CalendarEvent annual = Event("Futuro", Day(2028, 5, 1), Day(2028, 5, 2), true);
    // An annual event anchored in 2028 has no occurrences in earlier years.
    Check(CalendarEventRules.Occurrences(new[] { annual }, Day(2026, 1, 1), Day(2027, 12, 31)).Count == 0,
      "anual nunca aparece antes del año inicial");
    // The range 2028–2030 yields one occurrence per year, on May 1–2 each time.
    Check(CalendarEventRules.Occurrences(new[] { annual }, Day(2028, 1, 1), Day(2030, 12, 31)).Count == 3,
      "anual desde ancla conserva meses y días");

    CalendarEvent cross = Event("Cruce", Day(2026, 12, 28), Day(2027, 1, 3), true);
    // A query on 2028-01-01 must find the occurrence that runs from 2027-12-28 to 2028-01-03,
    // which started in the previous year.
    var crossResult = CalendarEventRules.Occurrences(new[] { cross }, Day(2028, 1, 1), Day(2028, 1, 1));
    Check(crossResult.Count == 1 && crossResult[0].StartDate == Day(2027, 12, 28) && crossResult[0].EndDate == Day(2028, 1, 3),
      "consulta de enero incluye ocurrencia comenzada el año previo");
    // Matching January 2026 would need an occurrence starting in December 2025, which is before
    // the anchor, so the count is zero.
    Check(CalendarEventRules.Occurrences(new[] { cross }, Day(2026, 1, 1), Day(2026, 1, 3)).Count == 0,
      "cruce no inventa ocurrencia anterior al ancla");

    // Each event has February 29 at its start, its end, or both. Across 2023–2029 only the
    // occurrences whose February 29 falls in 2024 or 2028 should survive.
    CalendarEvent[] leaps = { Event("Inicio bisiesto", Day(2024, 2, 29), Day(2024, 3, 2), true),
      Event("Fin bisiesto", Day(2023, 12, 30), Day(2024, 2, 29), true),
      Event("Día bisiesto", Day(2024, 2, 29), Day(2024, 2, 29), true) };
    foreach (CalendarEvent leap in leaps) {
      crossResult = CalendarEventRules.Occurrences(new[] { leap }, Day(2023, 1, 1), Day(2029, 12, 31));
      // Which year must be a leap year depends on which end lies in February. "Fin bisiesto"
      // starts in December, so the year of its end date is tested.
      Check(crossResult.Count == 2 && crossResult.All(x => DateTime.IsLeapYear(x.StartDate.Month == 2 ? x.StartDate.Year : x.EndDate.Year)),
        "29 febrero en extremo omite años inválidos: " + leap.Name);
    }

    CalendarEvent earlier = Event("A coincidente", Day(2026, 10, 15), Day(2026, 10, 18));
    // Three events that overlap in the query range must all come back, each still linked to its
    // source event, with end dates not decreasing between the first two results.
    crossResult = CalendarEventRules.Occurrences(new[] { range, oneDay, earlier }, Day(2026, 10, 15), Day(2026, 10, 18));
    Check(crossResult.Count == 3 && crossResult.All(x => x.Event != null) && crossResult[0].EndDate <= crossResult[1].EndDate,
      "solapes preservan todos los eventos en orden estable");

    // An annual event anchored at DateTime.MinValue, queried at DateTime.MaxValue, falls on
    // January 1, 9999. That does not meet December 31, so the result is zero, and the call must
    // not overflow while stepping years.
    Check(CalendarEventRules.Occurrences(new[] { Event("Extremo", DateTime.MinValue, DateTime.MinValue, true) }, DateTime.MaxValue, DateTime.MaxValue).Count == 0,
      "consulta cerca de año 9999 no desborda");
    // An occurrence on 9999-12-31 must still match even though no later year exists to step into.
    Check(CalendarEventRules.Occurrences(new[] { Event("Último", Day(9999, 12, 31), Day(9999, 12, 31), true) }, Day(9999, 12, 31), DateTime.MaxValue).Count == 1,
      "último día representable coincide sin AddYears desbordado");
    // The limits are a name that is non-blank after trimming and at most 120 characters, and a
    // note of at most 1000 characters.
    Reject(() => CalendarEventRules.Validate(Event(" ", Day(2026, 1, 1), Day(2026, 1, 1))), "nombre vacío rechazado");
    Reject(() => CalendarEventRules.Validate(Event(new string('a', 121), Day(2026, 1, 1), Day(2026, 1, 1))), "nombre de 121 rechazado");
    CalendarEvent invalidNote = Event("Nota", Day(2026, 1, 1), Day(2026, 1, 1));
    invalidNote.Note = new string('n', 1001);
    Reject(() => CalendarEventRules.Validate(invalidNote), "nota de 1001 rechazada");
    Reject(() => CalendarEventRules.Validate(Event("Inverso", Day(2026, 2, 2), Day(2026, 2, 1))), "rango inverso rechazado");
    // An annual event may not span a full year. January 1 to the next January 1 is rejected, while
    // January 1 to December 31 is accepted.
    Reject(() => CalendarEventRules.Validate(Event("Año completo", Day(2026, 1, 1), Day(2027, 1, 1), true)), "anual de un año rechazado");
    Reject(() => CalendarEventRules.Validate(Event("Más de año", Day(2026, 1, 1), Day(2027, 2, 1), true)), "anual mayor a un año rechazado");
    CalendarEventRules.Validate(Event("Límite", Day(2026, 1, 1), Day(2026, 12, 31), true));
    // Reaching this line means the previous Validate call did not throw, so Check(true) only
    // records the label.
    Check(true, "anual menor a un año aceptado");
    Reject(() => CalendarEventRules.Occurrences(new[] { range }, Day(2026, 2, 2), Day(2026, 2, 1)), "consulta inversa rechazada");
  }
  /// <summary>
  /// Runs two Store instances on the same file so that edits and conflicts between connections can
  /// be observed.
  /// </summary>
  static void Persistence(string directory) {
    string path = Path.Combine(directory, "calendar.sqlite"), backup = Path.Combine(directory, "calendar-backup.sqlite");
    CalendarEvent saved;
    using (Store store = new Store(path), peer = new Store(path)) {
      Check(store.GetCalendarEvents().Count == 0, "base nueva sin eventos precargados");
      // The name carries surrounding spaces, a quote and a semicolon, and the times carry hours.
      // The saved copy must have the trimmed name, dates at midnight, a new Id and revision 1.
      CalendarEvent draft = Event("  Evento ' SQL ;  ", Day(2026, 10, 15).AddHours(14), Day(2026, 10, 15).AddHours(17));
      saved = store.SaveCalendarEvent(draft);
      Check(saved.Id > 0 && saved.Revision == 1 && saved.StartDate == Day(2026, 10, 15) && saved.EndDate == Day(2026, 10, 15) && saved.Name == draft.Name.Trim(),
        "alta normaliza fechas/nombre y asigna ID/revisión");
      // The draft keeps Id 0, revision 0 and its hour, so saving returns a separate object instead
      // of changing its argument.
      Check(draft.Id == 0 && draft.Revision == 0 && draft.StartDate.Hour == 14, "guardar no muta borrador recibido");
      // Snapshot taken at revision 1 through the second connection, before the edit raises the
      // stored revision to 2.
      CalendarEvent stale = peer.GetCalendarEvents().Single();
      saved.Note = "Nota editada\nSegunda línea";
      saved = store.SaveCalendarEvent(saved);
      Check(saved.Revision == 2 && peer.GetCalendarEvents().Single().Note == saved.Note, "dos conexiones leen edición persistida");
      // Saving or deleting with revision 1 while revision 2 is stored must fail and leave the
      // stored row at revision 2.
      Reject(() => peer.SaveCalendarEvent(stale), "edición con revisión obsoleta rechazada");
      Reject(() => peer.DeleteCalendarEvent(stale.Id, stale.Revision), "borrado con revisión obsoleta rechazado");
      Check(store.GetCalendarEvents().Single().Revision == 2, "conflictos no alteran evento vigente");
      CalendarEvent invalid = Event("", Day(2026, 1, 1), Day(2026, 1, 1));
      Reject(() => store.SaveCalendarEvent(invalid), "validación falla antes de escribir");
      store.Backup(backup);
      store.DeleteCalendarEvent(saved.Id, saved.Revision);
      Check(store.GetCalendarEvents().Count == 0, "borrado exacto elimina evento");
      CalendarEvent replacement = store.SaveCalendarEvent(Event("Otro", Day(2026, 1, 1), Day(2026, 1, 1)));
      // After a delete, a new event receives a different Id, so a stale object carrying the old Id
      // cannot land on the new row.
      Check(replacement.Id != saved.Id, "ID eliminado nunca se reutiliza para otra regla");
      Reject(() => peer.SaveCalendarEvent(saved), "regla eliminada no sobrescribe evento nuevo");
      string backupHash = Hash(backup);
      store.Restore(backup);
      // Matching hashes show that restoring read the backup without changing its bytes.
      Check(Hash(backup) == backupHash && store.GetCalendarEvents().Single().Note == saved.Note,
        "restore recupera eventos y no altera fuente");
    }
    using (Store restored = new Store(path)) {
      Check(restored.GetCalendarEvents().Single().Revision == saved.Revision, "reinicio conserva ID/revisión y nota");
    }
    using (Store first = new Store(path), second = new Store(path)) {
      CalendarEvent left = first.GetCalendarEvents().Single(), right = second.GetCalendarEvents().Single();
      left.Name = "A"; right.Name = "B";
      int won = 0, lost = 0;
      Action<Store,CalendarEvent> update = (s,e) => { try { s.SaveCalendarEvent(e); Interlocked.Increment(ref won); } catch (InvalidOperationException) { Interlocked.Increment(ref lost); } };
      // Both stores loaded revision 2. Exactly one save must succeed and move the row to revision
      // 3, and the other must fail with InvalidOperationException. Any other exception type would
      // surface from Task.WaitAll.
      Task.WaitAll(Task.Run(() => update(first,left)), Task.Run(() => update(second,right)));
      Check(won == 1 && lost == 1 && first.GetCalendarEvents().Single().Revision == 3, "BEGIN IMMEDIATE serializa ediciones con un solo ganador");
      string before = Logical(path);
      // The trigger aborts every insert into calendar_events, forcing a failure inside the save's
      // transaction. It is dropped again before the comparison.
      using (NativeDatabase db = new NativeDatabase(path, false)) db.Exec("CREATE TRIGGER fail_calendar BEFORE INSERT ON calendar_events BEGIN SELECT RAISE(ABORT,'rollback'); END");
      bool injected = false;
      try { first.SaveCalendarEvent(Event("Error", Day(2026,1,1), Day(2026,1,1))); }
      catch (IOException) { injected = true; }
      using (NativeDatabase db = new NativeDatabase(path, false)) db.Exec("DROP TRIGGER fail_calendar");
      // The failed insert must surface as IOException and leave every table's content equal to the
      // snapshot taken before it.
      Check(injected && Logical(path) == before, "fallo SQLite revierte alta y secuencia completas");
      Check(first.SaveCalendarEvent(Event("Siguiente", Day(2026,1,1), Day(2026,1,1))).Revision == 1, "transacción posterior a rollback funciona");
    }
    string limit = Path.Combine(directory, "limit.sqlite");
    using (Store store = new Store(limit)) {
      using (NativeDatabase db = new NativeDatabase(limit,false)) {
        db.Exec("BEGIN IMMEDIATE");
        // Inserts 1000 rows directly in one transaction, bypassing Store, so the table sits
        // exactly at the cap.
        for (int i=0;i<1000;i++) db.Exec("INSERT INTO calendar_events(revision,name,start_date,end_date,repeat_annually,note) VALUES(1,?,'2026-01-01','2026-01-01',0,'')","Evento "+i);
        db.Exec("COMMIT");
      }
      Reject(() => store.SaveCalendarEvent(Event("1001", Day(2026,1,1), Day(2026,1,1))), "límite 1000 aplica dentro de transacción");
      CalendarEvent editable=store.GetCalendarEvents()[0]; editable.Name="Permitido";
      // Editing an existing row at capacity succeeds and keeps the count at 1000. Only new rows
      // are counted against the cap.
      Check(store.SaveCalendarEvent(editable).Revision == 2 && store.GetCalendarEvents().Count==1000, "editar a capacidad no consume cupo");
      store.DeleteCalendarEvent(editable.Id, 2);
      // The new event's Id exceeds the deleted one, which confirms both that the slot was freed
      // and that the Id was not reused.
      Check(store.SaveCalendarEvent(Event("Cupo liberado", Day(2026,1,1), Day(2026,1,1))).Id > editable.Id, "eliminar libera cupo");
    }
  }
  static void MigrationAndRestore(string directory, string catalogPath) {
    string active = Path.Combine(directory, "migration-active.sqlite");
    using (Store target = new Store(active)) {
      // For each version, builds a current database with fixtures and then drops the tables that
      // version lacks. Calendar tables appear at v5, report_current at v4, reports and
      // observations at v3, and floor tables at v2.
      for (int version=1; version<=5; version++) {
        string legacy=Path.Combine(directory,"source-v"+version+".sqlite");
        using (Store source=new Store(legacy)) {
          Reservation row=new Reservation { Id="SYNTHETIC", Brand="Alamo", ProductCode="PF1PY", Currency="USD", Days=2, SeatPrice=100, TotalPrice=120, Pickup=Day(2026,10,16), ReturnDate=Day(2026,10,18), ReportDate=Day(2026,10,15), SourceRow=2, Raw=new Dictionary<string,string>{{"fixture","calendar"}} };
          ImportBatch batch=new ImportBatch { FileName="synthetic.xlsx", FileHash=CoreCodec.Hash("F12"), Sheet="Next 60 Days", ReportDate=Day(2026,10,15), Rows=new List<Reservation>{row} };
          Check(source.Commit(batch).CanCommit,"fixture reserva v"+version); source.SetPreference("f12.fixture","preservada");
          if (version>=2) source.SaveFloorDraft(new FloorBook(new Catalog(catalogPath)).NewDraft("US"));
          if (version==5) source.SaveCalendarEvent(Event("Persistido", Day(2026,1,1), Day(2026,1,1),true));
        }
        using (NativeDatabase db=new NativeDatabase(legacy,false)) {
          if (version<5) db.Exec("DROP TABLE calendar_events"); if (version<4) db.Exec("DROP TABLE report_current"); if (version<3){db.Exec("DROP TABLE report_observations");db.Exec("DROP TABLE reports");}
          if (version<2){db.Exec("DROP TABLE floor_activations");db.Exec("DROP TABLE floor_versions");db.Exec("DROP TABLE floor_drafts");}
          // Stamps the old version number and confirms that the reduced file passes validation as
          // a database of that version.
          db.Exec("PRAGMA user_version="+version); Store.ValidateDatabase(db);
        }
        // Records the tables the legacy file has, so later comparisons ignore the tables that
        // migration adds.
        HashSet<string> tables; using (NativeDatabase db=new NativeDatabase(legacy,true)) tables=new HashSet<string>(db.Query("SELECT name FROM sqlite_master WHERE type='table'").Select(x=>x["name"]));
        string expectedLogical=Logical(legacy,tables), expectedHash=Hash(legacy);
        string migrated=Path.Combine(directory,"migrated-v"+version+".sqlite"); File.Copy(legacy,migrated);
        using (Store store=new Store(migrated)) {
          // Opening the copy must upgrade user_version to 5 without changing any row in the tables
          // that already existed.
          using (NativeDatabase db=new NativeDatabase(migrated,true)) { Store.ValidateDatabase(db); Check(db.Scalar("PRAGMA user_version")=="5" && Logical(migrated,tables)==expectedLogical,"migración v"+version+" preserva tablas existentes exactas"); }
          Check(store.GetReservations().Single().Id=="SYNTHETIC" && store.GetPreference("f12.fixture")=="preservada" && (version<2 || store.GetFloorDrafts("US").Count==1),"migración conserva reservas pisos preferencias v"+version);
        }
        if (version<5) {
          bool snapshot=false;
          // For versions below 5, opening must have written a snapshot into a backups folder
          // beside the database. The snapshot must still carry the old version and the same
          // content.
          foreach (string file in Directory.GetFiles(Path.Combine(directory,"backups"),"antes-calendario-v5-*.sqlite")) {
            using (NativeDatabase db=new NativeDatabase(file,true)) if (db.Scalar("PRAGMA user_version")==version.ToString() && Logical(file,tables)==expectedLogical) { Store.ValidateDatabase(db); snapshot=true; }
          }
          Check(snapshot,"snapshot verificado antes DDL v"+version);
        }
        target.Restore(legacy);
        // Restore must make the active database match the legacy content and leave the legacy file
        // byte-identical. Only the v5 source contains an event.
        Check(Logical(active,tables)==expectedLogical && Hash(legacy)==expectedHash && target.GetCalendarEvents().Count==(version==5?1:0),"restore v"+version+" preserva fuente y tablas y eventos");
      }
      // A plain file named backups prevents creating the snapshot folder. Opening must then fail
      // with IOException before any schema change, so the v4 file's hash stays the same.
      string blocked=Path.Combine(directory,"blocked-migration");Directory.CreateDirectory(blocked);string blockedLegacy=Path.Combine(blocked,"legacy.sqlite");File.Copy(Path.Combine(directory,"source-v4.sqlite"),blockedLegacy);File.WriteAllText(Path.Combine(blocked,"backups"),"bloqueo sintético");
      string blockedHash=Hash(blockedLegacy);bool openFailed=false;try{using(Store autoStore=new Store(blockedLegacy)){}}catch(IOException){openFailed=true;}
      Check(openFailed&&Hash(blockedLegacy)==blockedHash,"si no puede crear respaldo previo no ejecuta DDL ni cambia base v4");
      string concurrent=Path.Combine(directory,"concurrent-migration.sqlite"); File.Copy(Path.Combine(directory,"source-v4.sqlite"),concurrent);
      bool firstOpened=false,secondOpened=false;
      // Two stores migrate the same v4 copy at the same time. Both must open and see no events,
      // and the file must end at version 5.
      Task.WaitAll(Task.Run(()=>{using(Store first=new Store(concurrent)) firstOpened=first.GetCalendarEvents().Count==0;}),
        Task.Run(()=>{using(Store second=new Store(concurrent)) secondOpened=second.GetCalendarEvents().Count==0;}));
      Check(firstOpened && secondOpened, "dos conexiones abren migración concurrente sin eventos inventados");
      using(NativeDatabase concurrentDb=new NativeDatabase(concurrent,true)) { Store.ValidateDatabase(concurrentDb); Check(concurrentDb.Scalar("PRAGMA user_version")=="5","migración concurrente deja esquema final válido"); }
      string good=Path.Combine(directory,"good.sqlite"); target.Backup(good); string activeLogical=Logical(active);
      // Five damaged variants: an impossible date, a revision one past int.MaxValue, a name made
      // of a NUL character, a future user_version of 6, and an extra column.
      int corrupt=0; string[] updates={"UPDATE calendar_events SET start_date='2026-02-30'","UPDATE calendar_events SET revision=2147483648","UPDATE calendar_events SET name=char(0)","PRAGMA user_version=6","ALTER TABLE calendar_events ADD COLUMN surprise TEXT"};
      // ignore_check_constraints lets each damaging update bypass CHECK constraints. Restore must
      // reject every variant and leave the active database unchanged, and opening the file
      // directly must also be rejected.
      foreach(string update in updates){ string file=Path.Combine(directory,"corrupt-calendar-"+(++corrupt)+".sqlite"); File.Copy(good,file); using(NativeDatabase db=new NativeDatabase(file,false)){db.Exec("PRAGMA ignore_check_constraints=ON");db.Exec(update);} Reject(()=>target.Restore(file),"restore rechaza datos/esquema futuros o corruptos "+corrupt); Check(Logical(active)==activeLogical,"restore inválido conserva activa "+corrupt); Reject(()=>new Store(file).Dispose(),"abrir base inválida rechaza antes DDL "+corrupt); }
    }
  }
  public static Dictionary<string,object> Run(string catalogPath, string dataDir) {
    checks = new List<string>();
    Directory.CreateDirectory(dataDir);
    // Stage files use fixed names, and File.Copy does not overwrite an existing target, so the run
    // requires a directory with no SQLite files in it.
    if (Directory.GetFiles(dataDir, "*.sqlite").Length > 0) throw new InvalidOperationException("F12 requiere directorio nuevo aislado.");
    Rules(); Persistence(dataDir); MigrationAndRestore(dataDir, catalogPath);
    // Returns the check labels and their count, the process bitness computed from IntPtr.Size (4
    // bytes gives 32, 8 gives 64), and the native SQLite version.
    return new Dictionary<string,object>{{"passed",true},{"checks",checks.ToArray()},{"count",checks.Count},{"processBits",IntPtr.Size*8},{"sqliteVersion",NativeSqlite.Version}};
  }
}

}
