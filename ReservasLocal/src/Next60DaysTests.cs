/*
 * Builds small synthetic .xlsx workbooks on disk and feeds each one to XlsxImporter.Read to check
 * how the importer picks the tab named Next 60 Days, when it falls back or blocks, and what errors
 * and warnings it reports. Tab describes one worksheet, Sheet turns it into SpreadsheetML rows,
 * and Workbook zips those sheets with the workbook, relationship and content-type parts. Run
 * drives every scenario in a fixed order, and Assert stops at the first failure. When persistence
 * is on, the last good batch and the collected failing batches are committed to a new SQLite Store
 * to check that only the selected tab is saved.
 */
using System;
using WinSize = System.Drawing.Size;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ReservasLocal
{
    public static class Next60DaysTests
    {
        /// <summary>
        /// SpreadsheetML main namespace, in which every worksheet and workbook element is built.
        /// </summary>
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Office relationships namespace, used for the id attribute on each sheet and as the base
        /// of relationship Type URIs.
        /// </summary>
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Fixed reference date passed to every Read call, so results do not depend on the current
        /// clock; the sample check-out and check-in dates fall just after it.
        /// </summary>
        private static readonly DateTime Reference = new DateTime(2026, 9, 30);
        /// <summary>
        /// One worksheet to generate: its tab name, the Reservation# written in its data row, and a
        /// Kind that selects a variant.
        /// </summary>
        private sealed class Tab
        {
            internal string Name;
            internal string Id;
            /// <summary>
            /// Kind is matched as plain text in Sheet and Workbook; any value other than the
            /// handled variants produces a valid sheet.
            /// </summary>
            internal string Kind;
            internal Tab(string name, string id, string kind = "valid")
            {
                Name = name;
                Id = id;
                Kind = kind;
            }
        }
        /// <summary>
        /// Throws on the first false condition, so later scenarios do not run; otherwise it records
        /// the message, making the returned list an ordered log of passed checks.
        /// </summary>
        private static void Assert(bool condition, string message, List<string> checks)
        {
            if (!condition) throw new InvalidOperationException("Prueba Next 60 Days falló: " + message);
            checks.Add(message);
        }
        /// <summary>
        /// Builds an inline-string cell whose A1 reference comes from a zero-based column, e.g.
        /// column 3 and row 2 give D2; single letters cover the 14 columns A to N used here.
        /// </summary>
        private static XElement Cell(int column, int row, string text)
        {
            return new XElement(Main + "c", new XAttribute("r", (char)('A' + column) + row.ToString()), new XAttribute("t", "inlineStr"), new XElement(Main + "is", new XElement(Main + "t", text)));
        }
        /// <summary>
        /// Produces a header row and, unless Kind is empty, one data row at row 2; each variant
        /// below changes a single header or value so that one rule is broken.
        /// </summary>
        private static XDocument Sheet(Tab tab)
        {
            var headers = new[]{"Reservation#","Days Reserved","Seat Price","Total Price","Currency Cd","Exchange Rate",
                "Brand Desc","Res Proj CO TS","Res Proj CI TS","Prod Code","Prod Desc","Vehicle Class","Contract ID","Contract Name"};
            var values = new[]{tab.Id,"2","100.25","120.50","USD","1","Alamo","2026-10-01","2026-10-03","PF1PY",
                "PF 1 DAY INCL","ECAR","SYNTHETIC","Contrato de prueba"};
            if (tab.Kind == "bad-header") headers[4] = "Invalid Currency";
            if (tab.Kind == "missing-required") headers[6] = "Invalid Brand";
            // Headers stay correct, but Days Reserved becomes non-numeric text.
            if (tab.Kind == "bad-row") values[1] = "invalid";
            // Run expects this kind to import without errors, so header matching must ignore case.
            if (tab.Kind == "repeated-header") headers = headers.Select(h => h.ToUpperInvariant()).ToArray();
            var rows = new XElement(Main + "sheetData", new XElement(Main + "row", new XAttribute("r", 1), headers.Select((v,i) => Cell(i,1,v))));
            if (tab.Kind != "empty") rows.Add(new XElement(Main + "row", new XAttribute("r", 2), values.Select((v,i) => Cell(i,2,v))));
            // The "repeated-header" kind writes the header again at row 150, as on a page break,
            // then a second data row.
            if (tab.Kind == "repeated-header") rows.Add(new XElement(Main + "row", new XAttribute("r", 150), headers.Select((v,i) => Cell(i,150,v))), new XElement(Main + "row", new XAttribute("r", 151), values.Select((v,i) => Cell(i,151,i == 0 ? v + "-2" : v))));
            return new XDocument(new XElement(Main + "worksheet", rows));
        }
        private static void Part(ZipArchive zip, string path, XDocument document)
        {
            // In Create mode a ZipArchive allows only one open entry at a time, so the stream is
            // disposed before the next part is written.
            using (var stream = zip.CreateEntry(path).Open()) document.Save(stream);
        }
        private static string Workbook(string directory, string name, params Tab[] tabs)
        {
            var path = Path.Combine(directory, name + ".xlsx");
            // CreateNew throws if the file already exists, so each workbook name can be used only
            // once per directory, and Run needs a fresh directory.
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                var sheets = new XElement(Main + "sheets"); var rels = new XElement(PackageRel + "Relationships");
                var xns = (XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types";
                var types = new XElement(xns + "Types",
                    new XElement(xns + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(xns + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(xns + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")));
                for (int i = 0; i < tabs.Length; i++)
                {
                    // Tab i gets relationship rId(i+1) and part worksheets/tab(i+1).xml, e.g. the
                    // second tab becomes rId2 and xl/worksheets/tab2.xml; the sheet list, the
                    // relationships and the overrides must agree on these.
                    var tab = tabs[i]; var rid = "rId" + (i + 1); var part = "worksheets/tab" + (i + 1) + ".xml";
                    sheets.Add(new XElement(Main + "sheet", new XAttribute("name", tab.Name), new XAttribute("sheetId", i + 1), new XAttribute(Rel + "id", rid)));
                    rels.Add(new XElement(PackageRel + "Relationship", new XAttribute("Id", rid), new XAttribute("Type", Rel.NamespaceName + "/worksheet"), new XAttribute("Target", part)));
                    types.Add(new XElement(xns + "Override", new XAttribute("PartName", "/xl/" + part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                    // A malformed tab is still listed in the workbook and its relationships, but
                    // its part holds unparsable text instead of XML.
                    if (tab.Kind == "malformed") using (var writer = new StreamWriter(zip.CreateEntry("xl/" + part).Open())) writer.Write("<invalid");
                    else Part(zip, "xl/" + part, Sheet(tab));
                }
                // Written after the loop because it needs an override for every worksheet.
                Part(zip, "[Content_Types].xml", new XDocument(types));
                Part(zip, "_rels/.rels", new XDocument(new XElement(PackageRel + "Relationships", new XElement(PackageRel + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", Rel.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))));
                Part(zip, "xl/workbook.xml", new XDocument(new XElement(Main + "workbook", sheets)));
                Part(zip, "xl/_rels/workbook.xml.rels", new XDocument(rels));
            }
            return path;
        }
        /// <summary>
        /// True only when the batch has no errors, reports the expected sheet, and holds exactly
        /// one row whose Id and SourceSheet match.
        /// </summary>
        private static bool Only(ImportBatch batch, string sheet, string id)
        {
            return batch.Errors.Count == 0 && batch.Sheet == sheet && batch.Rows.Count == 1 && batch.Rows[0].Id == id && batch.Rows[0].SourceSheet == sheet;
        }
        public static List<string> Run(string directory, bool persistence)
        {
            Directory.CreateDirectory(directory);
            var checks = new List<string>();
            // After the loop this holds the batch from the last position, and the persistence
            // checks reuse it.
            ImportBatch target = null;
            for (int position = 0; position < 3; position++) // posición real distinta entre hojas válidas
            {
                // All three tabs are valid and share the same columns, so only the name can single
                // out the target; positions 0, 1 and 2 place it first, in the middle and last.
                var tabs = new List<Tab>{ new Tab("Otros 60 días","OTHER-A"), new Tab("Histórico","OTHER-B") };
                tabs.Insert(position, new Tab("Next 60 Days","TARGET"));
                target = XlsxImporter.Read(Workbook(directory, "position-" + position, tabs.ToArray()), Reference);
                Assert(Only(target,"Next 60 Days","TARGET"), "Selecciona sólo Next 60 Days en posición " + (position+1) + " entre hojas con el mismo esquema", checks);
            }
            var single = XlsxImporter.Read(Workbook(directory, "single", new Tab("Next 60 Days","SINGLE")), Reference);
            Assert(Only(single,"Next 60 Days","SINGLE"), "Acepta reporte con una sola pestaña Next 60 Days", checks);
            // The expected Sheet is the untrimmed, mixed-case name, so the importer must match
            // loosely but report the name as written.
            var normalized = XlsxImporter.Read(Workbook(directory, "normalized", new Tab("  next 60 DAYS  ","NORMALIZED"), new Tab("Otra","OTHER")), Reference);
            Assert(Only(normalized,"  next 60 DAYS  ","NORMALIZED"), "Tolera mayúsculas y espacios exteriores conservando el nombre original", checks);
            // The first tab is malformed, so success shows that the importer did not need to parse
            // it.
            var unrelated = XlsxImporter.Read(Workbook(directory, "unrelated", new Tab("Notas","IGNORE","malformed"), new Tab("Next 60 Days","TARGET")), Reference);
            Assert(Only(unrelated,"Next 60 Days","TARGET"), "No interpreta celdas de pestañas ajenas a Next 60 Days", checks);
            var invalidBatches = new List<ImportBatch>();
            // Each kind breaks the target tab while a valid tab sits beside it; the batch must
            // have errors and contain no OTHER rows.
            foreach (var kind in new[]{"bad-header","missing-required","bad-row","empty","malformed"})
            {
                var invalid = XlsxImporter.Read(Workbook(directory, "invalid-" + kind, new Tab("Otra válida","OTHER"), new Tab("Next 60 Days","INVALID",kind)), Reference);
                Assert(invalid.Errors.Count > 0 && invalid.Sheet == "Next 60 Days" && !invalid.Rows.Any(r=>r.Id=="OTHER"), "Next 60 Days inválida bloquea sin sustituirse por otra: " + kind, checks);
                invalidBatches.Add(invalid);
            }
            // Both names equal Next 60 Days after trimming and ignoring case, so the importer must
            // refuse rather than choose one.
            var duplicate = XlsxImporter.Read(Workbook(directory, "duplicate-name", new Tab("Next 60 Days","A"), new Tab(" next 60 days ","B")), Reference);
            Assert(duplicate.Errors.Any(e=>e.Contains("Next 60 Days")) && duplicate.Rows.Count == 0, "Nombres equivalentes ambiguos bloquean antes de leer filas", checks);
            invalidBatches.Add(duplicate);
            // Expects both data rows, REPEATED and REPEATED-2, with the header at row 150 skipped
            // and named in a warning.
            var repeatedHeader = XlsxImporter.Read(Workbook(directory, "repeated-header", new Tab("Next 60 Days","REPEATED","repeated-header")), Reference);
            Assert(repeatedHeader.Errors.Count == 0 && repeatedHeader.Rows.Count == 2 && repeatedHeader.Warnings.Contains("Encabezado repetido omitido en fila 150."), "Encabezado en mayúsculas repetido en la fila 150 se omite con aviso", checks);
            // No tab is named Next 60 Days, but the only tab has the expected columns, so it must
            // be accepted together with a warning.
            var legacy = XlsxImporter.Read(Workbook(directory, "legacy", new Tab("Original prox 60 dias ","LEGACY")), Reference);
            Assert(Only(legacy,"Original prox 60 dias ","LEGACY") && legacy.Warnings.Any(w=>w.Contains("Next 60 Days") && w.Contains("formato")), "Conserva reportes antiguos con aviso explícito de detección por formato", checks);
            var ambiguous = XlsxImporter.Read(Workbook(directory, "no-target-ambiguous", new Tab("Original","A"), new Tab("Otra","B")), Reference);
            Assert(ambiguous.Errors.Count > 0 && ambiguous.Rows.Count == 0, "Sin Next 60 Days no elige arbitrariamente entre varios esquemas válidos", checks);
            invalidBatches.Add(ambiguous);
            // A single tab with a bad header and no target name leaves no compatible source.
            var missing = XlsxImporter.Read(Workbook(directory, "no-target", new Tab("Resumen","A","bad-header")), Reference);
            Assert(missing.Errors.Any(e=>e.Contains("Next 60 Days")) && missing.Rows.Count == 0, "Informa falta de Next 60 Days y de fuente compatible", checks);
            invalidBatches.Add(missing);
            if (persistence)
            {
                var db = Path.Combine(directory, "selection.sqlite");
                // The counts below assume an empty database, so an existing file stops the run.
                if (File.Exists(db)) throw new InvalidOperationException("Se requiere una base de prueba nueva.");
                using (var store = new Store(db))
                {
                    // Commits the position-2 batch, and the import record's Hoja must name the
                    // selected tab.
                    var committed = store.Commit(target);
                    Assert(committed.CanCommit && committed.NewCount == 1 && store.GetReservations().Single().Id == "TARGET" && store.GetImports().First()["Hoja"] == "Next 60 Days", "SQLite real recibe sólo la pestaña seleccionada y registra su procedencia", checks);
                    // Committing the same batch again must count it as unchanged, not as new or
                    // updated.
                    var repeated = store.Commit(target);
                    Assert(repeated.CanCommit && repeated.NewCount == 0 && repeated.UpdatedCount == 0 && repeated.UnchangedCount == 1 && store.GetReservations().Count == 1, "Reimportar reporte multipestaña es idempotente", checks);
                    // Every collected failing batch must be refused by Commit and must leave the
                    // single TARGET reservation in place.
                    Assert(invalidBatches.All(b => !store.Commit(b).CanCommit) && store.GetReservations().Count == 1 && store.GetReservations()[0].Id == "TARGET", "Errores de selección o contenido no alteran reservas persistidas", checks);
                }
                // A second Store on the same file checks that the data is still there after the
                // first one is closed.
                using (var reopened = new Store(db)) Assert(reopened.GetReservations().Count == 1 && reopened.GetReservations()[0].SourceSheet == "Next 60 Days", "Reapertura conserva sólo la reserva y la hoja seleccionadas", checks);
            }
            return checks;
        }
    }
}
