/*
 * Loads per-market floor tariff tables from a Catalog, checks that they are complete, and
 * recomputes floor amounts from editable drafts and dependency deltas. For each of the four
 * markets the constructor parses twenty vehicle classes: four base classes whose amounts are
 * entered directly, and sixteen dependent classes priced as a base class's amount plus a delta,
 * each over daily, weekly and monthly periods. The parsed rows are stored once, and GetRows hands
 * out copies, recalculated from a draft when one is given. NewDraft, NewVersion and
 * InitializeDependencies seed editable values from the stored source rows, and the Validate and
 * Clone methods check and deep-copy drafts and versions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace ReservasLocal {
 public sealed class FloorBook {
  /// <summary>
  /// Period index p runs 0 to 2 in this order, matching the Daily, Weekly, Monthly order of the
  /// arrays built by Values.
  /// </summary>
  public static readonly string[]Markets=new[]{"US","LAC","EMEA","NA"},Periods=new[]{"Diario","Semanal","Mensual"};
  internal static readonly string[]BaseClasses=new[]{"ECAR","ICAR","CFAR","PFAR"};
  /// <summary>
  /// Each market lists 16 distinct classes, none of them a base class, so together with BaseClasses
  /// they make up exactly the 20 classes the constructor requires; four markets times 16 gives the
  /// 64 entries ValidateDependencies expects.
  /// </summary>
  internal static readonly Dictionary<string,string[]> DependencyClasses=new Dictionary<string,string[]>(StringComparer.Ordinal){{"US",new[]{"ECMR","CCMR","CCAR","ICMR","SCMR","SCAR","XXMR","XXAR","IFAR","SFAR","FQBD","FPMI","FQMI","FFAR","SVMI","FVMI"}},{"NA",new[]{"ECMR","CCMR","CCAR","ICMR","SCMR","SCAR","XXMR","XXAR","IFAR","SFAR","FPBD","FPMR","FQMR","FFAR","SVMR","FVMR"}},{"LAC",new[]{"ECM","CCM","CCAI","ICMI","SCM","SCAI","XXM","XXA","IFAR","SFAR","FQBI","FPM","FQM","FFAI","SVM","FVM"}},{"EMEA",new[]{"ECM","CCM","CCAI","ICMI","SCM","SCAI","XXM","XXA","IFAR","SFAR","FQBI","FPM","FQM","FFAI","SVM","FVM"}}};
  /// <summary>
  /// Accepts plain digits or dot-grouped thousands with an optional comma and one or two decimals:
  /// "1234,56" and "1.234,5" match, "12.34" does not; es-ES parsing then reads "1.234,5" as 1234.5.
  /// </summary>
  const string SourceNumber=@"([0-9]+|[0-9]{1,3}(\.[0-9]{3})+)(,[0-9]{1,2})?";
  readonly Dictionary<string,List<FloorRow>> rows=new Dictionary<string,List<FloorRow>>(StringComparer.Ordinal);
  static decimal[] Values(FloorBaseValue b){return new[]{b.Daily,b.Weekly,b.Monthly};}
  static decimal[] Values(FloorDependencyValue d){return new[]{d.Daily,d.Weekly,d.Monthly};}
  /// <summary>
  /// Null means no overrides and passes. Otherwise there must be 64 distinct market/class pairs,
  /// each drawn from its market's list, so every pair is present exactly once; GetRows relies on
  /// this when it indexes the overrides by class.
  /// </summary>
  internal static void ValidateDependencies(List<FloorDependencyValue> dependencies){
   if(dependencies==null)return; if(dependencies.Count!=64||dependencies.Any(x=>x==null||!Markets.Contains(x.Market)||!DependencyClasses[x.Market].Contains(x.Class))||dependencies.Select(x=>x.Market+"/"+x.Class).Distinct(StringComparer.Ordinal).Count()!=64) throw new ArgumentException("Las dependencias requieren exactamente las 64 clases originales, una por mercado y clase.");
   // The rounding comparison rejects more than two decimals, e.g. 1.005 differs from its rounded
   // 1.00 and throws.
   foreach(decimal v in dependencies.SelectMany(Values)) if(v<-1000000000m||v>1000000000m||v!=Decimal.Round(v,2)) throw new ArgumentException("Dependencias de -1.000.000.000 a 1.000.000.000 con máximo dos decimales.");
  }
  /// <summary>
  /// Base rows must carry an empty delta, which yields 0. A "-" also means 0. Otherwise the text
  /// must be a source-format number, optionally in parentheses to mark it negative.
  /// </summary>
  internal static decimal ParseDependency(string text,bool isBase,string context){
   if(isBase){if(text=="")return 0;throw new InvalidDataException("La fila base debe tener dependencia vacía en "+context+".");}
   if(text=="-")return 0;
   // For example "(1.500,25)" gives raw "1.500,25", which parses to 1500.25 and is returned as
   // -1500.25. Null text leaves raw null, and the next line throws.
   bool neg=text!=null&&text.StartsWith("(",StringComparison.Ordinal)&&text.EndsWith(")",StringComparison.Ordinal); string raw=neg?text.Substring(1,text.Length-2):text;
   decimal v;if(raw==null||!Regex.IsMatch(raw,"\\A" + SourceNumber + "\\z")||!Decimal.TryParse(raw,NumberStyles.AllowDecimalPoint|NumberStyles.AllowThousands,CultureInfo.GetCultureInfo("es-ES"),out v))throw new InvalidDataException("Dependencia fuente inválida o ausente en "+context+".");return neg?-v:v;
  }
  public FloorBook(Catalog catalog){
   if(catalog==null)throw new ArgumentNullException("catalog");
   foreach(string market in Markets){
    var tariffs=catalog.Tariffs.Where(x=>Catalog.Text(x,"market")==market).ToList();
    var classes=tariffs.Where(x=>Catalog.Text(x,"kind")=="floor").Select(x=>Catalog.Text(x,"vehicleClass")).Distinct().ToList();
    // Requiring exactly 20 distinct floor classes that include all 4 base and 16 dependent classes
    // rules out extra or missing classes.
    if(classes.Count!=20||!BaseClasses.All(classes.Contains)||!DependencyClasses[market].All(classes.Contains))throw new InvalidDataException("Tabla fuente incompleta o con clases incompatibles para "+market+".");
    var output=new List<FloorRow>();rows.Add(market,output);
    foreach(string vehicle in classes){
     var vrows=tariffs.Where(x=>Catalog.Text(x,"vehicleClass")==vehicle).ToList();
     // Blank reference classes are dropped before counting, so base rows, whose delta rows have an
     // empty reference, give zero references.
     var referencesFound=vrows.Where(x=>Catalog.Text(x,"kind")=="dependencia").Select(x=>Catalog.Text(x,"referenceClass")).Distinct().Where(x=>x.Length>0).ToList();
     bool isBase=BaseClasses.Contains(vehicle);if((isBase&&referencesFound.Count!=0)||(!isBase&&(referencesFound.Count!=1||!BaseClasses.Contains(referencesFound[0]))))throw new InvalidDataException("Referencia de dependencia no resuelta en "+market+" "+vehicle+".");
     // A base row references itself, so GetRows can look up its amount among the base values like
     // any dependent row; the base delta of 0 then leaves the draft amount unchanged.
     var row=new FloorRow{Class=vehicle,ReferenceClass=isBase?vehicle:referencesFound[0],IsBase=isBase,SourceAmounts=new decimal[3],Amounts=new decimal[3],SourceTexts=new string[3],Deltas=new string[3],SourceDeltaAmounts=new decimal[3],DeltaAmounts=new decimal[3],ChangedPeriods=new bool[3],CalculatedPeriods=new bool[3],PendingPeriods=new bool[3]};
     for(int p=0;p<3;p++){
      var floor=vrows.Where(x=>Catalog.Text(x,"kind")=="floor"&&Catalog.Text(x,"period")==Periods[p]).ToList();
      var delta=vrows.Where(x=>Catalog.Text(x,"kind")=="dependencia"&&Catalog.Text(x,"period")==Periods[p]).ToList();
      string context=market+" "+vehicle+" "+Periods[p];
      if(floor.Count!=1||delta.Count!=1)throw new InvalidDataException("Período fuente ausente o duplicado en "+context+".");
      // Every period's delta row must name the same reference class found above, or an empty one
      // for a base class.
      if(Catalog.Text(delta[0],"referenceClass")!=(isBase?"":row.ReferenceClass))throw new InvalidDataException("Referencia de dependencia inválida o ausente en "+context+".");
      row.SourceTexts[p]=Catalog.Text(floor[0],"amount");decimal amount;if(!Regex.IsMatch(row.SourceTexts[p],"\\A" + SourceNumber + "\\z")||!Decimal.TryParse(row.SourceTexts[p],NumberStyles.AllowDecimalPoint|NumberStyles.AllowThousands,CultureInfo.GetCultureInfo("es-ES"),out amount))throw new InvalidDataException("Importe fuente ambiguo en "+context+".");
      // Amounts start equal to the parsed source, and DeltaAmounts start equal to the parsed
      // source delta on the next line.
      row.SourceAmounts[p]=row.Amounts[p]=amount;
      row.Deltas[p]=Catalog.Text(delta[0],"amount");row.SourceDeltaAmounts[p]=row.DeltaAmounts[p]=ParseDependency(row.Deltas[p],isBase,context);
     }
     // Distinct non-empty source labels from all of the class's rows are merged into one ";
     // "-separated string; Warning does the same with validity texts and warning items, separated
     // by spaces.
     row.Source=string.Join("; ",vrows.Select(x=>Catalog.Text(x,"source")).Where(x=>x.Length>0).Distinct().ToArray());
     row.Warning=string.Join(" ",vrows.Select(x=>Catalog.Text(x,"validityText")).Concat(vrows.SelectMany(x=>Catalog.Items(x,"warnings")).Select(x=>Convert.ToString(x))).Where(x=>!string.IsNullOrEmpty(x)).Distinct().ToArray());output.Add(row);
    }
   }
  }
  public List<FloorRow> GetRows(string market,FloorDraft draft) { return GetRows(market,draft,null); }
  public List<FloorRow> GetRows(string market,FloorDraft draft,List<FloorDependencyValue> dependencies){
   // The null-coalescing keeps a null market from throwing inside ContainsKey, so it reports the
   // same invalid-market error.
   if(!rows.ContainsKey(market??""))throw new ArgumentException("Mercado inválido.");
   if(draft!=null){Validate(draft);if(draft.Market!=market)throw new ArgumentException("El borrador pertenece a otro mercado.");}
   if(draft!=null)ValidateDependencies(dependencies);
   // Dependency overrides apply only together with a draft. Without a draft, or with null
   // dependencies, the stored source deltas are used.
   var overrides=draft==null||dependencies==null?null:dependencies.Where(x=>x.Market==market).ToDictionary(x=>x.Class,Values,StringComparer.Ordinal);
   var bases=new Dictionary<string,decimal[]>(StringComparer.Ordinal);
   // Single cannot fail here, because Validate has already ensured that the draft holds each base
   // class exactly once.
   foreach(var source in rows[market].Where(x=>x.IsBase))bases.Add(source.Class,draft==null?source.SourceAmounts:Values(draft.Bases.Single(x=>x.Class==source.Class)));
   // Every array is cloned so that callers editing the returned rows cannot change the stored
   // source rows.
   return rows[market].Select(source=>{var row=new FloorRow{Class=source.Class,ReferenceClass=source.ReferenceClass,Source=source.Source,Warning=source.Warning,IsBase=source.IsBase,SourceAmounts=(decimal[])source.SourceAmounts.Clone(),Amounts=(decimal[])source.SourceAmounts.Clone(),SourceTexts=(string[])source.SourceTexts.Clone(),Deltas=(string[])source.Deltas.Clone(),SourceDeltaAmounts=(decimal[])source.SourceDeltaAmounts.Clone(),DeltaAmounts=(decimal[])source.DeltaAmounts.Clone(),ChangedPeriods=new bool[3],CalculatedPeriods=new bool[3],PendingPeriods=new bool[3]};
    if(!row.IsBase&&overrides!=null)row.DeltaAmounts=(decimal[])overrides[row.Class].Clone();
    // Example: draft ECAR daily 40 and ECMR delta -5 give ECMR daily 35, marked calculated, and
    // marked changed unless the source daily was 35. Decimal overflow in the sum is rethrown with
    // market, class and period.
    if(draft!=null)for(int p=0;p<3;p++){try{row.Amounts[p]=bases[row.ReferenceClass][p]+row.DeltaAmounts[p];}catch(OverflowException e){throw new InvalidDataException("Resultado de dependencia fuera de rango en "+market+" "+row.Class+" "+Periods[p]+".",e);}row.CalculatedPeriods[p]=!row.IsBase;row.ChangedPeriods[p]=row.Amounts[p]!=row.SourceAmounts[p];}
    return row;}).ToList();
  }
  /// <summary>
  /// Base values are copied from the unchanged source amounts, and the empty currency and dates
  /// pass Validate as "not set"; Id is left at its default.
  /// </summary>
  public FloorDraft NewDraft(string market){return new FloorDraft{Market=market,Name="Borrador "+market,Currency="",ValidFrom="",ValidTo="",Notes="",SavedAt="",Bases=GetRows(market,null).Where(x=>x.IsBase).Select(x=>new FloorBaseValue{Class=x.Class,Daily=x.Amounts[0],Weekly=x.Amounts[1],Monthly=x.Amounts[2]}).ToList()};}
  /// <summary>
  /// The copy has its own Bases list and base value objects, so edits to it do not reach the
  /// original; null entries stay null.
  /// </summary>
  public static FloorDraft Clone(FloorDraft draft){if(draft==null)return null;return new FloorDraft{Id=draft.Id,Market=draft.Market,Name=draft.Name,Currency=draft.Currency,ValidFrom=draft.ValidFrom,ValidTo=draft.ValidTo,Notes=draft.Notes,SavedAt=draft.SavedAt,Bases=draft.Bases==null?null:draft.Bases.Select(x=>x==null?null:new FloorBaseValue{Class=x.Class,Daily=x.Daily,Weekly=x.Weekly,Monthly=x.Monthly}).ToList()};}
  public static void Validate(FloorDraft draft){
   if(draft==null||!Markets.Contains(draft.Market))throw new ArgumentException("Mercado inválido.");
   if(String.IsNullOrWhiteSpace(draft.Name)||draft.Name.Length>100)throw new ArgumentException("El nombre es obligatorio y admite hasta 100 caracteres.");
   if(draft.Notes!=null&&draft.Notes.Length>1000)throw new ArgumentException("La nota admite hasta 1000 caracteres.");
   if(!String.IsNullOrEmpty(draft.Currency)&&!Regex.IsMatch(draft.Currency,"\\A[A-Z]{3}\\z"))throw new ArgumentException("Moneda opcional: tres letras mayúsculas.");
   bool hasFrom=!String.IsNullOrEmpty(draft.ValidFrom),hasTo=!String.IsNullOrEmpty(draft.ValidTo);DateTime from,to;
   // Both dates or neither; when given, both must be exact yyyy-MM-dd, and from may equal to.
   if(hasFrom!=hasTo||(hasFrom&&(!DateTime.TryParseExact(draft.ValidFrom,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out from)||!DateTime.TryParseExact(draft.ValidTo,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out to)||from>to)))throw new ArgumentException("La vigencia requiere ambas fechas ISO válidas, desde anterior o igual a hasta.");
   // Comparing the sorted class lists rejects duplicates, missing classes and unknown classes in a
   // single check.
   if(draft.Bases==null||draft.Bases.Count!=4||draft.Bases.Any(x=>x==null)||!draft.Bases.Select(x=>x.Class).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(BaseClasses.OrderBy(x=>x,StringComparer.Ordinal)))throw new ArgumentException("Se requieren exactamente ECAR, ICAR, CFAR y PFAR.");
   foreach(decimal v in draft.Bases.SelectMany(Values)) if(v<0m||v>1000000000m||v!=Decimal.Round(v,2))throw new ArgumentException("Importes de 0 a 1.000.000.000 con máximo dos decimales.");
  }
  /// <summary>
  /// Each market draft starts from the source base amounts, and the dependencies start from the
  /// source deltas.
  /// </summary>
  public FloorVersion NewVersion(string name){var version=new FloorVersion{Name=name,ValidFrom="",ValidTo="",Notes="",SavedAt="",Markets=Markets.Select(m=>NewDraft(m)).ToList()};InitializeDependencies(version);return version;}
  public void InitializeDependencies(FloorVersion version){
   if(version==null)throw new ArgumentException("No hay versión de tarifario.");
   // Existing dependencies are kept, so calling this again does not reset values that have been
   // edited.
   if(version.Dependencies!=null)return;
   // Each market yields its 16 non-base rows, 64 entries in all, which is exactly the set
   // ValidateDependencies accepts.
   version.Dependencies=Markets.SelectMany(m=>rows[m].Where(x=>!x.IsBase).Select(x=>new FloorDependencyValue{Market=m,Class=x.Class,Daily=x.SourceDeltaAmounts[0],Weekly=x.SourceDeltaAmounts[1],Monthly=x.SourceDeltaAmounts[2]})).ToList();
  }
  public static FloorVersion Clone(FloorVersion version){if(version==null)return null;return new FloorVersion{Id=version.Id,Name=version.Name,ValidFrom=version.ValidFrom,ValidTo=version.ValidTo,Notes=version.Notes,SavedAt=version.SavedAt,Markets=version.Markets==null?null:version.Markets.Select(x=>Clone(x)).ToList(),Dependencies=version.Dependencies==null?null:version.Dependencies.Select(x=>x==null?null:new FloorDependencyValue{Market=x.Market,Class=x.Class,Daily=x.Daily,Weekly=x.Weekly,Monthly=x.Monthly}).ToList()};}
  public static void Validate(FloorVersion version){
   if(version==null)throw new ArgumentException("No hay versión de tarifario.");
   if(String.IsNullOrWhiteSpace(version.Name)||version.Name.Length>100)throw new ArgumentException("El nombre de versión es obligatorio y admite hasta 100 caracteres.");
   if(version.Notes!=null&&version.Notes.Length>1000)throw new ArgumentException("La nota admite hasta 1000 caracteres.");
   bool hasFrom=!String.IsNullOrEmpty(version.ValidFrom),hasTo=!String.IsNullOrEmpty(version.ValidTo);DateTime from,to;
   if(hasFrom!=hasTo||(hasFrom&&(!DateTime.TryParseExact(version.ValidFrom,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out from)||!DateTime.TryParseExact(version.ValidTo,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out to)||from>to)))throw new ArgumentException("La vigencia requiere ambas fechas ISO válidas y ordenadas.");
   if(version.Markets==null||version.Markets.Count!=4||version.Markets.Any(x=>x==null)||!version.Markets.Select(x=>x.Market).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(Markets.OrderBy(x=>x,StringComparer.Ordinal)))throw new ArgumentException("La versión requiere exactamente US, LAC, EMEA y NA.");
   // Each market draft is checked on a copy that carries the version's name with blank notes and
   // dates, so only its market, currency and base amounts are really tested, and the version
   // itself is left unchanged.
   foreach(FloorDraft item in version.Markets){var copy=Clone(item);copy.Name=version.Name;copy.Notes="";copy.ValidFrom="";copy.ValidTo="";Validate(copy);}
   ValidateDependencies(version.Dependencies);
  }
 }
}
