/*
 * Turns a Reservation into JSON with invariant-culture dates and numbers, reads that JSON back,
 * hashes its content with SHA-256 and checks it against rules. Fields builds the dictionary that
 * both Encode and Fingerprint serialize. Encode includes the provenance fields, while Fingerprint
 * leaves them out and sorts keys, so an identical reservation found at different rows hashes the
 * same. Decode reverses Encode. The currency set is built once, when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace ReservasLocal {
internal static class CoreCodec {
  internal static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;
  private static readonly HashSet<string> CurrencyCodes=BuildCurrencies();
  /// <summary>
  /// A new serializer is made on each call, with the length limit raised to 20,000,000 characters
  /// so that large Raw maps still serialize.
  /// </summary>
  internal static JavaScriptSerializer Serializer() { return new JavaScriptSerializer{MaxJsonLength=20000000,RecursionLimit=100}; }
  /// <summary>
  /// The text is hashed as UTF-8 bytes and comes out as 64 lowercase hex characters.
  /// </summary>
  internal static string Hash(string text) { using(SHA256 h=SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text))); }
  /// <summary>
  /// BitConverter gives text such as "0A-FF", and removing the dashes and lowering it gives "0aff".
  /// </summary>
  internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// Seven fractional digits keep full tick precision, so ParseDate gets back exactly the same
  /// value.
  /// </summary>
  internal static string Date(DateTime? value) { return value.HasValue ? value.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffffff",Invariant) : null; }
  internal static DateTime? ParseDate(string value) {
    if(string.IsNullOrEmpty(value)) return null;
    DateTime d;
    // A date-only value such as "2024-03-01" parses to midnight. Any other shape throws instead of
    // giving null.
    if(!DateTime.TryParseExact(value,new[]{"yyyy-MM-ddTHH:mm:ss.fffffff","yyyy-MM-ddTHH:mm:ss","yyyy-MM-dd"},Invariant,DateTimeStyles.None,out d)) throw new InvalidDataException("Fecha persistida inválida.");
    // The kind is forced to Unspecified, so decoded dates do not depend on the kind the parse
    // gives.
    return DateTime.SpecifyKind(d,DateTimeKind.Unspecified);
  }
  /// <summary>
  /// Decimal ToString keeps the scale, so 12.50m gives "12.50" and hashes differently from 12.5m.
  /// </summary>
  internal static string Num(decimal? value) { return value.HasValue ? value.Value.ToString(Invariant) : null; }
  /// <summary>
  /// With NumberStyles.Float, "1E2" parses to 100, but thousands separators are rejected.
  /// </summary>
  internal static decimal? ParseNum(string value) { return string.IsNullOrEmpty(value) ? (decimal?)null : decimal.Parse(value,NumberStyles.Float,Invariant); }
  internal static Dictionary<string,object> Fields(Reservation r,bool provenance) {
    // Ordinal sorting of Raw keeps its key order stable in the JSON. A null Raw is written as an
    // empty map.
    Dictionary<string,object> f=new Dictionary<string,object>(StringComparer.Ordinal){
      {"Id",r.Id},{"Brand",r.Brand},{"ProductCode",r.ProductCode},{"ProductDescription",r.ProductDescription},{"VehicleClass",r.VehicleClass},{"Seller",r.Seller},{"ContractId",r.ContractId},{"ContractName",r.ContractName},{"Currency",r.Currency},{"FirstName",r.FirstName},{"LastName",r.LastName},{"Days",r.Days},{"SeatPrice",Num(r.SeatPrice)},{"TotalPrice",Num(r.TotalPrice)},{"Pickup",Date(r.Pickup)},{"ReturnDate",Date(r.ReturnDate)},{"Raw",new SortedDictionary<string,string>(r.Raw??new Dictionary<string,string>(),StringComparer.Ordinal)}
    };
    if(provenance){ f.Add("SourceFile",r.SourceFile); f.Add("SourceSheet",r.SourceSheet); f.Add("SourceRow",r.SourceRow); f.Add("ReportDate",Date(r.ReportDate)); }
    return f;
  }
  internal static string Encode(Reservation r) { return Serializer().Serialize(Fields(r,true)); }
  /// <summary>
  /// The top-level keys are sorted as well, so the hash depends only on the field values.
  /// </summary>
  internal static string Fingerprint(Reservation r) { return Hash(Serializer().Serialize(new SortedDictionary<string,object>(Fields(r,false),StringComparer.Ordinal))); }
  internal static Reservation Decode(string json) {
    Dictionary<string,object> f=Serializer().Deserialize<Dictionary<string,object>>(json);
    // A missing key or a null value gives null, and other values are turned into invariant
    // strings.
    Func<string,string> s=delegate(string k){ return f.ContainsKey(k)&&f[k]!=null?Convert.ToString(f[k],Invariant):null; };
    // Days and SourceRow go through int.Parse, so JSON without them throws.
    Reservation r=new Reservation{Id=s("Id"),Brand=s("Brand"),ProductCode=s("ProductCode"),ProductDescription=s("ProductDescription"),VehicleClass=s("VehicleClass"),Seller=s("Seller"),ContractId=s("ContractId"),ContractName=s("ContractName"),Currency=s("Currency"),FirstName=s("FirstName"),LastName=s("LastName"),Days=int.Parse(s("Days"),Invariant),SeatPrice=ParseNum(s("SeatPrice")),TotalPrice=ParseNum(s("TotalPrice")),Pickup=ParseDate(s("Pickup")),ReturnDate=ParseDate(s("ReturnDate")),SourceFile=s("SourceFile"),SourceSheet=s("SourceSheet"),SourceRow=int.Parse(s("SourceRow"),Invariant),ReportDate=ParseDate(s("ReportDate"))};
    // Nested JSON objects deserialize as Dictionary<string,object>, and each Raw value is
    // converted back to a string.
    object raw; if(f.TryGetValue("Raw",out raw)&&raw!=null) foreach(KeyValuePair<string,object> kv in (Dictionary<string,object>)raw) r.Raw[kv.Key]=kv.Value==null?null:Convert.ToString(kv.Value,Invariant);
    return r;
  }
  internal static string RowLabel(Reservation r) { return "fila "+r.SourceRow.ToString(Invariant); }
  internal static void Validate(Reservation r,List<string> errors,List<string> warnings) {
    string where=RowLabel(r);
    // An Id with surrounding spaces, such as " A1", is rejected, and so is one longer than 128
    // characters.
    if(string.IsNullOrWhiteSpace(r.Id)||r.Id!=r.Id.Trim()||r.Id.Length>128) errors.Add("Número de reserva vacío o inválido en "+where+".");
    if(string.IsNullOrWhiteSpace(r.Brand)) errors.Add("Marca vacía en "+where+".");
    if(r.Days<=0) errors.Add("Days Reserved debe ser un entero positivo en "+where+".");
    if(string.IsNullOrWhiteSpace(r.ProductCode)) errors.Add("Código de producto vacío en "+where+".");
    // The lookup is ordinal, so "usd" does not match "USD".
    if(string.IsNullOrWhiteSpace(r.Currency)||!CurrencyCodes.Contains(r.Currency)) errors.Add("Moneda ausente o no reconocida en "+where+".");
    if(!r.Pickup.HasValue||!r.ReturnDate.HasValue) errors.Add("Fecha operativa ausente en "+where+".");
    if(r.Pickup.HasValue&&r.ReturnDate.HasValue&&r.ReturnDate.Value<=r.Pickup.Value) errors.Add("La devolución debe ser posterior al retiro en "+where+".");
    // Missing prices only raise a warning, so they do not block the reservation.
    if(!r.SeatPrice.HasValue||!r.TotalPrice.HasValue) warnings.Add("Importe no informado en "+where+"; se conserva vacío, sin sustituirlo por cero.");
    if(r.Raw==null) errors.Add("Faltan los campos originales en "+where+".");
  }
  private static HashSet<string> BuildCurrencies() {
    HashSet<string> set=new HashSet<string>(StringComparer.Ordinal);
    // Cultures that RegionInfo cannot build throw ArgumentException and are skipped.
    foreach(CultureInfo ci in CultureInfo.GetCultures(CultureTypes.SpecificCultures)) try { set.Add(new RegionInfo(ci.Name).ISOCurrencySymbol); } catch(ArgumentException) {}
    // These codes are added whether or not the region data already has them.
    foreach(string code in "USD EUR PYG ARS BRL CAD GBP CHF AUD NZD JPY CNY HKD SGD MXN CLP COP PEN UYU BOB CRC DOP GTQ HNL NIO PAB VES XCD XOF XAF XPF XDR".Split(' ')) set.Add(code);
    return set;
  }
}
}
