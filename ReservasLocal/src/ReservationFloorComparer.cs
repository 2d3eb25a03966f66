/*
 * Compares a reservation's daily rate (seat price divided by days) against a daily-equivalent
 * floor taken from the floor version resolved for the pickup date. It returns a comparison whose
 * Reason and Spanish tooltip explain the outcome. Compare checks its inputs in a fixed order, and
 * the first failure goes through Unavailable with a reason. VersionFor caches results per pickup
 * date. RowsFor caches rows per version id and market, and builds one shared FloorBook from the
 * catalog on first use. These caches live as long as the instance and are never cleared, so later
 * calls reuse whatever was resolved first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ReservasLocal {
    public sealed class ReservationFloorComparer {
        const string Orientation = "Indicador orientativo: usa las activaciones habilitadas actuales para la fecha de retiro; no reconstruye la activación histórica. Sin ajustes de impuestos, comisiones ni suplementos.";
        /// <summary>
        /// Holds the outcome of resolving a date: Error set on failure, or Version set; both null
        /// means no version applies.
        /// </summary>
        sealed class VersionResult { internal FloorVersion Version; internal string Error; }
        sealed class RowsResult { internal Dictionary<string, FloorRow> Rows; internal string Error; }
        readonly Catalog catalog;
        readonly Func<DateTime, FloorVersion> resolveVersion;
        static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-ES");
        /// <summary>
        /// Built lazily by RowsFor. bookError records a failed construction so it is not attempted
        /// again.
        /// </summary>
        FloorBook book;
        string bookError;
        /// <summary>
        /// Keyed by the date-only pickup value that Compare passes, so all reservations on one day
        /// share a single resolution.
        /// </summary>
        readonly Dictionary<DateTime, VersionResult> versions = new Dictionary<DateTime, VersionResult>();
        /// <summary>
        /// Outer key is the version id, inner key is the market (ordinal). Failed row results are
        /// cached too.
        /// </summary>
        readonly Dictionary<long, Dictionary<string, RowsResult>> rows = new Dictionary<long, Dictionary<string, RowsResult>>();
        public ReservationFloorComparer(Catalog catalog, Func<DateTime, FloorVersion> resolveVersion) {
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (resolveVersion == null) throw new ArgumentNullException("resolveVersion");
            this.catalog = catalog;
            this.resolveVersion = resolveVersion;
        }
        public ReservationFloorComparison Compare(Reservation reservation) {
            // Strings start empty rather than null, because BuildTooltip tests their Length.
            var result = new ReservationFloorComparison { Period = "", Market = "", VehicleClass = "", Currency = "", VersionName = "", Reason = "" };
            if (reservation == null) return Unavailable(result, "No hay datos de reserva.", null);
            result.VehicleClass = reservation.VehicleClass ?? "";
            result.PickupDate = reservation.Pickup.HasValue ? reservation.Pickup.Value.Date : (DateTime?)null;
            result.Currency = CurrencyCode(reservation.Currency);
            // Checked before the period and the division on the DailyRate line, which would
            // otherwise divide by zero.
            if (reservation.Days <= 0) return Unavailable(result, "La cantidad de días debe ser mayor que cero.", reservation);
            // 1–5 days gives period 0, 6–20 gives 1, and 21 or more gives 2. For example, 7 days
            // selects period 1, whose divisor is 6.
            int period = reservation.Days <= 5 ? 0 : reservation.Days <= 20 ? 1 : 2;
            result.Period = FloorBook.Periods[period];
            result.Divisor = period == 0 ? 1 : period == 1 ? 6 : 24;
            if (!reservation.SeatPrice.HasValue) return Unavailable(result, "Seat Price no está informado; no se sustituye por cero.", reservation);
            // Decimal division, used for display. For example, 100 / 3 gives 33.333…, which is why
            // the comparison below cross-multiplies instead of using this value.
            result.DailyRate = reservation.SeatPrice.Value / reservation.Days;
            if (!result.PickupDate.HasValue) return Unavailable(result, "La fecha de retiro no está informada.", reservation);
            Product product = string.IsNullOrWhiteSpace(reservation.Prefix) ? null : catalog.Find(reservation.Prefix);
            if (product == null || !FloorBook.Markets.Contains<string>(product.Family)) return Unavailable(result, "El prefijo no tiene un mercado de pisos documentado en el catálogo.", reservation);
            result.Market = product.Family;
            if (result.VehicleClass.Length == 0) return Unavailable(result, "La clase del vehículo no está informada.", reservation);
            VersionResult versionResult = VersionFor(result.PickupDate.Value);
            if (versionResult.Error != null) return Unavailable(result, versionResult.Error, reservation);
            FloorVersion version = versionResult.Version;
            if (version == null) return Unavailable(result, "No hay una versión de pisos habilitada aplicable a la fecha de retiro.", reservation);
            result.VersionName = version.Name;
            result.VersionId = version.Id;
            // Expects exactly one draft for the market; Single throws otherwise, and Compare does
            // not catch it.
            FloorDraft draft = version.Markets.Single<FloorDraft>(x => x.Market == result.Market);
            string floorCurrency = CurrencyCode(draft.Currency);
            // CurrencyCode turns "$", blanks and anything other than three letters into "", so
            // those cases stop here.
            if (result.Currency.Length == 0 || floorCurrency.Length == 0) return Unavailable(result, "Se requieren códigos explícitos de moneda de tres letras en reserva y pisos. El símbolo $ o una moneda vacía no acreditan equivalencia.", reservation);
            if (!string.Equals(result.Currency, floorCurrency, StringComparison.Ordinal)) return Unavailable(result, "La moneda de la reserva (" + result.Currency + ") difiere de la moneda del piso (" + floorCurrency + ").", reservation);
            RowsResult rowsResult = RowsFor(version, result.Market, draft);
            if (rowsResult.Error != null) return Unavailable(result, rowsResult.Error, reservation);
            FloorRow floorRow;
            // The row dictionary uses ordinal comparison, so the class must match exactly,
            // including case.
            if (!rowsResult.Rows.TryGetValue(result.VehicleClass, out floorRow)) return Unavailable(result, "No hay piso para la clase exacta " + result.VehicleClass + " en el mercado " + result.Market + "; no se normalizan ni sustituyen clases.", reservation);
            if (floorRow.Amounts == null || floorRow.Amounts.Length != 3 || floorRow.PendingPeriods == null || floorRow.PendingPeriods.Length != 3 || floorRow.PendingPeriods[period]) return Unavailable(result, "El piso del período no está disponible o tiene una dependencia pendiente.", reservation);
            result.PeriodFloor = floorRow.Amounts[period];
            result.DailyFloor = floorRow.Amounts[period] / result.Divisor;
            // Compares SeatPrice × Divisor with PeriodFloor × Days, which is equivalent to
            // DailyRate against DailyFloor without the rounding of division.
            result.Direction = CompareProducts(reservation.SeatPrice.Value, result.Divisor, floorRow.Amounts[period], reservation.Days);
            result.Tooltip = BuildTooltip(result, reservation);
            return result;
        }
        VersionResult VersionFor(DateTime date) {
            VersionResult cached;
            if (versions.TryGetValue(date, out cached)) return cached;
            cached = new VersionResult();
            try {
                FloorVersion version = resolveVersion(date);
                // An Id of 0 or less throws InvalidDataException. The cache stores the output of
                // FloorBook.Clone, not the instance returned by the delegate.
                if (version != null) { if (version.Id <= 0) throw new InvalidDataException("Versión no guardada."); FloorBook.Validate(version); cached.Version = FloorBook.Clone(version); }
            }
            catch (Exception ex) { if (!Expected(ex)) throw; cached.Error = "No se pudo resolver una versión de pisos guardada y válida (" + ex.GetType().Name + ")."; }
            // Error results are cached as well, so a failing date is not resolved again.
            versions.Add(date, cached);
            return cached;
        }
        RowsResult RowsFor(FloorVersion version, string market, FloorDraft draft) {
            Dictionary<string, RowsResult> versionRows;
            // The per-version dictionary is created before the rows are computed and stays even if
            // that computation fails.
            if (!rows.TryGetValue(version.Id, out versionRows)) { versionRows = new Dictionary<string, RowsResult>(StringComparer.Ordinal); rows.Add(version.Id, versionRows); }
            RowsResult cached;
            if (versionRows.TryGetValue(market, out cached)) return cached;
            cached = new RowsResult();
            try {
                // One FloorBook serves every version and market. Its construction error is copied
                // into each RowsResult that asks for it.
                if (book == null && bookError == null) { try { book = new FloorBook(catalog); } catch (Exception ex) { if (!Expected(ex)) throw; bookError = "La referencia de pisos del catálogo no es válida (" + ex.GetType().Name + ")."; } }
                // ToDictionary throws ArgumentException on a duplicate class. Expected accepts
                // that, so it becomes a cached error message.
                if (bookError != null) cached.Error = bookError;
                else cached.Rows = book.GetRows(market, draft, version.Dependencies).ToDictionary(x => x.Class, StringComparer.Ordinal);
            }
            catch (Exception ex) { if (!Expected(ex)) throw; cached.Error = "No se pudo recalcular el piso con las dependencias de esta versión (" + ex.GetType().Name + ")."; }
            versionRows.Add(market, cached);
            return cached;
        }
        /// <summary>
        /// Only these exception types are turned into reasons; any other exception propagates to
        /// the caller.
        /// </summary>
        static bool Expected(Exception e) { return e is ArgumentException || e is InvalidOperationException || e is IOException || e is FormatException || e is OverflowException; }
        static string CurrencyCode(string value) {
            string code = (value ?? "").Trim().ToUpperInvariant();
            // Trims and upper-cases first, so " usd" becomes "USD". Only ASCII A–Z letters are
            // accepted.
            return code.Length == 3 && code.All(x => x >= 'A' && x <= 'Z') ? code : "";
        }
        /// <summary>
        /// Direction stays null, so the tooltip's first line shows this reason.
        /// </summary>
        static ReservationFloorComparison Unavailable(ReservationFloorComparison result, string reason, Reservation reservation) { result.Reason = reason; result.Tooltip = BuildTooltip(result, reservation); return result; }
        /// <summary>
        /// Uses es-ES formatting, with "." for grouping and "," for decimals, and shows every
        /// significant fractional digit. For example, 1234.5 becomes "1.234,5".
        /// </summary>
        static string Exact(decimal value) { return value.ToString("#,0.############################", Spanish); }
        /// <summary>
        /// Shows at most six decimals and adds a "≈" prefix when digits were cut. For example,
        /// 33.3333333 becomes "≈ 33,333333".
        /// </summary>
        static string Daily(decimal value) { return (decimal.Round(value, 6) != value ? "≈ " : "") + value.ToString("#,0.######", Spanish); }
        static string BuildTooltip(ReservationFloorComparison result, Reservation reservation) {
            StringBuilder text = new StringBuilder();
            text.AppendLine(result.Direction.HasValue ? result.Direction.Value < 0 ? "Daily Rate por debajo del piso equivalente diario." : result.Direction.Value > 0 ? "Daily Rate por encima del piso equivalente diario." : "Daily Rate igual al piso equivalente diario." : "Comparación no disponible: " + result.Reason);
            // DailyRate is set only after the reservation, Days and SeatPrice have passed their
            // checks, so reservation.SeatPrice.Value is present here.
            if (result.DailyRate.HasValue) text.AppendLine("Daily Rate: " + Daily(result.DailyRate.Value) + " " + result.Currency + " (Seat Price " + Exact(reservation.SeatPrice.Value) + " / " + reservation.Days + " días).");
            // When no floor was reached but the period was chosen, the else branch still shows the
            // period and its divisor.
            if (result.DailyFloor.HasValue) {
                text.AppendLine("Piso equivalente diario: " + Daily(result.DailyFloor.Value) + " " + result.Currency + ".");
                text.AppendLine("Piso " + result.Period + ": " + Exact(result.PeriodFloor.Value) + " " + result.Currency + " / " + result.Divisor + ".");
            } else if (result.Divisor > 0) text.AppendLine("Período: " + result.Period + "; divisor diario: " + result.Divisor + ".");
            if (result.Market.Length > 0 || result.VehicleClass.Length > 0) text.AppendLine("Mercado: " + (result.Market.Length > 0 ? result.Market : "sin determinar") + " · Clase exacta: " + (result.VehicleClass.Length > 0 ? result.VehicleClass : "sin informar") + ".");
            // VersionId is positive only once a version was found.
            if (result.VersionId > 0) text.AppendLine("Versión: " + result.VersionName + " (id " + result.VersionId + ").");
            text.AppendLine("Retiro: " + (result.PickupDate.HasValue ? result.PickupDate.Value.ToString("dd/MM/yyyy", Spanish) : "sin informar") + ".");
            text.Append(Orientation);
            return text.ToString();
        }
        /// <summary>
        /// Decides the sign of left × leftFactor − right × rightFactor exactly by multiplying
        /// decimal digit strings, so the products cannot overflow decimal. The factors are the
        /// divisor and a positive day count.
        /// </summary>
        static int CompareProducts(decimal left, int leftFactor, decimal right, int rightFactor) {
            int leftSign = Math.Sign(left), rightSign = Math.Sign(right);
            // Differing signs decide the result at once. For example, a negative price against a
            // zero floor gives −1.
            if (leftSign != rightSign) return leftSign.CompareTo(rightSign);
            if (leftSign == 0) return 0;
            int[] leftBits = decimal.GetBits(left), rightBits = decimal.GetBits(right);
            // Bits 16–23 of the flags word hold the decimal scale, meaning the count of fractional
            // digits.
            int leftScale = (leftBits[3] >> 16) & 255, rightScale = (rightBits[3] >> 16) & 255;
            // Rebuilds the 96-bit integer coefficient with scale 0, prints it without a sign, then
            // multiplies it by the factor.
            string leftMantissa = Multiply(new decimal(leftBits[0], leftBits[1], leftBits[2], false, 0).ToString("0", CultureInfo.InvariantCulture), leftFactor);
            string rightMantissa = Multiply(new decimal(rightBits[0], rightBits[1], rightBits[2], false, 0).ToString("0", CultureInfo.InvariantCulture), rightFactor);
            int scale = Math.Max(leftScale, rightScale);
            // Appending zeros brings both integers to the same scale, so they can be compared as
            // whole numbers.
            leftMantissa += new string('0', scale - leftScale);
            rightMantissa += new string('0', scale - rightScale);
            // The strings have no leading zeros, so a longer string is the larger number; equal
            // lengths compare digit by digit. For example, seat 100 × 1 becomes "10000" at scale
            // 2, and floor 33.33 × 3 days becomes "9999", so the result is 1.
            int value = leftMantissa.Length == rightMantissa.Length ? string.CompareOrdinal(leftMantissa, rightMantissa) : leftMantissa.Length.CompareTo(rightMantissa.Length);
            // For two negative values, the larger magnitude is the smaller number, so the sign
            // flips the result.
            return Math.Sign(value) * leftSign;
        }
        /// <summary>
        /// Schoolbook multiplication from the last digit. For example, "47" × 6: 7·6 = 42 writes 2
        /// and carries 4, then 4·6 + 4 = 28 writes 8 and carries 2, which gives "282".
        /// </summary>
        static string Multiply(string coefficient, int factor) {
            var digits = new StringBuilder(coefficient.Length + 10);
            long carry = 0;
            for (int i = coefficient.Length - 1; i >= 0; i--) {
                long value = (long)(coefficient[i] - '0') * factor + carry;
                digits.Append((char)('0' + value % 10));
                carry = value / 10;
            }
            // The leftover carry may span several digits, because the factor can exceed 9.
            while (carry > 0) { digits.Append((char)('0' + carry % 10)); carry /= 10; }
            var chars = digits.ToString().ToCharArray(); Array.Reverse(chars); return new string(chars);
        }
    }
}
