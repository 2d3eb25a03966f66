/*
 * Runs a synthetic suite that checks how ReservationFloorComparer judges a reservation's seat
 * price against the floor version in effect on its pickup date, and returns a summary dictionary
 * for Program. Run creates a new SQLite folder under dataDir and saves and activates floor
 * versions through Store. It commits one synthetic reservation, then drives Arithmetic, Missing
 * and a series of inline checks, all appending to one shared list of descriptions. Serialized
 * snapshots of the tables, the saved version and the reservation are compared before and after
 * comparing, to show that comparison writes nothing. The store is disposed in finally whether the
 * checks pass or throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ReservasLocal {
  // Pruebas sintéticas: comparación comercial de reservas con pisos guardados.
  // Exponen comprobaciones nombradas a Program sin mezclar la UI viva ni datos reales.
  public static class ReservationFloorComparisonTests {
    /// <summary>
    /// Throws on the first false condition, so no later check runs and Run returns no dictionary;
    /// only passing descriptions are appended, so a returned count is the number of checks made.
    /// </summary>
    private static void Check(List<string> checks, bool value, string description) {
      if (!value) throw new InvalidOperationException("Comparación pisos: " + description);
      checks.Add(description);
    }

    private static FloorDraft Market(FloorVersion version, string market) {
      // Single throws when the version has zero or several drafts for the market, so a malformed
      // version fails inside the test instead of yielding the wrong draft.
      return version.Markets.Single(x => x.Market == market);
    }

    // Crea un registro comercial sintético directo.
    private static Reservation ReservationFor(Catalog catalog, string market, int days, decimal? seat,
      DateTime? pickup) {
      // First throws if no catalog product has this Family, so every market passed in needs one.
      // The product prefix is what the "!!UNKNOWN" and null ProductCode cases in Run break to get
      // the "mercado" reason. TotalPrice is set far away from any floor, so a comparer that used
      // it instead of SeatPrice would get the wrong direction.
      var product = catalog.Products.First(x => x.Family == market);
      return new Reservation {
        Id = "SYNTHETIC-F06", Brand = product.Brand, ProductCode = product.Prefix + "SYNTHETIC",
        VehicleClass = "ECAR", Currency = "USD", Days = days, SeatPrice = seat, TotalPrice = 99999m,
        Pickup = pickup, ReturnDate = pickup == null ? (DateTime?)null : pickup.Value.AddDays(1),
        ReportDate = new DateTime(2026, 10, 2), SourceFile = "synthetic-f06", SourceSheet = "Synthetic",
        SourceRow = 1, Raw = new Dictionary<string, string> { { "Only synthetic", "F06" } }
      };
    }

    // Crea una versión nueva con importes uniformes en USD para todas las bases.
    private static FloorVersion Version(FloorBook book, string name) {
      // Overwrites every base in every market so that Arithmetic can derive its expected floors
      // from these three constants alone: 17.13 daily, 120.06 weekly and 240.07 monthly.
      var version = book.NewVersion(name);
      foreach (var market in version.Markets) {
        market.Currency = "USD";
        foreach (var value in market.Bases) {
          value.Daily = 17.13m;
          value.Weekly = 120.06m;
          value.Monthly = 240.07m;
        }
      }
      return version;
    }

    // Lee las tablas persistidas en orden estable para detectar cualquier cambio.
    private static string DatabaseSnapshot(string path) {
      // Each table is read in id order so that the serialized string is deterministic, and string
      // equality between two snapshots detects any row that was added, removed or changed.
      using (var db = new NativeDatabase(path, true)) {
        return CoreCodec.Serializer().Serialize(new Dictionary<string, object> {
          { "reservations", db.Query("SELECT * FROM reservations ORDER BY id") },
          { "floor_versions", db.Query("SELECT * FROM floor_versions ORDER BY id") },
          { "floor_activations", db.Query("SELECT * FROM floor_activations ORDER BY id") },
          { "imports", db.Query("SELECT * FROM imports ORDER BY id") }
        });
      }
    }

    private static void Missing(List<string> checks, Catalog catalog, FloorVersion version, Action<Reservation> change,
      string reason) {
      // The unchanged reservation is comparable: 6 days at 120.06 equals the weekly floor, so only
      // the one change applied next can account for a null direction.
      var reservation = ReservationFor(catalog, "US", 6, 120.06m, new DateTime(2026, 10, 2));
      change(reservation);
      var snapshot = CoreCodec.Encode(reservation);
      var comparison = new ReservationFloorComparer(catalog, _ => version).Compare(reservation);
      Check(checks, comparison.Direction == null && comparison.Reason.Length > 0 && comparison.Tooltip.Contains(reason),
        "No comparable con razón: " + reason);
      // The encoded reservation must be byte-identical after Compare, so explaining a missing
      // field must not fill in or normalize the caller's object.
      Check(checks, CoreCodec.Encode(reservation) == snapshot, "Ausencia conserva reserva: " + reason);
    }

    // Fronteras de período diario/semanal/mensual, cocientes periódicos, extremos decimales y
    // pisos cero o negativos, siempre sobre la versión guardada.
    private static void Arithmetic(Catalog catalog, FloorBook book, List<string> checks, FloorVersion saved) {
      var comparer = new ReservationFloorComparer(catalog, _ => saved);
      // The day counts straddle both period boundaries (5/6 and 20/21) and also test each end of a
      // period, once for every market.
      foreach (var market in FloorBook.Markets) foreach (var days in new[] { 1, 5, 6, 20, 21, 24, 60 }) {
        var periodFloor = days <= 5 ? 17.13m : days <= 20 ? 120.06m : 240.07m;
        var divisor = days <= 5 ? 1 : days <= 20 ? 6 : 24;
        foreach (var ticks in new[] { -1, 0, 1 }) {
          // The expected periodFloor floor is the daily floor times the days: 1 to 5 days use Daily/1,
          // 6 to 20 use Weekly/6 and 21 and up use Monthly/24. For 6 days this gives 120.06*6/6 =
          // 120.06, and one cent either way should flip the direction to -1 or +1.
          var seat = periodFloor * days / divisor + ticks * .01m;
          var reservation = ReservationFor(catalog, market, days, seat, new DateTime(2026, 10, 2));
          var snapshot = CoreCodec.Encode(reservation);
          var comparison = comparer.Compare(reservation);
          // DailyFloor and DailyRate are compared with exact decimal equality, so the comparer
          // must report the plain quotients periodFloor/divisor and seat/days.
          Check(checks, comparison.Direction == ticks && comparison.Divisor == divisor &&
            comparison.PeriodFloor == periodFloor && comparison.DailyFloor == periodFloor / divisor &&
            comparison.DailyRate == seat / days, "Frontera/período/dirección " + market + " " + days + " días " + ticks);
          Check(checks, comparison.Market == market && comparison.VehicleClass == "ECAR" && comparison.VersionId == saved.Id && comparison.VersionName == saved.Name,
            "Identidad exacta de mercado/clase/versión " + market + " " + days + " " + ticks);
          Check(checks, snapshot == CoreCodec.Encode(reservation), "Comparar conserva reserva " + market + " " + days + " " + ticks);
        }
      }
      var rational = FloorBook.Clone(saved);
      // A weekly floor of 100.01 gives a daily floor of 100.01/6 = 16.668333…, which decimal
      // cannot hold exactly; a 12-day seat of 200.02 is exactly twice the floor, so equality and a
      // shift of 0.0000001 must be decided without rounding that quotient.
      Market(rational, "US").Bases.Single(x => x.Class == "ECAR").Weekly = 100.01m;
      var periodicDivision = new ReservationFloorComparer(catalog, _ => rational);
      foreach (var ticks in new[] { -1, 0, 1 }) {
        var reservation = ReservationFor(catalog, "US", 12,
          200.02m + ticks * .0000001m, new DateTime(2026, 10, 2));
        var comparison = periodicDivision.Compare(reservation);
        Check(checks, comparison.Direction == ticks && comparison.PeriodFloor == 100.01m,
          "Cociente semanal periódico conserva dirección exacta: " + ticks);
        // The tooltip prints the rounded quotient and the period formula with a comma decimal
        // separator, so these literals depend on that formatting.
        Check(checks, comparison.Tooltip.Contains("≈ 16,668333") && comparison.Tooltip.Contains("100,01 USD / 6") &&
          comparison.Tooltip.Contains("12 días"), "Tooltip explica cociente semanal periódico: " + ticks);
      }
      // The monthly base is still 240.07 from the saved version, so 24 days at 240.07 must be
      // equal even though 240.07/24 = 10.0029166… repeats.
      var repeating = periodicDivision.Compare(ReservationFor(catalog, "US", 24,
        240.07m, new DateTime(2026, 10, 2)));
      Check(checks, repeating.Direction == 0 && repeating.Tooltip.Contains("≈ 10,002917") &&
        repeating.Tooltip.Contains("240,07 USD / 24"), "Cociente mensual periódico igual sin redondeo para comparación");
      // At 18 days the weekly floor scales to 100.01*18/6 = 300.03; the seat is larger only in the
      // 26th decimal place, below anything the tooltip shows.
      var nearPrecision = periodicDivision.Compare(ReservationFor(catalog, "US", 18,
        300.03000000000000000000000001m, new DateTime(2026, 10, 2)));
      Check(checks, nearPrecision.Direction == 1, "Diferencia menor que precisión visible conserva dirección exacta");
      Check(checks, nearPrecision.Tooltip.StartsWith("Daily Rate por encima"),
        "Tooltip usa dirección exacta aunque cocientes visibles coincidan");
      // With int.MaxValue days the expected DailyRate is Decimal.MaxValue divided by int.MaxValue.
      // Cross-multiplying that seat by the divisor would exceed Decimal.MaxValue, so the
      // comparison must work without throwing OverflowException.
      var crossProduct = periodicDivision.Compare(ReservationFor(catalog, "US", int.MaxValue,
        79228162514264337593543950335m, new DateTime(2026, 10, 2)));
      Check(checks, crossProduct.Direction == 1 && crossProduct.DailyRate == 36893488164598972424.000000003m,
        "Producto cruzado que supera Decimal.MaxValue se compara sin overflow");
      var extreme = periodicDivision.Compare(ReservationFor(catalog, "US", 21,
        -79228162514264337593543950335m, new DateTime(2026, 10, 2)));
      Check(checks, extreme.Direction == -1, "Importe negativo extremo no desborda ni cambia signo");
      // All US floors become zero; seats of -1, 0 and 1 must give directions -1, 0 and 1, so a
      // zero floor counts as a stated amount, not as a missing one.
      var zero = FloorBook.Clone(saved);
      foreach (var value in Market(zero, "US").Bases) { value.Daily = 0m; value.Weekly = 0m; value.Monthly = 0m; }
      var zeroComparer = new ReservationFloorComparer(catalog, _ => zero);
      foreach (var ticks in new[] { -1, 0, 1 }) {
        Check(checks, zeroComparer.Compare(ReservationFor(catalog, "US", 6, ticks, new DateTime(2026, 10, 2))).Direction == ticks,
          "Cero es un importe informado: " + ticks);
      }
      var negativeFloor = FloorBook.Clone(zero);
      // Every US base is zero here, so whichever base ECMR builds on, base plus this dependency
      // gives a weekly floor of -1.23, and seats of -1.24, -1.23 and -1.22 must compare by their
      // sign.
      negativeFloor.Dependencies.Single(x => x.Market == "US" && x.Class == "ECMR").Weekly = -1.23m;
      var negativeComparer = new ReservationFloorComparer(catalog, _ => negativeFloor);
      foreach (var ticks in new[] { -1, 0, 1 }) {
        var reservation = ReservationFor(catalog, "US", 6, -1.23m + ticks * .01m, new DateTime(2026, 10, 2));
        reservation.VehicleClass = "ECMR";
        Check(checks, negativeComparer.Compare(reservation).Direction == ticks,
          "Piso recalculado negativo se compara con su signo: " + ticks);
      }
      var periodIndependent = FloorBook.Clone(saved);
      {
        var ecar = Market(periodIndependent, "US").Bases.Single(x => x.Class == "ECAR");
        // These amounts are deliberately inconsistent: 999 daily is far above 7.13 weekly.
        // Matching 6 days at 7.13 and 24 days at 888.88 shows that each period uses its own stored
        // amount, not one scaled from another period.
        ecar.Daily = 999m; ecar.Weekly = 7.13m; ecar.Monthly = 888.88m;
        var distinctPeriods = new ReservationFloorComparer(catalog, _ => periodIndependent);
        Check(checks, distinctPeriods.Compare(ReservationFor(catalog, "US", 6, 7.13m, new DateTime(2026, 10, 2))).Direction == 0,
          "Semanal usa importe propio aunque diario sea incompatible con una multiplicación por seis");
        Check(checks, distinctPeriods.Compare(ReservationFor(catalog, "US", 24, 888.88m, new DateTime(2026, 10, 2))).Direction == 0,
          "Mensual usa importe propio aunque semanal sea incompatible con una multiplicación por cuatro");
      }
    }

    // Mantiene un SQLite propio en una carpeta sintética nueva. Si alguna aserción
    // falla, la cláusula finally cierra la conexión antes de liberar el mensaje para Program.
    public static Dictionary<string, object> Run(string catalogPath, string dataDir) {
      // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder. The
      // folder is not deleted, and its path is returned as syntheticDirectory.
      var root = Path.Combine(Path.GetFullPath(dataDir), "floor-comparison-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(root);
      var database = Path.Combine(root, "synthetic.sqlite");
      var checks = new List<string>();
      var catalog = new Catalog(catalogPath);
      var book = new FloorBook(catalog);
      var date = new DateTime(2026, 10, 2);
      Store store = null;
      try {
        // Sin una versión efectiva, la referencia interna del libro no es una versión guardada.
        store = new Store(database);
        // The resolver reads the new store before any version is saved, so nothing is in effect on
        // the date; the book's built-in reference must not be used in its place.
        var noVersion = new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d))
          .Compare(ReservationFor(catalog, "US", 1, 17.13m, date));
        Check(checks, noVersion.Direction == null && noVersion.Reason.Contains("No hay una versión"),
          "SQLite nuevo sin versión no usa referencia original como activa");
        // SaveFloorVersion returns the stored copy carrying its Id, and every later check compares
        // against that returned object rather than the draft passed in.
        var saved = store.SaveFloorVersion(Version(book, "Default sintético F06"));
        var activation = store.ActivateFloorVersion(saved.Id, true);
        var reservation = ReservationFor(catalog, "US", 6, 120.06m, date);
        var batch = new ImportBatch { FileName = "SYNTHETIC-F06", FileHash = CoreCodec.Hash("SYNTHETIC-F06"),
          Sheet = "Synthetic", ReportDate = date, Rows = new List<Reservation> { reservation } };
        // The reservation is committed so that the database snapshot includes a real reservation
        // row and import row, and not only empty tables.
        Check(checks, store.Commit(batch).CanCommit, "Reserva sintética persistida para comprobar conservación real");
        var databaseSnapshot = DatabaseSnapshot(database);
        var savedSnapshot = FloorVersionCodec.Encode(saved);
        var reservationSnapshot = CoreCodec.Encode(reservation);
        Arithmetic(catalog, book, checks, saved);
        // This extra comparison goes through the store-backed resolver, so the snapshot check that
        // follows also covers reads made through Store, not only the in-memory versions used by
        // Arithmetic.
        new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d)).Compare(reservation);
        Check(checks, databaseSnapshot == DatabaseSnapshot(database) && savedSnapshot == FloorVersionCodec.Encode(saved) &&
          reservationSnapshot == CoreCodec.Encode(reservation),
          "Comparaciones conservan bytes de reservas/importaciones/pisos/activaciones SQLite y DTOs");
        Missing(checks, catalog, saved, r => r.SeatPrice = null, "Seat Price");
        Missing(checks, catalog, saved, r => r.Days = 0, "días");
        Missing(checks, catalog, saved, r => r.Days = -1, "días");
        Missing(checks, catalog, saved, r => r.Pickup = null, "retiro");
        Missing(checks, catalog, saved, r => r.ProductCode = "!!UNKNOWN", "mercado");
        Missing(checks, catalog, saved, r => r.ProductCode = null, "mercado");
        Missing(checks, catalog, saved, r => r.VehicleClass = null, "clase");
        // Vehicle class must match exactly: lower case, surrounding spaces and a prefix of a real
        // class each give the "clase exacta" reason.
        Missing(checks, catalog, saved, r => r.VehicleClass = "ecar", "clase exacta");
        Missing(checks, catalog, saved, r => r.VehicleClass = " ECAR ", "clase exacta");
        Missing(checks, catalog, saved, r => r.VehicleClass = "ECM", "clase exacta");
        // Each of these values is treated as not being a currency code at all ("moneda"), while a
        // well-formed code that differs from the floor's currency gets "difiere" instead.
        foreach (var currency in new[] { "", null, "$", "US", "USDD", "123", "U$D", "US D", "ÜSD" })
          Missing(checks, catalog, saved, r => r.Currency = currency, "moneda");
        Missing(checks, catalog, saved, r => r.Currency = "EUR", "difiere");
        var valid = ReservationFor(catalog, "US", 6, 120.06m, date);
        // Surrounding whitespace and case are ignored for the comparison, and the result reports
        // "USD", yet the reservation keeps its original text.
        valid.Currency = "  usd \t";
        var explicitCurrency = new ReservationFloorComparer(catalog, _ => saved).Compare(valid);
        Check(checks, explicitCurrency.Direction == 0 && explicitCurrency.Currency == "USD" && valid.Currency == "  usd \t",
          "Código de moneda explícito ignora case y espacios externos sin mutación");
        valid.TotalPrice = null;
        Check(checks, new ReservationFloorComparer(catalog, _ => saved).Compare(valid).Direction == 0,
          "Total Price ausente no sustituye Seat Price ni bloquea comparación");
        Check(checks, new ReservationFloorComparer(catalog, _ => saved).Compare(null).Direction == null,
          "Reserva nula devuelve razón sin excepción");
        var noCurrency = FloorBook.Clone(saved);
        // An empty currency on the floor side is not read as USD, so the comparison returns a
        // reason instead of assuming a match.
        Market(noCurrency, "US").Currency = "";
        Check(checks, new ReservationFloorComparer(catalog, _ => noCurrency).Compare(reservation).Direction == null,
          "Piso sin moneda explícita no supone USD");
        var invalid = FloorBook.Clone(saved);
        invalid.Markets.RemoveAt(0);
        Check(checks, new ReservationFloorComparer(catalog, _ => invalid).Compare(reservation).Direction == null,
          "Versión incompleta produce razón sin excepción rutinaria en UI");
        // The comparer catches a resolver that throws, and turns it into a null direction so that
        // the caller never sees the IOException.
        Check(checks, new ReservationFloorComparer(catalog, _ => { throw new IOException("Synthetic failure"); })
          .Compare(reservation).Direction == null, "Fallo rutinario de lectura produce razón sin excepción a UI");
        // La caché conserva instantáneas; el resolutor se invoca una vez por fecha, sin importar hora ni mercado.
        var resolutions = 0;
        Func<DateTime, FloorVersion> countingResolver = d => { resolutions++; return store.GetEffectiveFloorVersion(d); };
        var cached = new ReservationFloorComparer(catalog, countingResolver);
        cached.Compare(reservation);
        // Same calendar date 23 hours later and in the LAC market: the counter must stay at 1, so
        // the cache is keyed by date alone and one resolved version serves every market.
        var laterSameDate = ReservationFor(catalog, "LAC", 6, 120.06m, date.AddHours(23));
        cached.Compare(laterSameDate);
        cached.Compare(reservation);
        Check(checks, resolutions == 1, "Caché resuelve una vez por fecha, ignorando hora y compartiendo mercados");
        var cachedCopy = cached.Compare(reservation);
        // Compare hands out a copy, so setting Direction to 123 here must not show up in the next
        // result for the same reservation.
        cachedCopy.Direction = 123;
        Check(checks, cached.Compare(reservation).Direction == 0,
          "Resultado público modificado no altera caché interno");
        var sourceCopy = FloorBook.Clone(saved);
        var preservingCache = new ReservationFloorComparer(catalog, _ => sourceCopy);
        preservingCache.Compare(reservation);
        // Changing the resolver's own object after the first Compare must not change the cached
        // result, so the comparer keeps its own copy of the version.
        sourceCopy.Markets.Single(m => m.Market == "US").Bases.Single(x => x.Class == "ECAR").Weekly = 999m;
        Check(checks, preservingCache.Compare(reservation).Direction == 0,
          "Caché conserva instantánea y no queda expuesto al DTO del resolver");
        var portable = Version(book, "Dependencias propias F06");
        // Un único valor distinto aísla cada base: 30/200/700, 31/201/701, 32/…, 33/…
        // Esto no permite que otra clase o moneda explique una dirección incorrecta.
        foreach (var market in portable.Markets) {
          var marketIndex = Array.IndexOf(FloorBook.Markets, market.Market);
          // The currency and the base amounts depend on each market's position in
          // FloorBook.Markets; index 1, for example, gives PYG with 31/201/701, so a floor taken
          // from the wrong market cannot match by chance.
          market.Currency = new[] { "USD", "PYG", "EUR", "CAD" }[marketIndex];
          foreach (var value in market.Bases) {
            value.Daily = 30m + marketIndex;
            value.Weekly = 200m + marketIndex;
            value.Monthly = 700m + marketIndex;
          }
        }
        // The same SFAR dependency is applied in every market and added to that market's base; the
        // negative weekly amount shows that dependencies can lower a floor.
        foreach (var value in portable.Dependencies.Where(x => x.Class == "SFAR")) {
          value.Daily = .25m; value.Weekly = -7.13m; value.Monthly = 8.99m;
        }
        var savedPortable = store.SaveFloorVersion(portable);
        store.ActivateFloorVersion(savedPortable.Id, true);
        // This comparer reads the version back from SQLite, so the dependency edits must survive
        // SaveFloorVersion and GetEffectiveFloorVersion.
        var materialized = new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d));
        foreach (var market in FloorBook.Markets) foreach (var days in new[] { 1, 6, 24 }) {
          // These are the SFAR dependency amounts on top of the base: 30.25, 192.87 and 708.99 for
          // market index 0; the market offset is added on the next line.
          var baseValue = days == 1 ? 30.25m : days == 6 ? 192.87m : 708.99m;
          // For market index 2 and 6 days this gives 192.87 + 2 = 194.87, which is 202 - 7.13, the
          // expected weekly floor.
          var seat = baseValue + Array.IndexOf(FloorBook.Markets, market);
          var current = ReservationFor(catalog, market, days, seat, date);
          current.VehicleClass = "SFAR";
          // The reservation takes that market's floor currency, so the currency check cannot be
          // why a comparison fails.
          current.Currency = Market(savedPortable, market).Currency;
          var comparison = materialized.Compare(current);
          Check(checks, comparison.Direction == 0 && comparison.PeriodFloor == seat && comparison.VersionId == savedPortable.Id,
            "SQLite usa dependencia editada de versión " + market + " " + days);
        }
        var legacy = FloorBook.Clone(portable);
        legacy.Name = "Legado sin instantánea F06";
        // With Dependencies null, the expected floor for 6 days at 249.5 is the weekly base 200
        // plus 49.5, so the dependency must come from somewhere other than the version's own
        // now-null list.
        legacy.Dependencies = null;
        var savedLegacy = store.SaveFloorVersion(legacy);
        store.ActivateFloorVersion(savedLegacy.Id, true);
        var legacyReservation = ReservationFor(catalog, "US", 6, 249.5m, date);
        legacyReservation.VehicleClass = "SFAR";
        var snapshotBeforeLegacy = DatabaseSnapshot(database);
        var legacyComparison = new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d))
          .Compare(legacyReservation);
        Check(checks, legacyComparison.Direction == 0 && legacyComparison.PeriodFloor == 249.5m,
          "Versión legada usa dependencia semanal original US SFAR 49,5 sobre base 200");
        // Comparing must leave the stored legacy version with null Dependencies and leave the
        // database unchanged, so the fallback is worked out in memory only.
        Check(checks, DatabaseSnapshot(database) == snapshotBeforeLegacy &&
          store.GetFloorVersions().Single(x => x.Id == savedLegacy.Id).Dependencies == null,
          "Comparar legado no materializa ni reescribe instantánea anterior");
        // Reactiva el Default y agrega una temporada que se superpone por fechas.
        activation = store.ActivateFloorVersion(saved.Id, true);
        var overlapSaved = Version(book, "Temporada F06");
        overlapSaved.ValidFrom = "2026-12-20"; overlapSaved.ValidTo = "2027-01-05";
        Market(overlapSaved, "US").Bases.Single(x => x.Class == "ECAR").Daily = 50m;
        overlapSaved = store.SaveFloorVersion(overlapSaved);
        // The season is activated with false while the Default uses true. Its ECAR daily floor of
        // 50 differs from the Default's 17.13, so the seat that matches shows which version was
        // used.
        var overlapActivation = store.ActivateFloorVersion(overlapSaved.Id, false);
        // The four pickups are the day before, both inclusive ends and the day after the season;
        // only the middle two must resolve to the season.
        foreach (var pickup in new[] { new DateTime(2026, 12, 19), new DateTime(2026, 12, 20), new DateTime(2027, 1, 5), new DateTime(2027, 1, 6) }) {
          var inside = pickup >= new DateTime(2026, 12, 20) && pickup <= new DateTime(2027, 1, 5);
          var reservationForDate = ReservationFor(catalog, "US", 1, inside ? 50m : 17.13m, pickup);
          var comparison = new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d)).Compare(reservationForDate);
          Check(checks, comparison.Direction == 0 && comparison.VersionId == (inside ? overlapSaved.Id : saved.Id),
            "Temporada inclusiva y Default por fecha retiro " + pickup.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        // Una instancia conserva lo ya resuelto aunque luego cambie la activación.
        var ambiguous = ReservationFor(catalog, "US", 1, 50m, new DateTime(2026, 12, 25));
        var ambiguousComparer = new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d));
        ambiguousComparer.Compare(ambiguous);
        // The comparer resolved 25 Dec before this deactivation, so its cached version is the
        // season and must stay so.
        store.DeactivateFloorActivation(overlapActivation.Id);
        Check(checks, ambiguousComparer.Compare(ambiguous).VersionId == overlapSaved.Id,
          "Instancia mantiene snapshot de un refresco tras cambio de activación");
        var fresh = new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d)).Compare(ambiguous);
        // A new comparer resolves the Default again; 50 against a daily floor of 17.13 gives
        // direction 1.
        Check(checks, fresh.VersionId == saved.Id && fresh.Direction == 1 &&
          fresh.Tooltip.Contains("activaciones habilitadas actuales") && fresh.Tooltip.Contains("no reconstruye"),
          "Instancia nueva observa desactivación y explica resolución actual, no histórica");
        // With both the season and the Default deactivated, nothing is in effect for the date, so
        // the comparison must give a reason instead of a direction.
        store.DeactivateFloorActivation(activation.Id);
        Check(checks, new ReservationFloorComparer(catalog, d => store.GetEffectiveFloorVersion(d)).Compare(ambiguous).Direction == null,
          "Sin temporada ni Default habilitados deja dirección nula");
      } finally {
        if (store != null) store.Dispose();
      }
      // "passed" is reached only when no Check threw, so when the method returns it is always
      // true.
      return new Dictionary<string, object> { { "passed", true }, { "count", checks.Count },
        { "checks", checks.ToArray() }, { "syntheticDirectory", root } };
    }
  }
}
