/*
 * Loads a JSON catalog of rental products, tariffs, adjustments, notes and sources, and turns it
 * into Spanish text for reservation summaries and detail sheets. Catalog reads the file once in
 * its constructor. The static helpers Text, Items, Maps and Join read the loosely typed
 * deserialized values and fall back to empty results for missing keys. Once a client configuration
 * is set, it takes the place of catalog coverages in IncludedCoverages, Summary and Explain.
 * Summary and Explain both use Adjustment, which matches a reservation's prefix and day count
 * against duration segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Globalization;

namespace ReservasLocal {
public sealed class Catalog {
 /// <summary>
 /// Data holds the whole deserialized root. Each Product keeps its own raw map in Product.Data for
 /// coverages, sources and warnings.
 /// </summary>
 public readonly List<Product> Products=new List<Product>();public readonly List<Dictionary<string,object>> Glossary;public readonly List<Dictionary<string,object>> Tariffs;public readonly Dictionary<string,object> Data;
 private ClientConfigurationDocument clientConfiguration;
 /// <summary>
 /// MaxJsonLength is raised to 16,000,000 characters, well above the serializer's default limit.
 /// Malformed JSON throws here, while a missing section just yields an empty list through Maps.
 /// </summary>
 public Catalog(string path){var js=new JavaScriptSerializer{MaxJsonLength=16000000};Data=js.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));
  foreach(var p in Maps(Data,"products"))Products.Add(new Product{Prefix=Text(p,"prefix"),Brand=Text(p,"brand"),Family=Text(p,"family"),Variant=Text(p,"variant"),Modality=Text(p,"modality"),Data=p});
  Glossary=Maps(Data,"glossary");Tariffs=Maps(Data,"tariffs");}
 /// <summary>
 /// Returns "" for a null map, a missing key or a null value. Booleans convert to "True"/"False",
 /// which is what the resolvable check in Adjustment compares against.
 /// </summary>
 public static string Text(Dictionary<string,object> d,string k){object v;return d!=null && d.TryGetValue(k,out v) && v!=null?Convert.ToString(v,CultureInfo.InvariantCulture):"";}
 /// <summary>
 /// Strings are rejected before the IEnumerable test because a string would otherwise come back as
 /// a list of characters.
 /// </summary>
 public static List<object> Items(Dictionary<string,object> d,string k){object v;if(d==null||!d.TryGetValue(k,out v)||v==null||v is string)return new List<object>();var e=v as System.Collections.IEnumerable;return e==null?new List<object>():e.Cast<object>().ToList();}
 /// <summary>
 /// Keeps only JSON objects, so scalar entries in a list are silently dropped.
 /// </summary>
 public static List<Dictionary<string,object>> Maps(Dictionary<string,object> d,string k){return Items(d,k).OfType<Dictionary<string,object>>().ToList();}
 /// <summary>
 /// Nested objects are re-serialized to JSON and other entries are converted with Convert.ToString,
 /// all joined by "; ". A missing key gives "".
 /// </summary>
 public static string Join(Dictionary<string,object> d,string k){return string.Join("; ",Items(d,k).Select(x=>x is Dictionary<string,object>?new JavaScriptSerializer().Serialize(x):Convert.ToString(x)));}
 /// <summary>
 /// Case-insensitive and first match wins, so later products with a duplicate prefix are never
 /// reached.
 /// </summary>
 public Product Find(string prefix){return Products.FirstOrDefault(x=>string.Equals(x.Prefix,prefix,StringComparison.OrdinalIgnoreCase));}
 public string Family(string prefix){var p=Find(prefix);return p==null?"Sin clasificar":p.Family;}
 /// <summary>
 /// Stores the result of an Encode/Decode round trip rather than the passed instance. A null
 /// argument clears the configuration.
 /// </summary>
 public void SetClientConfiguration(ClientConfigurationDocument configuration){clientConfiguration=configuration==null?null:ClientConfigurationService.Decode(ClientConfigurationService.Encode(configuration));}
 public bool HasClientConfiguration(string prefix)
 {
  // Once any option is Hidden, this is true for every prefix, even an empty one. Otherwise it is
  // true only when the trimmed prefix is a key of Products, so " ABC " matches a key "ABC".
  return clientConfiguration!=null && (clientConfiguration.Options.Any(o=>o.Hidden) ||
   (!string.IsNullOrEmpty(prefix) && clientConfiguration.Products.ContainsKey(prefix.Trim())));
 }
 private string ClientCoverageDetails(string prefix)
 {
  // Lists every resolved choice with its state text, one per line. Excluded choices are listed
  // too, not only included ones.
  return "INCLUSIONES SEGÚN CONFIGURACIÓN DEL CLIENTE\n"+
   string.Join("\n",ClientConfigurationService.Resolve(this,clientConfiguration,prefix,false).Select(c=>c.Code+": "+c.StateText))+
   "\nLas opciones ocultas no se consideran. Esta selección no cambia la referencia original ni los importes de la reserva.\n";
 }
 public string IncludedCoverages(string prefix)
 {
  // A blank prefix is answered before the client configuration is consulted.
  if(string.IsNullOrWhiteSpace(prefix))return "No especificado";
  if(HasClientConfiguration(prefix))
  {
   // Only choices marked Included are kept. An empty result says "Sin inclusiones seleccionadas"
   // rather than "No especificado", which separates an empty client selection from missing catalog
   // data.
   var selected=ClientConfigurationService.Resolve(this,clientConfiguration,prefix.Trim(),false)
                .Where(c=>c.Included).Select(c=>c.Code).ToList();
   return selected.Count==0?"Sin inclusiones seleccionadas":string.Join(", ",selected);
  }
  var p=Find(prefix.Trim());
  if(p==null)return "No especificado";
  var cs=new List<string>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var c in Maps(p.Data,"coverages"))
  {
   // Filters through CoverageState, so both raw spellings "incluido" and
   // "incluida_según_evidencia" count as included.
   if(CoverageState(Text(c,"state"))!="Incluida según evidencia")continue;
   var code=Text(c,"code");
   if(string.IsNullOrWhiteSpace(code))continue;
   code=code.Trim();
   // Removes duplicates case-insensitively and keeps the first spelling in catalog order. For
   // example, codes "CDW", "cdw" and "TP" give "CDW, TP".
   if(seen.Add(code))cs.Add(code);
  }
  return cs.Count==0?"No especificado":string.Join(", ",cs);
 }
 public string Summary(Reservation r){
  // An unknown product still shows the client selection when a configuration applies to its
  // prefix.
  var p=Find(r.Prefix);if(p==null)return HasClientConfiguration(r.Prefix)?r.ProductCode+" · Sin equivalencia documentada.\nSelección del cliente: "+IncludedCoverages(r.Prefix)+"\nClic o Enter para abrir la ficha.":r.ProductCode+" · Sin equivalencia documentada. Coberturas no especificadas.";
  var cov=IncludedCoverages(r.Prefix);string adj=Adjustment(r);
  // Only the resolved branch of Adjustment contains " respecto a ". Cutting there keeps just the
  // amount part, for example "Referencia de ajuste: +12.00 USD". The "No resuelto" text comes from
  // the literal-segment branch.
  int markerIndex=adj.IndexOf(" respecto a ",StringComparison.Ordinal);
  if(markerIndex>=0)adj=adj.Substring(0,markerIndex);
  else adj=adj.Contains("No resuelto")?"Tramo ambiguo: consultar ajuste literal en la ficha.":"Consulte ajustes y vigencia en la ficha.";
  return r.ProductCode+" · "+p.Brand+" · "+p.Family+" / "+p.Variant+"\n"+(HasClientConfiguration(r.Prefix)?"Selección del cliente: ":"Incluidas según catálogo: ")+cov+"\n"+adj+"\nNo se suma al precio. Vigencia de la reserva no confirmada.\nClic o Enter para abrir la ficha y sus fuentes.";}
 public string Adjustment(Reservation r){
  // Adjustments are scanned in order, and the first one listing the prefix decides the answer. If
  // none of its segments fit, the text at the end of this loop is returned without checking later
  // adjustments.
  foreach(var a in Maps(Data,"adjustments")){var pre=Items(a,"prefixes");if(!pre.Any(x=>string.Equals(Convert.ToString(x),r.Prefix,StringComparison.OrdinalIgnoreCase)))continue;
   // A segment without a parseable minDays is skipped, and a missing maxDays makes it open-ended.
   // Both bounds are inclusive, so min 5 and max 7 accept 7 days but not 8.
   foreach(var s in Maps(a,"segments")){int min,max;if(!int.TryParse(Text(s,"minDays"),out min))continue;if(!int.TryParse(Text(s,"maxDays"),out max))max=int.MaxValue;if(r.Days<min||r.Days>max)continue;
    bool ok=string.Equals(Text(s,"resolvable"),"True",StringComparison.OrdinalIgnoreCase);decimal amount;
    // Only the "per_day" unit is multiplied by the number of days: 3.50 per day for 4 days gives
    // +14.00. Any other unit is used as a flat amount.
    if(ok&&decimal.TryParse(Text(s,"amount"),NumberStyles.Number,CultureInfo.InvariantCulture,out amount)){string unit=Text(s,"unit");if(unit=="per_day")amount*=r.Days;
     // The format string always shows a sign for non-zero amounts and prints zero as "0.00".
     return "Referencia de ajuste: "+amount.ToString("+0.00;-0.00;0.00",CultureInfo.InvariantCulture)+" "+Text(a,"currency")+" respecto a "+Text(a,"reference")+
      (Text(a,"status").Contains("inferencia")&&r.Days<=4?" (tramo 1–4 interpretado por contexto)":"")+". Vigencia para esta reserva no confirmada. No se suma al precio.";}
    // The first segment that fits but is not resolvable, or has no parseable amount, returns its
    // literal text. Later segments are not tried.
    return "Ajuste literal: "+Text(s,"literal")+". No resuelto para esta duración; no extrapolar semanas/meses ni sumar al precio.";}
   return "La fuente documenta ajustes, pero no resuelve este tramo. "+Text(a,"warning");}
  return "No hay un ajuste independiente verificable para este producto y duración.";}
 /// <summary>
 /// An empty Id means catalog browsing without a reservation, so the sections that depend on the
 /// reservation are skipped.
 /// </summary>
 public string Explain(Reservation r){var b=new StringBuilder();var p=Find(r.Prefix);bool catalogOnly=string.IsNullOrEmpty(r.Id);
  b.AppendLine("PRODUCTO "+r.ProductCode+"  ·  Prefijo "+r.Prefix);
  if(catalogOnly)b.AppendLine("Referencia de catálogo. Seleccione una reserva para ver sus datos y duración.");else{b.AppendLine("El reporte informa: "+r.Brand+" · "+r.Days+" días · Clase "+r.VehicleClass);b.AppendLine("Vendedor: "+(string.IsNullOrWhiteSpace(r.Seller)?"No informado como campo independiente":r.Seller)+"\nContrato: "+r.ContractId+" · "+r.ContractName);b.AppendLine("Descripción original: "+r.ProductDescription);}if(HasClientConfiguration(r.Prefix))b.AppendLine("\n"+ClientCoverageDetails(r.Prefix));
  // For an unknown product, the sheet ends after the header and any client details.
  if(p==null){b.AppendLine("\nSIN CLASIFICAR\nNo existe equivalencia en la evidencia. No se infieren marca, familia ni coberturas a partir de letras o números.");return b.ToString();}
  b.AppendLine("\nEL CATÁLOGO INDICA\nMarca esperada: "+p.Brand+"\nMercado: "+p.Family+"\nVariante: "+p.Variant+"\nModalidad: "+p.Modality);
  if(!catalogOnly&&!BrandMatches(r.Brand,p.Brand))b.AppendLine("ATENCIÓN: la marca del reporte difiere de la marca del catálogo.");
  foreach(var c in Maps(p.Data,"coverages"))b.AppendLine(Text(c,"code")+": "+CoverageState(Text(c,"state")));
  b.AppendLine("\nLas coberturas omitidas están NO ESPECIFICADAS; una omisión no demuestra exclusión.");
  b.AppendLine("\nAJUSTES\n"+(catalogOnly?"Importes literales de referencia. Consulte una reserva para su contexto de duración.":Adjustment(r)));
  // Unlike Adjustment, this loop prints every adjustment listing the prefix, not just the first.
  foreach(var a in Maps(Data,"adjustments").Where(x=>Items(x,"prefixes").Any(y=>string.Equals(Convert.ToString(y),r.Prefix,StringComparison.OrdinalIgnoreCase)))){foreach(var s in Maps(a,"segments"))b.AppendLine("• "+Text(s,"literal"));b.AppendLine("Fuente: "+Text(a,"source")+"\nVigencia: "+Text(a,"validityText")+"\n"+Text(a,"warning"));}
  b.AppendLine("\nNo hay evidencia para confirmar un importe cobrado por separado."+(catalogOnly?"":" Seat Price y Total Price se conservan exactamente como fueron importados."));
  b.AppendLine("\nREFERENCIA TARIFARIA\nLos pisos fotografiados corresponden a SEPT–OCT–NOV 2026. Identificar el catálogo no valida el precio histórico ni su base fiscal/comercial. No se emite veredicto de precio incorrecto.");
  // Floors need exact, case-sensitive matches on kind, market (the product family) and vehicle
  // class.
  if(!catalogOnly){var floors=Tariffs.Where(x=>Text(x,"kind")=="floor"&&Text(x,"market")==p.Family&&Text(x,"vehicleClass")==r.VehicleClass).ToList();
   if(floors.Count==0)b.AppendLine("No hay un piso con correspondencia exacta para clase "+r.VehicleClass+" y mercado "+p.Family+" en las tablas transcritas.");
   else{b.AppendLine("La clase coincide con estas referencias impresas:");foreach(var f in floors)b.AppendLine(Text(f,"period")+": "+Text(f,"amount")+" "+Text(f,"currency")+". "+Text(f,"validityText")+" ["+Text(f,"source")+"]");b.AppendLine("No se puede comparar con el cobro usando sólo estas referencias impresas: no identifican moneda ni acreditan una base fiscal/comercial o vigencia contractual para el retiro "+(r.Pickup.HasValue?r.Pickup.Value.ToString("dd/MM/yyyy"):"no informado")+". La comparación orientativa de la tabla utiliza una versión guardada y habilitada, con moneda identificada, y los tramos de duración acordados; su explicación aparece en la reserva.");}}
  // The market field is split on '/', so a note for "A/B" applies to families A and B. Parts are
  // compared untrimmed.
  foreach(var n in Maps(Data,"marketNotes").Where(x=>Text(x,"market").Split('/').Contains(p.Family)))b.AppendLine("\nNOTA COMERCIAL\n"+Text(n,"originalText")+"\n"+Text(n,"interpretation")+"\nVigencia: "+Text(n,"validityText")+"\nFuente: "+Text(n,"source"));
  // The warnings heading appears only when the product has at least one warning.
  b.AppendLine("\nFUENTES\n"+Join(p.Data,"sources"));string w=Join(p.Data,"warnings");if(w.Length>0)b.AppendLine("\nADVERTENCIAS\n"+w);
  foreach(var u in Maps(Data,"productRules").Where(x=>Items(x,"prefixes").Any(y=>string.Equals(Convert.ToString(y),r.Prefix,StringComparison.OrdinalIgnoreCase))))b.AppendLine("\nFILA DEL CATÁLOGO\n"+Text(u,"originalText")+"\n"+Text(u,"interpretation")+"\nFuente: "+Text(u,"source")+"\nVigencia: "+Text(u,"validityText"));
  b.AppendLine("\nEVIDENCIA DE CADA COBERTURA");foreach(var c in Maps(p.Data,"coverages"))b.AppendLine(Text(c,"code")+": "+Text(c,"note")+"\nTexto fuente: "+Text(c,"originalText")+"\nFuente: "+Text(c,"source")+"\n");
  b.AppendLine("\nIDENTIFICACIÓN DE FUENTES\n"+SourceLegend());return b.ToString();}
 /// <summary>
 /// Null is treated as "", and surrounding spaces and letter case are ignored.
 /// </summary>
 public static bool BrandMatches(string a,string b){ return string.Equals((a??"").Trim(),(b??"").Trim(),StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Matching is case-sensitive. Any other value, including "", maps to "No especificada".
 /// </summary>
 public static string CoverageState(string s){switch(s){case "incluido":case "incluida_según_evidencia":return "Incluida según evidencia";case "excluido":case "excluida_expresamente":return "Excluida expresamente";case "en_conflicto":return "En conflicto";default:return "No especificada";}}
 /// <summary>
 /// Local file sources are listed before external sources with their retrieval note.
 /// </summary>
 public string SourceLegend(){return string.Join("\n",Maps(Data,"sources").Select(x=>Text(x,"id")+" = "+Text(x,"file")).Concat(Maps(Data,"externalSources").Select(x=>Text(x,"id")+" = "+Text(x,"url")+" (consulta "+Text(x,"retrievedOn")+")")));}
 public string GlossaryText(string code){return ReservationCardText.Glossary(this,code);}}

public sealed class ClientCoverageOption { public string Code; public bool Hidden; }
public sealed class ClientCoverageChoice { public string Code; public string StateText; public bool Included; public bool Hidden; public bool Customized; }
public sealed class ClientColumnLayout { public string Name; public bool Visible; public int Index; public int Width96; }
public sealed class ClientViewLayout { public string SortKey; public bool Descending; public bool GroupByProd; public List<ClientColumnLayout> Columns=new List<ClientColumnLayout>(); }
public sealed class ClientConfigurationDocument
{
 /// <summary>
 /// These defaults identify the document and are set on every new instance.
 /// </summary>
 public string AppId="SyteFenLocal";
 public string Kind="client-configuration";
 /// <summary>
 /// Stamped once at construction, in the round-trip "o" format.
 /// </summary>
 public string ExportedAtUtc=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);
 public int SchemaVersion=1;
 public List<ClientCoverageOption> Options=new List<ClientCoverageOption>();
 /// <summary>
 /// Maps a product prefix, compared case-insensitively, to per-coverage-code flags.
 /// </summary>
 public Dictionary<string,Dictionary<string,bool>> Products=new Dictionary<string,Dictionary<string,bool>>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Layouts are keyed by view name, with case-sensitive comparison.
 /// </summary>
 public Dictionary<string,ClientViewLayout> Views=new Dictionary<string,ClientViewLayout>(StringComparer.Ordinal);
}
/// <summary>
/// Counts of views, products and options, plus a backup path, reported after an import.
/// </summary>
public sealed class ClientConfigurationImportResult { public string BackupPath; public int ViewCount; public int ProductCount; public int OptionCount; }
}
