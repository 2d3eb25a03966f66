/*
 * Formats and parses money and percent values for WinForms reservation grids and a numeric input,
 * using a comma decimal separator and a "$ " prefix. Static helpers set column formats once.
 * AttachReservationGrid hooks one ReservationGridFormatting object per grid into CellFormatting,
 * which colors rows by status, underlines rows that carry a member number, bolds totals and
 * reddens negative differences. That object is kept in a weak table keyed by the grid, caches the
 * fonts it derives, and releases the fonts and itself when the grid is disposed. TryMoneyInput
 * reads back the text that Money and the column patterns produce, and MoneyNumericUpDown uses both
 * to show and accept amounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ReservasLocal
{
    public static class DisplayFormats
    {
        /// <summary>
        /// Three sections: positive, negative, zero. With MoneyCulture, 1234.5 prints "$ 1234,5",
        /// -2 prints "$ -2" and 0 prints "$ 0". There is no digit grouping and at most two
        /// decimals.
        /// </summary>
        public const string MoneyPattern = "'$ '0.##;'$ '-0.##;'$ '0";
        /// <summary>
        /// Positives print as in MoneyPattern, but negatives go in parentheses, so -5.5 prints "($
        /// 5,5)", and zero prints "-".
        /// </summary>
        public const string DependencyPattern = "'$ '0.##;('$ '0.##);'-'";
        private static readonly NumberFormatInfo MoneyCultureInfo = MakeMoneyCulture();
        private static readonly NumberFormatInfo PercentCulture = MakePercentCulture();
        /// <summary>
        /// Weak keys let a grid be collected while it is still listed here. The table also keeps at
        /// most one formatting object per grid.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGridView, ReservationGridFormatting> ReservationGrids = new ConditionalWeakTable<DataGridView, ReservationGridFormatting>();

        private sealed class ReservationGridFormatting
        {
            private readonly DataGridView grid;
            /// <summary>
            /// Columns that hold a member number. Null means stale, and the list is rebuilt on next
            /// use.
            /// </summary>
            private List<DataGridViewColumn> memberColumns;
            /// <summary>
            /// Keyed by source font, so each source style yields one derived Font instead of a new
            /// one per formatted cell. These fonts are owned here and disposed with the grid.
            /// </summary>
            private readonly Dictionary<Font, Font> boldFonts = new Dictionary<Font, Font>();
            private readonly Dictionary<Font, Font> underlineFonts = new Dictionary<Font, Font>();

            public ReservationGridFormatting(DataGridView grid)
            {
                this.grid = grid;
                grid.CellFormatting += FormatCell;
                grid.ColumnAdded += ColumnsChanged;
                grid.ColumnRemoved += ColumnsChanged;
                grid.Disposed += Dispose;
            }

            private Font Bold(Font source)
            {
                // A font that is already bold is returned as is and not cached, so it is never
                // disposed here, because this object does not own it.
                if (source.Bold) return source;
                Font result;
                if (!boldFonts.TryGetValue(source, out result))
                {
                    result = new Font(source, source.Style | FontStyle.Bold);
                    boldFonts.Add(source, result);
                }
                return result;
            }

            private Font Underline(Font source)
            {
                if (source.Underline) return source;
                Font result;
                if (!underlineFonts.TryGetValue(source, out result))
                {
                    result = new Font(source, source.Style | FontStyle.Underline);
                    underlineFonts.Add(source, result);
                }
                return result;
            }

            private void ColumnsChanged(object sender, DataGridViewColumnEventArgs args)
            {
                // Any column add or remove can change which columns match, so the cache is
                // dropped.
                memberColumns = null;
            }

            private bool HasMemberNumber(int rowIndex)
            {
                // Row -1, the header row, and any index out of range count as having no member
                // number.
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return false;
                if (memberColumns == null)
                {
                    memberColumns = grid.Columns.Cast<DataGridViewColumn>()
                        .Where(column =>
                        {
                            // Uses DataPropertyName, or Name if that is blank, then drops an
                            // "Excel:" prefix and all whitespace and compares ignoring case. For
                            // example, "Excel: Member Num" becomes "MemberNum" and matches.
                            string header = string.IsNullOrWhiteSpace(column.DataPropertyName)
                                ? column.Name
                                : column.DataPropertyName;
                            if (header.StartsWith("Excel:", StringComparison.OrdinalIgnoreCase))
                                header = header.Substring(6);
                            string normalized = new string(header.Where(character => !char.IsWhiteSpace(character)).ToArray());
                            return string.Equals(normalized, "MemberNum", StringComparison.OrdinalIgnoreCase);
                        })
                        .ToList();
                }
                // With no matching column, Any gives false. Null or DBNull values convert to empty
                // strings and count as blank.
                return memberColumns.Any(column => !string.IsNullOrWhiteSpace(Convert.ToString(grid.Rows[rowIndex].Cells[column.Index].Value, CultureInfo.CurrentCulture)));
            }

            private void FormatCell(object sender, DataGridViewCellFormattingEventArgs args)
            {
                if (args.ColumnIndex < 0 || args.ColumnIndex >= grid.Columns.Count) return;

                // Runs for every cell, so the status color and the underline cover the whole row.
                // The background is set first so it still applies to cells that return early
                // below.
                ApplyReservationStatusStyle(args);

                if (HasMemberNumber(args.RowIndex))
                {
                    args.CellStyle.Font = Underline(args.CellStyle.Font ?? grid.Font);
                }

                string name = grid.Columns[args.ColumnIndex].Name;
                if (name == "Diff" || name == "%Diff")
                {
                    // Only boxed decimal values are checked. Other numeric types are never
                    // colored.
                    if (args.Value is decimal && (decimal)args.Value < 0)
                    {
                        args.CellStyle.ForeColor = Color.Red;
                        args.CellStyle.SelectionForeColor = Color.Red;
                    }
                }

                // Total Price returns here once bolded, so the "iva" check below never sees it.
                if (name == "Total Price")
                {
                    args.CellStyle.Font = Bold(args.CellStyle.Font ?? grid.Font);
                    return;
                }

                // A positive %Diff that displays as "10,00 %" is replaced with the text "iva".
                // Both 0.1 and 0.10004 qualify, because P2 rounds 10.004 to 10,00.
                if (name != "%Diff" || !(args.Value is decimal) || (decimal)args.Value <= 0 ||
                    DisplayFormats.Percent((decimal)args.Value) != "10,00 %")
                    return;
                args.Value = "iva";
                // FormattingApplied stops the grid from applying the column's P2 format to the
                // replacement string.
                args.FormattingApplied = true;
                args.CellStyle.Font = Bold(args.CellStyle.Font ?? grid.Font);
            }

            private void ApplyReservationStatusStyle(DataGridViewCellFormattingEventArgs args)
            {
                // Grids without an "Estado" column keep their default colors.
                if (args.RowIndex < 0 || args.RowIndex >= grid.Rows.Count || !grid.Columns.Contains("Estado")) return;

                DataGridViewCell statusCell = grid.Rows[args.RowIndex].Cells["Estado"];
                // Spanish and English spellings are compared ignoring case and surrounding spaces.
                // Any status not listed leaves the style unchanged.
                string status = Convert.ToString(statusCell.Value, CultureInfo.CurrentCulture).Trim();
                if (string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "Canceled", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "Cancelada", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "Cancelado", StringComparison.OrdinalIgnoreCase))
                {
                    // Light red for cancelled rows, with a darker shade while selected.
                    args.CellStyle.BackColor = Color.FromArgb(253, 233, 231);
                    args.CellStyle.SelectionBackColor = Color.FromArgb(247, 206, 202);
                }
                else if (string.Equals(status, "Confirmed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "Confirmada", StringComparison.OrdinalIgnoreCase))
                {
                    // Light blue for confirmed rows, again darker while selected.
                    args.CellStyle.BackColor = Color.FromArgb(232, 244, 252);
                    args.CellStyle.SelectionBackColor = Color.FromArgb(206, 233, 247);
                }
            }

            /// <summary>
            /// Undoes every constructor subscription, disposes each font this object created and
            /// removes the grid's entry, so no handler or cached font outlives the grid.
            /// </summary>
            private void Dispose(object sender, EventArgs args)
            {
                grid.CellFormatting -= FormatCell;
                grid.ColumnAdded -= ColumnsChanged;
                grid.ColumnRemoved -= ColumnsChanged;
                grid.Disposed -= Dispose;
                foreach (Font font in boldFonts.Values) font.Dispose();
                boldFonts.Clear();
                ReservationGrids.Remove(grid);
                foreach (Font font in underlineFonts.Values) font.Dispose();
                underlineFonts.Clear();
            }
        }

        public static IFormatProvider MoneyCulture { get { return MoneyCultureInfo; } }

        public static void AttachReservationGrid(DataGridView grid)
        {
            // Null and disposed grids are ignored. A grid that is already attached is left as is,
            // so its handlers are never subscribed twice.
            if (grid == null || grid.IsDisposed) return;
            ReservationGridFormatting existing;
            if (ReservationGrids.TryGetValue(grid, out existing)) return;
            ReservationGrids.Add(grid, new ReservationGridFormatting(grid));
        }

        private static NumberFormatInfo MakeMoneyCulture()
        {
            // Starts from the invariant culture so that only the separators differ. MoneyPattern
            // has no group placeholder, so the dot group separator never appears in its output.
            var culture = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            culture.NumberDecimalSeparator = ",";
            culture.NumberGroupSeparator = ".";
            return NumberFormatInfo.ReadOnly(culture);
        }

        private static NumberFormatInfo MakePercentCulture()
        {
            var culture = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            culture.PercentDecimalSeparator = ",";
            culture.PercentGroupSeparator = ".";
            // "P2" remains a decimal multiplied by 100 in .NET; Spanish shows positives with %.
            culture.PercentPositivePattern = 0;
            culture.PercentNegativePattern = 0;
            return NumberFormatInfo.ReadOnly(culture);
        }

        public static bool IsMoneyColumn(string name)
        {
            // Exact, case-sensitive names.
            return name == "Seat Price" || name == "Total Price" || name == "Daily Rate" || name == "Diff";
        }

        public static void ApplyReservationColumn(DataGridViewColumn column)
        {
            if (column == null) return;
            // Diff matches here, so it gets the money format, and then its tooltip from the
            // separate check below. Columns with other names keep their style.
            if (IsMoneyColumn(column.Name))
            {
                ApplyMoneyColumn(column, false);
            }
            else if (column.Name == "%Diff")
            {
                // P2 multiplies by 100, so 0.125 displays "12,50 %".
                column.DefaultCellStyle.Format = "P2";
                column.DefaultCellStyle.FormatProvider = PercentCulture;
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                column.DefaultCellStyle.NullValue = "";
                column.ToolTipText = "(Total Price − Seat Price) / Seat Price × 100. Vacío si falta un precio, son iguales o Seat Price es cero.";
            }
            if (column.Name == "Diff")
            {
                column.ToolTipText = "Total Price − Seat Price. Vacío si falta un precio o los importes son iguales. No modifica precios ni convierte monedas.";
            }
            if (column.Name == "Creación" || column.Name == "Modificación" || column.Name == "Cancelación")
            {
                // The invariant culture keeps "/" as the separator whatever the user's regional
                // settings are.
                column.DefaultCellStyle.Format = "dd/MM/yyyy";
                column.DefaultCellStyle.FormatProvider = CultureInfo.InvariantCulture;
            }
        }

        public static void ApplyMoneyColumn(DataGridViewColumn column, bool dependency)
        {
            // Unlike ApplyReservationColumn, this has no null check on column.
            column.DefaultCellStyle.Format = dependency ? DependencyPattern : MoneyPattern;
            column.DefaultCellStyle.FormatProvider = MoneyCulture;
            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            column.DefaultCellStyle.NullValue = "";
        }

        public static string Money(decimal? value)
        {
            // Null gives an empty string, matching the blank NullValue used on grid columns.
            return value.HasValue ? value.Value.ToString(MoneyPattern, MoneyCulture) : "";
        }

        public static string Percent(decimal? value)
        {
            // Uses the same provider that FormatCell compares against "10,00 %". For example,
            // -0.05 gives "-5,00 %".
            return value.HasValue ? value.Value.ToString("P2", PercentCulture) : "";
        }

        /// <summary>
        /// Accepts what Money and both column patterns print, such as "$ -1234,5" and "($ 5,5)".
        /// The dependency zero "-" fails, and null input becomes empty text and fails.
        /// </summary>
        public static bool TryMoneyInput(object input, out decimal value)
        {
            if (input is decimal)
            {
                value = (decimal)input;
                return true;
            }
            string text = Convert.ToString(input, CultureInfo.InvariantCulture).Trim();
            // Value stays 0 on every false return.
            value = 0;
            if (text.Length == 0) return false;
            int dollar = text.IndexOf('$');
            if (dollar >= 0)
            {
                // Only one "$" is allowed, preceded at most by a sign or "(". For example, "-$ 12"
                // becomes "-12" and "($ 3)" becomes "(3)".
                if (text.LastIndexOf('$') != dollar) return false;
                string prefix = text.Substring(0, dollar).Trim();
                if (prefix != "" && prefix != "-" && prefix != "+" && prefix != "(") return false;
                text = prefix + text.Substring(dollar + 1).Trim();
            }
            // Parentheses mean negative only when both are present. "(3" keeps its parenthesis and
            // then fails to parse.
            bool negative = text.StartsWith("(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal);
            if (negative) text = "-" + text.Substring(1, text.Length - 2).Trim();
            if (text.Contains(","))
            {
                // A single comma is a Spanish decimal separator. Dots and
                // multiple commas are not a valid accounting amount and must
                // never be normalized into a completely different money value.
                if (text.Contains(".") || text.IndexOf(',') != text.LastIndexOf(',')) return false;
                text = text.Replace(',', '.');
            }
            // Only a leading sign and one decimal point are allowed, so group separators, inner
            // spaces and exponents fail. An input with a dot, such as "12.5", parses as 12.5.
            return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// A NumericUpDown that shows its value as Money text and reads typed text through
    /// TryMoneyInput.
    /// </summary>
    public sealed class MoneyNumericUpDown : NumericUpDown
    {
        private void ParseMoneyText()
        {
            decimal parsed;
            bool success = DisplayFormats.TryMoneyInput(Text, out parsed);
            // Cleared before Value is assigned, so an UpdateEditText call made while Value is set
            // does not parse the text again. A failed parse clears it too.
            UserEdit = false;
            // A parsed value outside the range is clamped to Minimum or Maximum, and text that
            // fails to parse or has more decimals than DecimalPlaces keeps the previous Value.
            if (success && decimal.Round(parsed, DecimalPlaces) == parsed) Value = Math.Min(Maximum, Math.Max(Minimum, parsed));
        }

        protected override void ValidateEditText()
        {
            // Parsing and then rewriting means text that failed to parse is replaced by the
            // formatted current Value.
            ParseMoneyText();
            UpdateEditText();
        }

        protected override void UpdateEditText()
        {
            if (UserEdit) ParseMoneyText();
            // Marks the following Text assignment as programmatic, so it is not taken as a user
            // edit.
            ChangingText = true;
            // The text follows MoneyPattern, not DecimalPlaces or ThousandsSeparator. For example,
            // 12.50 shows "$ 12,5".
            Text = DisplayFormats.Money(Value);
        }
    }
}
