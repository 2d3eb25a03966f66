/*
 * Holds the reservation list's view settings as plain mutable fields: search text, column and
 * filter maps, sort, grouping, selection, date bounds with flags, page and scroll offsets.
 */
using System;
using System.Collections.Generic;

namespace ReservasLocal
{
    public sealed class ReservationViewState
    {
        public String Search;
        /// <summary>
        /// Both dictionaries start empty rather than null, so they can be filled directly, while
        /// Search and SortKey start null.
        /// </summary>
        public Dictionary<string, ViewColumn> Columns = new Dictionary<string, ViewColumn>();
        public Dictionary<string, string> Filters = new Dictionary<string, string>();
        public string SortKey;
        public bool Descending;
        public bool GroupByProd;
        public bool DetailOpen;
        public string SelectedReservationId;
        public bool FromChecked;
        public bool ToChecked;
        public DateTime FromDate;
        public DateTime ToDate;
        public int Page;
        public int HorizontalOffset;
        public int VerticalOffset;
    }
}
