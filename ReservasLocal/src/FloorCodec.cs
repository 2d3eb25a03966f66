/*
 * Converts floor drafts to and from JSON. Encode flattens a draft into a dictionary through Fields
 * and serializes it. Decode first checks the raw dictionary's exact keys and value types, then
 * deserializes the typed draft and runs FloorBook.Validate. It then re-encodes the draft and
 * requires the canonical form to equal that of the input, and finally checks Id and SavedAt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ReservasLocal {
internal static class FloorCodec {
    internal static void Keys(Dictionary<string,object> map,string[] names){
        // Compares sorted key sets ordinally, so matching is case-sensitive and a null map is
        // rejected. Dictionary keys are unique, so duplicated entries in names can never match.
        if(map==null || !map.Keys.OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(names.OrderBy(x=>x,StringComparer.Ordinal)))
            throw new InvalidDataException("Campos de borrador incompatibles.");
    }

    internal static Dictionary<string,object> Fields(FloorDraft draft){
        if(draft==null) return null;
        // These key names must stay identical to the lists in Decode, or every round-trip check
        // fails.
        return new Dictionary<string,object>{
            {"Id",draft.Id},
            {"Market",draft.Market},
            {"Name",draft.Name},
            {"Currency",draft.Currency},
            {"ValidFrom",draft.ValidFrom},
            {"ValidTo",draft.ValidTo},
            {"Notes",draft.Notes},
            {"SavedAt",draft.SavedAt},
            {"Bases",draft.Bases==null?null:draft.Bases.Select(b=>b==null?null:new Dictionary<string,object>{
                {"Class",b.Class},{"Daily",b.Daily},{"Weekly",b.Weekly},{"Monthly",b.Monthly}
            }).ToList()}
        };
    }
    internal static string Encode(FloorDraft draft){ return CoreCodec.Serializer().Serialize(Fields(draft)); }

    internal static FloorDraft Decode(string json){
        try{
            var canonical=FloorVersionCodec.CanonicalJson(json);
            var raw=CoreCodec.Serializer().Deserialize<Dictionary<string,object>>(json);
            Keys(raw,new[]{"Id","Market","Name","Currency","ValidFrom","ValidTo","Notes","SavedAt","Bases"});
            // A null value also fails here, since null is not a string.
            foreach(var n in new[]{"Market","Name","Currency","ValidFrom","ValidTo","Notes","SavedAt"}) if(!(raw[n] is string)) throw new InvalidDataException("Tipo de metadato incompatible.");
            if(!(raw["Id"] is int) && !(raw["Id"] is long)) throw new InvalidDataException("Identificador incompatible.");
            // A string is itself IEnumerable, so it is excluded explicitly.
            if(!(raw["Bases"] is System.Collections.IEnumerable) || raw["Bases"] is string) throw new InvalidDataException("Bases incompatibles.");
            foreach(var item in (System.Collections.IEnumerable)raw["Bases"]){
                // Non-dictionary items become null and are rejected by Keys.
                var b=item as Dictionary<string,object>;
                Keys(b,new[]{"Class","Daily","Weekly","Monthly"});
                if(!(b["Class"] is string)) throw new InvalidDataException("Clase incompatible.");
                foreach(var f in new[]{"Daily","Weekly","Monthly"}) if(!(b[f] is decimal) && !(b[f] is int) && !(b[f] is long)) throw new InvalidDataException("Importe JSON incompatible.");
            }
            var d=CoreCodec.Serializer().Deserialize<FloorDraft>(json);
            FloorBook.Validate(d);
            // Rejects any input whose values Encode would write differently.
            if(!string.Equals(FloorVersionCodec.CanonicalJson(Encode(d)),canonical,StringComparison.Ordinal))
                throw new InvalidDataException("Codificación de borrador incompatible.");
            DateTime savedAt;
            if(d.Id<=0 || !DateTime.TryParseExact(d.SavedAt,"yyyy-MM-ddTHH:mm:ss.fffffffZ",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out savedAt))
                throw new InvalidDataException("Identificador o fecha guardada incompatible.");
            return d;
        }catch(InvalidDataException){throw;
        }catch(Exception ex){
            // Only these parse-related exception types become InvalidDataException with the cause
            // attached; all others propagate unchanged.
            if(ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is OverflowException) throw new InvalidDataException("Payload de pisos inválido.",ex);
            throw;
        }
    }
}
}
