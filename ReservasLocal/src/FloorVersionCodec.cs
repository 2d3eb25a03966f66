/*
 * Encodes floor versions as JSON and decodes incoming JSON strictly, accepting only payloads that
 * match what Encode itself would produce. Decode first canonicalizes the raw text through
 * JsonMemberOrder, then checks key sets and value types level by level, then deserializes into
 * FloorVersion. The result is re-encoded twice, once as read and once after Normalize, and both
 * canonical forms must equal the canonical input. Argument, format, overflow and invalid-operation
 * failures are wrapped as InvalidDataException, and other exceptions pass through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ReservasLocal {
public sealed class FloorVersion { public long Id { get; set; } public string Name { get; set; } public string ValidFrom { get; set; } public string ValidTo { get; set; } public string Notes { get; set; } public string SavedAt { get; set; } public List<FloorDraft> Markets { get; set; } public List<FloorDependencyValue> Dependencies { get; set; } }
public sealed class FloorActivation { public long Id { get; set; } public long VersionId { get; set; } public bool IsDefault { get; set; } public string ValidFrom { get; set; } public string ValidTo { get; set; } public string CreatedAt { get; set; } public string CancelledAt { get; set; } }

internal static class FloorVersionCodec {
    /// <summary>
    /// The format matches the exact pattern ParseUtc demands, so a SavedAt stamped here passes
    /// Decode's check.
    /// </summary>
    internal static string Utc() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Decode uses this only as a format check on SavedAt and discards the returned value.
    /// </summary>
    internal static DateTime ParseUtc(string text) {
        DateTime value;
        if(!DateTime.TryParseExact(text, "yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal, out value)) throw new InvalidDataException("Fecha UTC incompatible.");
        return value;
    }
    /// <summary>
    /// Dependencies is added only when the list is non-null, so a version without dependencies
    /// encodes to the seven-key layout. Member order here is irrelevant because Decode compares
    /// through CanonicalJson.
    /// </summary>
    internal static string Encode(FloorVersion value) {
        var map = new Dictionary<string,object>{{"Id",value.Id},{"Name",value.Name},{"ValidFrom",value.ValidFrom},{"ValidTo",value.ValidTo},{"Notes",value.Notes},
            {"SavedAt",value.SavedAt},{"Markets",value.Markets==null?null:value.Markets.Select(FloorCodec.Fields).ToList()}};
        if(value.Dependencies!=null) map.Add("Dependencies",value.Dependencies.Select(d=>new Dictionary<string,object>{{"Market",d.Market},{"Class",d.Class},
            {"Daily",d.Daily},{"Weekly",d.Weekly},{"Monthly",d.Monthly}}).ToList());
        return CoreCodec.Serializer().Serialize(map);
    }
    internal static string CanonicalJson(string json) { return new JsonMemberOrder(json).Read(); }
    /// <summary>
    /// Blanks each market's metadata: Id 0, Name copied from the version, empty dates, notes and
    /// SavedAt, and a null Currency becomes empty. Because Decode requires Encode(Normalize(value))
    /// to equal the input, a stored market with Id 5 or a name differing from the version is
    /// rejected.
    /// </summary>
    internal static FloorVersion Normalize(FloorVersion value) {
        var clone = FloorBook.Clone(value); FloorBook.Validate(clone);
        clone.ValidFrom=clone.ValidFrom??""; clone.ValidTo=clone.ValidTo??""; clone.Notes=clone.Notes??"";
        foreach(var market in clone.Markets) {
            market.Id=0; market.Name=clone.Name; market.ValidFrom=""; market.ValidTo=""; market.Notes=""; market.SavedAt="";
            market.Currency=market.Currency??"";
        }
        return clone;
    }
    /// <summary>
    /// The indexer assumes each field exists, which the preceding Keys call is expected to ensure.
    /// A JSON null is not a string, so it fails here.
    /// </summary>
    private static void StringFields(Dictionary<string,object> map,string[] fields) {
        foreach(var field in fields) if(!(map[field] is string)) throw new InvalidDataException("Metadatos de versión incompatibles.");
    }
    /// <summary>
    /// Only boxed int or long values pass, so a fractional Id is rejected.
    /// </summary>
    private static void Integer(object value) { if(!(value is int||value is long)) throw new InvalidDataException("Identificador JSON incompatible."); }
    internal static FloorVersion Decode(string json) {
        try {
            // Canonicalizing first rejects duplicate keys and non-canonical spacing before the
            // serializer reads the text.
            var canonicalInput=CanonicalJson(json);
            var map=CoreCodec.Serializer().Deserialize<Dictionary<string,object>>(json);
            // A payload that carries a Dependencies member must have exactly eight keys; the older
            // layout, without it, exactly seven.
            bool hasDependencies=map!=null&&map.ContainsKey("Dependencies");
            FloorCodec.Keys(map,hasDependencies?new[]{"Id","Name","ValidFrom","ValidTo","Notes","SavedAt","Markets","Dependencies"}:new[]{"Id","Name","ValidFrom","ValidTo","Notes","SavedAt","Markets"});
            StringFields(map,new[]{"Name","ValidFrom","ValidTo","Notes","SavedAt"}); Integer(map["Id"]);
            var markets=map["Markets"] as IEnumerable;
            // A string is itself IEnumerable, so without this test a string value would be walked
            // character by character.
            if(markets==null || map["Markets"] is string) throw new InvalidDataException("Mercados JSON incompatibles.");
            foreach(var item in markets) {
                var row=item as Dictionary<string,object>;
                FloorCodec.Keys(row,new[]{"Id","Market","Name","Currency","ValidFrom","ValidTo","Notes","SavedAt","Bases"});
                StringFields(row,new[]{"Market","Name","Currency","ValidFrom","ValidTo","Notes","SavedAt"}); Integer(row["Id"]);
                var bases=row["Bases"] as IEnumerable;
                if(bases==null || row["Bases"] is string) throw new InvalidDataException("Bases JSON incompatibles.");
                foreach(var baseValue in bases) {
                    var basis=baseValue as Dictionary<string,object>;
                    FloorCodec.Keys(basis,new[]{"Class","Daily","Weekly","Monthly"});
                    StringFields(basis,new[]{"Class"});
                    foreach(var field in new[]{"Daily","Weekly","Monthly"})
                        if(!(basis[field] is decimal||basis[field] is int||basis[field] is long)) throw new InvalidDataException("Importe JSON incompatible.");
                }
            }
            if(hasDependencies) {
                var dependencies=map["Dependencies"] as IEnumerable;
                if(dependencies==null || map["Dependencies"] is string) throw new InvalidDataException("Dependencias JSON incompatibles.");
                foreach(var item in dependencies) {
                    var row=item as Dictionary<string,object>;
                    FloorCodec.Keys(row,new[]{"Market","Class","Daily","Weekly","Monthly"});
                    StringFields(row,new[]{"Market","Class"});
                    foreach(var field in new[]{"Daily","Weekly","Monthly"})
                        if(!(row[field] is decimal||row[field] is int||row[field] is long)) throw new InvalidDataException("Importe de dependencia JSON incompatible.");
                }
            }
            // The typed deserialization runs only after the untyped shape checks have passed.
            var value=CoreCodec.Serializer().Deserialize<FloorVersion>(json);
            FloorBook.Validate(value); ParseUtc(value.SavedAt);
            // Ids must be positive. Both canonical comparisons are ordinal and textual, so any
            // field the input carries differently from what Encode emits fails.
            if(value.Id<=0||!string.Equals(CanonicalJson(Encode(value)),canonicalInput,StringComparison.Ordinal)||
                !string.Equals(CanonicalJson(Encode(Normalize(value))),canonicalInput,StringComparison.Ordinal))
                throw new InvalidDataException("Codificación de versión incompatible.");
            return value;
        } catch(InvalidDataException) { throw; } catch(Exception exception) {
            if(exception is ArgumentException||exception is InvalidOperationException||exception is FormatException||exception is OverflowException)
                throw new InvalidDataException("Payload de versión inválido.",exception);
            throw;
        }
    }
    /// <summary>
    /// Rebuilds JSON text with each object's members sorted ordinally by decoded name, while array
    /// order, strings and scalars are copied verbatim. For example, {"b":1,"a":2} becomes
    /// {"a":2,"b":1}. Whitespace outside strings is never accepted, so spaced JSON fails instead of
    /// being reformatted.
    /// </summary>
    private sealed class JsonMemberOrder {
        private readonly string json; private int index;
        internal JsonMemberOrder(string json) { if(json==null||json.Length>20000000) throw new InvalidDataException("JSON ausente o demasiado largo."); this.json=json; }
        /// <summary>
        /// Any text left after the top-level value makes the input non-canonical.
        /// </summary>
        internal string Read() { var value=Value(0); if(index!=json.Length) throw new InvalidDataException("JSON no canónico."); return value; }
        /// <summary>
        /// Returning '\0' past the end lets Require and the scalar loop fail cleanly instead of
        /// indexing out of range.
        /// </summary>
        private char Current { get { return index<json.Length?json[index]:'\0'; } }
        private void Require(char expected) { if(Current!=expected) throw new InvalidDataException("JSON no canónico."); index++; }
        /// <summary>
        /// Returns the raw quoted token including its escapes. A backslash skips the following
        /// character, so in "a\"b" the escaped quote does not end the string. Control characters
        /// below 0x20 and unpaired surrogates are rejected.
        /// </summary>
        private string StringToken() {
            int start=index; Require('"');
            while(index < json.Length) {
                char value=json[index++];
                if(value=='"') return json.Substring(start,index-start);
                if(value=='\\') { if(index>=json.Length) break; index++; continue; }
                if(value<0x20) break;
                if(char.IsHighSurrogate(value)) {
                    if(index>=json.Length||!char.IsLowSurrogate(json[index])) break;
                    index++;
                } else if(char.IsLowSurrogate(value)) break;
            }
            throw new InvalidDataException("Cadena JSON inválida.");
        }
        private string Value(int depth) {
            // Nesting beyond 100 levels is rejected before any further recursion.
            if(depth>100) throw new InvalidDataException("JSON demasiado profundo.");
            if(Current=='{') {
                index++; var members=new SortedDictionary<string,string>(StringComparer.Ordinal);
                if(Current!='}') for(;;) {
                    var name=StringToken(); string decoded=CoreCodec.Serializer().Deserialize<string>(name);
                    Require(':'); if(members.ContainsKey(decoded)) throw new InvalidDataException("Clave JSON duplicada.");
                    members.Add(decoded,name+":"+Value(depth+1));
                    if(Current!=',') break; index++;
                }
                Require('}'); return "{"+string.Join(",",members.Values)+"}";
            }
            if(Current=='[') {
                index++; var values=new List<string>();
                if(Current!=']') for(;;) { values.Add(Value(depth+1)); if(Current!=',') break; index++; }
                Require(']'); return "["+string.Join(",",values)+"]";
            }
            if(Current=='"') return StringToken();
            int tokenStart=index;
            // A scalar runs up to the next delimiter. Checking the literal itself is left to the
            // later deserialization.
            while(index<json.Length && Current!=',' && Current!=']' && Current!='}') {
                if(char.IsWhiteSpace(Current)) throw new InvalidDataException("JSON no canónico.");
                index++;
            }
            // An empty value, as in [1,,2] or {"a":}, stops here.
            if(index==tokenStart) throw new InvalidDataException("Valor JSON ausente.");
            return json.Substring(tokenStart,index-tokenStart);
        }
    }
}
}
