/*
 * Runs a self-checking test suite over how reservations are turned into a table and then shown and
 * edited in WinForms. Run builds synthetic reservations and passes them through
 * ReservationTable.Build with a Catalog read from catalogPath. It then checks the derived Diff and
 * %Diff columns, numeric sorting, preserved source fields, typed date columns and overflow errors.
 * It then repeats the display, parsing, editor and grid formatting checks under three cultures.
 * Check is the only gate: the first failed expectation throws with its label, so a returned
 * dictionary always has passed set to true and lists every label that passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ReservasLocal {
   public static class ReservationAmountsTests {
      public static Dictionary<string, object> Run(string catalogPath, string outputDir) {
         List<string> checks = new List<string>();
         Catalog catalog = new Catalog(catalogPath);
         // Each case gives expected Diff = Total - Seat and Ratio = Diff / Seat. For example,
         // positive gives 122.64 - 100 = 22.64 and 22.64 / 100 = .2264. Equal amounts expect null
         // rather than zero. A zero base keeps Diff 12 but has no ratio. Either amount missing
         // yields neither value. Negative-base gives -75 - (-100) = 25 and 25 / -100 = -.25, so
         // the ratio takes the sign of the base.
         var cases = new[] {
            new { Id = "positive", Seat = (decimal?)100m, Total = (decimal?)122.64m, Diff = (decimal?)22.64m, Ratio = (decimal?).2264m },
            new { Id = "negative", Seat = (decimal?)100m, Total = (decimal?)75m, Diff = (decimal?)(-25m), Ratio = (decimal?)(-.25m) },
            new { Id = "same", Seat = (decimal?)50m, Total = (decimal?)50m, Diff = (decimal?)null, Ratio = (decimal?)null },
            new { Id = "zeros", Seat = (decimal?)0m, Total = (decimal?)0m, Diff = (decimal?)null, Ratio = (decimal?)null },
            new { Id = "zero-base", Seat = (decimal?)0m, Total = (decimal?)12m, Diff = (decimal?)12m, Ratio = (decimal?)null },
            new { Id = "missing-seat", Seat = (decimal?)null, Total = (decimal?)12m, Diff = (decimal?)null, Ratio = (decimal?)null },
            new { Id = "missing-total", Seat = (decimal?)12m, Total = (decimal?)null, Diff = (decimal?)null, Ratio = (decimal?)null },
            new { Id = "negative-base", Seat = (decimal?)(-100m), Total = (decimal?)(-75m), Diff = (decimal?)25m, Ratio = (decimal?)(-.25m) }
         };
         var reservations = new List<Reservation>();
         // Every reservation shares product code PF5PY and 5 days, and starts with an empty Raw
         // dictionary, so only the first case carries source fields.
         foreach (var c in cases) reservations.Add(new Reservation {
            Id = c.Id, Brand = "Synthetic", ProductCode = "PF5PY", Days = 5,
            SeatPrice = c.Seat, TotalPrice = c.Total, Currency = "USD", Raw = new Dictionary<string, string>()
         });
         reservations[0].Raw["Diff"] = "SOURCE-DIFF"; reservations[0].Raw["%Diff"] = "SOURCE-PERCENT"; reservations[0].Raw["Exchange Rate"] = "1.00";
         var table = ReservationTable.Build(reservations, reservations, catalog);
         Check(checks, table.Columns.Contains("Diff") && table.Columns.Contains("%Diff"), "Dos columnas de diferencias disponibles");
         Check(checks, table.Columns["Diff"].DataType == typeof(decimal) && table.Columns["%Diff"].DataType == typeof(decimal), "Diferencias conservan tipo decimal");
         foreach (var c in cases) {
            // Single throws if an Id is missing from the "Reserva" column or appears twice, so
            // this also checks that there is exactly one row per reservation.
            var row = table.AsEnumerable().Single(r => (string)r["Reserva"] == c.Id);
            Check(checks, EqualsNullable(row["Diff"], c.Diff) && EqualsNullable(row["%Diff"], c.Ratio), "Diferencia y porcentaje: " + c.Id);
         }
         Check(checks, (string)table.Rows[0]["Excel: Diff"] == "SOURCE-DIFF" && (string)table.Rows[0]["Excel: %Diff"] == "SOURCE-PERCENT", "Campos originales homónimos no se confunden con derivados");
         // Passing false gives ascending order. Null differences are filtered out, so only the
         // order of real values is compared against -25, 12, 22.64, 25.
         var valuesDiff = ReservationTable.Sort(table, "Diff", false).Where(r => r["Diff"] != DBNull.Value).Select(r => (decimal)r["Diff"]);
         Check(checks, valuesDiff.SequenceEqual(new[] { -25m, 12m, 22.64m, 25m }), "Orden ascendente numérico de diferencias, sin convertir a texto");
         // Passing true gives descending order. The negative and negative-base cases both give
         // -.25 and tie at the end.
         var valuesRatio = ReservationTable.Sort(table, "%Diff", true).Where(r => r["%Diff"] != DBNull.Value).Select(r => (decimal)r["%Diff"]);
         Check(checks, valuesRatio.SequenceEqual(new[] { .2264m, -.25m, -.25m }), "Orden descendente numérico de porcentajes");
         // Build must read the reservations without changing them. Both the typed amounts and the
         // raw source text of the first case must still hold their original values.
         Check(checks, reservations[0].SeatPrice == 100m && reservations[0].TotalPrice == 122.64m && reservations[0].Raw["Diff"] == "SOURCE-DIFF", "La proyección no modifica importes ni campos fuente");
         var dated = new Reservation { Id = "dated", ProductCode = "PF5PY", Days = 1,
            CreatedDate = new DateTime(2026, 9, 28), ModifiedDate = new DateTime(2026, 9, 30),
            CancelDate = new DateTime(2026, 9, 30), Raw = new Dictionary<string, string> {
               { "Status Desc", "Cancelled" }, { "Res Create Date", "46293" }, { "Mod Date", "46295" }, { "Cancel Date ", "09/30/2026" }
         } };
         var activityTable = ReservationTable.Build(new[] { dated }, new[] { dated }, catalog);
         Check(checks, (string)activityTable.Rows[0]["Estado"] == "Cancelled"
            && (DateTime)activityTable.Rows[0]["Modificación"] == new DateTime(2026, 9, 30)
            && activityTable.Columns["Cancelación"].DataType == typeof(DateTime),
            "Actividad muestra estado y fechas tipadas sin seriales Excel");
         // The SourceColumns extended property maps each raw column name to the typed column built
         // from it. This lets the literal source cell be traced even though the grid shows a
         // DateTime.
         Check(checks, ((Dictionary<string, string>)activityTable.ExtendedProperties["SourceColumns"])["Cancel Date "] == "Cancelación"
            && dated.Raw["Cancel Date "] == "09/30/2026",
            "La fecha tipada conserva vínculo y celda fuente literal");
         // This reservation has only a raw create-date string and no typed date. No Creación
         // column should appear, and the text must stay literal under its source name.
         var legacyDate = new Reservation { Id = "legacy-date", ProductCode = "PF5PY", Days = 1,
            Raw = new Dictionary<string, string> { { "Res Create Date", "46293" } } };
         var legacyDateTable = ReservationTable.Build(new[] { legacyDate }, new[] { legacyDate }, catalog);
         Check(checks, !legacyDateTable.Columns.Contains("Creación")
            && (string)legacyDateTable.Rows[0]["Res Create Date"] == "46293",
            "Fechas históricas sin calendario se conservan literalmente");
         // MinValue subtracted from MaxValue cannot be represented as a decimal. Diff must be
         // DBNull with column error text, and %Diff must also carry an error because it depends on
         // Diff.
         var extreme = new Reservation { Id = "extreme", Days = 1, ProductCode = "PF5PY", SeatPrice = decimal.MinValue, TotalPrice = decimal.MaxValue };
         var extremeTable = ReservationTable.Build(new[] { extreme }, new[] { extreme }, catalog);
         Check(checks, extremeTable.Rows[0]["Diff"] == DBNull.Value && extremeTable.Rows[0].GetColumnError("Diff").Length > 0 && extremeTable.Rows[0].GetColumnError("%Diff").Length > 0,
            "Desbordamiento de diferencia tiene error explícito, no cero ni vacío sin explicación");
         // Clone copies only the schema. ImportRow copies the row together with its column errors,
         // which stands in for a row moved into a page table.
         var pagedExtreme = extremeTable.Clone();
         pagedExtreme.ImportRow(extremeTable.Rows[0]);
         Check(checks, pagedExtreme.Rows[0].GetColumnError("Diff").Length > 0,
            "La paginación conserva la explicación del cálculo no representable");
         // Here MaxValue - 1e-28 still fits in a decimal, so Diff stays a value. Dividing it by
         // the tiny 1e-28 base overflows, so only %Diff is null and carries an error.
         extreme.SeatPrice = 1e-28m;
         extreme.TotalPrice = decimal.MaxValue;
         extremeTable = ReservationTable.Build(new[] { extreme }, new[] { extreme }, catalog);
         Check(checks, extremeTable.Rows[0]["Diff"] is decimal && extremeTable.Rows[0]["%Diff"] == DBNull.Value && extremeTable.Rows[0].GetColumnError("%Diff").Length > 0,
            "Desbordamiento de porcentaje conserva diferencia válida y error explícito");
         // The BindingContext lets the grid bind its DataSource without a host form. CreateControl
         // then builds the rows whose ErrorText is read.
         using (var gridTable = new DataGridView {
            BindingContext = new BindingContext(),
            DataSource = extremeTable
         }) {
            DisplayFormats.AttachReservationGrid(gridTable);
            gridTable.CreateControl();
            Check(checks, gridTable.ShowCellErrors && gridTable.Rows[0].Cells["%Diff"].ErrorText.Length > 0,
               "La celda WinForms expone el error de cálculo al usuario");
         }
         // The current thread's culture is swapped for each culture below and restored in the
         // finally block, even when a Check throws.
         var originalCulture = Thread.CurrentThread.CurrentCulture;
         try {
            foreach (var culture in new[] { "es-PY", "en-US", "de-DE" }) {
               Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
               // Every culture expects the same strings: a "$ " prefix, a comma as the decimal
               // separator and no trailing zeros (122.4 shows as "$ 122,4"). The output therefore
               // must not follow the current culture.
               Check(checks, DisplayFormats.Money(122.64m) == "$ 122,64" && DisplayFormats.Money(122.4m) == "$ 122,4" && DisplayFormats.Money(-12.5m) == "$ -12,5", "Símbolo, coma decimal y ausencia de ceros finales: " + culture);
               Check(checks, DisplayFormats.Money(0m) == "$ 0" && DisplayFormats.Money(null) == "", "Cero monetario real y ausencia distintos: " + culture);
               Check(checks, DisplayFormats.Percent(.2264m) == "22,64 %" && DisplayFormats.Percent(null) == "", "Porcentaje sobre base Seat Price: " + culture);
               // Parsing accepts the display form and a parenthesized amount as a negative, so "($
               // 12,5)" gives -12.5.
               Check(checks, DisplayFormats.TryMoneyInput("$ 122,64", out decimal parsed) && parsed == 122.64m
                  && DisplayFormats.TryMoneyInput("($ 12,5)", out parsed) && parsed == -12.5m,
                  "Edición monetaria no reinterpreta decimales ni paréntesis: " + culture);
               // A string with both comma and dot separators is rejected instead of guessing which
               // one is the decimal mark.
               Check(checks, !DisplayFormats.TryMoneyInput("$ 1,234.56", out parsed),
                  "Separadores ambiguos se rechazan: " + culture);
               Check(checks, !DisplayFormats.TryMoneyInput("1$2", out parsed) && !DisplayFormats.TryMoneyInput("12$", out parsed), "Símbolo intercalado no transforma importes silenciosamente: " + culture);
               // The editor uses two decimal places. Setting Text must parse "$ 45,67" back to
               // 45.67, and UpButton adds the default NumericUpDown increment of 1, giving 46.67.
               using (var editor = new MoneyNumericUpDown { Minimum = 0, Maximum = 1000000000, DecimalPlaces = 2 }) {
                  editor.Value = 122.64m;
                  Check(checks, editor.Text == "$ 122,64", "Editor monetario muestra símbolo y decimales: " + culture);
                  editor.Text = "$ 45,67";
                  Check(checks, editor.Value == 45.67m, "Editor monetario conserva valor escrito: " + culture);
                  editor.UpButton();
                  Check(checks, editor.Value == 46.67m && editor.Text == "$ 46,67", "Control numérico sigue operativo con símbolo: " + culture);
               }
               // This unbound grid checks formatting that comes only from ApplyReservationColumn.
               // Seat Price and Diff get the money format, %Diff the percent format, and Exchange
               // Rate must not get the "$" symbol.
               using (DataGridView g = new DataGridView()) {
                  g.Columns.Add(new DataGridViewTextBoxColumn { Name = "Seat Price", ValueType = typeof(decimal) });
                  g.Columns.Add(new DataGridViewTextBoxColumn { Name = "Diff", ValueType = typeof(decimal) });
                  g.Columns.Add(new DataGridViewTextBoxColumn { Name = "%Diff", ValueType = typeof(decimal) });
                  g.Columns.Add(new DataGridViewTextBoxColumn { Name = "Exchange Rate", ValueType = typeof(decimal) });
                  foreach (DataGridViewColumn col in g.Columns) DisplayFormats.ApplyReservationColumn(col);
                  g.Rows.Add(122.64m, 22.64m, .2264m, 1m);
                  Check(checks, Convert.ToString(g.Rows[0].Cells[0].FormattedValue) == "$ 122,64"
                     && Convert.ToString(g.Rows[0].Cells[1].FormattedValue) == "$ 22,64"
                     && Convert.ToString(g.Rows[0].Cells[2].FormattedValue) == "22,64 %", "Formato real de celdas: " + culture);
                  Check(checks, !Convert.ToString(g.Rows[0].Cells[3].FormattedValue).Contains("$"), "Tipo de cambio sin símbolo monetario: " + culture);
               }
               CheckDailyFormatting(checks, culture);
            }
         } finally {
            Thread.CurrentThread.CurrentCulture = originalCulture;
         }
         return new Dictionary<string, object> { { "passed", true }, { "checks", checks } };
      }

      // Grilla diaria: el porcentaje con iva conserva su
      // valor y además se destaca con negrita; el Total Price agrega
      // negrita sobre la fuente efectiva de la fila.
      private static void CheckDailyFormatting(List<string> checks, string culture) {
         // These values sit around 0.1. isIva is true exactly where the value, rounded to four
         // decimals with midpoints away from zero, equals 0.1: 0.09995 rounds up to 0.1000, while
         // 0.10005 rounds to 0.1001. -0.1 is false, so the sign matters. Zero and both decimal
         // extremes are included as well.
         decimal[] cases = { 0.1m, 0.10000000000000000000000001m, 0.09994999998999999999999999m,
            0.09995m, 0.10004999999999999999999999m, 0.10005m, 0.0999m, 0.1001m, -0.1m,
            0m, decimal.MaxValue, decimal.MinValue };
         bool[] isIva = { true, true, false, true, true, false, false, false, false, false, false, false };
         var t = new DataTable();
         t.Columns.Add("%Diff", typeof(decimal));
         t.Columns.Add("Total Price", typeof(decimal));
         t.Columns.Add("Seat Price", typeof(decimal));
         foreach (decimal v in cases) t.Rows.Add(v, 110m, 100m);
         t.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value);
         // An italic 11-point font on the grid lets the checks prove that bold is added to the
         // effective font without losing its style or size.
         using (var font = new Font("Arial", 11, FontStyle.Italic))
         using (var grid = new FormattingGrid {
            Font = font, BindingContext = new BindingContext(), DataSource = t, AllowUserToAddRows = false
         }) {
            grid.CreateControl();
            foreach (DataGridViewColumn col in grid.Columns) DisplayFormats.ApplyReservationColumn(col);
            DisplayFormats.AttachReservationGrid(grid);
            DisplayFormats.AttachReservationGrid(grid); // idempotente
            for (int i = 0; i < cases.Length; i++) {
               // Formatting runs the attached CellFormatting handlers on a fresh argument object.
               // The caller reads the resulting style and formatted result for a single cell.
               var pct = grid.Formatting(i, "%Diff");
               var total = grid.Formatting(i, "Total Price");
               Check(checks, Convert.ToString(grid.Rows[i].Cells["%Diff"].FormattedValue)
                  == (isIva[i] ? "iva" : DisplayFormats.Percent(cases[i]))
                     && pct.CellStyle.Font.Bold == isIva[i],
                  "iva y negrita según porcentaje presentado, caso " + i + ": " + culture);
               Check(checks, total.CellStyle.Font.Bold && total.CellStyle.Font.Italic
                  && total.CellStyle.Font.Size == font.Size,
                  "Total Price conserva fuente efectiva y agrega negrita, caso " + i + ": " + culture);
               // Showing "iva" must not replace the bound value. The cell still holds the original
               // decimal, and the table's Total Price stays 110.
               Check(checks, grid.Rows[i].Cells["%Diff"].Value is decimal
                  && (decimal)grid.Rows[i].Cells["%Diff"].Value == cases[i]
                  && (decimal)t.Rows[i]["Total Price"] == 110m,
                  "Formato conserva valores decimales, caso " + i + ": " + culture);
            }
            int last = cases.Length;
            Check(checks, Convert.ToString(grid.Rows[last].Cells["%Diff"].FormattedValue) == ""
               && !grid.Formatting(last, "%Diff").CellStyle.Font.Bold,
               "Porcentaje ausente sigue vacío sin iva ni negrita: " + culture);
            Check(checks, Convert.ToString(grid.Rows[last].Cells["Total Price"].FormattedValue) == ""
               && grid.Formatting(last, "Total Price").CellStyle.Font.Bold,
               "Total Price vacío conserva vacío y estilo de negrita: " + culture);
            Check(checks, !grid.Formatting(0, "Seat Price").CellStyle.Font.Bold,
               "Negrita no se propaga a Seat Price: " + culture);
            // Changing the source value must make the next formatting pass drop both the "iva"
            // text and the bold.
            t.Rows[0]["%Diff"] = .2264m;
            Check(checks, Convert.ToString(grid.Rows[0].Cells["%Diff"].FormattedValue) == "22,64 %"
               && !grid.Formatting(0, "%Diff").CellStyle.Font.Bold,
               "Al cambiar iva a porcentaje normal no queda negrita residual: " + culture);
            t.Rows[0]["%Diff"] = DBNull.Value;
            Check(checks, Convert.ToString(grid.Rows[0].Cells["%Diff"].FormattedValue) == ""
               && !grid.Formatting(0, "%Diff").CellStyle.Font.Bold,
               "Al cambiar iva a vacío se limpia presentación: " + culture);
            // Row 0 is put back to 0.1 before sorting, so the non-null grid values must equal
            // cases in ascending numeric order.
            t.Rows[0]["%Diff"] = cases[0];
            grid.Sort(grid.Columns["%Diff"], ListSortDirection.Ascending);
            Check(checks, grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["%Diff"].Value is decimal)
               .Select(r => (decimal)r.Cells["%Diff"].Value).SequenceEqual(cases.OrderBy(v => v)),
               "Orden de grilla numérico preservado con iva: " + culture);
            // A row-level underlined Courier New 13 font overrides the grid font. The bold Total
            // Price font must be built from this row font, not from the grid's font.
            using (var rowFont = new Font("Courier New", 13, FontStyle.Underline)) {
               grid.Rows[0].DefaultCellStyle.Font = rowFont;
               var styled = grid.Formatting(0, "Total Price");
               Check(checks, styled.CellStyle.Font.Bold && styled.CellStyle.Font.Underline
                  && styled.CellStyle.Font.Name == rowFont.Name
                  && styled.CellStyle.Font.Size == rowFont.Size,
                  "Negrita deriva de fuente de fila efectiva: " + culture);
            }
            // The bold font is captured before the grid is disposed. GDI+ throws ArgumentException
            // when a disposed Font is used, which is how the disposal is detected. The original
            // font, owned by the outer using, must still work.
            var boldFont = grid.Formatting(1, "Total Price").CellStyle.Font;
            grid.Dispose();
            bool disposed = false;
            try { boldFont.GetHeight(); } catch (ArgumentException) { disposed = true; }
            Check(checks, disposed && font.GetHeight() > 0, "Dispose libera fuente negrita y conserva fuente original: " + culture);
         }
      }

      /// <summary>
      /// A null expectation means the cell must hold DBNull. Otherwise the cell must hold a boxed
      /// decimal equal to the expected value, and decimal equality ignores scale, so 22.64 matches
      /// 22.640.
      /// </summary>
      private static bool EqualsNullable(object value, decimal? expected) {
         return expected == null ? value == DBNull.Value : value is decimal && (decimal)value == expected.Value;
      }

      /// <summary>
      /// Throwing on the first failure stops Run, so the list only ever holds labels of checks that
      /// passed.
      /// </summary>
      private static void Check(List<string> checks, bool ok, string label) {
         if (!ok) throw new InvalidOperationException(label);
         checks.Add(label);
      }

      // Exposición pública del evaluador real de formato condicional.
      private sealed class FormattingGrid : DataGridView {
         /// <summary>
         /// The cell's inherited style is cloned so that handlers can set the font or value on the
         /// arguments without changing the grid's shared styles. The arguments are returned so the
         /// caller can inspect what the handlers produced.
         /// </summary>
         public DataGridViewCellFormattingEventArgs Formatting(int row, string column) {
            var cell = Rows[row].Cells[column];
            var args = new DataGridViewCellFormattingEventArgs(cell.ColumnIndex, row,
               cell.Value, typeof(string), cell.InheritedStyle.Clone());
            OnCellFormatting(args);
            return args;
         }
      }
   }
}
