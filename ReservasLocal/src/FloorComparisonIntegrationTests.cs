/*
 * Runs an end-to-end check of seat-price-versus-floor comparison against a fresh SQLite store and
 * a live MainForm. It writes floor versions, commits a synthetic two-sheet report, then drives the
 * form through private fields and methods by reflection. It covers paging, filtering, the detail
 * panel, sorting, navigation between views, dated seasons, backup and restore, and a reopen of the
 * same database. The checks must run in this order because each step builds on the form and store
 * state left by the one before.
 */
namespace ReservasLocal
{
public static class FloorComparisonIntegrationTests
{
    private static readonly System.DateTime Day = new System.DateTime(2026, 10, 2);
    private static readonly System.DateTime Pickup = new System.DateTime(2026, 10, 10);
    /// <summary>
    /// Throws on the first failed check, with a fixed prefix, so the returned list only ever holds
    /// the messages of checks that passed, in the order they ran.
    /// </summary>
    private static void Check(System.Collections.Generic.List<string> checks, bool valid, string message)
    {
        if (!valid)
        {
            throw new System.InvalidOperationException("F06 integración: " + message);
        }
        checks.Add(message);
    }
    /// <summary>
    /// Reads a non-public instance field of the runtime type; a wrong name leaves GetField null and
    /// the cast or GetValue call then throws.
    /// </summary>
    private static T Field<T>(object instance, string name)
    {
        return (T)instance.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(instance);
    }
    private static void Set(object instance, string name, object value)
    {
        instance.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(instance, value);
    }
    /// <summary>
    /// Single requires exactly one non-public instance method with this name and argument count, so
    /// overloads of equal arity fail here. DoEvents then pumps pending UI messages so the grid
    /// reflects the call before the next check reads it.
    /// </summary>
    private static void Call(object instance, string name, params object[] args)
    {
        System.Linq.Enumerable.Single<System.Reflection.MethodInfo>(instance.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic), new System.Func<System.Reflection.MethodInfo, bool>((System.Reflection.MethodInfo m) =>
        {
            return m.Name == name && m.GetParameters().Length == args.Length;
        })).Invoke(instance, args);
        System.Windows.Forms.Application.DoEvents();
    }
    /// <summary>
    /// Builds a sold reservation whose seat and total price are equal and whose return date is the
    /// shared Pickup plus the given days. Raw formats the price with the invariant culture, so 155m
    /// becomes "155" on any locale.
    /// </summary>
    private static Reservation Row(Product product, string id, int days, decimal seat, int source)
    {
        return new Reservation
        {
            Id = id,
            Brand = product.Brand,
            ProductCode = product.Prefix + "1PY",
            VehicleClass = "ECAR",
            Days = days,
            SeatPrice = new System.Nullable<decimal>(seat),
            TotalPrice = new System.Nullable<decimal>(seat),
            Currency = "USD",
            Pickup = new System.Nullable<System.DateTime>(Pickup),
            ReturnDate = new System.Nullable<System.DateTime>(Pickup.AddDays(days)),
            SourceRow = source,
            Raw = new System.Collections.Generic.Dictionary<string, string>
            {
                { "Status Desc", "Sold" },
                { "Seat Price", seat.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            }
        };
    }
    /// <summary>
    /// Every market of the new version is set to USD, and its ECAR base gets the given daily,
    /// weekly and monthly amounts; Single throws if a market has no ECAR base or more than one.
    /// </summary>
    private static FloorVersion Version(FloorBook book, string name, decimal daily, decimal weekly, decimal monthly)
    {
        FloorVersion version = book.NewVersion(name);
        foreach (FloorDraft market in version.Markets)
        {
            market.Currency = "USD";
            FloorBaseValue ecar = System.Linq.Enumerable.Single<FloorBaseValue>(market.Bases, new System.Func<FloorBaseValue, bool>((FloorBaseValue b) => b.Class == "ECAR"));
            ecar.Daily = daily;
            ecar.Weekly = weekly;
            ecar.Monthly = monthly;
        }
        return version;
    }
    public static System.Collections.Generic.Dictionary<string, object> Run(string catalogPath, string dataDir)
    {
        // The test needs an empty database, so an existing file aborts the run rather than mixing
        // with older data.
        System.IO.Directory.CreateDirectory(dataDir);
        string databasePath = System.IO.Path.Combine(dataDir, "floor-integration.sqlite");
        if (System.IO.File.Exists(databasePath))
        {
            throw new System.IO.IOException("La prueba requiere una base nueva.");
        }
        System.Collections.Generic.List<string> checks = new System.Collections.Generic.List<string>();
        Catalog catalog = new Catalog(catalogPath);
        FloorBook floors = new FloorBook(catalog);
        // First throws if the catalog has no product whose family is "US".
        Product us = System.Linq.Enumerable.First<Product>(catalog.Products, new System.Func<Product, bool>((Product p) => p.Family == "US"));
        using (Store store = new Store(databasePath))
        {
            FloorVersion defaultVersion = store.SaveFloorVersion(Version(floors, "Default sintética", 30m, 120m, 480m));
            // The default version is activated with true here, while the dated season later in the
            // run uses false.
            store.ActivateFloorVersion(defaultVersion.Id, true);
            System.Collections.Generic.List<Reservation> rows = new System.Collections.Generic.List<Reservation>
            {
                Row(us, "CASE-ABOVE", 5, 155m, 2),
                Row(us, "CASE-BELOW", 6, 114m, 3),
                Row(us, "CASE-EQUAL", 20, 400m, 4),
                Row(us, "CASE-MONTH", 21, 441m, 5),
                Row(us, "CASE-CURRENCY", 5, 155m, 6)
            };
            // Only CASE-CURRENCY uses EUR; because every floor market is USD, it is expected to
            // stay without a comparison.
            rows[4].Currency = "EUR";
            // The 102 LOAD rows plus the 5 CASE rows give 107 rows, so the first page holds 100
            // rows and the second holds 7.
            for (int i = 0; i < 102; i++)
            {
                rows.Add(Row(us, "LOAD-" + i.ToString("000"), 6, 126m, 7 + i));
            }
            // Both sheets share one file name and hash. The Modified sheet reuses the CASE-ABOVE
            // id with 140 instead of 155, to show that each sheet is compared on its own snapshot.
            string hash = CoreCodec.Hash("F06 synthetic comparison integration");
            string fileName = "f06-synthetic.xlsx";
            Reservation changed = Row(us, "CASE-ABOVE", 5, 140m, 2);
            changed.ModifiedDate = new System.Nullable<System.DateTime>(Day.AddDays(-1));
            ReportBatch report = new ReportBatch
            {
                FileName = fileName,
                FileHash = hash,
                Next60 = new ImportBatch { FileName = fileName, FileHash = hash, Sheet = "Next 60 Days", Rows = rows },
                ModifiedPresent = true,
                Modified = new ImportBatch { FileName = fileName, FileHash = hash, Sheet = "Modified Yesterday", Rows = new System.Collections.Generic.List<Reservation> { changed } }
            };
            report.SetReferenceDate(new System.Nullable<System.DateTime>(Day));
            Check(checks, store.CommitReport(report).CanCommit, "reporte sintético persiste con observaciones diferentes por hoja");
            // Snapshot of id, seat price and days for every stored reservation, compared again
            // near the end to prove that the UI work never rewrote the persisted data.
            string persisted = string.Join("|", System.Linq.Enumerable.Select<Reservation, string>(System.Linq.Enumerable.OrderBy<Reservation, string>(store.GetReservations(), new System.Func<Reservation, string>((Reservation r) => r.Id)), new System.Func<Reservation, string>((Reservation r) => r.Id + ":" + r.SeatPrice + ":" + r.Days)));
            // The clock delegate pins the form's current day to Day, so the reference date does
            // not depend on the machine clock.
            using (MainForm form = new MainForm(store, catalog, databasePath, () => Day))
            {
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                System.Windows.Forms.DataGridView grid = Field<System.Windows.Forms.DataGridView>(form, "grid");
                SeatPriceIndicator indicator = Field<SeatPriceIndicator>(form, "seatPriceIndicator");
                System.Windows.Forms.TextBox search = Field<System.Windows.Forms.TextBox>(form, "search");
                Check(checks, indicator.GetComparison("CASE-ABOVE").Direction == 1
                    && indicator.GetComparison("CASE-BELOW").Direction == -1
                    && indicator.GetComparison("CASE-EQUAL").Direction == 0
                    && indicator.GetComparison("CASE-MONTH").Direction == 1, "Next 60 aplica diaria, semanal y mensual con tres relaciones");
                Check(checks, !indicator.GetComparison("CASE-CURRENCY").Direction.HasValue, "moneda distinta permanece sin comparación en tabla integrada");
                Check(checks, grid.Rows.Count == 100, "paginación mantiene cien filas y sus indicadores");
                // Jumping to page index 1 should show the remaining 7 LOAD rows; the check expects
                // each of them to have a comparison with direction 1.
                Set(form, "page", 1);
                Call(form, "RenderPage");
                Check(checks, grid.Rows.Count == 7 && System.Linq.Enumerable.All<System.Windows.Forms.DataGridViewRow>(System.Linq.Enumerable.Cast<System.Windows.Forms.DataGridViewRow>(grid.Rows), (System.Windows.Forms.DataGridViewRow r) =>
                {
                    int? comparison = indicator.GetComparison(System.Convert.ToString(r.Cells["Reserva"].Value)).Direction;
                    return (comparison.GetValueOrDefault() == 1) && comparison.HasValue;
                }), "segunda página renueva comparaciones para sus reservas");
                // Filtering on "CASE" leaves the five CASE rows and must reset paging to index 0.
                search.Text = "CASE";
                Call(form, "ApplyFilters");
                Check(checks, grid.Rows.Count == 5 && Field<int>(form, "page") == 0, "filtrar vuelve a primera página y conserva cinco comparaciones");
                System.Windows.Forms.DataGridViewRow aboveRow = System.Linq.Enumerable.Single<System.Windows.Forms.DataGridViewRow>(System.Linq.Enumerable.Cast<System.Windows.Forms.DataGridViewRow>(grid.Rows), (System.Windows.Forms.DataGridViewRow r) => System.Convert.ToString(r.Cells["Reserva"].Value) == "CASE-ABOVE");
                // Selecting the Seat Price cell of CASE-ABOVE before ShowSelection makes the
                // detail panel describe that reservation.
                grid.CurrentCell = aboveRow.Cells["Seat Price"];
                Call(form, "ShowSelection", true);
                Check(checks, MatchesFloorSummary(Field<System.Windows.Forms.RichTextBox>(form, "detail").Text, indicator.GetComparison("CASE-ABOVE")), "la ficha breve muestra el piso y la relación correctos de la reserva");
                // Replacing the comparison map with an empty one and re-rendering checks that the
                // open detail panel is rebuilt from whatever map the indicator holds after the
                // redraw.
                indicator.SetComparisons(new System.Collections.Generic.Dictionary<string, ReservationFloorComparison>());
                Call(form, "RenderPage");
                string selectedReservation = System.Convert.ToString(grid.CurrentRow.Cells["Reserva"].Value);
                Check(checks, MatchesFloorSummary(Field<System.Windows.Forms.RichTextBox>(form, "detail").Text, indicator.GetComparison(selectedReservation)), "reenlazar tabla con ficha abierta actualiza el resumen de piso después del nuevo mapa");
                Field<System.Windows.Forms.SplitContainer>(form, "split").Panel2Collapsed = true;
                // RenderPage rebuilds the grid rows, so the CASE-ABOVE row is looked up again
                // instead of reusing the earlier reference.
                aboveRow = System.Linq.Enumerable.Single<System.Windows.Forms.DataGridViewRow>(System.Linq.Enumerable.Cast<System.Windows.Forms.DataGridViewRow>(grid.Rows), (System.Windows.Forms.DataGridViewRow r) => System.Convert.ToString(r.Cells["Reserva"].Value) == "CASE-ABOVE");
                Check(checks, aboveRow.Cells["Seat Price"].Value is decimal && (decimal)aboveRow.Cells["Seat Price"].Value == 155m, "precio subyacente sigue siendo decimal original");
                // A fixed column width and scroll offset are set so the check can tell whether
                // re-filtering with the new sort keeps them. With the CASE filter still on, a
                // descending sort on seat price puts 441 first.
                grid.Columns["Seat Price"].Width = 150;
                grid.HorizontalScrollingOffset = 170;
                int xBeforeSort = grid.HorizontalScrollingOffset;
                Set(form, "sortKey", "Seat Price");
                Set(form, "descending", true);
                Call(form, "ApplyFilters");
                Check(checks, (decimal)grid.Rows[0].Cells["Seat Price"].Value == 441m
                    && grid.Columns["Seat Price"].Width == 150
                    && grid.HorizontalScrollingOffset == xBeforeSort, "orden numérico y ancho/scroll persisten con flechas");
                // The scroll offset is reset before the screenshots, which are saved into dataDir
                // at two window sizes.
                grid.HorizontalScrollingOffset = 0;
                form.Size = new System.Drawing.Size(1366, 768);
                System.Windows.Forms.Application.DoEvents();
                form.SaveScreenshot(System.IO.Path.Combine(dataDir, "comparacion-1366.png"));
                form.Size = new System.Drawing.Size(1040, 650);
                System.Windows.Forms.Application.DoEvents();
                form.SaveScreenshot(System.IO.Path.Combine(dataDir, "comparacion-1040.png"));
                // The search text is cleared first so the "CASE" filter does not carry over into
                // the other views.
                search.Clear();
                Call(form, "NavigateTo", "activity");
                // The activity view shows the single Modified row: the same CASE-ABOVE id, but at
                // 140 with direction -1, unlike the +1 it gets in Next 60.
                Check(checks, grid.Rows.Count == 1 && indicator.GetComparison("CASE-ABOVE").Direction == -1 && (decimal)grid.Rows[0].Cells["Seat Price"].Value == 140m, "Modified compara su snapshot propio aunque el ID coincida con Next 60");
                Call(form, "NavigateTo", "cumulative");
                Check(checks, indicator.GetComparison("CASE-ABOVE").Direction == 1, "Acumulada compara su importe comercial propio");
                Call(form, "NavigateTo", "floors");
                // The season's validity window is the single day equal to the shared Pickup date,
                // and its amounts are higher than the default's. It is saved while the form sits
                // on the floors view, so returning to next60 must drop the cached comparison.
                FloorVersion future = Version(floors, "Temporada futura", 40m, 180m, 720m);
                future.ValidFrom = "2026-10-10";
                future.ValidTo = "2026-10-10";
                future = store.SaveFloorVersion(future);
                FloorActivation futureActivation = store.ActivateFloorVersion(future.Id, false);
                Call(form, "NavigateTo", "next60");
                Check(checks, indicator.GetComparison("CASE-ABOVE").Direction == -1 && indicator.GetComparison("CASE-ABOVE").VersionId == future.Id, "volver de Pisos toma temporada de retiro futura y descarta caché anterior");
                Call(form, "NavigateTo", "floors");
                // Deactivating the season should put CASE-ABOVE back under the default version,
                // with direction 1.
                store.DeactivateFloorActivation(futureActivation.Id);
                Call(form, "NavigateTo", "next60");
                Check(checks, indicator.GetComparison("CASE-ABOVE").Direction == 1 && indicator.GetComparison("CASE-ABOVE").VersionId == defaultVersion.Id, "desactivar temporada devuelve comparación a Default al volver");
                // The backup is taken while only the first default is active, so restoring it must
                // undo the higher default saved just after.
                string backup = System.IO.Path.Combine(dataDir, "floor-backup.sqlite");
                store.Backup(backup);
                FloorVersion changedDefault = store.SaveFloorVersion(Version(floors, "Otro Default", 80m, 480m, 1920m));
                store.ActivateFloorVersion(changedDefault.Id, true);
                Call(form, "Reload");
                Check(checks, indicator.GetComparison("CASE-ABOVE").Direction == -1, "refrescar usa el nuevo Default");
                store.Restore(backup);
                // The floor view's version list is refreshed before Reload, so the form works from
                // the restored versions.
                Field<FloorTablesView>(form, "floorView").RefreshVersions();
                Call(form, "Reload");
                Check(checks, indicator.GetComparison("CASE-ABOVE").Direction == 1 && indicator.GetComparison("CASE-ABOVE").VersionId == defaultVersion.Id, "restauración real y recarga recuperan comparaciones del respaldo");
                Check(checks, string.Join("|", System.Linq.Enumerable.Select<Reservation, string>(System.Linq.Enumerable.OrderBy<Reservation, string>(store.GetReservations(), new System.Func<Reservation, string>((Reservation r) => r.Id)), new System.Func<Reservation, string>((Reservation r) => r.Id + ":" + r.SeatPrice + ":" + r.Days))) == persisted, "consultar/pintar/comparar preserva reservas persistidas");
                form.Close();
            }
        }
        // A new Store on the same file and a new form check that the comparison is rebuilt only
        // from what was persisted.
        using (Store reopened = new Store(databasePath))
        using (MainForm form = new MainForm(reopened, catalog, databasePath, () => Day))
        {
            form.Show();
            System.Windows.Forms.Application.DoEvents();
            int? direction = Field<SeatPriceIndicator>(form, "seatPriceIndicator").GetComparison("CASE-ABOVE").Direction;
            Check(checks, direction.GetValueOrDefault() == 1 && direction.HasValue, "reinicio reconstruye el indicador desde pisos y reservas persistidos");
            form.Close();
        }
        return new System.Collections.Generic.Dictionary<string, object>
        {
            { "passed", true },
            { "checks", checks }
        };
    }
    /// <summary>
    /// With no comparison, no direction or no daily floor, the detail text must lack the floor line
    /// altogether. Otherwise it must show the formatted daily floor and the relation phrase picked
    /// by the sign of the direction, and must not contain "FUENTES".
    /// </summary>
    private static bool MatchesFloorSummary(string text, ReservationFloorComparison comparison)
    {
        if (comparison == null || !comparison.Direction.HasValue || !comparison.DailyFloor.HasValue)
        {
            return !text.Contains("Piso diario equivalente:");
        }
        string relation = comparison.Direction.Value > 0 ? "por encima" : (comparison.Direction.Value < 0 ? "por debajo" : "igual al piso");
        return text.Contains("Piso diario equivalente: " + DisplayFormats.Money(comparison.DailyFloor))
            && text.Contains(relation)
            && !text.Contains("FUENTES");
    }
}
}
