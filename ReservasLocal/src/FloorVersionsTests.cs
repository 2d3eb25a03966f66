/*
 * Self-checking test routines for floor-price versions. Run builds a FloorBook from a catalog and
 * checks cloning and validation in memory. It then drives Store against SQLite files in outputDir:
 * saving, activation, fallback, atomic failure, concurrency and backup/restore. Last, it runs the
 * dependency-persistence and codec property-order suites, each in its own subdirectory. Every
 * check goes through Assert or Reject, which throw on the first failure and otherwise append the
 * check's text to one shared list whose size and contents form the result. Several steps write
 * rows directly through NativeDatabase and then reopen them with Store to prove the stored bytes
 * survive unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal {
/// <summary>
/// Stateless holder of the suites; the only state shared between steps is the checks list passed
/// down from Run and the SQLite files on disk.
/// </summary>
public static class FloorVersionsTests{
 /// <summary>
 /// On failure this throws at once, so later checks never run; on success the text is recorded, so
 /// the final count equals the number of passed checks.
 /// </summary>
 static void Assert(bool c,string t,List<string> n){ if(!c) throw new InvalidOperationException("Versión pisos: "+t); n.Add(t);}
 /// <summary>
 /// Only these three exception types count as a rejection; any other exception escapes and aborts
 /// the run. If the action returns normally, ok stays false and Assert fails with the same text.
 /// </summary>
 static void Reject(Action a,string t,List<string> n){bool ok=false;try{a();}catch(ArgumentException){ok=true;}catch(InvalidDataException){ok=true;}catch(InvalidOperationException){ok=true;}Assert(ok,t,n);}
 /// <summary>
 /// Single throws when the market/class pair is missing or repeated, so a malformed snapshot fails
 /// loudly instead of yielding a wrong row.
 /// </summary>
 static FloorDependencyValue Dependency(FloorVersion version,string market,string vehicle){return version.Dependencies.Single(x=>x.Market==market&&x.Class==vehicle);}
 /// <summary>
 /// The mutation runs on a clone, so the seed stays valid for the next call; this relies on Clone
 /// copying dependency entries, which DependencyContracts checks separately.
 /// </summary>
 static void InvalidDependencies(FloorVersion seed,Action<List<FloorDependencyValue>> mutate,string text,List<string> checks){FloorVersion invalid=FloorBook.Clone(seed);mutate(invalid.Dependencies);Reject(()=>FloorBook.Validate(invalid),text,checks);}
 /// <summary>
 /// Opens read-only and serializes every version row ordered by id, giving a string that changes if
 /// any payload, fingerprint or other column is rewritten.
 /// </summary>
 static string VersionRows(string path){using(var db=new NativeDatabase(path,true)){return CoreCodec.Serializer().Serialize(db.Query("SELECT * FROM floor_versions ORDER BY id"));}}
 /// <summary>
 /// Builds the seven-field shape without Dependencies; stored legacy payloads must equal this
 /// serialization byte for byte.
 /// </summary>
 static string LegacyPayload(FloorVersion version){return CoreCodec.Serializer().Serialize(new{version.Id,version.Name,version.ValidFrom,version.ValidTo,version.Notes,version.SavedAt,version.Markets});}
 /// <summary>
 /// Two collections and a reflective read of one FloorDraft property run right before
 /// serialization, so the property order in the output depends on the reflection state at that
 /// moment. Callers only compare codec re-encodings of this output, never the raw string.
 /// </summary>
 static string ReflectionPayload(FloorVersion version,string firstProperty){GC.Collect();GC.WaitForPendingFinalizers();GC.Collect();typeof(FloorDraft).GetProperty(firstProperty).GetValue(version.Markets[0],null);return CoreCodec.Serializer().Serialize(version);}
 /// <summary>
 /// Same as the version overload, applied directly to a draft, whose root object holds the Bases.
 /// </summary>
 static string ReflectionPayload(FloorDraft draft,string firstProperty){GC.Collect();GC.WaitForPendingFinalizers();GC.Collect();typeof(FloorDraft).GetProperty(firstProperty).GetValue(draft,null);return CoreCodec.Serializer().Serialize(draft);}
 // Este fixture reproduce ambos órdenes históricos, no solo una permutación visual.
 static string BasesFirst(string json){var d=CoreCodec.Serializer().Deserialize<Dictionary<string,object>>(json);Func<Dictionary<string,object>,Dictionary<string,object>> f=src=>{var n=new Dictionary<string,object>{{"Bases",src["Bases"]}};foreach(var x in src)if(x.Key!="Bases")n.Add(x.Key,x.Value);return n;};
  // A version payload has a Markets array, so each market object is rebuilt with Bases first; a
  // draft has no Markets, so its root object is rebuilt instead. The result is re-serialized to a
  // JSON string.
  if(d.ContainsKey("Markets"))d["Markets"]=((System.Collections.IEnumerable)d["Markets"]).Cast<Dictionary<string,object>>().Select(f).ToList();else d=f(d);return CoreCodec.Serializer().Serialize(d);}
 /// <summary>
 /// Checks that the codecs accept both historical key orders, reject every non-canonical variant,
 /// and that reading, backup and restore never rewrite stored bytes. Both versions and drafts share
 /// one SQLite file.
 /// </summary>
 static void CodecPropertyOrder(FloorBook book,string directory,List<string> checks){Directory.CreateDirectory(directory);string path=Path.Combine(directory,"property-order.sqlite"),backup=Path.Combine(directory,"property-order-backup.sqlite");FloorVersion saved;using(var store=new Store(path))saved=store.SaveFloorVersion(book.NewVersion("Orden histórico"));
  // legacyFixed is the canonical encoding itself, while legacyBases is the same data with Bases
  // moved to the front of each market.
  string fixedJson=FloorVersionCodec.Encode(saved),legacyFixed=fixedJson,legacyBases=BasesFirst(fixedJson);
  // The decoded serializer output must re-encode to exactly fixedJson for either first-read
  // property. The raw output is also written to a file in the directory.
  foreach(var first in new[]{"Id","Bases"}){string observed=ReflectionPayload(saved,first);File.WriteAllText(Path.Combine(directory,"reflection-"+first+".json"),observed);Assert(FloorVersionCodec.Encode(FloorVersionCodec.Decode(observed))==fixedJson,"salida real de serializer con GC y reflexión parcial conserva valores: "+first,checks);}
  // Proves the two fixtures really differ and that each market object begins with Id in one and
  // Bases in the other.
  Assert(legacyFixed!=legacyBases&&legacyFixed.Contains("\"Markets\":[{\"Id\":")&&legacyBases.Contains("\"Markets\":[{\"Bases\":"),"fixtures reproducen determinísticamente ambos órdenes históricos en mismo proceso",checks);
  Assert(FloorVersionCodec.Encode(saved)==fixedJson,"encode explícito no cambia al perturbar caché de reflexión",checks);
  foreach(string payload in new[]{legacyFixed,legacyBases}){
   var decoded=FloorVersionCodec.Decode(payload);
   // Besides the byte match, money and the saved timestamp are compared directly so normalization
   // cannot mask a changed value.
   Assert(FloorVersionCodec.Encode(decoded)==fixedJson&&decoded.Markets[0].Bases[0].Daily==saved.Markets[0].Bases[0].Daily&&decoded.SavedAt==saved.SavedAt,"ambos órdenes históricos conservan valores exactos y normalización",checks);
   // The fingerprint is recomputed for the injected payload, so the store sees a consistent
   // historical row rather than a hash mismatch.
   using(var seed=new NativeDatabase(path,false))seed.Exec("UPDATE floor_versions SET payload=?,fingerprint=? WHERE id=?",payload,CoreCodec.Hash(payload),saved.Id);
   // before is taken after seeding; opening, listing, backup and restore must leave every column
   // of every row identical.
   string before=VersionRows(path);using(var store=new Store(path)){Assert(store.GetFloorVersions().Single().Id==saved.Id,"abrir snapshot histórico con caché de reflexión diferente",checks);store.Backup(backup);store.Restore(backup);}Assert(VersionRows(path)==before,"lectura backup y restore conservan bytes y fingerprint histórico sin reescritura",checks);}
  // With Dependencies null, encode must omit the key and decode must give back null, not an empty
  // list.
  FloorVersion legacy=FloorBook.Clone(saved);legacy.Dependencies=null;string legacyPayload=LegacyPayload(legacy);Assert(FloorVersionCodec.Decode(legacyPayload).Dependencies==null&&!FloorVersionCodec.Encode(legacy).Contains("Dependencies"),"orden histórico de formato 1.1.0 sin Dependencies sigue compatible",checks);
  // String.Replace changes every occurrence. Each mutation below only tests something if the
  // canonical encoding contains the exact substring; otherwise the JSON is unchanged, decodes fine
  // and the Reject fails.
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Id\":1,","\"Id\":1,\"Id\":1,")),"orden flexible sigue rechazando clave raíz duplicada",checks);
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Id\":0,","\"Id\":0,\"Id\":0,")),"orden flexible sigue rechazando clave de mercado duplicada",checks);
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Class\":\"ECAR\"","\"Class\":\"ECAR\",\"Class\":\"ECAR\"")),"orden flexible sigue rechazando clave de base duplicada",checks);
  // Market entries in the canonical form carry Id 0, so raising it to 1 must be refused as
  // denormalized metadata.
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Id\":0,","\"Id\":1,")),"orden flexible no permite metadata de mercado desnormalizada",checks);
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Notes\":\"\"","\"Notes\":\"alterado\"")),"orden flexible no permite notas de mercado desnormalizadas",checks);
  // The amount appears canonically with two decimals (32.00); a quoted string with the same digits
  // must not be coerced.
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Daily\":32.00","\"Daily\":\"32.00\"")),"orden flexible no permite importe string",checks);
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Daily\":32.00","\"Daily\":32e0")),"orden flexible conserva rechazo de número no canónico",checks);
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Id\":1,","\"Id\":1,\"Other\":0,")),"orden flexible no permite campos extra",checks);
  // A single leading space is enough to be refused, so the codec requires the canonical byte form,
  // not just valid JSON.
  Reject(()=>FloorVersionCodec.Decode(" "+fixedJson),"orden flexible no amplía formato a whitespace no canónico",checks);
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Substring(0,fixedJson.Length-1)),"orden flexible rechaza JSON truncado",checks);
  // The escaped key spells Id once unescaped, so duplicate detection must compare decoded keys.
  Reject(()=>FloorVersionCodec.Decode(fixedJson.Replace("\"Id\":1,","\"Id\":1,\"\\u0049d\":1,")),"alias Unicode de clave duplicada también rechazado",checks);
  // Builds 101 nested arrays around a zero; CanonicalJson must refuse this depth before handing
  // the text to a deserializer.
  Reject(()=>FloorVersionCodec.CanonicalJson(new string('[',101)+"0"+new string(']',101)),"canonización limita profundidad antes de deserializar",checks);
  // The name mixes quotes, an accented letter and an emoji made of a surrogate pair, all of which
  // must round-trip after Normalize.
  var unicode=FloorBook.Clone(saved);unicode.Name="Tarifa \"á\" 😀";unicode=FloorVersionCodec.Normalize(unicode);
  Assert(FloorVersionCodec.Decode(FloorVersionCodec.Encode(unicode)).Name==unicode.Name,"texto Unicode con surrogate válido conserva metadatos y escapes",checks);
  // A lone high surrogate (U+D800) can be encoded, but decoding that encoding must fail.
  unicode.Name="Inválido "+new string('\uD800',1);
  Reject(()=>FloorVersionCodec.Decode(FloorVersionCodec.Encode(unicode)),"surrogate aislado en metadata no se acepta",checks);
  // draft
  FloorDraft draft;using(var store=new Store(path))draft=store.SaveFloorDraft(book.NewDraft("US"));
  // The draft JSON has no Markets array, so BasesFirst moves Bases to the front of the draft root.
  string fixedDraft=FloorCodec.Encode(draft),legacyFixedDraft=fixedDraft,legacyBasesDraft=BasesFirst(fixedDraft);
  // Same GC and partial-reflection perturbation as for versions, for both first-read properties.
  foreach(var firstDraft in new[]{"Id","Bases"})Assert(FloorCodec.Encode(FloorCodec.Decode(ReflectionPayload(draft,firstDraft)))==fixedDraft,"salida real de serializer de borrador con GC conserva valores: "+firstDraft,checks);
  Assert(legacyFixedDraft!=legacyBasesDraft&&FloorCodec.Encode(draft)==fixedDraft,"borrador reproduce órdenes históricos y encode estable tras GC",checks);
  foreach(string payload in new[]{legacyFixedDraft,legacyBasesDraft}){
   Assert(FloorCodec.Encode(FloorCodec.Decode(payload))==fixedDraft,"decode borrador acepta ambos órdenes reales sin modificar dinero",checks);
   // Injects each historical draft payload with a matching fingerprint before reopening.
   using(var seed=new NativeDatabase(path,false))seed.Exec("UPDATE floor_drafts SET payload=?,fingerprint=? WHERE id=?",payload,CoreCodec.Hash(payload),draft.Id);
   string before;using(var db=new NativeDatabase(path,true))before=CoreCodec.Serializer().Serialize(db.Query("SELECT * FROM floor_drafts"));
   // The listed drafts are discarded; only the read, backup and restore matter, and the next line
   // checks they left the rows untouched.
   using(var store=new Store(path)){store.GetFloorDrafts("US");store.Backup(backup);store.Restore(backup);}
   using(var db=new NativeDatabase(path,true))Assert(CoreCodec.Serializer().Serialize(db.Query("SELECT * FROM floor_drafts"))==before,"backup restore conserva bytes y fingerprint de borrador histórico",checks);}
  // Duplicating an amount key inside a base must fail even though both values agree.
  Reject(()=>FloorCodec.Decode(fixedDraft.Replace("\"Daily\":32.00","\"Daily\":32.00,\"Daily\":32.00")),"codec borrador estable sigue rechazando duplicados económicos",checks);
  Reject(()=>FloorCodec.Decode(fixedDraft.Replace("\"Daily\":32.00","\"Daily\":32e0")),"codec borrador estable sigue rechazando coerción numérica",checks);}
 /// <summary>
 /// Checks the in-memory rules for per-market dependency deltas: seed shape, clone isolation, lazy
 /// materialization, validation limits, and how GetRows adds deltas to base amounts.
 /// </summary>
 static void DependencyContracts(FloorBook book,FloorVersion seed,List<string> checks){
  // 64 relations are four markets times 16 entries each, grouped by market.
  Assert(seed.Dependencies.Count==64&&seed.Dependencies.GroupBy(x=>x.Market).All(x=>x.Count()==16),"instantánea inicial 64 relaciones y cuatro mercados",checks);
  // Deltas differ per market and may be negative or zero; these exact seed values anchor later
  // checks.
  Assert(Dependency(seed,"US","SFAR").Weekly==49.50m&&Dependency(seed,"LAC","SFAR").Weekly==54m&&Dependency(seed,"EMEA","XXM").Daily==-2m&&Dependency(seed,"NA","ECMR").Monthly==0m,"instantánea conserva diferencias reales con signo por mercado",checks);
  var clone=FloorBook.Clone(seed);Dependency(clone,"US","SFAR").Weekly=-7.13m;
  Assert(Dependency(seed,"US","SFAR").Weekly==49.50m&&Dependency(clone,"US","SFAR").Weekly==-7.13m,"clone de versión hereda relaciones y permite edición aislada",checks);
  // A version that already holds a list keeps the same list instance and its edited value.
  var existing=clone.Dependencies;book.InitializeDependencies(clone);
  Assert(ReferenceEquals(existing,clone.Dependencies)&&Dependency(clone,"US","SFAR").Weekly==-7.13m,"inicializar no sobrescribe instantánea existente",checks);
  // Cloning a legacy version keeps Dependencies null rather than filling it.
  var legacy=FloorBook.Clone(seed);legacy.Dependencies=null;Assert(FloorBook.Clone(legacy).Dependencies==null,"clone legado conserva null antes de materializar",checks);
  // Validate accepts the null list, and only InitializeDependencies fills it from the reference
  // values.
  FloorBook.Validate(legacy);book.InitializeDependencies(legacy);
  Assert(legacy.Dependencies.Count==64&&Dependency(legacy,"US","SFAR").Weekly==49.50m,"materializar legado llena referencia completa una vez",checks);
  InvalidDependencies(seed,x=>x.RemoveAt(0),"relación ausente rechazada",checks);
  InvalidDependencies(seed,x=>x.Add(x[0]),"relación extra rechazada",checks);
  InvalidDependencies(seed,x=>x[0]=null,"relación null rechazada",checks);
  InvalidDependencies(seed,x=>{x[1].Market=x[0].Market;x[1].Class=x[0].Class;},"relación duplicada rechazada",checks);
  InvalidDependencies(seed,x=>x[0].Market="OTHER","mercado de relación inválido",checks);
  // ECAR is a base class in the market bases, so a dependency entry for it is refused.
  InvalidDependencies(seed,x=>x[0].Class="ECAR","clase base no puede tener override",checks);
  InvalidDependencies(seed,x=>x[0].Class="ECM","clase de otro mercado rechazada sin normalizar",checks);
  InvalidDependencies(seed,x=>x[0].Class="ecmr","clase minúscula no normalizada",checks);
  // Amounts allow at most two decimals.
  InvalidDependencies(seed,x=>x[0].Daily=.001m,"dependencia tres decimales rechazada",checks);
  InvalidDependencies(seed,x=>x[0].Weekly=1000000000.01m,"dependencia supera límite positivo",checks);
  InvalidDependencies(seed,x=>x[0].Monthly=-1000000000.01m,"dependencia supera límite negativo",checks);
  // Values exactly at ±1,000,000,000 pass Validate, so both limits are inclusive.
  var limits=FloorBook.Clone(seed);var ecmr=Dependency(limits,"US","ECMR");ecmr.Daily=-1000000000m;ecmr.Weekly=1000000000m;ecmr.Monthly=-999999999.99m;FloorBook.Validate(limits);
  // ECAR is set to daily 0 and weekly 1,000,000,000 so the ECMR row can exceed the delta limit.
  var ecar=limits.Markets.Single(x=>x.Market=="US").Bases.Single(x=>x.Class=="ECAR");ecar.Daily=0m;ecar.Weekly=1000000000m;
  // GetRows receives the edited market and dependency list directly, without a save.
  var rows=book.GetRows("US",limits.Markets.Single(x=>x.Market=="US"),limits.Dependencies);var computed=rows.Single(x=>x.Class=="ECMR");
  // ECAR daily 0 plus delta -1,000,000,000 gives -1,000,000,000; weekly 1,000,000,000 plus
  // 1,000,000,000 gives 2,000,000,000, so computed rows are not clamped to the delta limit.
  Assert(computed.Amounts[0]==-1000000000m&&computed.Amounts[1]==2000000000m,"límites inclusivos delta y resultado aritmético sin clamp",checks);
 }
 /// <summary>
 /// Saves a legacy, a custom default and a season version, checks codec strictness on the new
 /// shape, then reopens the file to check projections, effective-version lookup, restore and the
 /// schema version.
 /// </summary>
 static void DependencyPersistence(FloorBook book,string directory,List<string> checks){Directory.CreateDirectory(directory);string path=Path.Combine(directory,"dependency-versions.sqlite"),backup=Path.Combine(directory,"backup.sqlite");long legacyId,customId,seasonId;string legacyPayload,before;
  using(var store=new Store(path)){
   // Saving with null Dependencies must store the seven-field legacy payload exactly.
   var old=book.NewVersion("Guardada formato 1.1.0");old.Dependencies=null;var legacy=store.SaveFloorVersion(old);legacyId=legacy.Id;legacyPayload=LegacyPayload(legacy);
   using(var raw=new NativeDatabase(path,true))Assert(raw.Scalar("SELECT payload FROM floor_versions WHERE id=?",legacyId)==legacyPayload&&!legacyPayload.Contains("Dependencies"),"payload legado conserva los siete campos exactos de 1.1.0",checks);
   Assert(FloorVersionCodec.Encode(FloorVersionCodec.Decode(legacyPayload))==legacyPayload,"codec legado conserva bytes canónicos y huella",checks);
   // The three US SFAR deltas become 1.23, -7.13 and 0; later checks read them back.
   var custom=book.NewVersion("Ajustes especiales");Dependency(custom,"US","SFAR").Daily=1.23m;Dependency(custom,"US","SFAR").Weekly=-7.13m;Dependency(custom,"US","SFAR").Monthly=0m;
   var savedCustom=store.SaveFloorVersion(custom);customId=savedCustom.Id;store.ActivateFloorVersion(customId,true);
   // The season is cloned from custom while US SFAR daily is still 1.23, and adds its own LAC CCM
   // delta of 2.47.
   var season=FloorBook.Clone(custom);season.Name="Temporada especial";season.ValidFrom="2026-12-20";season.ValidTo="2027-01-05";Dependency(season,"LAC","CCM").Daily=2.47m;
   var savedSeason=store.SaveFloorVersion(season);seasonId=savedSeason.Id;store.ActivateFloorVersion(seasonId,false);
   // Editing the in-memory version after saving must not reach the stored snapshot, as the next
   // check shows.
   Dependency(custom,"US","SFAR").Daily=99;
   Assert(Dependency(store.GetFloorVersions().Single(x=>x.Id==customId),"US","SFAR").Daily==1.23m&&store.GetFloorVersions().Single(x=>x.Id==legacyId).Dependencies==null,"guardar separa editor y versiones anteriores",checks);
   // The row snapshot and the backup both capture the state after all three saves and both
   // activations.
   before=VersionRows(path);store.Backup(backup);
   string encoded=FloorVersionCodec.Encode(savedCustom);var decoded=FloorVersionCodec.Decode(encoded);Assert(decoded.Dependencies.Count==64&&FloorVersionCodec.Encode(decoded)==encoded,"codec nuevo conserva instantánea exacta",checks);
   Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Dependencies\":[","\"Dependencies\":[],\"Dependencies\":[")),"clave Dependencies duplicada rechazada",checks);
   Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Daily\":1.23","\"Daily\":99,\"Daily\":1.23")),"clave importe de dependencia duplicada rechazada",checks);
   Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Daily\":1.23","\"Daily\":\"1.23\"")),"importe dependencia string rechazado",checks);Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Daily\":1.23","\"Daily\":true")),"importe dependencia booleano rechazado",checks);
   Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Daily\":1.23","\"Daily\":null")),"importe dependencia null rechazado",checks);Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Daily\":1.23,","")),"importe dependencia ausente rechazado",checks);
   Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Daily\":1.23","\"Daily\":1e0")),"notación no canónica dependencia rechazada",checks);
   Reject(()=>FloorVersionCodec.Decode(encoded.Replace("\"Class\":\"SFAR\"","\"Class\":\"UNKNOWN\"")),"clase desconocida en payload rechazada",checks);
   // Keeping the key with a null or string value is the new shape with a bad value and must fail;
   // the legacy shape omits the key entirely.
   var map=CoreCodec.Serializer().Deserialize<Dictionary<string,object>>(encoded);map["Dependencies"]=null;Reject(()=>FloorVersionCodec.Decode(CoreCodec.Serializer().Serialize(map)),"shape nuevo Dependencies null rechazado",checks);
   map["Dependencies"]="string";Reject(()=>FloorVersionCodec.Decode(CoreCodec.Serializer().Serialize(map)),"shape nuevo Dependencies string rechazado",checks);
   // All decodes and rejections above only read the payload, so the rows stay byte-identical.
   Assert(VersionRows(path)==before,"decode y proyección no reescriben registros",checks);
  }
  // A second Store on the same file must rebuild everything from the stored rows.
  using(var store=new Store(path)){
   var loaded=store.GetFloorVersions();
   var reopenedLegacy=loaded.Single(x=>x.Id==legacyId);var reopenedCustom=loaded.Single(x=>x.Id==customId);var reopenedSeason=loaded.Single(x=>x.Id==seasonId);
   // The legacy version has no snapshot, so its rows come from the reference dependencies computed
   // at read time.
   var legacyEmeaEcmRow=book.GetRows("EMEA",reopenedLegacy.Markets.Single(x=>x.Market=="EMEA"),reopenedLegacy.Dependencies).Single(x=>x.Class=="ECM");
   Assert(reopenedLegacy.Dependencies==null&&legacyEmeaEcmRow.Amounts[0]==37.05m&&legacyEmeaEcmRow.SourceAmounts[0]==37.1m,"reabrir legado recalcula fuente sin reescribir snapshot",checks);
   Assert(Dependency(reopenedCustom,"US","SFAR").Daily==1.23m&&Dependency(reopenedCustom,"US","SFAR").Weekly==-7.13m&&Dependency(reopenedCustom,"US","SFAR").Monthly==0m&&Dependency(reopenedCustom,"LAC","SFAR").Weekly==54m,"reabrir conserva los tres ajustes y otros mercados",checks);
   // This date falls outside the season window, so the custom default applies.
   var effective=store.GetEffectiveFloorVersion(new DateTime(2026,10,1));
   var effectiveRow=book.GetRows("US",effective.Markets.Single(x=>x.Market=="US"),effective.Dependencies).Single(x=>x.Class=="SFAR");
   // The expected row is the base amount plus the custom deltas: 46.23 - 1.23 leaves 45 daily,
   // 262.87 + 7.13 gives 270 weekly, and monthly stays at 1080 with delta 0.
   Assert(effective.Id==customId&&effectiveRow.Amounts.SequenceEqual(new[]{46.23m,262.87m,1080m}),"Default activo usa relaciones propias en tres períodos",checks);
   // Inside the season window the season activation wins over the default.
   effective=store.GetEffectiveFloorVersion(new DateTime(2026,12,25));
   var seasonRow=book.GetRows("LAC",effective.Markets.Single(x=>x.Market=="LAC"),effective.Dependencies).Single(x=>x.Class=="CCM");
   Assert(effective.Id==seasonId&&seasonRow.Amounts[0]==effective.Markets.Single(x=>x.Market=="LAC").Bases.Single(x=>x.Class=="ECAR").Daily+2.47m,"temporada activa conserva sus ajustes propios",checks);
   Assert(VersionRows(path)==before,"reinicio y versiones activas conservan payload y bases intactos",checks);
   // The temporary version was saved after the backup, so the restore must remove it.
   store.SaveFloorVersion(book.NewVersion("Temporal"));store.Restore(backup);
   Assert(VersionRows(path)==before&&store.GetFloorVersions().Count==3&&Dependency(store.GetFloorVersions().Single(x=>x.Id==customId),"US","SFAR").Weekly==-7.13m&&store.GetEffectiveFloorVersion(new DateTime(2026,12,25)).Id==seasonId,"respaldo restaura snapshots 64 legado y activaciones sin schema nuevo",checks);
   // The schema version must stay 5 and the legacy payload must still match its original bytes.
   using(var raw=new NativeDatabase(path,true))Assert(raw.Scalar("PRAGMA user_version")=="5"&&raw.Scalar("SELECT payload FROM floor_versions WHERE id=?",legacyId)==legacyPayload,"compatibilidad mantiene payload legado original en esquema v5",checks);}}
 /// <summary>
 /// Runs all suites in order and returns a summary. The in-memory checks mutate initial, which is
 /// then saved, so this order matters.
 /// </summary>
 public static Dictionary<string,object> Run(string catalogPath,string outputDir){Directory.CreateDirectory(outputDir);var checks=new List<string>();var book=new FloorBook(new Catalog(catalogPath));
  // The dependency checks run first on the untouched initial version, before its currency, notes
  // and amounts are changed below.
  var initial=book.NewVersion("Default");DependencyContracts(book,initial,checks);
  Assert(initial.Markets.Count==4&&initial.Markets.Select(x=>x.Market).SequenceEqual(FloorBook.Markets)&&initial.Markets.All(x=>x.Bases.Count==4&&x.ValidFrom==""&&x.ValidTo==""),"versión inicial cuatro mercados sin vigencia inventada",checks);
  var cloned=FloorBook.Clone(initial);cloned.Markets[0].Bases[0].Daily+=5m;Assert(initial.Markets[0].Bases[0].Daily!=cloned.Markets[0].Bases[0].Daily,"clone profundo versión",checks);
  var invalid=FloorBook.Clone(initial);invalid.Markets.RemoveAt(0);Reject(()=>FloorBook.Validate(invalid),"versión incompleta rechazada",checks);
  invalid=FloorBook.Clone(initial);invalid.Markets[0].Market="LAC";Reject(()=>FloorBook.Validate(invalid),"mercado duplicado rechazado",checks);
  invalid=FloorBook.Clone(initial);invalid.ValidFrom="2026-12-31";invalid.ValidTo="2026-12-01";Reject(()=>FloorBook.Validate(invalid),"vigencia invertida rechazada",checks);
  string path=Path.Combine(outputDir,"versions.sqlite");
  long firstId,seasonId,oldDefaultId,newDefaultId;
  using(var store=new Store(path)){
   // Expects a new, empty versions.sqlite; a file left in outputDir by an earlier run would break
   // this and the later count checks.
   Assert(store.GetFloorVersions().Count==0&&store.GetEffectiveFloorVersion(new DateTime(2026,12,1))==null,"no activa Default automáticamente",checks);
   initial.Markets[0].Currency="USD";initial.Markets[1].Currency="PYG";initial.Notes="Cuatro mercados juntos";
   // initial is changed after the first save and saved again, so the first snapshot must keep the
   // old daily amount.
   var first=store.SaveFloorVersion(initial);firstId=first.Id;initial.Markets[0].Bases[0].Daily+=1m;var second=store.SaveFloorVersion(initial);
   // The first version still reads daily 32 although initial now holds 33, proving each save
   // stores its own copy.
   Assert(first.Id>0&&second.Id>first.Id&&store.GetFloorVersions().Count==2&&store.GetFloorVersions().Single(x=>x.Id==first.Id).Markets[0].Bases[0].Daily==32m,"append versión conjunta inmutable",checks);
   // initial.Id stays 0, so saving does not write the new id back into the caller's object.
   Assert(first.Markets[0].Currency=="USD"&&first.Markets[1].Currency=="PYG"&&first.SavedAt.EndsWith("Z")&&initial.Id==0,"moneda por mercado y metadataUTC",checks);
   var defaultActivation=store.ActivateFloorVersion(first.Id,true);oldDefaultId=defaultActivation.Id;
   // Repeating the same default activation returns the existing activation and adds no row.
   Assert(store.ActivateFloorVersion(first.Id,true).Id==oldDefaultId&&store.GetFloorActivations().Count==1,"activar default idempotente",checks);
   Assert(store.GetEffectiveFloorVersion(new DateTime(2000,1,1)).Id==first.Id&&store.GetEffectiveFloorVersion(new DateTime(2100,1,1)).Id==first.Id,"default fallback pasado y futuro",checks);
   var season=book.NewVersion("Navidad");season.ValidFrom="2026-12-20";season.ValidTo="2027-01-05";season.Markets[3].Bases[3].Monthly=2000.17m;
   var seasonSaved=store.SaveFloorVersion(season);seasonId=seasonSaved.Id;var activation=store.ActivateFloorVersion(seasonSaved.Id,false);
   // The day before the season falls back to the default, both end days are inclusive down to the
   // last second, and the next day falls back again.
   Assert(store.GetEffectiveFloorVersion(new DateTime(2026,12,19)).Id==first.Id&&store.GetEffectiveFloorVersion(new DateTime(2026,12,20)).Id==seasonSaved.Id&&store.GetEffectiveFloorVersion(new DateTime(2027,1,5,23,59,59)).Id==seasonSaved.Id&&store.GetEffectiveFloorVersion(new DateTime(2027,1,6)).Id==first.Id,"límites inclusivos temporada y fallback",checks);
   Assert(store.ActivateFloorVersion(seasonSaved.Id,false).Id==activation.Id,"activar temporada idempotente",checks);
   // A default with dates, a season without dates and an unknown id must each be refused.
   Reject(()=>store.ActivateFloorVersion(first.Id,false),"temporada exige vigencia",checks);Reject(()=>store.ActivateFloorVersion(seasonSaved.Id,true),"default exige fechas vacías",checks);Reject(()=>store.ActivateFloorVersion(999999L,true),"no activar versión no guardada",checks);
   // This version starts on the season's last day, so the inclusive ranges overlap by one day.
   var overlapping=book.NewVersion("Solape");overlapping.ValidFrom="2027-01-05";overlapping.ValidTo="2027-01-10";var savedOverlap=store.SaveFloorVersion(overlapping);
   Reject(()=>store.ActivateFloorVersion(savedOverlap.Id,false),"solape inclusivo rechazado",checks);
   // Two activations remain, the default and the season, so the refused overlap wrote nothing.
   Assert(store.GetFloorActivations().Count==2,"solape rechazado no escribe historial",checks);
   var replacement=store.ActivateFloorVersion(second.Id,true);newDefaultId=replacement.Id;
   Assert(store.GetFloorActivations().Single(x=>x.Id==oldDefaultId).CancelledAt!=""&&store.GetEffectiveFloorVersion(new DateTime(2026,1,1)).Id==second.Id&&store.GetEffectiveFloorVersion(new DateTime(2026,12,25)).Id==seasonSaved.Id,"reemplazo default conserva temporada y cancela anterior",checks);
   // The trigger makes every insert into floor_activations abort, so replacing the default fails
   // after it has started.
   using(var raw=new NativeDatabase(path,false))raw.Exec("CREATE TRIGGER fail_activation BEFORE INSERT ON floor_activations BEGIN SELECT RAISE(ABORT,'fixture atomic'); END");
   // The failure surfaces as IOException, and the earlier cancellation of the current default must
   // be rolled back with it.
   bool activationFailed=false;try{store.ActivateFloorVersion(first.Id,true);}catch(IOException){activationFailed=true;}
   Assert(activationFailed&&store.GetFloorActivations().Single(x=>x.Id==newDefaultId).CancelledAt==""&&store.GetEffectiveFloorVersion(new DateTime(2026,1,1)).Id==second.Id,"reemplazo default fallido revierte cancelación e inserción juntos",checks);
   using(var raw=new NativeDatabase(path,false))raw.Exec("DROP TRIGGER fail_activation");
   // Same technique for versions: a failed insert must leave no partial version behind.
   using(var raw=new NativeDatabase(path,false))raw.Exec("CREATE TRIGGER fail_version BEFORE INSERT ON floor_versions BEGIN SELECT RAISE(ABORT,'fixture atomic'); END");
   bool versionFailed=false;try{store.SaveFloorVersion(book.NewVersion("Falla"));}catch(IOException){versionFailed=true;}
   // Four versions stay: first, second, season and the overlapping one.
   Assert(versionFailed&&store.GetFloorVersions().Count==4,"fallo SQL guardado conjunto revierte versión entera",checks);
   using(var raw=new NativeDatabase(path,false))raw.Exec("DROP TRIGGER fail_version");
   // Deactivating twice must keep the first cancellation time, and the season date then falls back
   // to the current default.
   store.DeactivateFloorActivation(activation.Id);string cancelledAt=store.GetFloorActivations().Single(x=>x.Id==activation.Id).CancelledAt;store.DeactivateFloorActivation(activation.Id);
   Assert(cancelledAt==store.GetFloorActivations().Single(x=>x.Id==activation.Id).CancelledAt&&store.GetEffectiveFloorVersion(new DateTime(2026,12,25)).Id==second.Id,"desactivar conserva historial e idempotencia",checks);
   var reactivated=store.ActivateFloorVersion(seasonSaved.Id,false);Assert(reactivated.Id>activation.Id,"reactivar añade historial",checks);
   // A bad amount in the fourth market alone rejects the whole save, and the count stays at four.
   var bad=FloorBook.Clone(initial);bad.Markets[3].Bases[0].Daily=-1m;Reject(()=>store.SaveFloorVersion(bad),"cuarto mercado inválido rechaza versión entera",checks);Assert(store.GetFloorVersions().Count==4,"sin guardado parcial mercados",checks);
   // The snapshot holds the reactivated season and the replacement default; deactivating both
   // leaves no active activation.
   store.Backup(Path.Combine(outputDir,"snapshot.sqlite"));store.DeactivateFloorActivation(reactivated.Id);store.DeactivateFloorActivation(replacement.Id);
   Assert(store.GetEffectiveFloorVersion(new DateTime(2026,12,25))==null,"sin activaciones devuelve null",checks);
   // Restoring the snapshot brings back both activations, so the season is effective again.
   store.Restore(Path.Combine(outputDir,"snapshot.sqlite"));Assert(store.GetEffectiveFloorVersion(new DateTime(2026,12,25)).Id==seasonSaved.Id&&store.GetFloorVersions().Count==4,"backup restore versiones y activaciones",checks);}
  // A fresh Store after disposal must see the same effective version and stored currency.
  using(var store=new Store(path))Assert(store.GetEffectiveFloorVersion(new DateTime(2026,12,25)).Id==seasonId&&store.GetFloorVersions().Single(x=>x.Id==firstId).Markets[1].Currency=="PYG","reopen conjunto activo",checks);
  // activaciones solapadas concurrentes
  string concurrent=Path.Combine(outputDir,"concurrent.sqlite");
  // Defined as a lambda and called immediately below. Expects concurrent.sqlite to be absent,
  // since the count check assumes an empty file.
  Action writers=()=>{
   // Two Store instances on one file act as independent writers.
   using(var a=new Store(concurrent))using(var b=new Store(concurrent)){
    var v1=book.NewVersion("A");v1.ValidFrom="2026-11-01";v1.ValidTo="2026-11-30";
    var v2=book.NewVersion("B");v2.ValidFrom="2026-11-15";v2.ValidTo="2026-12-15";
    // The two windows overlap in the second half of the first one, so at most one season
    // activation can succeed.
    long aId=a.SaveFloorVersion(v1).Id,bId=b.SaveFloorVersion(v2).Id;
    // Only InvalidOperationException counts as losing the race; any other exception escapes
    // through WaitAll and fails the run.
    Func<Store,long,bool> activate=(s,id)=>{try{s.ActivateFloorVersion(id,false);return true;}catch(InvalidOperationException){return false;}};
    // Exactly one activation must succeed, and the store must show exactly one activation row.
    var t1=Task.Factory.StartNew(()=>activate(a,aId));var t2=Task.Factory.StartNew(()=>activate(b,bId));Task.WaitAll(t1,t2);Assert(t1.Result!=t2.Result&&a.GetFloorActivations().Count==1,"activaciones solapadas concurrentes un ganador",checks);
    // escrituras concurrentes de versiones
    Action wa=()=>{for(int i=0;i<4;i++)a.SaveFloorVersion(book.NewVersion("V-A-"+i));};Action wb=()=>{for(int i=0;i<4;i++)b.SaveFloorVersion(book.NewVersion("V-B-"+i));};
    // The two seed versions plus 4 + 4 parallel saves give 10 versions, and all 10 ids must be
    // distinct.
    Task.WaitAll(Task.Factory.StartNew(wa),Task.Factory.StartNew(wb));Assert(a.GetFloorVersions().Count==10&&a.GetFloorVersions().Select(x=>x.Id).Distinct().Count()==10,"append versiones concurrentes sin pérdidas",checks);}
  };writers();
  // Each step backs up the good database, corrupts the copy, and requires Restore to refuse it.
  // The live store is checked at the end.
  using(var store=new Store(path)){
   // restores corruptos
   string corrupt=Path.Combine(outputDir,"corrupt.sqlite");store.Backup(corrupt);using(var raw=new NativeDatabase(corrupt,false))raw.Exec("UPDATE floor_versions SET payload='{}',fingerprint=? WHERE id=?",CoreCodec.Hash("{}"),firstId);
   // Foreign keys are switched off on this connection so the dangling version_id can be written.
   Reject(()=>store.Restore(corrupt),"payload versión corrupta rechazado",checks);store.Backup(corrupt);using(var raw=new NativeDatabase(corrupt,false)){raw.Exec("PRAGMA foreign_keys=OFF");raw.Exec("UPDATE floor_activations SET version_id=999999 WHERE id=?",newDefaultId);}
   // Clearing the old default's cancellation leaves two enabled defaults.
   Reject(()=>store.Restore(corrupt),"FK activación inválida rechazada",checks);store.Backup(corrupt);using(var raw=new NativeDatabase(corrupt,false))raw.Exec("UPDATE floor_activations SET cancelled_at='' WHERE id=?",oldDefaultId);
   // The enabled season activation gets a different start date, so it no longer agrees with its
   // version.
   Reject(()=>store.Restore(corrupt),"dos defaults habilitados rechazados",checks);store.Backup(corrupt);using(var raw=new NativeDatabase(corrupt,false))raw.Exec("UPDATE floor_activations SET valid_from='2026-01-01' WHERE is_default=0 AND cancelled_at=''");
   // Copies every enabled season activation under ids shifted by 1000, so two enabled seasons
   // cover the same dates.
   Reject(()=>store.Restore(corrupt),"vigencia activación incoherente rechazada",checks);store.Backup(corrupt);using(var raw=new NativeDatabase(corrupt,false))raw.Exec("INSERT INTO floor_activations(id,version_id,is_default,valid_from,valid_to,created_at,cancelled_at) SELECT id+1000,version_id,is_default,valid_from,valid_to,created_at,cancelled_at FROM floor_activations WHERE is_default=0 AND cancelled_at=''");
   Reject(()=>store.Restore(corrupt),"respaldo con temporadas habilitadas superpuestas rechazado",checks);
   // After all refused restores, the live store still resolves the season.
   Assert(store.GetEffectiveFloorVersion(new DateTime(2026,12,25)).Id==seasonId,"restore corrupto preserva versión efectiva",checks);}
  // Each sub-suite uses its own directory and SQLite file, apart from the main versions file.
  DependencyPersistence(book,Path.Combine(outputDir,"dependency-projections"),checks);
  CodecPropertyOrder(book,Path.Combine(outputDir,"codec-property-order"),checks);
  // passed is always true here, because any failed check has already thrown.
  return new Dictionary<string,object>{{"passed",true},{"count",checks.Count},{"checks",checks.ToArray()}};}
}}
