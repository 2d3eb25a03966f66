/*
 * Turns reservations into a DataTable for display, then orders that table's rows. Build fills a
 * fixed set of typed columns from each reservation's properties and a shared Catalog, in the order
 * Values returns them. It adds date columns only when some reservation has that date. Spreadsheet
 * headers from each reservation's Raw map either onto a fixed column through an alias, or onto a
 * string column of their own. Build records metadata in ExtendedProperties, and Sort reads its
 * NumericColumns so that tables Build made sort by number instead of text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReservasLocal {
  public static class ReservationTable {
    /// <summary>
    /// Position matters: Build adds these first, so column i is filled from Values()[i], and Build
    /// reads any ordinal below Names.Length as a fixed column.
    /// </summary>
    private static readonly string[] Names = new string[] { "Reserva", "Nombre", "Apellido", "Marca", "Retiro", "Devolución", "Days Reserved", "Adv Book Days", "Seat Price", "Total Price", "Diff", "%Diff", "Daily Rate", "Moneda", "Tipo", "Class", "MOP Desc", "Prod", "Producto", "Incluye", "Prod Desc.", "Descripción simplificada", "Contract ID", "Contract Name", "Vendedor", "Mercado", "Estado" };

    /// <summary>
    /// Keys are header names after Normalize. Three keys map to "Vendedor", but Build lets only one
    /// normalized header claim a column.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal) {
      { "reservation#", "Reserva" }, { "first name", "Nombre" }, { "last name", "Apellido" }, { "brand desc", "Marca" }, { "res proj co ts", "Retiro" }, { "res proj ci ts", "Devolución" }, { "days reserved", "Days Reserved" }, { "adv book days", "Adv Book Days" }, { "seat price", "Seat Price" }, { "total price", "Total Price" }, { "currency cd", "Moneda" }, { "vehicle class", "Class" }, { "mop desc", "MOP Desc" }, { "prod code", "Producto" }, { "prod desc", "Prod Desc." }, { "contract id", "Contract ID" }, { "contract name", "Contract Name" }, { "seller", "Vendedor" }, { "vendor", "Vendedor" }, { "vendedor", "Vendedor" }, { "status desc", "Estado" }
    };

    /// <summary>
    /// Trims, collapses whitespace runs to one space and lowercases, so " Seat   Price" becomes
    /// "seat price".
    /// </summary>
    private static string Normalize(string text) {
      return Regex.Replace((text ?? "").Trim(), "\\s+", " ").ToLowerInvariant();
    }

    /// <summary>
    /// Tries the exact header first, then the first key equal after Normalize. Returns null when
    /// there is no Raw or no match.
    /// </summary>
    private static string Raw(Reservation r, string header) {
      if (r.Raw == null) return null;
      string value;
      if (r.Raw.TryGetValue(header, out value)) return value;
      return r.Raw.Where(x => Normalize(x.Key) == Normalize(header)).Select(x => x.Value).FirstOrDefault();
    }

    private static object Value<T>(T? value) where T : struct {
      return value.HasValue ? (object)value.Value : DBNull.Value;
    }

    private static object[] Values(Reservation r, Catalog catalog) {
      // Must stay the same length and order as Names, since Build writes these by index and its
      // numeric check reads them by column ordinal.
      return new object[] { r.Id, r.FirstName, r.LastName, r.Brand, Value(r.Pickup), Value(r.ReturnDate), r.Days, Raw(r, "Adv Book Days"), Value(r.SeatPrice), Value(r.TotalPrice), Value(ReservationAmounts.Difference(r)), Value(ReservationAmounts.DifferenceRatio(r)), Value(r.DailyRate), r.Currency, r.DurationType, r.VehicleClass, Raw(r, "MOP Desc"), r.Prefix, r.ProductCode, catalog.IncludedCoverages(r.Prefix), r.ProductDescription, r.SimplifiedDescription, r.ContractId, r.ContractName, r.Seller, catalog.Family(r.Prefix), Raw(r, "Status Desc") };
    }

    public static bool TryNumber(object value, out decimal number) {
      number = 0;
      // Dates and booleans never count as numbers, even where their text would parse.
      if (value == null || value == DBNull.Value || value is DateTime || value is bool) return false;
      // Invariant Float style takes a sign, a decimal point and an exponent ("1.5e3" gives 1500)
      // but no thousands separator, so "1,234" fails.
      return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Only rows become table rows, while allRows decides which date and extra columns exist and
    /// which columns count as numeric. The layout therefore stays the same for any subset of
    /// allRows.
    /// </summary>
    public static DataTable Build(IEnumerable<Reservation> rows, IEnumerable<Reservation> allRows, Catalog catalog) {
      var allData = allRows.ToList();
      var table = new DataTable();
      foreach (var name in Names) table.Columns.Add(name, name == "Retiro" || name == "Devolución" ? typeof(DateTime) : name == "Days Reserved" ? typeof(int) : (name == "Seat Price" || name == "Total Price" || name == "Daily Rate" || name == "Diff" || name == "%Diff") ? typeof(decimal) : typeof(string));
      var resolvedAliases = new Dictionary<string, string>(Aliases, StringComparer.Ordinal);
      var dates = new Dictionary<string, Func<Reservation, DateTime?>> { { "Creación", r => r.CreatedDate }, { "Modificación", r => r.ModifiedDate }, { "Cancelación", r => r.CancelDate } };
      var dateHeaders = new Dictionary<string, string> { { "Creación", "Res Create Date" }, { "Modificación", "Mod Date" }, { "Cancelación", "Cancel Date" } };
      foreach (var date in dates.ToArray()) {
        // Drops a date column that no reservation in allRows has.
        if (!allData.Any(r => date.Value(r) != null)) dates.Remove(date.Key);
        else {
          table.Columns.Add(date.Key, typeof(DateTime));
          // The raw date header folds into the date column only if every non-blank raw value
          // produced a parsed date. Otherwise it stays visible as an extra column.
          if (allData.All(r => string.IsNullOrWhiteSpace(Raw(r, dateHeaders[date.Key])) || date.Value(r) != null)) resolvedAliases[Normalize(dateHeaders[date.Key])] = date.Key;
        }
      }
      var sourceColumns = new Dictionary<string, string>(StringComparer.Ordinal);
      var resolvedColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      var extraColumns = new Dictionary<string, List<string>>(StringComparer.Ordinal);
      var extraResolved = new Dictionary<string, string>(StringComparer.Ordinal);
      // Ordinal sorting makes the results repeatable: uppercase headers come before lowercase
      // ones, so with "Seller" and "vendor", "Seller" claims "Vendedor".
      var headers = allData.Where(r => r.Raw != null).SelectMany(r => r.Raw.Keys).Distinct(StringComparer.Ordinal).OrderBy(h => h, StringComparer.Ordinal);
      foreach (var header in headers) {
        var key = Normalize(header);
        string canonical;
        // A header takes its alias only if no different normalized header has already claimed that
        // canonical column. Headers that match after Normalize can share it.
        if (resolvedAliases.TryGetValue(key, out canonical) && (!resolvedColumns.TryGetValue(canonical, out var previous) || previous == key)) {
          resolvedColumns[canonical] = key;
          sourceColumns[header] = canonical;
          continue;
        }
        // A header that matches an earlier extra after Normalize joins that extra's column, and
        // the headers are tried in this order for each row.
        if (extraResolved.TryGetValue(key, out canonical)) { sourceColumns[header] = canonical; extraColumns[canonical].Add(header); continue; }
        canonical = string.IsNullOrWhiteSpace(header) ? "Excel: sin encabezado" : header;
        // A name that clashes gets the "Excel: " prefix, then " (2)", " (3)" and so on. A raw
        // "Estado" header becomes "Excel: Estado", because the alias key for "Estado" is "status
        // desc".
        if (table.Columns.Contains(canonical)) canonical = "Excel: " + header; var baseName = canonical; int suffix = 2;
        while (table.Columns.Contains(canonical)) canonical = baseName + " (" + suffix++ + ")";
        table.Columns.Add(canonical, typeof(string)); sourceColumns[header] = canonical; extraResolved[key] = canonical; extraColumns[canonical] = new List<string> { header };
      }
      foreach (var reservation in rows) {
        var row = table.NewRow();
        var values = Values(reservation, catalog);
        // Aliased raw headers are never copied here. Fixed columns always come from the
        // reservation's properties.
        for (int i = 0; i < values.Length; i++) row[i] = values[i] ?? DBNull.Value;
        foreach (var date in dates) row[date.Key] = Value(date.Value(reservation));
        foreach (var column in extraColumns) {
          var value = column.Value.Select(h => Raw(reservation, h)).FirstOrDefault(v => v != null);
          row[column.Key] = value ?? (object)DBNull.Value;
        }
        // Leaves the value in place and attaches the error text from ReservationAmounts to the
        // cell, if there is any.
        var diffError = ReservationAmounts.DifferenceError(reservation); if (diffError.Length > 0) row.SetColumnError("Diff", diffError);
        var percentError = ReservationAmounts.PercentageError(reservation); if (percentError.Length > 0) row.SetColumnError("%Diff", percentError);
        table.Rows.Add(row);
      }
      var numericColumns = new HashSet<string>(StringComparer.Ordinal);
      var allValues = allData.Select(r => Values(r, catalog)).ToList();
      foreach (DataColumn column in table.Columns) {
        // Int and decimal columns are always numeric, and date columns are never checked.
        if (column.DataType == typeof(int) || column.DataType == typeof(decimal)) { numericColumns.Add(column.ColumnName); continue; }
        if (column.DataType != typeof(string)) continue;
        // Fixed columns reuse the computed values, and extra columns read the raw text again with
        // the same first-non-null rule used when the rows were filled.
        var columnValues = column.Ordinal < Names.Length ? allValues.Select(v => v[column.Ordinal]) : allData.Select(r => extraColumns[column.ColumnName].Select(h => Raw(r, h)).FirstOrDefault(v => v != null));
        bool found = false, numeric = true;
        foreach (var item in columnValues) {
          if (item == null || string.IsNullOrWhiteSpace(Convert.ToString(item, CultureInfo.InvariantCulture))) continue;
          found = true; decimal ignored; if (!TryNumber(item, out ignored)) { numeric = false; break; }
        }
        // A string column counts as numeric only if it has at least one non-blank value and every
        // non-blank value parses.
        if (found && numeric) numericColumns.Add(column.ColumnName);
      }
      // Lists, for each column, the raw headers that fed it or were aliased to it.
      foreach (var group in sourceColumns.GroupBy(p => p.Value)) table.Columns[group.Key].ExtendedProperties["SourceHeaders"] = string.Join(", ", group.Select(p => p.Key));
      table.ExtendedProperties["SourceColumns"] = sourceColumns;
      table.ExtendedProperties["NumericColumns"] = numericColumns;
      table.ExtendedProperties["MoneyColumns"] = new HashSet<string>(new[] { "Seat Price", "Total Price", "Daily Rate", "Diff" }, StringComparer.Ordinal);
      return table;
    }

    public static IEnumerable<DataRow> Sort(DataTable table, string key, bool descending) {
      // An unknown key leaves the rows in table order.
      if (!table.Columns.Contains(key)) return table.AsEnumerable();
      var numeric = table.ExtendedProperties["NumericColumns"] as HashSet<string>;
      // DBNull, and blank values in numeric columns, become null, which Comparer<object>.Default
      // puts first when ascending and last when descending. Numeric text becomes decimal, so "10"
      // sorts after "9".
      Func<DataRow, object> selector = row => { var value = row[key]; if (value == DBNull.Value) return null; if (numeric != null && numeric.Contains(key)) { if (string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture))) return null; decimal parsed; if (TryNumber(value, out parsed)) return parsed; } return value; };
      // Two strings compare by current culture, ignoring case. Every other pair uses the default
      // comparer.
      var comparer = Comparer<object>.Create((a, b) => a is string && b is string ? CultureInfo.CurrentCulture.CompareInfo.Compare((string)a, (string)b, CompareOptions.IgnoreCase) : Comparer<object>.Default.Compare(a, b));
      return descending ? table.AsEnumerable().OrderByDescending(selector, comparer) : table.AsEnumerable().OrderBy(selector, comparer);
    }
  }
}
