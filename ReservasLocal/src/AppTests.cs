/*
 * Runs a fixed set of checks against a loaded Catalog and its Reservation helpers, and throws an
 * Exception with a Spanish message at the first check that fails. Each check that passes adds a
 * label to a list. The method returns that list along with the catalog's product and tariff
 * counts. The checks cover required prefixes, unknown codes, duration limits for adjustments,
 * brand conflicts, glossary gaps, shared market notes, class floors and derived view fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ReservasLocal {
  internal static class AppTests {
    /// <summary>
    /// "passed" is always true in the returned dictionary because any failed check throws before
    /// the return, so callers get either the full result or an exception.
    /// </summary>
    public static Dictionary<string, object> CatalogChecks(Catalog c) {
      var checks = new List<string>();
      foreach (var prefix in new[] { "PF", "KF", "VF", "PZ", "AW", "PR" }) {
        if (c.Find(prefix) == null) throw new Exception("Falta prefijo " + prefix);
        checks.Add("Catálogo " + prefix);
      }
      if (c.Find("88") != null) throw new Exception("El código 88 no puede clasificarse sin evidencia.");
      checks.Add("Código desconocido preservado");
      // Up to 6 days, the PF adjustment text must contain the proportional amount, so 5 days
      // expects "+100.00" in invariant format. At 7 days or more, the text must say the case is
      // unresolved instead of extrapolating.
      foreach (var days in new[] { 1, 4, 5, 6, 7, 8, 14, 20, 21, 30, 60 }) {
        var text = c.Adjustment(new Reservation { ProductCode = "PF5PY", Days = days });
        if (days >= 7 && !text.Contains("No resuelto")) throw new Exception("Extrapolación de PF: " + days);
        if (days <= 6 && !text.Contains("+" + (days * 20).ToString("0.00", CultureInfo.InvariantCulture))) throw new Exception("PF ajuste límite: " + days);
        checks.Add("PF duración " + days + ": " + text);
      }
      // PA uses the same boundary with a negative amount per day, so 4 days expects "-12.00"
      // somewhere in the text.
      foreach (var days in new[] { 1, 4, 5, 6, 7, 8, 14, 21, 30 }) {
        var text = c.Adjustment(new Reservation { ProductCode = "PA1PY", Days = days });
        if (days >= 7 && !text.Contains("No resuelto")) throw new Exception("Extrapolación de PA: " + days);
        if (days <= 6 && !text.Contains((-days * 3).ToString("0.00", CultureInfo.InvariantCulture))) throw new Exception("PA ajuste límite: " + days);
        checks.Add("PA duración " + days + ": " + text);
      }
      // AG and PG must stay unresolved at every tested duration, including the short ones.
      foreach (var days in new[] { 1, 5, 6, 7, 8, 20, 21, 30 })
        foreach (var code in new[] { "AG", "PG" }) {
          if (!c.Adjustment(new Reservation { ProductCode = code, Days = days }).Contains("No resuelto")) throw new Exception("EMEA extrapolado " + code + " " + days);
          checks.Add("EMEA ambiguo conservado " + code + " " + days);
        }
      // Explain must report the brand mismatch for this reservation and must leave its SeatPrice
      // unchanged afterwards.
      var mismatch = new Reservation { Id = "PRUEBA-SINTETICA", ProductCode = "PF5PY", Brand = "National", Days = 5, SeatPrice = 330.91m, TotalPrice = 330.91m };
      if (!c.Explain(mismatch).Contains("difiere")) throw new Exception("Conflicto de marca oculto");
      if (mismatch.SeatPrice != 330.91m) throw new Exception("Precio mutado");
      checks.Add("Marca diferente visible, precio intacto");
      if (c.GlossaryText("SIGLA-NUEVA").IndexOf("Pendiente") < 0) throw new Exception("Sigla desconocida inventada");
      checks.Add("Glosario desconocido pendiente");
      // A reservation with only a bare prefix and a brand must not produce text that implies
      // imported data or a reported duration.
      var unmatched = c.Explain(new Reservation { ProductCode = "PF", Brand = "Alamo" });
      if (unmatched.Contains("como fueron importados") || unmatched.Contains("El reporte informa")) throw new Exception("El catálogo finge datos de una reserva");
      checks.Add("Catálogo sin reserva no inventa importación ni duración");
      // Every market note tagged LAC/EMEA must appear word for word in that explanation.
      foreach (var note in Catalog.Maps(c.Data, "marketNotes").Where(x => Catalog.Text(x, "market") == "LAC/EMEA")) {
        if (!unmatched.Contains(Catalog.Text(note, "originalText"))) throw new Exception("Nota compartida de LAC/EMEA omitida");
      }
      checks.Add("Notas compartidas LAC/EMEA visibles");
      var floor = c.Explain(new Reservation { Id = "SINTETICA-PISO", ProductCode = "AW1PY", Brand = "Alamo", VehicleClass = "ECAR", Days = 1, Pickup = new DateTime(2026, 5, 1) });
      // The expected text uses a comma as the decimal separator, unlike the invariant-format
      // checks above.
      if (!floor.Contains("Diario: 32,00") || !floor.Contains("No se puede comparar con el cobro")) throw new Exception("Referencia por clase sin causa de no comparación");
      checks.Add("Piso exacto de clase visible con límites de comparación");
      foreach (var days in new[] { 1, 5, 6, 20, 21, 30 }) {
        var row = new Reservation { Days = days, SeatPrice = 100m, ProductCode = "PF5PY" };
        // 1–5 days is Diaria, 6–20 is Semanal and 21 or more is Mensual. DailyRate must equal
        // SeatPrice divided by Days, so 6 days expects 100/6.
        var expected = days <= 5 ? "Diaria" : days <= 20 ? "Semanal" : "Mensual";
        if (row.DurationType != expected || row.DailyRate != 100m / days) throw new Exception("Derivadas de vista incorrectas en límite " + days);
        checks.Add("Tipo y Daily Rate: " + days);
      }
      return new Dictionary<string, object> { { "passed", true }, { "checks", checks }, { "productCount", c.Products.Count }, { "tariffRows", c.Tariffs.Count } };
    }
  }
}
