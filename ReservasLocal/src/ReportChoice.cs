/*
 * Pairs a numeric Id with a display Label, both freely settable.
 */
namespace ReservasLocal
{
    public sealed class ReportChoice
    {
        public long Id { get; set; }
        public string Label { get; set; }
    }
}
