/*
 * Talks to a shared-configuration HTTP endpoint through an injected transport. It lists pages of
 * saved entries, downloads one snapshot by id, and posts a new snapshot. Every reply first passes
 * RequireSuccess, which maps the status code to an exception. Parse then size-checks the text and
 * runs the nested strict JSON reader, and Object, Entry and Snapshot demand exact key sets and
 * validate each field, throwing one shared InvalidDataException on any mismatch. A save encodes
 * the document, caps its size, posts it, and accepts the result only if the echoed snapshot
 * matches what was sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal {
    public sealed class SharedConfigurationClient {
        internal const string Endpoint = "/api/shared-configurations";
        /// <summary>
        /// Upper bound in UTF-8 bytes for any body sent or parsed, and the serializer's
        /// MaxJsonLength.
        /// </summary>
        internal const int MaxEnvelopeBytes = 2101248;
        private readonly ISharedConfigurationTransport transport;

        public SharedConfigurationClient() : this(new SharedConfigurationHttp()) { }

        /// <summary>
        /// Any transport can be supplied here; null is rejected so every later call can use the
        /// field without a check.
        /// </summary>
        internal SharedConfigurationClient(ISharedConfigurationTransport transport) {
            if (transport == null) throw new ArgumentNullException("transport");
            this.transport = transport;
        }

        /// <summary>
        /// Entries must come back in strictly descending sequence, all below before when it is
        /// given. For example, before=120 allows sequences 119, 118 and so on, while a repeat or a
        /// rise is rejected.
        /// </summary>
        public async Task<SharedConfigurationPage> ListAsync(int? before = null) {
            // A null before asks for the first page; given values must be at least 1, the same
            // range IsRequestPath accepts.
            if (before.HasValue && before.Value < 1) throw new ArgumentOutOfRangeException("before");
            string path = Endpoint + (before.HasValue ? "?before=" + before.Value.ToString(CultureInfo.InvariantCulture) : "");
            CloudHttpReply reply = await this.transport.SendAsync("GET", path, null).ConfigureAwait(false);
            RequireSuccess(reply, 200);
            object value = Parse(reply.Body);
            Dictionary<string, object> fields = Object(value, "items", "nextBefore");
            List<object> items = fields["items"] as List<object>;
            // A missing or non-array items value, or more than 50 items, counts as a malformed
            // reply.
            if (items == null || items.Count > 50) throw Invalid();
            SharedConfigurationPage page = new SharedConfigurationPage();
            int? previous = before;
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object raw in items) {
                SharedConfigurationEntry entry = Entry(Object(raw, "id", "description", "createdAt", "sequence"));
                if (previous.HasValue && entry.Sequence >= previous.Value) throw Invalid();
                // Ids are compared ordinally, so the same id twice on one page is rejected even
                // when the sequences differ.
                if (!ids.Add(entry.Id)) throw Invalid();
                page.Items.Add(entry);
                previous = entry.Sequence;
            }
            // A null nextBefore means no further page. It is still allowed when exactly 50 items
            // came back.
            if (fields["nextBefore"] != null) {
                // nextBefore is accepted only on a full page of 50 and must equal the last item's
                // sequence. If that item has sequence 70, nextBefore must be 70, and passing 70 as
                // before then fetches sequences below 70.
                if (!(fields["nextBefore"] is int) || items.Count != 50 || (int)fields["nextBefore"] != page.Items.Last().Sequence) throw Invalid();
                page.NextBefore = (int)fields["nextBefore"];
            }
            return page;
        }

        public async Task<SharedConfigurationSnapshot> DownloadAsync(string id) {
            ValidateId(id);
            // ValidateId has already limited id to 32 lowercase hex characters, so the path
            // matches the shape IsRequestPath accepts.
            CloudHttpReply reply = await this.transport.SendAsync("GET", Endpoint + "/" + id, null).ConfigureAwait(false);
            RequireSuccess(reply, 200);
            SharedConfigurationSnapshot snapshot = Snapshot(reply.Body);
            // A well-formed snapshot for a different id is treated as invalid.
            if (snapshot.Id != id) throw Invalid();
            return snapshot;
        }

        /// <summary>
        /// The caller supplies the id. The description is normalized before it is sent, and the
        /// same normalized text is compared against the echo.
        /// </summary>
        public async Task<SharedConfigurationSnapshot> SaveAsync(ClientConfigurationDocument document, string description, string id) {
            ValidateId(id);
            description = NormalizeDescription(description);
            // Exactly three views are required, matching the view count Snapshot demands on the
            // way back.
            if (document == null || document.Views == null || document.Views.Count != 3) throw new InvalidDataException("Se requiere una configuración portable completa.");
            string configuration = ClientConfigurationService.Encode(document);
            JavaScriptSerializer json = Json();
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("id", id);
            payload.Add("description", description);
            payload.Add("configuration", configuration);
            string body = json.Serialize(payload);
            // The size is measured in UTF-8 bytes of the full JSON body, the same limit Parse
            // applies to replies. The configuration text must also fit the 1 MiB that the echoed
            // reply's string cap and Decode allow.
            if (new UTF8Encoding(false, true).GetByteCount(configuration) > 1048576 || new UTF8Encoding(false, true).GetByteCount(body) > MaxEnvelopeBytes) throw new InvalidDataException("La configuración supera el tamaño permitido.");
            CloudHttpReply reply = await this.transport.SendAsync("POST", Endpoint, body).ConfigureAwait(false);
            // Both 200 and 201 count as success for a save.
            RequireSuccess(reply, 200, 201);
            SharedConfigurationSnapshot snapshot = Snapshot(reply.Body);
            // The echo must match the sent id, description and exact encoded configuration string,
            // not just an equivalent document.
            if (snapshot.Id != id || snapshot.Description != description || snapshot.Configuration != configuration) throw new InvalidDataException("La nube no confirmó la copia enviada. Revise el historial antes de volver a guardar.");
            return snapshot;
        }

        /// <summary>
        /// Trim runs before the checks, so "  Caja 1\n" becomes "Caja 1", while a newline inside
        /// the text fails the control-character test. Length counts UTF-16 chars, and rejecting
        /// surrogates excludes characters outside the Basic Multilingual Plane.
        /// </summary>
        internal static string NormalizeDescription(string value) {
            string text = (value ?? "").Trim();
            if (text.Length < 1 || text.Length > 160 || text.Any(char.IsControl) || text.Any(char.IsSurrogate)) throw new InvalidDataException("Escriba una descripción de 1 a 160 caracteres, sin saltos de línea.");
            return text;
        }

        internal static void ValidateId(string id) {
            // \A and \z anchor the whole string, so a trailing newline does not slip through as it
            // could with $.
            if (id == null || !Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new InvalidDataException("Identificador de configuración inválido.");
        }

        /// <summary>
        /// Accepts only three shapes: the bare endpoint, endpoint/ followed by a 32-hex id, or
        /// endpoint?before= followed by a positive integer.
        /// </summary>
        internal static bool IsRequestPath(string path) {
            if (path == Endpoint) return true;
            if (path == null || !path.StartsWith(Endpoint, StringComparison.Ordinal)) return false;
            string suffix = path.Substring(Endpoint.Length);
            if (Regex.IsMatch(suffix, @"\A/[0-9a-f]{32}\z")) return true;
            int value;
            // Substring(8) skips the eight characters of "?before=". The regex allows ten digits,
            // so TryParse is what rejects values such as 9999999999 that exceed int.MaxValue.
            return Regex.IsMatch(suffix, @"\A\?before=[1-9][0-9]{0,9}\z") && int.TryParse(suffix.Substring(8), out value) && value > 0;
        }

        /// <summary>
        /// Shared by list items and snapshots. The description must already be in normalized form,
        /// so a reply with surrounding spaces is rejected rather than trimmed.
        /// </summary>
        private static SharedConfigurationEntry Entry(Dictionary<string, object> fields) {
            string id = StringValue(fields["id"]), description = StringValue(fields["description"]), createdAt = StringValue(fields["createdAt"]);
            ValidateId(id);
            if (NormalizeDescription(description) != description || !(fields["sequence"] is int) || (int)fields["sequence"] < 1) throw Invalid();
            DateTime created;
            // createdAt must carry exactly three fractional digits and a literal Z, and it is read
            // as UTC.
            if (!DateTime.TryParseExact(createdAt, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created)) throw Invalid();
            return new SharedConfigurationEntry { Id = id, Description = description, CreatedAtUtc = created, Sequence = (int)fields["sequence"] };
        }

        /// <summary>
        /// Object requires exactly these five keys. The raw configuration string is kept alongside
        /// the decoded document so SaveAsync can compare it exactly.
        /// </summary>
        private static SharedConfigurationSnapshot Snapshot(string json) {
            Dictionary<string, object> fields = Object(Parse(json), "id", "description", "createdAt", "sequence", "configuration");
            SharedConfigurationEntry entry = Entry(fields);
            string configuration = StringValue(fields["configuration"]);
            ClientConfigurationDocument document = ClientConfigurationService.Decode(configuration);
            if (document.Views.Count != 3) throw Invalid();
            return new SharedConfigurationSnapshot { Id = entry.Id, Description = entry.Description, CreatedAtUtc = entry.CreatedAtUtc, Sequence = entry.Sequence, Document = document, Configuration = configuration };
        }

        /// <summary>
        /// Used only to serialize the outgoing payload; replies go through SharedConfigurationJson
        /// instead.
        /// </summary>
        private static JavaScriptSerializer Json() {
            return new JavaScriptSerializer { MaxJsonLength = MaxEnvelopeBytes, RecursionLimit = 20 };
        }

        private static object Parse(string json) {
            try {
                // The throwing UTF8Encoding raises EncoderFallbackException on an unpaired
                // surrogate, which the catch turns into the usual invalid-reply error.
                if (json == null || new UTF8Encoding(false, true).GetByteCount(json) > MaxEnvelopeBytes) throw Invalid();
                return new SharedConfigurationJson(json, 1000).Read();
            } catch (EncoderFallbackException) { throw Invalid(); }
        }

        private static Dictionary<string, object> Object(object value, params string[] keys) {
            Dictionary<string, object> fields = value as Dictionary<string, object>;
            // The count test rejects extra keys, and the ContainsKey test rejects missing ones.
            // Lookup is ordinal, so a key spelled "Id" fails for "id".
            if (fields == null || fields.Count != keys.Length || keys.Any(k => !fields.ContainsKey(k))) throw Invalid();
            return fields;
        }

        private static string StringValue(object value) {
            // null, numbers, booleans, arrays and objects are all rejected.
            if (!(value is string)) throw Invalid();
            return (string)value;
        }

        private static InvalidDataException Invalid() {
            return new InvalidDataException("La nube devolvió una configuración inválida o incompatible; no se aplicaron cambios.");
        }

        /// <summary>
        /// A missing reply is treated as malformed. Listed statuses pass, known failures map to
        /// specific exception types, and any other status, such as 500, becomes the generic
        /// IOException.
        /// </summary>
        private static void RequireSuccess(CloudHttpReply reply, params int[] expected) {
            if (reply == null) throw Invalid();
            if (expected.Contains(reply.Status)) return;
            if (reply.Status == 404) throw new IOException("No se encontró la configuración o este servicio todavía no está disponible. La configuración local se conserva.");
            if (reply.Status == 409) throw new InvalidOperationException("No se pudo confirmar esta copia porque su identificador ya tiene otro contenido. Revise el historial antes de volver a guardar.");
            if (reply.Status == 413) throw new InvalidDataException("La configuración supera el tamaño permitido por la nube.");
            if (reply.Status == 429) throw new InvalidOperationException("Se alcanzó el límite de guardados del día. Intente nuevamente más tarde.");
            if (reply.Status == 400) throw new InvalidDataException("La nube no aceptó la descripción o la configuración. No se aplicaron cambios locales.");
            throw new IOException("El servicio de configuraciones compartidas no está disponible. La configuración local se conserva.");
        }

        /// <summary>
        /// Single-pass recursive-descent reader. position and nodes advance across one Read, so
        /// each instance parses one text. It yields only dictionaries, lists, strings, bools, null
        /// and ints.
        /// </summary>
        internal sealed class SharedConfigurationJson {
            private readonly string text; private readonly int maxNodes; private int position; private int nodes;
            internal SharedConfigurationJson(string text, int maxNodes) { this.text = text; this.maxNodes = maxNodes; }
            /// <summary>
            /// Only the four JSON whitespace characters are skipped.
            /// </summary>
            private void Space() { while (position < text.Length && " \r\n\t".IndexOf(text[position]) >= 0) position++; }
            /// <summary>
            /// Reading past the end throws, so truncated text fails wherever it stops.
            /// </summary>
            private char Take() { if (position >= text.Length) throw Invalid(); return text[position++]; }
            /// <summary>
            /// Anything other than whitespace after the top-level value is rejected.
            /// </summary>
            internal object Read() { object value = Value(0); Space(); if (position != text.Length) throw Invalid(); return value; }
            private object Value(int depth) {
                // The depth cap and the value total (1000 for replies) bound the recursion and the
                // work done on any reply, however it is nested.
                if (depth > 8 || ++nodes > maxNodes) throw Invalid();
                Space(); char c = Take();
                if (c == '{') {
                    // Duplicate keys are detected case-insensitively, so {"id":..,"ID":..} is
                    // rejected even though the dictionary itself is ordinal.
                    Dictionary<string, object> fields = new Dictionary<string,object>(StringComparer.Ordinal); HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    Space(); if (position < text.Length && text[position] == '}') { position++; return fields; }
                    for (;;) { Space(); if (Take() != '"') throw Invalid(); string key = ReadString(); if (!seen.Add(key)) throw Invalid(); Space(); if (Take() != ':') throw Invalid(); fields.Add(key, Value(depth + 1)); Space(); char d = Take(); if (d == '}') return fields; if (d != ',') throw Invalid(); }
                }
                if (c == '[') {
                    List<object> items = new List<object>(); Space(); if (position < text.Length && text[position] == ']') { position++; return items; }
                    for (;;) { items.Add(Value(depth + 1)); Space(); char d = Take(); if (d == ']') return items; if (d != ',') throw Invalid(); }
                }
                // After the first letter, the rest of the literal must follow exactly; "tru" at
                // the end fails in Take.
                if (c == '"') return ReadString(); if (c == 't') { Literal("rue"); return true; } if (c == 'f') { Literal("alse"); return false; } if (c == 'n') { Literal("ull"); return null; }
                // The scan takes the whole run of number-like characters, then allows only plain
                // integers. "1.5", "1e3", "01" and "2147483648" are all rejected, the last because
                // TryParse overflows.
                if (c == '-' || (c >= '0' && c <= '9')) { int start = position - 1; while (position < text.Length && "0123456789.eE+-".IndexOf(text[position]) >= 0) position++; string number = text.Substring(start, position - start); int value; if (!Regex.IsMatch(number, @"\A-?(0|[1-9][0-9]*)\z") || !int.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) throw Invalid(); return value; }
                throw Invalid();
            }
            private void Literal(string expected) { foreach (char c in expected) if (Take() != c) throw Invalid(); }
            private string ReadString() {
                StringBuilder result = new StringBuilder();
                for (;;) {
                    // Raw characters below 0x20 must be escaped in JSON strings, so unescaped ones
                    // are rejected.
                    char c = Take(); if (c == '"') return result.ToString(); if (c < 0x20) throw Invalid();
                    if (c == '\\') {
                        switch (Take()) {
                            case '"': c = '"'; break; case '\\': c = '\\'; break; case '/': c = '/'; break; case 'b': c = '\b'; break; case 'f': c = '\f'; break; case 'n': c = '\n'; break; case 'r': c = '\r'; break; case 't': c = '\t'; break;
                            case 'u':
                                int code;
                                if (position + 4 > text.Length || !int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw Invalid();
                                position += 4; c = (char)code; break;
                            default: throw Invalid();
                        }
                    }
                    // Each decoded string is capped at 1048576 chars, checked after every append,
                    // so the 1048577th char fails.
                    result.Append(c); if (result.Length > 1048576) throw Invalid();
                }
            }
        }
    }
}
