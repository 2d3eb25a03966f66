/*
 * Plain data holders for floor tables: per-class daily, weekly and monthly amounts, the same
 * amounts keyed also by market, a named and dated draft per market holding its base values, and a
 * display row that keeps source amounts, results, deltas and per-period flags in separate arrays.
 */
namespace ReservasLocal
{
public sealed class FloorBaseValue
{
    public string Class { get; set; }
    public decimal Daily { get; set; }
    public decimal Weekly { get; set; }
    public decimal Monthly { get; set; }
}
public sealed class FloorDependencyValue
{
    public string Market { get; set; }
    public string Class { get; set; }
    public decimal Daily { get; set; }
    public decimal Weekly { get; set; }
    public decimal Monthly { get; set; }
}
public sealed class FloorDraft
{
    public long Id { get; set; }
    public string Market { get; set; }
    public string Name { get; set; }
    public string Currency { get; set; }
    /// <summary>
    /// The integration test writes these bounds as year-month-day text, not as DateTime values.
    /// </summary>
    public string ValidFrom { get; set; }
    public string ValidTo { get; set; }
    public string Notes { get; set; }
    public string SavedAt { get; set; }
    /// <summary>
    /// The integration test expects exactly one entry per class here, finding the ECAR entry with
    /// Single.
    /// </summary>
    public System.Collections.Generic.List<FloorBaseValue> Bases { get; set; }
}
public sealed class FloorRow
{
    public string Class { get; set; }
    public string ReferenceClass { get; set; }
    public string Source { get; set; }
    public string Warning { get; set; }
    public bool IsBase { get; set; }
    /// <summary>
    /// The parallel arrays on this row are filled and read outside these models; nothing here keeps
    /// their lengths in step.
    /// </summary>
    public decimal[] SourceAmounts { get; set; }
    public decimal[] Amounts { get; set; }
    public string[] SourceTexts { get; set; }
    public string[] Deltas { get; set; }
    public decimal[] SourceDeltaAmounts { get; set; }
    public decimal[] DeltaAmounts { get; set; }
    public bool[] ChangedPeriods { get; set; }
    public bool[] CalculatedPeriods { get; set; }
    public bool[] PendingPeriods { get; set; }
}
}
