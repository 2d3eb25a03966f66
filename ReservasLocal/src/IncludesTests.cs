/*
 * Runs a fixed list of checks against Catalog.IncludedCoverages and Catalog.Summary, returning the
 * label of each passed check in order. The first mismatch throws InvalidOperationException, so
 * callers never get a partial list with failures in it. Run snapshots the catalog's product list,
 * checks each known prefix, adds two synthetic products and checks the summary text. It then
 * restores the snapshot so the synthetic entries don't remain. Every comparison is ordinal and
 * case-sensitive, so the order, spacing, commas and accents of the returned text must match
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReservasLocal
{
    public static class IncludesTests
    {
        public static List<string> Run(Catalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            var checks = new List<string>();
            // The list is copied before any check runs, so the finally block can rebuild it even
            // if a check throws after synthetic products were added.
            var original = catalog.Products.ToArray();
            try
            {
                Expect(catalog, checks, "PF incluye CDW, TPL y DP", "PF", "CDW, TPL, DP");
                Expect(catalog, checks, "KF incluye CDW, TPL y DP", "KF", "CDW, TPL, DP");
                Expect(catalog, checks, "VF incluye CDW, TPL y DP", "VF", "CDW, TPL, DP");
                Expect(catalog, checks, "PA incluye solo TPL explícito", "PA", "TPL");
                Expect(catalog, checks, "KA incluye solo TPL explícito", "KA", "TPL");
                Expect(catalog, checks, "VA incluye solo TPL explícito", "VA", "TPL");
                Expect(catalog, checks, "PZ incluye CDW, TPL, KM LIBRE y TAX", "PZ", "CDW, TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "KZ incluye CDW, TPL, KM LIBRE y TAX", "KZ", "CDW, TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "VZ incluye CDW, TPL, KM LIBRE y TAX", "VZ", "CDW, TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "AG conserva siglas EMEA ampliadas", "AG", "DP, CDW-TP, TPL1, RSP");
                Expect(catalog, checks, "EG conserva siglas EMEA ampliadas", "EG", "DP, CDW-TP, TPL1, RSP");
                Expect(catalog, checks, "NG conserva siglas EMEA ampliadas", "NG", "DP, CDW-TP, TPL1, RSP");
                Expect(catalog, checks, "PG conserva siglas EMEA ampliadas", "PG", "DP, CDW-TP, TPL1, RSP");
                Expect(catalog, checks, "KG conserva siglas EMEA ampliadas", "KG", "DP, CDW-TP, TPL1, RSP");
                Expect(catalog, checks, "VG conserva siglas EMEA ampliadas", "VG", "DP, CDW-TP, TPL1, RSP");
                Expect(catalog, checks, "AW no incluye seguros y conserva KM/TAX", "AW", "KM LIBRE, TAX");
                Expect(catalog, checks, "EW no incluye seguros y conserva KM/TAX", "EW", "KM LIBRE, TAX");
                Expect(catalog, checks, "NW no incluye seguros y conserva KM/TAX", "NW", "KM LIBRE, TAX");
                Expect(catalog, checks, "PR conserva TPL, KM LIBRE y TAX", "PR", "TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "KR conserva TPL, KM LIBRE y TAX", "KR", "TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "VR conserva TPL, KM LIBRE y TAX", "VR", "TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "PI conserva TPL, KM LIBRE y TAX", "PI", "TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "KI conserva TPL, KM LIBRE y TAX", "KI", "TPL, KM LIBRE, TAX");
                Expect(catalog, checks, "VI conserva TPL, KM LIBRE y TAX", "VI", "TPL, KM LIBRE, TAX");
                // Unknown, empty and null prefixes all must yield the same "No especificado" text;
                // the null prefix is passed straight to IncludedCoverages.
                Expect(catalog, checks, "Prefijo desconocido devuelve No especificado", "88", "No especificado");
                Expect(catalog, checks, "Prefijo vacío devuelve No especificado", "", "No especificado");
                Expect(catalog, checks, "Prefijo nulo devuelve No especificado", null, "No especificado");
                // Runs inside the try because it adds products to the shared catalog, which only
                // the finally block removes.
                TestSyntheticStates(catalog, checks);
                TestSummary(catalog, checks);
            }
            finally
            {
                // Clear then AddRange restores the original entries in their original order. This
                // runs on success and on failure, and any exception still propagates afterwards.
                catalog.Products.Clear();
                catalog.Products.AddRange(original);
            }
            return checks;
        }
        /// <summary>
        /// TS expects "CDW, TPL" from seven entries. The output must therefore drop the second CDW,
        /// the stateless entry, the excluded and conflicting entries and the blank code. TO has no
        /// entry in an included state, so it must fall back to "No especificado".
        /// </summary>
        private static void TestSyntheticStates(Catalog catalog, List<string> checks)
        {
            catalog.Products.Add(Synthetic("TS", new[]{
                Coverage("CDW","incluido"), Coverage("CDW","incluida_según_evidencia"), Coverage("TPL","incluida_según_evidencia"),
                Coverage("OMITIDO",null), Coverage("EXCLUIDO","excluida_expresamente"), Coverage("CONFLICTO","en_conflicto"),
                Coverage(" ","incluida_según_evidencia")}));
            catalog.Products.Add(Synthetic("TO", new[]{
                Coverage("OMITIDO",null), Coverage("EXCLUIDO","excluida_expresamente"), Coverage("CONFLICTO","en_conflicto")}));
            Expect(catalog, checks, "Catálogo sintético conserva orden, elimina duplicados y omite códigos vacíos/estados no incluidos", "TS", "CDW, TPL");
            Expect(catalog, checks, "Catálogo sintético sin inclusiones explícitas devuelve No especificado", "TO", "No especificado");
        }
        /// <summary>
        /// The coverage dictionaries are stored as a List&lt;object&gt; under the "coverages" key
        /// of Data; Cast&lt;object&gt; gives the list that element type.
        /// </summary>
        private static Product Synthetic(string prefix, IEnumerable<Dictionary<string,object>> coverages)
        {
            return new Product { Prefix = prefix, Brand = "Sintético", Family = "Prueba", Variant = "En memoria", Modality = "Prueba", Data = new Dictionary<string,object>
            {{"coverages", coverages.Cast<object>().ToList()}}};
        }
        private static Dictionary<string,object> Coverage(string code, string state)
        {
            var item = new Dictionary<string,object>();
            item["code"] = code;
            // A null state leaves the "state" key absent rather than storing null, modelling a
            // coverage with no state at all.
            if (state != null) item["state"] = state;
            return item;
        }
        private static void TestSummary(Catalog catalog, List<string> checks)
        {
            // The product code is "PF-TEST" but the fragment is built from
            // IncludedCoverages("PF"), so the check passes only if Summary derives the PF prefix
            // from this code.
            var reservation = new Reservation { ProductCode = "PF-TEST", Brand = "Alamo", Days = 1 };
            string summary = catalog.Summary(reservation);
            string fragment = "Incluidas según catálogo: " + catalog.IncludedCoverages("PF");
            // Only the fragment's presence is checked, with an ordinal substring search; its
            // position within the summary does not matter.
            if (summary.IndexOf(fragment, StringComparison.Ordinal) < 0)
                throw new InvalidOperationException("Summary no reutiliza el resultado de IncludedCoverages para PF.");
            checks.Add("Summary muestra las mismas inclusiones que IncludedCoverages");
        }
        private static void Expect(Catalog catalog, List<string> checks, string label, string prefix, string expected)
        {
            string actual = catalog.IncludedCoverages(prefix);
            // Ordinal comparison means a difference in case or accents alone, such as
            // "especificado" versus "Especificado", fails the check.
            if (!String.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidOperationException(label + ": esperado '" + expected + "', recibido '" + actual + "'.");
            checks.Add(label);
        }
    }
}
