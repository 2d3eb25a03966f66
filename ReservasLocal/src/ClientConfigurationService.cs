/*
 * Keeps a client's coverage options, per-product coverage selections and three grid-view layouts
 * in the store's preferences, and moves them to and from a portable JSON document. Every write
 * goes through store.ChangeClientPreferences, whose callback gets the current preferences and
 * returns only the keys to replace. Stored and WithBase rebuild the option list from the stored
 * preferences plus the catalogue's base codes, so catalogue codes show up without being saved
 * first. Import validates the document, backs up the current state through Export and WriteFile,
 * and only then writes. Encode and Decode form a strict pair, and WriteFile checks that pair by
 * reading back what it wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ReservasLocal {
    /// <summary>
    /// Portable client configuration: coverage options, per-product selections and the layout of
    /// the three reservation views. Options and selections live in the preferences table; views
    /// are the "grid.view.*" preferences MainForm saves.
    /// </summary>
    public sealed class ClientConfigurationService {
        /// <summary>
        /// The order here is the order Export adds views and Import writes them. Validate accepts
        /// only these keys, matched by ordinal comparison.
        /// </summary>
        public static readonly IReadOnlyList<string> ViewKeys = new[] { "next60", "activity", "cumulative" };
        /// <summary>
        /// These preference keys hold the JavaScriptSerializer JSON of the option list and of the
        /// product-to-selection map.
        /// </summary>
        private const string OptionsKey = "client.coverage.options", ProductsKey = "client.coverage.products";
        /// <summary>
        /// MaxBytes is 1 MiB (1024 × 1024). It caps file bytes, UTF-8 text size and the nested
        /// reader. MaxText caps every code, column name and sort key.
        /// </summary>
        private const int MaxBytes = 1048576, MaxOptions = 128, MaxProducts = 512, MaxColumns = 512, MaxText = 256;
        /// <summary>
        /// UTF8Encoding(false, true) writes no byte order mark and throws on invalid bytes or lone
        /// surrogates instead of replacing them. Decode, ReadFile and WriteFile all rely on that.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private readonly Store store;
        private readonly Catalog catalog;

        /// <summary>
        /// Both dependencies are required. Every method except the static ones reads preferences
        /// through store and base codes through catalog.
        /// </summary>
        public ClientConfigurationService(Store store, Catalog catalog) {
            if (store == null) throw new ArgumentNullException("store");
            if (catalog == null) throw new ArgumentNullException("catalog");
            this.store = store; this.catalog = catalog;
        }

        /// <summary>
        /// Options and customised products only; Views stays empty. Nothing is written.
        /// </summary>
        public ClientConfigurationDocument Load() { return Stored(store.ReadClientPreferences()); }

        /// <summary>
        /// Reads the preferences once, so the options, products and all three views come from the
        /// same snapshot.
        /// </summary>
        public ClientConfigurationDocument Export(float dpi) {
            RequireDpi(dpi);
            Dictionary<string, string> preferences = store.ReadClientPreferences();
            ClientConfigurationDocument document = Stored(preferences);
            foreach (string key in ViewKeys) document.Views.Add(key, ExportView(preferences, key, dpi));
            // Schema 2 marks documents that use product grouping in any view. With no grouping
            // anywhere the schema is 1.
            document.SchemaVersion = document.Views.Values.Any(v => v.GroupByProd) ? 2 : 1;
            return document;
        }

        /// <summary>
        /// Validates, saves the current state as a verified JSON backup in cfg-backups beside the
        /// database, then writes options, products and the three views in one transaction. The
        /// caller's document is not changed.
        /// </summary>
        public ClientConfigurationImportResult Import(ClientConfigurationDocument document, float dpi) {
            // The DPI is checked before anything else, because it later divides the widths in
            // Export and scales them back in ImportView.
            RequireDpi(dpi);
            // allViews is true, so all three views must be present, and views[k] on the line that
            // builds views cannot miss.
            Validate(document, true);
            // The options are copied into new objects so the caller's document stays unchanged.
            // Base codes missing from the import are then appended as visible.
            List<ClientCoverageOption> options = WithBase(document.Options.Select(o => new ClientCoverageOption { Code = o.Code, Hidden = o.Hidden }));
            // The cap is checked again after the merge. For example, 120 imported options plus 10
            // new base codes gives 130, which is rejected even though the document passed
            // Validate.
            if (options.Count > MaxOptions) throw Invalid("Las opciones importadas junto con las del catálogo superan " + MaxOptions + ".");
            // Each selection is copied into a case-insensitive dictionary, matching how Stored
            // reads selections back.
            var products = document.Products.ToDictionary(p => p.Key, p => new Dictionary<string, bool>(p.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            var views = ViewKeys.ToDictionary(k => k, k => document.Views[k]);
            // Backups go to a cfg-backups folder next to the database file, created if missing.
            string folder = Path.Combine(Path.GetDirectoryName(store.DatabasePath), "cfg-backups");
            Directory.CreateDirectory(folder);
            // A UTC timestamp down to the millisecond plus a GUID keeps two imports in the same
            // millisecond from sharing a name.
            string backup = Path.Combine(folder, "cfg-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".json");
            // WriteFile reads the file back before moving it into place.
            WriteFile(backup, Export(dpi));
            // The backup is written first. If Export or WriteFile throws, the preferences have not
            // been touched yet.
            JavaScriptSerializer json = CoreCodec.Serializer();
            // Only these five keys are returned, so every other preference stays as it is.
            store.ChangeClientPreferences(current => {
                var next = new Dictionary<string, string>(StringComparer.Ordinal);
                next[OptionsKey] = json.Serialize(options);
                next[ProductsKey] = json.Serialize(products);
                // ImportView merges each imported layout into the view currently stored, so
                // search, filters and other view settings survive.
                foreach (string key in ViewKeys) next["grid.view." + key] = ImportView(current, key, views[key], dpi);
                return next;
            });
            // The counts are those written: the options include the added base codes, and
            // ViewCount is always three after Validate.
            return new ClientConfigurationImportResult { BackupPath = Path.GetFullPath(backup), ViewCount = views.Count, ProductCount = products.Count, OptionCount = options.Count };
        }

        /// <summary>
        /// Load adds base codes to the stored options, so a code found only in the catalogue still
        /// appears, as visible and not customised.
        /// </summary>
        public List<ClientCoverageChoice> GetCoverageChoices(string prefix, bool includeHidden) {
            return Resolve(catalog, Load(), prefix, includeHidden);
        }

        /// <summary>
        /// A null sequence becomes an empty array. The params overload then just rewrites the
        /// stored list with any missing base codes appended.
        /// </summary>
        public void SaveOptions(IEnumerable<ClientCoverageOption> options) { SaveOptions((options ?? Enumerable.Empty<ClientCoverageOption>()).ToArray()); }

        /// <summary>
        /// Merges into the stored list: a matching code (ignoring case) takes the new Hidden flag,
        /// a new code is appended; omitted options stay. Product selections are not touched.
        /// </summary>
        public void SaveOptions(params ClientCoverageOption[] options) {
            // The input is checked before the store is opened, so a null option or a padded code
            // throws without reading anything.
            if (options == null || options.Any(o => o == null)) throw Invalid("Opciones de inclusiones inválidas.");
            foreach (ClientCoverageOption option in options) RequireCode(option.Code);
            store.ChangeClientPreferences(current => {
                // The merge starts from the stored options plus base codes, so the saved list also
                // stores every base code from now on.
                List<ClientCoverageOption> merged = Stored(current).Options;
                foreach (ClientCoverageOption option in options) {
                    // The match ignores case and keeps the stored spelling. Saving "cobertura"
                    // over a stored "Cobertura" changes only Hidden.
                    ClientCoverageOption existing = merged.FirstOrDefault(o => string.Equals(o.Code, option.Code, StringComparison.OrdinalIgnoreCase));
                    if (existing != null) existing.Hidden = option.Hidden;
                    else merged.Add(new ClientCoverageOption { Code = option.Code, Hidden = option.Hidden });
                }
                // The count includes base codes that were only implied before this save.
                if (merged.Count > MaxOptions) throw Invalid("Se admiten como máximo " + MaxOptions + " opciones de inclusiones.");
                return new Dictionary<string, string> { { OptionsKey, CoreCodec.Serializer().Serialize(merged) } };
            });
        }

        /// <summary>
        /// Records every visible option as included or not; hidden options keep the value they
        /// have now (stored selection or catalogue evidence).
        /// </summary>
        public void SaveProduct(string prefix, IEnumerable<string> includedCodes) {
            // The prefix is trimmed, so " ABC " and "ABC" save to the same product. An empty or
            // blank prefix fails RequireText.
            string key = (prefix ?? "").Trim();
            RequireText(key);
            // Each code is trimmed, and a null entry becomes an empty string. Each must then match
            // an existing option code, ignoring case.
            List<string> codes = (includedCodes ?? Enumerable.Empty<string>()).Select(c => (c ?? "").Trim()).ToList();
            store.ChangeClientPreferences(current => {
                ClientConfigurationDocument document = Stored(current);
                // Only the first unknown code is reported, and nothing is written.
                string unknown = codes.FirstOrDefault(c => !document.Options.Any(o => string.Equals(o.Code, c, StringComparison.OrdinalIgnoreCase)));
                if (unknown != null) throw Invalid("La inclusión " + unknown + " no existe entre las opciones.");
                // The product cap applies only when a new product is added. A product already
                // stored can always be saved again.
                if (!document.Products.ContainsKey(key) && document.Products.Count >= MaxProducts) throw Invalid("Se admiten como máximo " + MaxProducts + " productos personalizados.");
                var selection = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                // Hidden options are included here so every option gets an entry. For example,
                // with options A shown and B hidden and codes = [A], a product whose evidence
                // includes B saves {A:true, B:true}.
                foreach (ClientCoverageChoice choice in Resolve(catalog, document, key, true))
                    selection[choice.Code] = choice.Hidden ? choice.Included : codes.Contains(choice.Code, StringComparer.OrdinalIgnoreCase);
                // Remove followed by Add replaces any earlier selection under this key.
                document.Products.Remove(key);
                document.Products.Add(key, selection);
                return new Dictionary<string, string> { { ProductsKey, CoreCodec.Serializer().Serialize(document.Products) } };
            });
        }

        /// <summary>
        /// With its entry removed, the product falls back to catalogue evidence in Resolve. A key
        /// that is not stored changes nothing, but the products value is still rewritten.
        /// </summary>
        public void ResetProduct(string prefix) {
            string key = (prefix ?? "").Trim();
            store.ChangeClientPreferences(current => {
                ClientConfigurationDocument document = Stored(current);
                document.Products.Remove(key);
                return new Dictionary<string, string> { { ProductsKey, CoreCodec.Serializer().Serialize(document.Products) } };
            });
        }

        /// <summary>
        /// Choices follow the option order (the catalogue base list when document is null). A
        /// product in the document shows the client's selection; any other uses the catalogue
        /// evidence for the prefix.
        /// </summary>
        public static List<ClientCoverageChoice> Resolve(Catalog catalog, ClientConfigurationDocument document, string prefix, bool includeHidden) {
            // A null document uses the base codes, none of them hidden, with no selection, so
            // every choice comes from catalogue evidence.
            string key = (prefix ?? "").Trim();
            IEnumerable<ClientCoverageOption> options = document == null ? BaseCodes(catalog).Select(c => new ClientCoverageOption { Code = c }) : document.Options;
            // The product entry is found ignoring case, and the first match wins.
            Dictionary<string, bool> selection = document == null ? null :
                document.Products.Where(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
            Product product = catalog.Find(key);
            var choices = new List<ClientCoverageChoice>();
            foreach (ClientCoverageOption option in options) {
                if (option.Hidden && !includeHidden) continue;
                if (selection != null) {
                    // A code counts as included only if the selection holds it as true. An option
                    // added after the product was saved shows as not selected.
                    bool included = selection.Any(s => s.Value && string.Equals(s.Key, option.Code, StringComparison.OrdinalIgnoreCase));
                    choices.Add(new ClientCoverageChoice { Code = option.Code, Included = included, Hidden = option.Hidden, Customized = true,
                        StateText = included ? "Seleccionada por el cliente" : "No seleccionada por el cliente" });
                } else {
                    // Without a selection, a choice is included only when the evidence text is
                    // exactly "Incluida según evidencia". Any other state text means not included.
                    string state = ProductCoverageEditor.SourceState(product, option.Code);
                    choices.Add(new ClientCoverageChoice { Code = option.Code, StateText = state, Hidden = option.Hidden, Customized = false,
                        Included = string.Equals(state, "Incluida según evidencia", StringComparison.Ordinal) });
                }
            }
            return choices;
        }

        /// <summary>
        /// Compact JSON with a fixed member order; products, selections and views sorted by key
        /// and columns by Index, so equal documents give equal bytes. Options keep their order.
        /// </summary>
        public static string Encode(ClientConfigurationDocument document) {
            // Members are written in the same fixed order Decode's Members calls expect, with no
            // whitespace.
            var b = new StringBuilder();
            b.Append("{\"SchemaVersion\":").Append(document.SchemaVersion.ToString(CultureInfo.InvariantCulture));
            b.Append(",\"Kind\":"); Text(b, document.Kind);
            b.Append(",\"AppId\":"); Text(b, document.AppId);
            b.Append(",\"ExportedAtUtc\":"); Text(b, document.ExportedAtUtc);
            b.Append(",\"Options\":[");
            bool first = true;
            foreach (ClientCoverageOption option in document.Options) {
                // A comma goes before every element except the first. The same pattern is used for
                // products, codes, views and columns below.
                if (!first) b.Append(','); first = false;
                b.Append("{\"Code\":"); Text(b, option.Code); b.Append(",\"Hidden\":").Append(Bool(option.Hidden)).Append('}');
            }
            b.Append("],\"Products\":{");
            first = true;
            // Ordinal sorting gives the same byte order on any culture and with any dictionary
            // comparer.
            foreach (var product in document.Products.OrderBy(p => p.Key, StringComparer.Ordinal)) {
                if (!first) b.Append(','); first = false;
                Text(b, product.Key); b.Append(":{");
                bool firstCode = true;
                foreach (var code in product.Value.OrderBy(c => c.Key, StringComparer.Ordinal)) {
                    if (!firstCode) b.Append(','); firstCode = false;
                    Text(b, code.Key); b.Append(':').Append(Bool(code.Value));
                }
                b.Append('}');
            }
            b.Append("},\"Views\":{");
            first = true;
            foreach (var view in document.Views.OrderBy(v => v.Key, StringComparer.Ordinal)) {
                if (!first) b.Append(','); first = false;
                Text(b, view.Key); b.Append(":{\"SortKey\":"); Text(b, view.Value.SortKey);
                b.Append(",\"Descending\":").Append(Bool(view.Value.Descending)).Append(",\"GroupByProd\":").Append(Bool(view.Value.GroupByProd)).Append(",\"Columns\":[");
                bool firstColumn = true;
                // Columns sort by Index, with Name breaking ties, so even a document with repeated
                // indexes encodes the same way every time.
                foreach (ClientColumnLayout column in view.Value.Columns.OrderBy(c => c.Index).ThenBy(c => c.Name, StringComparer.Ordinal)) {
                    if (!firstColumn) b.Append(','); firstColumn = false;
                    b.Append("{\"Name\":"); Text(b, column.Name);
                    b.Append(",\"Visible\":").Append(Bool(column.Visible));
                    b.Append(",\"Index\":").Append(column.Index.ToString(CultureInfo.InvariantCulture));
                    // Numbers use the invariant culture, so no group or culture-specific
                    // characters appear.
                    b.Append(",\"Width96\":").Append(column.Width96.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                b.Append("]}");
            }
            // The first brace closes Views and the second closes the root object.
            return b.Append("}}").ToString();
        }

        /// <summary>
        /// Strict reading: exactly the members Encode writes, integers only where Encode writes
        /// them, no duplicate keys even by case, no trailing text, at most 1 MiB. Fewer than three
        /// views are allowed; Import asks for all three.
        /// </summary>
        public static ClientConfigurationDocument Decode(string json) {
            // A null input and an oversized input both surface as InvalidDataException, like every
            // other rejection here.
            if (json == null) throw Invalid("Falta la configuración.");
            // Counting with the throwing encoder measures the real UTF-8 size. It also rejects
            // text with lone surrogates before parsing.
            try { if (StrictUtf8.GetByteCount(json) > MaxBytes) throw Invalid("La configuración supera 1 MiB."); }
            catch (EncoderFallbackException) { throw Invalid("La configuración contiene texto inválido."); }
            object value;
            // Every value takes at least one byte, so the 1 MiB cap also bounds the value count.
            try { value = new SharedConfigurationClient.SharedConfigurationJson(json, MaxBytes).Read(); }
            catch (InvalidDataException) { throw Invalid("El archivo no contiene una configuración JSON válida."); }
            // The root must hold exactly these seven members. Any extra or missing member fails in
            // Members.
            var root = Members(value, "SchemaVersion", "Kind", "AppId", "ExportedAtUtc", "Options", "Products", "Views");
            var document = new ClientConfigurationDocument {
                SchemaVersion = Of<int>(root["SchemaVersion"]), Kind = Of<string>(root["Kind"]), AppId = Of<string>(root["AppId"]),
                ExportedAtUtc = Of<string>(root["ExportedAtUtc"])
            };
            foreach (object item in Of<List<object>>(root["Options"])) {
                var option = Members(item, "Code", "Hidden");
                document.Options.Add(new ClientCoverageOption { Code = Of<string>(option["Code"]), Hidden = Of<bool>(option["Hidden"]) });
            }
            foreach (var product in Of<Dictionary<string, object>>(root["Products"])) {
                var selection = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                // Each selection is read into a case-insensitive dictionary, the same comparer
                // Stored and Import use.
                foreach (var code in Of<Dictionary<string, object>>(product.Value)) selection.Add(code.Key, Of<bool>(code.Value));
                document.Products.Add(product.Key, selection);
            }
            foreach (var view in Of<Dictionary<string, object>>(root["Views"])) {
                var fields = Members(view.Value, "SortKey", "Descending", "GroupByProd", "Columns");
                var layout = new ClientViewLayout { SortKey = Of<string>(fields["SortKey"]), Descending = Of<bool>(fields["Descending"]), GroupByProd = Of<bool>(fields["GroupByProd"]) };
                foreach (object item in Of<List<object>>(fields["Columns"])) {
                    var column = Members(item, "Name", "Visible", "Index", "Width96");
                    layout.Columns.Add(new ClientColumnLayout { Name = Of<string>(column["Name"]), Visible = Of<bool>(column["Visible"]), Index = Of<int>(column["Index"]), Width96 = Of<int>(column["Width96"]) });
                }
                document.Views.Add(view.Key, layout);
            }
            // allViews is false, so a file with one or two views decodes. Every view present must
            // still be consistent.
            Validate(document, false);
            return document;
        }

        public static ClientConfigurationDocument ReadFile(string path) {
            // The byte size is checked before decoding, so a large file fails without building a
            // large string.
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length > MaxBytes) throw Invalid("El archivo de configuración supera 1 MiB.");
            string json;
            // Strict decoding rejects invalid UTF-8 instead of replacing it with U+FFFD.
            try { json = StrictUtf8.GetString(bytes); }
            catch (DecoderFallbackException) { throw Invalid("El archivo de configuración no es UTF-8 válido."); }
            return Decode(json);
        }

        /// <summary>
        /// Validates first, writes a temporary file beside the target, reads it back, then moves
        /// it into place; an existing target is kept as old-*.json in the same folder.
        /// </summary>
        public static void WriteFile(string path, ClientConfigurationDocument document) {
            // Validation comes before any disk access, so an invalid document never creates the
            // temporary file.
            Validate(document, false);
            string json = Encode(document);
            // Text escapes every surrogate in Encode, so the output is plain and this strict
            // encoding cannot throw.
            byte[] bytes = StrictUtf8.GetBytes(json);
            if (bytes.Length > MaxBytes) throw Invalid("La configuración supera 1 MiB.");
            // The temporary file sits in the target's folder, so File.Replace and File.Move work
            // within one volume.
            string full = Path.GetFullPath(path), folder = Path.GetDirectoryName(full);
            string temp = Path.Combine(folder, "cfg-pending-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllBytes(temp, bytes);
                // The read-back goes through ReadFile: strict UTF-8, Decode and Validate. It then
                // re-encodes and needs the identical string back.
                if (Encode(ReadFile(temp)) != json) throw new IOException("No se pudo verificar el archivo de configuración escrito.");
                // File.Replace keeps the former target under the old-*.json name. A first write
                // simply moves the temporary file.
                if (File.Exists(full)) File.Replace(temp, full, Path.Combine(folder, "old-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".json"));
                else File.Move(temp, full);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// ProductCoverageEditor.PrimaryCodes, then every catalogue coverage code, trimmed and
        /// without case-insensitive repeats, in first-seen order.
        /// </summary>
        internal static List<string> BaseCodes(Catalog catalog) {
            // The primary codes come first, so they lead the option list that WithBase appends.
            var codes = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null products are skipped. Every coverage row of every product adds its "code" text.
            var all = ProductCoverageEditor.PrimaryCodes.Concat(catalog.Products.Where(p => p != null)
                .SelectMany(p => Catalog.Maps(p.Data, "coverages")).Select(row => Catalog.Text(row, "code")));
            foreach (string code in all)
                if (!string.IsNullOrWhiteSpace(code) && seen.Add(code.Trim())) codes.Add(code.Trim());
            return codes;
        }

        /// <summary>
        /// "activity" defaults to sorting by "Estado". Every other view defaults to "Retiro".
        /// Validate and ExportView both rely on this.
        /// </summary>
        internal static string DefaultSortKey(string view) { return view == "activity" ? "Estado" : "Retiro"; }

        /// <summary>
        /// Stored options in stored order followed by any base code missing from them, and the
        /// stored product selections.
        /// </summary>
        private ClientConfigurationDocument Stored(Dictionary<string, string> preferences) {
            // The stored JSON is trusted as written by this class and is not passed through
            // Validate.
            JavaScriptSerializer json = CoreCodec.Serializer();
            string options, products;
            var document = new ClientConfigurationDocument();
            // A missing options key starts from an empty list, so the result is then just the base
            // codes, all visible.
            document.Options = WithBase(preferences.TryGetValue(OptionsKey, out options) ? json.Deserialize<List<ClientCoverageOption>>(options) : new List<ClientCoverageOption>());
            if (preferences.TryGetValue(ProductsKey, out products))
                foreach (var product in json.Deserialize<Dictionary<string, Dictionary<string, bool>>>(products))
                    document.Products.Add(product.Key, new Dictionary<string, bool>(product.Value, StringComparer.OrdinalIgnoreCase));
            return document;
        }

        private List<ClientCoverageOption> WithBase(IEnumerable<ClientCoverageOption> options) {
            // The caller's order is kept, and missing base codes go at the end in BaseCodes order,
            // as visible options.
            List<ClientCoverageOption> list = options.ToList();
            foreach (string code in BaseCodes(catalog))
                if (!list.Any(o => string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase))) list.Add(new ClientCoverageOption { Code = code });
            return list;
        }

        /// <summary>
        /// Only columns (stable-sorted by stored Index and renumbered), sort and grouping leave the
        /// machine. Width96 is the width at 96 DPI within the view's 24..1200 clamp. The view is
        /// read with the strict reader because Mono's JavaScriptSerializer trims member names,
        /// which would merge "Campo" and "Campo ".
        /// </summary>
        private static ClientViewLayout ExportView(Dictionary<string, string> preferences, string key, float dpi) {
            string json;
            Dictionary<string, object> state = null;
            // A missing or empty stored view gives the default layout: no columns, default sort
            // key, not descending, not grouped.
            if (preferences.TryGetValue("grid.view." + key, out json) && !string.IsNullOrEmpty(json)) {
                // A stored value that parses but is not a JSON object also falls back to the
                // default layout.
                try { state = new SharedConfigurationClient.SharedConfigurationJson(json, MaxBytes).Read() as Dictionary<string, object>; }
                catch (InvalidDataException) { throw Invalid("No se puede leer la vista guardada " + key + "."); }
            }
            var layout = new ClientViewLayout { SortKey = DefaultSortKey(key) };
            if (state == null) return layout;
            layout.Descending = Member(state, "Descending", false); layout.GroupByProd = Member(state, "GroupByProd", false);
            string sortKey = Member<string>(state, "SortKey", null);
            // Without a stored sort key, the layout keeps no columns and the default sort key.
            if (string.IsNullOrEmpty(sortKey)) return layout;
            int index = 0;
            // Columns is an object keyed by column name, and entries that are not objects are
            // skipped. OrderBy is stable, so entries with the same or missing Index keep their
            // stored order before being renumbered from 0.
            foreach (var column in Member(state, "Columns", new Dictionary<string, object>()).Where(c => c.Value is Dictionary<string, object>)
                .Select(c => new { Name = c.Key, Fields = (Dictionary<string, object>)c.Value }).OrderBy(c => Member(c.Fields, "Index", 0)))
                layout.Columns.Add(new ClientColumnLayout { Name = column.Name, Visible = Member(column.Fields, "Visible", false), Index = index++,
                    Width96 = Math.Max(24, Math.Min(1200, (int)Math.Round(Member(column.Fields, "Width", 0) * 96.0 / dpi))) });
            // Without columns the view sorts by its default, as LoadView does.
            if (layout.Columns.Count > 0) layout.SortKey = sortKey;
            return layout;
        }

        /// <summary>
        /// A missing member or one of another type reads as the fallback, as JavaScriptSerializer
        /// leaves a missing field at its default.
        /// </summary>
        private static T Member<T>(Dictionary<string, object> fields, string name, T fallback) {
            object value;
            // The type check needs an exact match, so a number stored as decimal where int is
            // asked reads as the fallback.
            return fields.TryGetValue(name, out value) && value is T ? (T)value : fallback;
        }

        /// <summary>
        /// Keeps every other member of the stored view (search, filters, page...) and replaces
        /// Columns, SortKey, Descending and GroupByProd; widths become pixels at this DPI.
        /// </summary>
        private static string ImportView(Dictionary<string, string> preferences, string key, ClientViewLayout layout, float dpi) {
            JavaScriptSerializer json = CoreCodec.Serializer();
            string stored;
            // DeserializeObject returns a dictionary for a JSON object. Anything else, or an empty
            // stored value, starts from an empty state.
            Dictionary<string, object> state = preferences.TryGetValue("grid.view." + key, out stored) && !string.IsNullOrEmpty(stored)
                ? json.DeserializeObject(stored) as Dictionary<string, object> : null;
            if (state == null) state = new Dictionary<string, object>(StringComparer.Ordinal);
            var columns = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (ClientColumnLayout column in layout.Columns.OrderBy(c => c.Index))
                columns.Add(column.Name, new Dictionary<string, object> { { "Width", (int)Math.Round(column.Width96 * (double)dpi / 96) }, { "Visible", column.Visible }, { "Index", column.Index } });
            // Only these four members are replaced. Every other stored member is kept as it was.
            state["Columns"] = columns; state["SortKey"] = layout.SortKey; state["Descending"] = layout.Descending; state["GroupByProd"] = layout.GroupByProd;
            return json.Serialize(state);
        }

        private static void Validate(ClientConfigurationDocument document, bool allViews) {
            if (document == null) throw Invalid("Falta la configuración.");
            // A document must carry exactly these app and kind strings, compared case-sensitively.
            if (document.AppId != "SyteFenLocal" || document.Kind != "client-configuration") throw Invalid("El archivo no es una configuración de esta aplicación.");
            // Only schema versions 1 and 2, the ones Export produces, are accepted.
            if (document.SchemaVersion != 1 && document.SchemaVersion != 2) throw Invalid("Versión de configuración incompatible.");
            if (document.ExportedAtUtc == null || document.Options == null || document.Products == null || document.Views == null) throw Invalid("Configuración incompleta.");
            if (document.Options.Count > MaxOptions) throw Invalid("Se admiten como máximo " + MaxOptions + " opciones de inclusiones.");
            // Codes are compared ignoring case here. The same set then checks that product
            // selections name only existing options.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ClientCoverageOption option in document.Options) {
                if (option == null) throw Invalid("Opción de inclusiones vacía.");
                RequireCode(option.Code);
                if (!codes.Add(option.Code)) throw Invalid("Opción repetida: " + option.Code + ".");
            }
            if (document.Products.Count > MaxProducts) throw Invalid("Se admiten como máximo " + MaxProducts + " productos personalizados.");
            var prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var product in document.Products) {
                RequireCode(product.Key);
                // A second key that differs only by case counts as a repeated product.
                if (!prefixes.Add(product.Key) || product.Value == null) throw Invalid("Producto inválido: " + product.Key + ".");
                var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string code in product.Value.Keys)
                    if (code == null || !codes.Contains(code) || !selected.Add(code)) throw Invalid("El producto " + product.Key + " nombra una inclusión inexistente.");
            }
            // Keys outside ViewKeys are rejected. With allViews, exactly three keys means all
            // three views are present.
            if (document.Views.Keys.Any(k => !ViewKeys.Contains(k)) || (allViews && document.Views.Count != ViewKeys.Count)) throw Invalid("La configuración debe contener las vistas " + string.Join(", ", ViewKeys) + ".");
            foreach (var view in document.Views) {
                ClientViewLayout layout = view.Value;
                if (layout == null || layout.Columns == null || layout.Columns.Count > MaxColumns) throw Invalid("Vista inválida: " + view.Key + ".");
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var indexes = new HashSet<int>();
                foreach (ClientColumnLayout column in layout.Columns) {
                    if (column == null) throw Invalid("Columna vacía en " + view.Key + ".");
                    RequireText(column.Name);
                    if (!names.Add(column.Name)) throw Invalid("Columna repetida en " + view.Key + ".");
                    // Indexes must be non-negative and distinct, but they do not have to be
                    // contiguous.
                    if (column.Index < 0 || !indexes.Add(column.Index)) throw Invalid("Orden de columnas inválido en " + view.Key + ".");
                    // The 24..1200 range matches the clamp in ExportView, so every exported view
                    // passes.
                    if (column.Width96 < 24 || column.Width96 > 1200) throw Invalid("Anchura de columna fuera de rango en " + view.Key + ".");
                }
                RequireText(layout.SortKey);
                // With no columns, the sort key must be the view's default. Otherwise it must
                // equal a column name exactly, case included.
                if (layout.Columns.Count == 0 ? layout.SortKey != DefaultSortKey(view.Key) : !layout.Columns.Any(c => c.Name == layout.SortKey))
                    throw Invalid("La ordenación de " + view.Key + " no corresponde a una columna.");
            }
        }

        /// <summary>
        /// 1 to 256 characters, not only blanks, no control characters and no unpaired surrogates;
        /// outer spaces are allowed.
        /// </summary>
        private static void RequireText(string text) {
            // Whitespace-only, over 256 characters or containing any control character, such as a
            // tab, is rejected.
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxText || text.Any(char.IsControl)) throw Invalid("Nombre vacío, demasiado largo o con caracteres de control.");
            for (int i = 0; i < text.Length; i++) {
                // A valid high-low surrogate pair is skipped as one character. Any surrogate left
                // alone, such as a lone high surrogate, is rejected.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { i++; continue; }
                if (char.IsSurrogate(text[i])) throw Invalid("Nombre con caracteres Unicode incompletos.");
            }
        }

        /// <summary>
        /// Codes also reject outer spaces, so " A" fails. Column names and sort keys only go
        /// through RequireText and may keep them.
        /// </summary>
        private static void RequireCode(string code) {
            RequireText(code);
            if (code != code.Trim()) throw Invalid("El código " + code.Trim() + " no admite espacios al inicio o al final.");
        }

        private static void RequireDpi(float dpi) {
            // NaN, infinity, zero and negative values are rejected because widths are divided by
            // and multiplied by the DPI.
            if (float.IsNaN(dpi) || float.IsInfinity(dpi) || dpi <= 0) throw Invalid("Resolución de pantalla inválida.");
        }

        private static Dictionary<string, object> Members(object value, params string[] keys) {
            var fields = value as Dictionary<string, object>;
            // The object must have exactly the listed keys: same count and every key present, so
            // one extra member fails.
            if (fields == null || fields.Count != keys.Length || keys.Any(k => !fields.ContainsKey(k))) throw Invalid("La configuración tiene campos desconocidos o faltantes.");
            return fields;
        }

        private static T Of<T>(object value) {
            // A null never matches a type test, so a JSON null fails for every member, strings
            // included.
            if (!(value is T)) throw Invalid("La configuración tiene un valor de tipo incorrecto.");
            return (T)value;
        }

        /// <summary>
        /// These are the JSON literals, independent of culture.
        /// </summary>
        private static string Bool(bool value) { return value ? "true" : "false"; }

        /// <summary>
        /// Quotes and backslashes escaped; control characters, DEL and surrogates written as \u
        /// escapes so the output is plain and encodes to UTF-8 whatever the text holds.
        /// </summary>
        private static void Text(StringBuilder b, string value) {
            // A null string is written as JSON null, which Decode then rejects through Of and
            // Validate.
            if (value == null) { b.Append("null"); return; }
            b.Append('"');
            foreach (char c in value) {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 0x20 || c == 0x7F || char.IsSurrogate(c)) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else b.Append(c);
            }
            b.Append('"');
        }

        /// <summary>
        /// Every rejection in this class is an InvalidDataException, so callers can catch one type
        /// for bad configuration.
        /// </summary>
        private static InvalidDataException Invalid(string message) { return new InvalidDataException(message); }
    }
}
