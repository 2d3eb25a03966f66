/*
 * Holds plain data types for reservations and import batches, with a few computed reservation
 * properties used for reporting.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ReservasLocal {
    public sealed class Reservation {
        public string Id, Brand, ProductCode, ProductDescription, VehicleClass;
        public string Seller, ContractId, ContractName, Currency, FirstName, LastName;
        public int Days;
        public decimal? SeatPrice, TotalPrice;
        public DateTime? Pickup, ReturnDate, ReportDate, CreatedDate, ModifiedDate, CancelDate;
        public string SourceFile, SourceSheet; public int SourceRow;
        public Dictionary<string, string> Raw = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Takes up to the first two characters, so a null code gives "" and a one-letter code "A"
        /// gives "A".
        /// </summary>
        public string Prefix { get { string p = ProductCode ?? ""; return p.Substring(0, Math.Min(2,p.Length)); } }
        /// <summary>
        /// For example, a seat price of 300 over 7 days gives about 42.857. The result is null when
        /// Days is zero or negative, or when there is no seat price.
        /// </summary>
        public decimal? DailyRate { get { return Days > 0 && SeatPrice.HasValue ? SeatPrice.Value / Days : (decimal?)null; } }
        /// <summary>
        /// Thresholds, for example: 21 days or more gives Mensual, 6 to 20 gives Semanal, 1 to 5
        /// gives Diaria, and 0 or fewer gives No determinada.
        /// </summary>
        public string DurationType { get { return Days > 20 ? "Mensual" : Days > 5 ? "Semanal" : Days > 0 ? "Diaria" : "No determinada"; } }
        public string SimplifiedDescription {
            get {
                // " DAY" is removed before " DAYS", in the report's own derived column's order, so
                // "14 DAYS" leaves "S"; digits are then dropped and runs of spaces collapsed.
                string text = (ProductDescription ?? "").Replace(" DAY","").Replace(" DAYS","");
                foreach (char c in "0123456789") text = text.Replace(c.ToString(), "");
                return Regex.Replace(text.Trim(' '), " +", " ");
            }
        }
    }
    public sealed class ImportBatch {
        public string FileName, FileHash, Sheet; public DateTime? ReportDate;
        public DateTime? DeclaredReportDate; public int DuplicateCount;
        public List<Reservation> Rows = new List<Reservation>();
        public List<string> Errors = new List<string>(), Warnings = new List<string>();
    }
    public sealed class ImportPreview {
        public int NewCount, UpdatedCount, UnchangedCount, DuplicateCount;
        /// <summary>
        /// Only errors block a commit; warnings and duplicate counts do not affect it.
        /// </summary>
        public bool CanCommit { get { return Errors.Count == 0; } }
        public List<string> Errors = new List<string>(), Warnings = new List<string>();
    }

}
