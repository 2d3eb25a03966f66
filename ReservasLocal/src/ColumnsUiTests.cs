/*
 * Runs an end-to-end test of the reservation grid's columns against a new SQLite database created
 * in an isolated output directory. Run seeds three synthetic reservations, saves a legacy
 * grid-view preference, and builds a ReservationTable to check raw headers, aliases and collisions
 * with computed columns. It then opens MainForm and drives search, sorting and screenshots through
 * reflection on private members, changes one column's layout, and reopens the store to check that
 * the layout persists and that the restore-view button works. Every check goes through Check,
 * which throws on the first failure. Snapshot comparisons after each step confirm that stored
 * prices and Raw fields never change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ReservasLocal;

public static class ColumnsUiTests {
  /// <summary>
  /// Used only as the ReportDate of the synthetic import batch.
  /// </summary>
  static readonly DateTime ReferenceDate = new DateTime(2026, 9, 30);

  /// <summary>
  /// Detached copy of the fields the test treats as immutable; StoreMatchesSnapshot compares
  /// reloaded reservations against it.
  /// </summary>
  sealed class ReservationSnapshot {
    public decimal? SeatPrice;
    public decimal? TotalPrice;
    public Dictionary<string, string> Raw;
  }

  /// <summary>
  /// Preconditions: an STA thread, an existing catalog file, a non-blank output directory, and no
  /// columns.sqlite already in that directory. The directory is created if missing, and screenshots
  /// are written beside the database. On success it returns the labels of the passed checks and the
  /// reservation and source-column counts.
  /// </summary>
  public static Dictionary<string, object> Run(string catalogPath, string outputDir) {
    // WinForms forms and controls must be created on a single-threaded apartment thread, so other
    // threads are refused before anything is created.
    if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
      throw new InvalidOperationException("La prueba de columnas requiere un hilo STA.");
    if (String.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
      throw new FileNotFoundException("No se encontró el catálogo para la prueba de columnas.", catalogPath);
    if (String.IsNullOrWhiteSpace(outputDir)) throw new ArgumentException("Se requiere un directorio aislado para la prueba.", "outputDir");

    outputDir = Path.GetFullPath(outputDir);
    Directory.CreateDirectory(outputDir);
    var database = Path.Combine(outputDir, "columns.sqlite");
    // A new database is required because the commit check below expects every seeded row to count
    // as new; an existing file would make NewCount differ.
    if (File.Exists(database)) throw new IOException("La prueba de columnas exige una base nueva; ya existe columns.sqlite en el directorio indicado.");
    var checks = new List<string>();

    var catalog = new Catalog(catalogPath);
    var seed = SeedReservations();
    // Header order of a pre-migration saved view. It includes "Familia", which the migration is
    // expected to rename to "Mercado".
    var sourceHeaders = new[] { "Producto", "Contract Name", "Reserva", "Days Reserved", "Moneda", "Seat Price", "Total Price", "Daily Rate", "Tipo", "Class", "Descripción simplificada", "Marca", "Retiro", "Nombre", "Apellido", "Devolución", "Adv Book Days", "MOP Desc", "Prod", "Prod Desc.", "Contract ID", "Vendedor", "Familia" };
    var legacyView = CreateLegacyView(sourceHeaders);
    Dictionary<string, ReservationSnapshot> expectedReservations;
    Dictionary<string, string> sourceColumns;

    // First store session: seed, inspect the built table, run the form, and change a column layout
    // before closing.
    using (var store = new Store(database)) {
      var batch = new ImportBatch {
        Rows = seed,
        FileName = "columns-ui-synthetic.xlsx",
        FileHash = CoreCodec.Hash("columns-ui-synthetic-seed-v1"),
        Sheet = "Synthetic",
        ReportDate = ReferenceDate
      };
      var preview = store.Commit(batch);
      // With three seeded rows, this needs a committable preview, NewCount of 3, and 3 stored
      // reservations.
      Check(checks, preview.CanCommit && preview.NewCount == seed.Count && store.GetReservations().Count == seed.Count, "Carga sintética local en base nueva");
      Check(checks, store.GetReservations().All(r => String.IsNullOrEmpty(r.FirstName) && String.IsNullOrEmpty(r.LastName)), "Reservas sintéticas sin datos personales");
      // This snapshot, taken right after the commit, is the baseline for every later
      // StoreMatchesSnapshot check.
      expectedReservations = TakeSnapshot(store.GetReservations());
      // The legacy view is stored as JSON under "grid" before MainForm opens, so the form starts
      // from an old-format preference and has to migrate it.
      store.SetPreference("grid", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(legacyView));

      var current = store.GetReservations();
      var first = current.First(r => r.Id == "SYNTH-000");
      // Only SYNTH-000 is a table row, but all reservations are passed as context. Columns such as
      // "Nuevo campo", which only SYNTH-002 has, must still appear.
      var table = ReservationTable.Build(new List<Reservation> { first }, current, catalog);
      // Maps each Raw header to the table column that shows it. Later checks look columns up
      // through this map instead of by header text.
      sourceColumns = GetSourceColumns(table);
      CheckRawCoverage(checks, table, current, sourceColumns);
      CheckAliasesAndCollisions(checks, table, first, catalog, sourceColumns);
      Check(checks, StoreMatchesSnapshot(store, expectedReservations), "Construir la tabla no altera campos originales ni precios");

      using (var form = new MainForm(store, catalog, database)) {
        ShowAndPump(form);
        var grid = GetField<DataGridView>(form, "grid");
        // The grid needs at least one column for each distinct mapped source column; computed
        // columns may add more.
        Check(checks, grid.Columns.Count >= sourceColumns.Values.Distinct(StringComparer.Ordinal).Count(), "La grilla representa los encabezados originales y las columnas derivadas");
        Check(checks, sourceColumns.Values.All(grid.Columns.Contains), "Todas las columnas Raw quedan disponibles en la grilla inicial");
        // Each column hidden in the legacy view must stay hidden, with "Familia" looked up as
        // "Mercado". The new Diff and %Diff columns must be visible.
        Check(checks, legacyView.Where(p => !p.Value.Visible).All(p => !grid.Columns[p.Key == "Familia" ? "Mercado" : p.Key].Visible)
          && grid.Columns["Diff"].Visible && grid.Columns["%Diff"].Visible, "La migración conserva columnas ocultas y agrega Diff/%Diff visibles una sola vez");
        Check(checks, String.Equals(store.GetPreference("grid.schema"), "3", StringComparison.Ordinal), "La migración por vista se registra como esquema 3");
        CheckLegacyView(checks, grid, sourceHeaders, legacyView);
        CheckGridValues(checks, grid, current, first, catalog, sourceColumns);
        CheckAlignment(checks, grid, sourceColumns);

        var search = GetField<TextBox>(form, "search");
        search.Text = "SYNTH-000";
        // Stopping the timer and calling ApplyFilters directly makes filtering synchronous, so the
        // row count below is read after the filter has run.
        GetField<Timer>(form, "searchTimer").Stop();
        Invoke(form, "ApplyFilters", Type.EmptyTypes);
        Application.DoEvents();
        // IsNewRow excludes the grid's placeholder row from the count.
        Check(checks, grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow) == 1, "El filtro de reserva deja una sola fila visible");
        // SYNTH-002 is filtered out here, yet the column only it supplies must not disappear.
        Check(checks, grid.Columns.Contains(sourceColumns["Nuevo campo"]), "El encabezado que sólo existe en una fila filtrada permanece visible");
        Check(checks, StoreMatchesSnapshot(store, expectedReservations), "Filtrar reservas no altera campos originales ni precios");

        // Clearing the search brings all three rows back before the sort check, which needs all
        // three values.
        search.Clear();
        GetField<Timer>(form, "searchTimer").Stop();
        Invoke(form, "ApplyFilters", Type.EmptyTypes);
        Application.DoEvents();
        CheckNumericSort(checks, grid, sourceColumns["Código numérico"]);
        Check(checks, StoreMatchesSnapshot(store, expectedReservations), "Ordenar la grilla no altera campos originales ni precios");
        // Leaves the form back on tab index 0 with grouping reset, so the later column changes act
        // on the grid's view.
        CaptureProductGroupingViews(form, outputDir);

        // These three changes are checked after reopening: hidden, width 237, DisplayIndex 0.
        var countryColumn = grid.Columns[sourceColumns["Pickup Country Name"]];
        countryColumn.Visible = false;
        countryColumn.Width = 237;
        countryColumn.DisplayIndex = 0;
        form.Close();
        Application.DoEvents();
      }
      Check(checks, StoreMatchesSnapshot(store, expectedReservations), "Cerrar la grilla conserva reservas y precios originales");
      // Reads the "grid" preference after the form has closed to confirm that the stored view uses
      // the new column name.
      CheckViewPreferenceRename(checks, store);
    }

    // Second session: a new Store and form on the same database file, so persisted preferences are
    // read back from disk.
    using (var store = new Store(database))
    using (var form = new MainForm(store, catalog, database)) {
      ShowAndPump(form);
      var grid = GetField<DataGridView>(form, "grid");
      var countryColumn = grid.Columns[sourceColumns["Pickup Country Name"]];
      Check(checks, !countryColumn.Visible && countryColumn.Width == 237 && countryColumn.DisplayIndex == 0,
        "Ocultar, mover y redimensionar una columna original persiste al reabrir Store");
      Check(checks, String.Equals(store.GetPreference("grid.schema"), "3", StringComparison.Ordinal), "La vista reabierta conserva el esquema de preferencias migrado");
      Check(checks, StoreMatchesSnapshot(store, expectedReservations), "Reabrir Store conserva campos originales y precios");

      var restore = FindButton(form, "Restaurar vista");
      // The button is found by its exact text anywhere in the control tree; a missing button
      // aborts the run.
      if (restore == null) throw new InvalidOperationException("No se encontró el botón Restaurar vista durante la prueba de columnas.");
      restore.PerformClick();
      Application.DoEvents();
      Check(checks, grid.Columns.Cast<DataGridViewColumn>().All(c => c.Visible), "Restaurar vista vuelve a mostrar todas las columnas");
      Check(checks, StoreMatchesSnapshot(store, expectedReservations), "Restaurar la vista no altera reservas ni precios originales");
      form.Close();
      Application.DoEvents();
    }

    // "passed" is a constant true, because any failed check has already thrown.
    return new Dictionary<string, object> {
      { "passed", true },
      { "checks", checks },
      { "reservationCount", expectedReservations.Count },
      { "sourceColumnCount", sourceColumns.Count }
    };
  }

  /// <summary>
  /// Each header gets Index i and Width 131 + i, so every width is distinct. For example,
  /// "Producto" is 131 and "Familia" at index 22 is 153. CheckLegacyView relies on this to confirm
  /// that widths survive the migration. The ten names in the set are saved as hidden.
  /// </summary>
  static Dictionary<string, ViewColumn> CreateLegacyView(string[] order) {
    var result = new Dictionary<string, ViewColumn>(StringComparer.Ordinal);
    var hidden = new HashSet<string>(new[] { "Adv Book Days", "MOP Desc", "Prod Desc.", "Contract ID", "Vendedor", "Familia", "Nombre", "Apellido", "Devolución", "Prod" }, StringComparer.Ordinal);
    for (int i = 0; i < order.Length; i++)
      result[order[i]] = new ViewColumn { Width = 131 + i, Visible = !hidden.Contains(order[i]), Index = i };
    return result;
  }

  /// <summary>
  /// The numeric codes "00123", "2" and "10" order differently as numbers (2, 10, 123) and as text
  /// ("00123", "10", "2"), which lets CheckNumericSort tell the two apart. Only the third
  /// reservation gets "Nuevo campo".
  /// </summary>
  static List<Reservation> SeedReservations() {
    return new List<Reservation> {
      MakeReservation(0, "00123", false),
      MakeReservation(1, "2", false),
      MakeReservation(2, "10", true)
    };
  }

  /// <summary>
  /// Builds reservation number n with seat 100 + 10n, total five times seat, pickup n days after
  /// the start date, and a five-day return. For n = 1: id SYNTH-001, seat 110, total 550, SourceRow
  /// 3. Raw repeats some typed fields and adds headers that collide with computed grid columns
  /// (Incluye, Daily Rate, Tipo, Prod, Mercado), each with a recognizable raw value.
  /// </summary>
  static Reservation MakeReservation(int number, string numericCode, bool hasNewField) {
    decimal seat = 100m + number * 10m;
    decimal total = seat * 5m;
    DateTime pickup = new DateTime(2026, 10, 1).AddDays(number);
    string id = "SYNTH-" + number.ToString("D3", CultureInfo.InvariantCulture);
    var raw = new Dictionary<string, string>(StringComparer.Ordinal) {
      { "Reservation#", id },
      { "Brand Desc", "Synthetic Brand" },
      { "Prod Code", number == 0 ? "PF5PY" : number == 1 ? "PA1PY" : "AG1PY" },
      { "Days Reserved", "5" },
      { "Currency CD", "USD" },
      { "Seat Price", seat.ToString(CultureInfo.InvariantCulture) },
      { "Total Price", total.ToString(CultureInfo.InvariantCulture) },
      { "Pickup Date", pickup.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
      { "Return Date", pickup.AddDays(5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
      { "Class", "ECAR" },
      { "Contract ID", "SYNTH-CONTRACT" },
      { "Contract Name", "Synthetic contract" },
      { "Seller", "SYNTHETIC" },
      { "Pickup Country Name", number == 0 ? "Paraguay" : number == 1 ? "Uruguay" : "Argentina" },
      { "Res Status", "Confirmed" },
      { "Flight Nbr", number == 0 ? "AV123" : number == 1 ? "LA456" : "G3123" },
      { "Exchange Rate", number == 0 ? "1.0000" : number == 1 ? "2.0" : "1.5" },
      { "IATA", number == 0 ? "ASU" : number == 1 ? "MVD" : "EZE" },
      { "Código numérico", numericCode },
      { "Campo mixto", number == 1 ? "texto" : "123" },
      { "Fecha literal", pickup.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
      { "Incluye", "RAW-INCLUDES-" + number.ToString(CultureInfo.InvariantCulture) },
      { "Daily Rate", "999.90" },
      { "Tipo", "RAW-TYPE" },
      { "Prod", "RAW-PROD" },
      { "Mercado", "RAW-MARKET" }
    };
    // Gives this reservation a header no other row has, to test union-of-headers behaviour.
    if (hasNewField) raw.Add("Nuevo campo", "solo-en-la-tercera-reserva");
    // FirstName and LastName are empty on purpose; Run checks that no personal data was stored.
    return new Reservation {
      Id = id,
      Brand = "Synthetic Brand",
      ProductCode = number == 0 ? "PF5PY" : number == 1 ? "PA1PY" : "AG1PY",
      ProductDescription = "SYNTHETIC PACKAGE 5 DAYS",
      VehicleClass = "ECAR",
      Seller = "SYNTHETIC",
      ContractId = "SYNTH-CONTRACT",
      ContractName = "Synthetic contract",
      Currency = "USD",
      FirstName = "",
      LastName = "",
      Days = 5,
      SeatPrice = seat,
      TotalPrice = total,
      Pickup = pickup,
      ReturnDate = pickup.AddDays(5),
      SourceFile = "columns-ui-synthetic.xlsx",
      SourceSheet = "Synthetic",
      SourceRow = number + 2,
      Raw = raw
    };
  }

  /// <summary>
  /// Checks that headers are collected from every reservation, not only from the rows built into
  /// the table.
  /// </summary>
  static void CheckRawCoverage(List<string> checks, DataTable table, List<Reservation> all, Dictionary<string, string> sourceColumns) {
    var requiredRawHeaders = new[] { "Reservation#", "Brand Desc", "Prod Code", "Pickup Country Name", "Res Status", "Flight Nbr", "Exchange Rate", "IATA", "Nuevo campo" };
    // Union of the Raw keys over all reservations, deduplicated with ordinal comparison.
    var rawHeaders = all.SelectMany(r => r.Raw.Keys).Distinct(StringComparer.Ordinal).ToArray();
    Check(checks, rawHeaders.All(h => sourceColumns.ContainsKey(h)), "SourceColumns cubre la unión de todos los encabezados Raw");
    Check(checks, rawHeaders.All(h => !String.IsNullOrWhiteSpace(sourceColumns[h]) && table.Columns.Contains(sourceColumns[h])), "Cada encabezado Raw tiene una columna de tabla");
    Check(checks, requiredRawHeaders.All(h => sourceColumns.ContainsKey(h)), "Se conservan los campos fuente omitidos habitualmente, incluso Nuevo campo");
    Check(checks, table.Columns.Contains(sourceColumns["Nuevo campo"]), "La tabla de una fila conserva el campo aportado por otra reserva");
    // Known source headers must map to the grid's existing UI names rather than to new columns.
    Check(checks, sourceColumns["Reservation#"] == "Reserva" && sourceColumns["Brand Desc"] == "Marca" && sourceColumns["Prod Code"] == "Producto",
      "Encabezados conocidos se representan en sus nombres de UI existentes");
  }

  /// <summary>
  /// Uses the single table row, SYNTH-000. Computed columns keep their own names, and colliding Raw
  /// fields must map to different column names.
  /// </summary>
  static void CheckAliasesAndCollisions(List<string> checks, DataTable table, Reservation first, Catalog catalog, Dictionary<string, string> sourceColumns) {
    var row = table.Rows[0];
    Check(checks,
      Convert.ToString(row[sourceColumns["Reservation#"]], CultureInfo.InvariantCulture) == first.Id
      && Convert.ToString(row[sourceColumns["Brand Desc"]], CultureInfo.InvariantCulture) == first.Brand
      && Convert.ToString(row[sourceColumns["Prod Code"]], CultureInfo.InvariantCulture) == first.ProductCode,
      "Los aliases muestran los valores fuente mapeados");
    Check(checks, new[] { "Incluye", "Daily Rate", "Tipo", "Prod", "Mercado" }.All(name => table.Columns.Contains(name)),
      "Se conservan las columnas calculadas Incluye, Daily Rate, Tipo, Prod y Mercado");
    // A colliding Raw name must map to a column whose name differs from the computed one;
    // otherwise one value would overwrite the other.
    Check(checks, new[] { "Incluye", "Daily Rate", "Tipo", "Prod", "Mercado" }
      .All(name => sourceColumns.ContainsKey(name) && !String.Equals(sourceColumns[name], name, StringComparison.Ordinal)),
      "Los campos Raw que chocan con columnas calculadas reciben columnas distintas");
    Check(checks, Convert.ToString(row["Incluye"], CultureInfo.InvariantCulture) == catalog.IncludedCoverages(first.Prefix),
      "Incluye calculado conserva su valor de catálogo");
    Check(checks, Convert.ToString(row[sourceColumns["Incluye"]], CultureInfo.InvariantCulture) == first.Raw["Incluye"],
      "Incluye original queda visible en una columna separada");
    // For SYNTH-000 the computed Daily Rate must equal 20, while the Raw "999.90" is kept as the
    // same string, trailing zero included.
    Check(checks, Convert.ToDecimal(row["Daily Rate"], CultureInfo.InvariantCulture) == 20m
      && Convert.ToString(row[sourceColumns["Daily Rate"]], CultureInfo.InvariantCulture) == "999.90",
      "Daily Rate calculado y valor original coexisten sin modificar la representación");
    Check(checks, Convert.ToString(row["Tipo"], CultureInfo.InvariantCulture) == first.DurationType
      && Convert.ToString(row["Prod"], CultureInfo.InvariantCulture) == first.Prefix
      && Convert.ToString(row["Mercado"], CultureInfo.InvariantCulture) == catalog.Family(first.Prefix),
      "Tipo, Prod y Mercado calculados conservan sus valores");
  }

  /// <summary>
  /// Only the legacy columns are compared. Their order by DisplayIndex must match the old order, so
  /// new columns may sit between them.
  /// </summary>
  static void CheckLegacyView(List<string> checks, DataGridView grid, string[] oldOrder, Dictionary<string, ViewColumn> legacyView) {
    // The old order with "Familia" replaced by "Mercado", since only the new name should exist in
    // the grid.
    var renamed = oldOrder.Select(name => name == "Familia" ? "Mercado" : name).ToArray();
    bool namesPresent = renamed.All(name => grid.Columns.Contains(name));
    Check(checks, namesPresent && !grid.Columns.Contains("Familia"), "La columna Familia antigua se renombra a Mercado");
    Check(checks, legacyView.All(pair => grid.Columns.Contains(pair.Key == "Familia" ? "Mercado" : pair.Key)
      && grid.Columns[pair.Key == "Familia" ? "Mercado" : pair.Key].Width == pair.Value.Width), "La migración mantiene los anchos de las columnas existentes");
    var orderedAfterMigration = grid.Columns.Cast<DataGridViewColumn>()
      .Where(c => renamed.Contains(c.Name, StringComparer.Ordinal)).OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToArray();
    Check(checks, renamed.SequenceEqual(orderedAfterMigration), "La migración conserva el orden relativo de las columnas existentes");
  }

  static void CheckViewPreferenceRename(List<string> checks, Store store) {
    var json = store.GetPreference("grid");
    // JavaScriptSerializer matches the format used when the legacy view was saved in Run.
    var view = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, ViewColumn>>(json);
    Check(checks, view.ContainsKey("Mercado") && !view.ContainsKey("Familia"), "La preferencia guardada usa Mercado en lugar de Familia");
  }

  /// <summary>
  /// Reads SYNTH-000's cells through the mapped names, so raw values, the computed-versus-raw
  /// Incluye split and both prices are checked as the user sees them.
  /// </summary>
  static void CheckGridValues(List<string> checks, DataGridView grid, List<Reservation> all, Reservation first, Catalog catalog, Dictionary<string, string> sourceColumns) {
    var row = FindRow(grid, first.Id);
    if (row == null) throw new InvalidOperationException("No se encontró la reserva sintética para verificar las columnas.");
    Check(checks, Convert.ToString(row.Cells[sourceColumns["Pickup Country Name"]].Value) == first.Raw["Pickup Country Name"]
      && Convert.ToString(row.Cells[sourceColumns["Res Status"]].Value) == first.Raw["Res Status"]
      && Convert.ToString(row.Cells[sourceColumns["Flight Nbr"]].Value) == first.Raw["Flight Nbr"]
      && Convert.ToString(row.Cells[sourceColumns["IATA"]].Value) == first.Raw["IATA"],
      "La grilla muestra los valores originales de país, estado, vuelo e IATA");
    // The cell must still hold the text "00123"; converting it to a number would drop the zeros.
    Check(checks, Convert.ToString(row.Cells[sourceColumns["Código numérico"]].Value) == "00123", "El código numérico conserva los ceros iniciales en la grilla");
    Check(checks, Convert.ToString(row.Cells["Incluye"].Value) == catalog.IncludedCoverages(first.Prefix)
      && Convert.ToString(row.Cells[sourceColumns["Incluye"]].Value) == first.Raw["Incluye"],
      "La grilla separa Incluye calculado del campo original");
    // Prices are compared as decimals against the seeded values (100 and 500 for SYNTH-000).
    Check(checks, Convert.ToDecimal(row.Cells["Seat Price"].Value, CultureInfo.InvariantCulture) == first.SeatPrice.Value
      && Convert.ToDecimal(row.Cells["Total Price"].Value, CultureInfo.InvariantCulture) == first.TotalPrice.Value,
      "Seat Price y Total Price conservan los importes originales");
  }

  /// <summary>
  /// SYNTH-000 has "123" in Campo mixto and SYNTH-001 has "texto". The same column must align each
  /// cell by its own content.
  /// </summary>
  static void CheckAlignment(List<string> checks, DataGridView grid, Dictionary<string, string> sourceColumns) {
    var first = FindRow(grid, "SYNTH-000");
    var second = FindRow(grid, "SYNTH-001");
    if (first == null || second == null) throw new InvalidOperationException("No se encontraron las reservas sintéticas para verificar la alineación.");
    var codeColumn = sourceColumns["Código numérico"];
    var mixedColumn = sourceColumns["Campo mixto"];
    var countryColumn = sourceColumns["Pickup Country Name"];
    var dateLiteralColumn = sourceColumns["Fecha literal"];
    Check(checks, FormattedAlignment(grid, first.Cells[codeColumn]) == DataGridViewContentAlignment.MiddleRight, "Un string compuesto sólo por números se alinea a la derecha");
    Check(checks, FormattedAlignment(grid, first.Cells[mixedColumn]) == DataGridViewContentAlignment.MiddleRight
      && FormattedAlignment(grid, second.Cells[mixedColumn]) == DataGridViewContentAlignment.MiddleLeft,
      "Las celdas numéricas van a la derecha y las de texto a la izquierda en una columna mixta");
    Check(checks, FormattedAlignment(grid, first.Cells[countryColumn]) == DataGridViewContentAlignment.MiddleLeft
      && FormattedAlignment(grid, first.Cells[dateLiteralColumn]) == DataGridViewContentAlignment.MiddleLeft,
      "Texto y fechas mantienen alineación izquierda");
  }

  /// <summary>
  /// Raises the grid's CellFormatting with a clone of the cell's inherited style, so the form's
  /// formatting handlers set alignment on that copy. The alignment is then read back without
  /// changing the cell.
  /// </summary>
  static DataGridViewContentAlignment FormattedAlignment(DataGridView grid, DataGridViewCell cell) {
    var style = cell.InheritedStyle.Clone();
    var args = new DataGridViewCellFormattingEventArgs(cell.ColumnIndex, cell.RowIndex, cell.Value, cell.FormattedValueType, style);
    InvokeGridEvent(grid, "OnCellFormatting", typeof(DataGridViewCellFormattingEventArgs), args);
    return args.CellStyle.Alignment;
  }

  /// <summary>
  /// Simulates a left click on the column header (row index -1) through the protected
  /// OnColumnHeaderMouseClick. One click must produce "2", "10", "00123": numeric order with the
  /// original text kept.
  /// </summary>
  static void CheckNumericSort(List<string> checks, DataGridView grid, string columnName) {
    var column = grid.Columns[columnName];
    InvokeGridEvent(grid, "OnColumnHeaderMouseClick", typeof(DataGridViewCellMouseEventArgs),
      new DataGridViewCellMouseEventArgs(column.Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)));
    Application.DoEvents();
    var values = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[columnName].Value)).ToArray();
    Check(checks, values.SequenceEqual(new[] { "2", "10", "00123" }), "Ordenar una columna numérica compara valores numéricamente y conserva su escritura original");
  }

  /// <summary>
  /// Throws if ReservationTable did not store a string-to-string map under the "SourceColumns"
  /// extended property.
  /// </summary>
  static Dictionary<string, string> GetSourceColumns(DataTable table) {
    Object value = table.ExtendedProperties["SourceColumns"];
    var typed = value as Dictionary<string, string>;
    if (typed == null) throw new InvalidOperationException("ReservationTable no publicó SourceColumns como Dictionary<string,string>.");
    return typed;
  }

  /// <summary>
  /// Raw is copied into a new dictionary, and a null Raw becomes empty, so the snapshot does not
  /// share dictionaries with the reservations it came from. Ids must be unique or ToDictionary
  /// throws.
  /// </summary>
  static Dictionary<string, ReservationSnapshot> TakeSnapshot(IEnumerable<Reservation> rows) {
    return rows.ToDictionary(r => r.Id, r => new ReservationSnapshot {
      SeatPrice = r.SeatPrice,
      TotalPrice = r.TotalPrice,
      Raw = (r.Raw ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
    }, StringComparer.Ordinal);
  }

  /// <summary>
  /// Reloads from the store and needs the same reservation count, each Id present in the snapshot,
  /// equal nullable prices (two nulls count as equal), and an identical Raw key/value set.
  /// </summary>
  static bool StoreMatchesSnapshot(Store store, Dictionary<string, ReservationSnapshot> expected) {
    var current = store.GetReservations();
    if (current.Count != expected.Count) return false;
    foreach (var row in current) {
      ReservationSnapshot before;
      if (!expected.TryGetValue(row.Id, out before) || row.SeatPrice != before.SeatPrice || row.TotalPrice != before.TotalPrice) return false;
      var raw = row.Raw ?? new Dictionary<string, string>();
      // Comparing counts first and then each snapshot pair catches added, removed and changed Raw
      // entries.
      if (raw.Count != before.Raw.Count || before.Raw.Any(p => !raw.ContainsKey(p.Key) || raw[p.Key] != p.Value)) return false;
    }
    return true;
  }

  /// <summary>
  /// Rows are matched on the "Reserva" column, the UI alias of Raw "Reservation#". Returns null
  /// when no row matches.
  /// </summary>
  static DataGridViewRow FindRow(DataGridView grid, string reservationId) {
    return grid.Rows.Cast<DataGridViewRow>()
      .FirstOrDefault(r => !r.IsNewRow && String.Equals(Convert.ToString(r.Cells["Reserva"].Value), reservationId, StringComparison.Ordinal));
  }

  /// <summary>
  /// Reads a non-public instance field through reflection. It throws MissingFieldException if the
  /// field is absent, and InvalidCastException if its value is null or not a T.
  /// </summary>
  static T GetField<T>(object instance, string name) where T : class {
    var field = instance.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
    var value = field.GetValue(instance) as T;
    if (value == null) throw new InvalidCastException("El campo privado " + name + " no es " + typeof(T).FullName + ".");
    return value;
  }

  /// <summary>
  /// Walks up the type hierarchy because DeclaredOnly only finds methods declared on each type
  /// itself. The method is invoked with an empty argument array; both callers pass Type.EmptyTypes.
  /// </summary>
  static void Invoke(object instance, string name, Type[] parameterTypes) {
    System.Reflection.MethodInfo method = null;
    for (var type = instance.GetType(); type != null && method == null; type = type.BaseType)
      method = type.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, parameterTypes, null);
    if (method == null) throw new MissingMethodException(instance.GetType().FullName, name);
    method.Invoke(instance, new object[0]);
  }

  /// <summary>
  /// Same hierarchy walk, used to call DataGridView's protected On* methods. An override in a
  /// subclass is found before the base implementation.
  /// </summary>
  static void InvokeGridEvent(DataGridView grid, string name, Type argsType, EventArgs args) {
    System.Reflection.MethodInfo method = null;
    for (var type = grid.GetType(); type != null && method == null; type = type.BaseType)
      method = type.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, new[] { argsType }, null);
    if (method == null) throw new MissingMethodException(typeof(DataGridView).FullName, name);
    method.Invoke(grid, new object[] { args });
  }

  /// <summary>
  /// Depth-first search of the control tree that returns the first Button whose text matches
  /// exactly, or null.
  /// </summary>
  static Button FindButton(Control root, string text) {
    foreach (Control child in root.Controls) {
      var button = child as Button;
      if (button != null && String.Equals(button.Text, text, StringComparison.Ordinal)) return button;
      var nested = FindButton(child, text);
      if (nested != null) return nested;
    }
    return null;
  }

  /// <summary>
  /// DoEvents after each step lets pending messages, such as handle creation and layout, run before
  /// the next step. For MainForm it also navigates to "cumulative" through reflection before the
  /// visibility check.
  /// </summary>
  static void ShowAndPump(Form form) {
    form.Show();
    Application.DoEvents();
    form.BringToFront();
    Application.DoEvents();
    if (form is MainForm) {
      typeof(MainForm).GetMethod("NavigateTo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { "cumulative" });
      Application.DoEvents();
    }
    if (!form.Visible) throw new InvalidOperationException("MainForm no quedó visible durante la prueba de columnas.");
  }

  /// <summary>
  /// Selects top tab index 2 and catalog tab index 0, then saves screenshots grouped by "Mercado"
  /// and by "Marca". Refresh followed by DoEvents lets the new grouping paint before each capture.
  /// </summary>
  static void CaptureProductGroupingViews(MainForm form, string outputDir) {
    var tabs = GetField<TabControl>(form, "tabs");
    var catalogTabs = GetField<TabControl>(form, "catalogTabs");
    var grouping = GetField<ProductGroupingController>(form, "productGrouping");

    tabs.SelectedIndex = 2;
    catalogTabs.SelectedIndex = 0;
    grouping.SelectedGrouping = "Mercado";
    Application.DoEvents();
    form.Refresh();
    Application.DoEvents();
    form.SaveScreenshot(Path.Combine(outputDir, "columns-products-market.png"));

    grouping.SelectedGrouping = "Marca";
    Application.DoEvents();
    form.Refresh();
    Application.DoEvents();
    form.SaveScreenshot(Path.Combine(outputDir, "columns-products-brand.png"));

    // Grouping and tab are reset so the following grid steps in Run start from tab index 0.
    grouping.SelectedGrouping = "Sin agrupar";
    tabs.SelectedIndex = 0;
    Application.DoEvents();
  }

  /// <summary>
  /// Throws on the first false condition with its label, which ends Run. A label is recorded only
  /// after its condition passes.
  /// </summary>
  static void Check(List<string> checks, bool condition, string label) {
    if (!condition) throw new InvalidOperationException("Falló la prueba de columnas: " + label + ".");
    checks.Add(label);
  }
}
