/*
 * Plain mutable holder for an export's report id, two counts, a presence flag and warning text.
 */
namespace ReservasLocal
{
    public sealed class ReportWorkbookExportResult
    {
        public long ReportId;
        public int Next60Count;
        public int ModifiedCount;
        public bool ModifiedPresent;
        public string Warning;
    }
}
