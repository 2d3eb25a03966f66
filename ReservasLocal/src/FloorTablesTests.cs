/*
 * Runs a self-checking test suite for the floor-rate tables ("Pisos"). It builds a FloorBook from
 * a catalog file and projects each market's rows from drafts. It asserts that every amount equals
 * its reference base plus a signed per-period delta, exact and isolated by period, class and
 * market. It then exercises catalog source rejection, per-version dependency overrides, validation
 * of drafts, and persistence through Store: append, backup, restore, reopen, concurrent writers,
 * upgrade of a v1 database and rejection of corrupt restores. Every passing check appends its text
 * to one static list; the first failure throws, so Run returns only after all checks pass, merging
 * in FloorVersionsTests at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ReservasLocal {
    public static class FloorTablesTests {
        /// <summary>
        /// Shared by every helper below and cleared at the start of Run, so the returned list holds
        /// only this run's passes, in the order they passed.
        /// </summary>
        private static readonly List<string> checks = new List<string>();
        /// <summary>
        /// A failing check throws at once with the "Pisos: " prefix, which stops the rest of the
        /// suite; only passing texts are recorded.
        /// </summary>
        private static void Check(bool value, string text) {
            if (!value) throw new InvalidOperationException("Pisos: " + text);
            checks.Add(text);
        }
        /// <summary>
        /// Counts as rejected only for ArgumentException (and its subclasses) or
        /// InvalidDataException; any other exception escapes and aborts the suite, and no exception
        /// at all fails the check.
        /// </summary>
        private static void Reject(Action action, string text) {
            bool rejected = false;
            try { action(); } catch (ArgumentException) { rejected = true; } catch (InvalidDataException) { rejected = true; }
            Check(rejected, text);
        }
        /// <summary>
        /// Starts from a fresh US draft each time so every mutation is tested alone against the
        /// static validator.
        /// </summary>
        private static void Invalid(FloorBook book, Action<FloorDraft> mutate, string text) {
            FloorDraft d = book.NewDraft("US");
            mutate(d);
            Reject(delegate { FloorBook.Validate(d); }, text);
        }
        /// <summary>
        /// SHA-256 of the file bytes as hex, compared before and after steps that must leave a file
        /// on disk untouched.
        /// </summary>
        private static string HashFile(string path) {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return CoreCodec.Hex(sha.ComputeHash(stream));
        }
        /// <summary>
        /// Expected signed deltas for daily, weekly and monthly, listed literally rather than
        /// derived from the daily value; only SFAR differs by market (US weekly 49.5, others 54). A
        /// class missing here throws, so a new catalog class fails the suite instead of being
        /// skipped.
        /// </summary>
        private static decimal[] ExpectedDelta(string market, string vehicle) {
            switch (vehicle) {
                case "IFAR": return new[] { 2m, 12m, 48m };
                case "SFAR": return market == "US" ? new[] { 9m, 49.5m, 198m } : new[] { 9m, 54m, 216m };
                case "XXAR": case "XXMR": case "XXA": case "XXM": return new[] { -2m, -12m, -48m };
                case "FPMI": case "FQMI": case "FPMR": case "FQMR": case "FPM": case "FQM": return new[] { -5m, -30m, -120m };
                case "FVMI": case "SVMI": case "FVMR": case "SVMR": case "FVM": case "SVM": return new[] { 12m, 72m, 288m };
                case "ECAR": case "ICAR": case "CFAR": case "PFAR": return new[] { 0m, 0m, 0m };
                case "ECMR": case "ECM": case "SCAR": case "SCAI": case "FFAR": case "FFAI": return new[] { 0m, 0m, 0m };
                case "CCAR": case "CCMR": case "CCAI": case "CCM": return new[] { 1m, 6m, 24m };
                case "ICMR": case "ICMI": case "SCMR": case "SCM": case "FQBD": case "FPBD": case "FQBI": return new[] { -1m, -6m, -24m };
                default: throw new InvalidOperationException("Clase no prevista en expectativa: " + vehicle);
            }
        }
        /// <summary>
        /// Index 0 is daily, 1 weekly, 2 monthly, the same period index used with FloorBook.Periods
        /// and the row arrays.
        /// </summary>
        private static decimal[] BaseAmounts(FloorBaseValue b) { return new[] { b.Daily, b.Weekly, b.Monthly }; }
        /// <summary>
        /// Any period other than 0 or 1 writes Monthly.
        /// </summary>
        private static void SetAmount(FloorBaseValue b,int period,decimal value) { if (period == 0) b.Daily = value; else if (period == 1) b.Weekly = value; else b.Monthly = value; }
        /// <summary>
        /// For each projected row, the amount must equal the reference base value plus the expected
        /// delta with no rounding, e.g. US SFAR weekly with its base at 270.01 gives 270.01 + 49.50
        /// = 319.51. Changed must be true exactly when the amount differs from the printed source,
        /// nothing may be pending, and only non-base rows count as calculated.
        /// </summary>
        private static void Projection(FloorBook book,FloorDraft draft,string context) {
            foreach (FloorRow row in book.GetRows(draft.Market, draft)) {
                // Single throws unless the row's reference class matches exactly one base in the
                // draft; base rows reference themselves and get a zero delta.
                decimal[] baseValue = BaseAmounts(draft.Bases.Single(x => x.Class == row.ReferenceClass));
                decimal[] expected = ExpectedDelta(draft.Market, row.Class);
                for (int i = 0; i < 3; i++) {
                    Check(row.Amounts[i] == baseValue[i] + expected[i], context + " " + row.Class + " " + i + " base y diferencia exactas");
                    Check(row.ChangedPeriods[i] == (row.Amounts[i] != row.SourceAmounts[i]), context + " " + row.Class + " " + i + " cambio contra fuente");
                    Check(!row.PendingPeriods[i], context + " " + row.Class + " " + i + " sin pendiente");
                    Check(row.DeltaAmounts[i] == expected[i], context + " " + row.Class + " " + i + " ajuste con signo");
                    Check(row.CalculatedPeriods[i] == !row.IsBase, context + " " + row.Class + " " + i + " estado calculado");
                }
            }
        }
        /// <summary>
        /// Finds the one "dependencia" record for market, class and period name; Single throws on
        /// zero or several, so later mutations hit exactly one record.
        /// </summary>
        private static Dictionary<string, object> Dependency(Catalog catalog,string market,string vehicle,int period) {
            return catalog.Tariffs.Single(x => Catalog.Text(x, "kind") == "dependencia" && Catalog.Text(x, "market") == market && Catalog.Text(x, "vehicleClass") == vehicle && Catalog.Text(x, "period") == FloorBook.Periods[period]);
        }
        /// <summary>
        /// Loads a fresh catalog from disk, mutates it only in memory and expects the FloorBook
        /// constructor to throw InvalidDataException whose message contains the context (such as
        /// "US XXAR Diario"), so the error names the offending source record.
        /// </summary>
        private static void SourceRejected(string catalogPath,Action<Catalog> mutate,string context,string text) {
            Catalog c = new Catalog(catalogPath); mutate(c);
            bool rejected = false;
            try { new FloorBook(c); }
            catch (InvalidDataException ex) { rejected = true; Check(ex.Message.Contains(context), text + " identifica la fuente"); }
            Check(rejected, text);
        }
        /// <summary>
        /// Checks, for every market and base class, that a one-cent edit to one period moves only
        /// the rows referencing that base in that period, that signed literal dependencies are
        /// applied additively, and that malformed dependency sources are rejected on load.
        /// </summary>
        private static void ArithmeticMatrix(string catalogPath,FloorBook book) {
            // Hashed first so the final check can prove that none of the in-memory catalog
            // mutations below reach the file.
            string before = HashFile(catalogPath);
            // Flattened neutral amounts per market, used to prove an edit in one market never
            // changes another.
            Dictionary<string,decimal[]> editedMarket = FloorBook.Markets.ToDictionary(m => m, m => book.GetRows(m, book.NewDraft(m)).SelectMany(x => x.Amounts).ToArray());
            foreach (string market in FloorBook.Markets) {
                foreach (string baseClass in FloorBook.BaseClasses) {
                    FloorDraft neutral = book.NewDraft(market); List<FloorRow> baseline = book.GetRows(market, neutral);
                    for (int period = 0; period < 3; period++) {
                        // Cloned so the edit leaves the neutral draft and its baseline rows as a
                        // fixed comparison point.
                        FloorDraft edited = FloorBook.Clone(neutral);
                        FloorBaseValue editedBase = edited.Bases.Single(x => x.Class == baseClass);
                        SetAmount(editedBase, period, BaseAmounts(editedBase)[period] + 0.01m);
                        List<FloorRow> rows = book.GetRows(market, edited);
                        foreach (FloorRow row in rows) for (int p=0;p<3;p++) {
                            // Only rows whose reference is the edited base, in the edited period,
                            // may move by 0.01; e.g. raising ICAR daily by a cent raises XXAR
                            // daily by a cent and leaves its weekly and monthly unchanged.
                            FloorRow old = baseline.Single(x=>x.Class==row.Class); decimal expectedChange = row.ReferenceClass == baseClass && p == period ? 0.01m : 0m;
                            Check(row.Amounts[p] == old.Amounts[p] + expectedChange, market+" "+baseClass+" período "+period+" aislamiento "+row.Class+" "+p);
                            // Source amounts, printed texts and literal deltas must be identical
                            // to the baseline, so base edits never rewrite source data.
                            Check(row.SourceAmounts[p] == old.SourceAmounts[p] && row.SourceTexts[p] == old.SourceTexts[p] && row.Deltas[p] == old.Deltas[p], market+" "+baseClass+" período "+period+" fuente conservada "+row.Class+" "+p);
                        }
                        foreach (string other in FloorBook.Markets.Where(x=>x!=market)) {
                            Check(book.GetRows(other, book.NewDraft(other)).SelectMany(x=>x.Amounts).SequenceEqual(editedMarket[other]), market+" edición no afecta mercado "+other);
                            // A draft belonging to one market must be refused when projected as
                            // another market.
                            Reject(delegate{book.GetRows(other, edited);}, market+" borrador no se proyecta en "+other);
                        }
                    }
                    // Four spellings of the dependency amount, with comma decimals: plain
                    // positive, parenthesised negative, a dash meaning zero, and three forms of
                    // zero.
                    for (int sign = 0; sign < 4; sign++) {
                        Catalog changed = new Catalog(catalogPath);
                        string[] signedTexts = sign == 0 ? new[]{"1,23","7,89","23,45"} : sign == 1 ? new[]{"(1,23)","(7,89)","(23,45)"} : sign == 2 ? new[]{"-","-","-"} : new[]{"0","0,00","0,0"};
                        // new decimal[3] is all zeros, covering both the dash case and the zero
                        // spellings.
                        decimal[] expectedDeltas = sign == 0 ? new[]{1.23m,7.89m,23.45m} : sign == 1 ? new[]{-1.23m,-7.89m,-23.45m} : new decimal[3];
                        // Rewrites every dependency of this market that references the current
                        // base, mapping the record's period name back to its index.
                        foreach (Dictionary<string,object> t in changed.Tariffs.Where(x=>Catalog.Text(x,"kind")=="dependencia" && Catalog.Text(x,"market")==market && Catalog.Text(x,"referenceClass")==baseClass)) t["amount"] = signedTexts[Array.IndexOf(FloorBook.Periods, Catalog.Text(t,"period"))];
                        FloorBook custom = new FloorBook(changed); FloorDraft cd = custom.NewDraft(market);
                        // Gives each base distinct, non-round values so a row reading the wrong
                        // base shows a wrong amount, e.g. the third base gets daily 73.11.
                        for(int i=0;i<cd.Bases.Count;i++){cd.Bases[i].Daily=71.11m+i; cd.Bases[i].Weekly=303.22m+i; cd.Bases[i].Monthly=1207.33m+i;}
                        foreach(FloorRow row in custom.GetRows(market, cd)) for(int i=0;i<3;i++){
                            // Rows tied to the rewritten base take the new literal, e.g. a base
                            // daily of 71.11 with "(1,23)" must give exactly 69.88; every other
                            // row keeps its catalog delta, and base rows keep zero.
                            decimal expected = (!row.IsBase && row.ReferenceClass==baseClass) ? expectedDeltas[i] : ExpectedDelta(market,row.Class)[i];
                            decimal baseValue=BaseAmounts(cd.Bases.Single(x=>x.Class==row.ReferenceClass))[i]; decimal expectedAmount=baseValue+expected;
                            Check(row.Amounts[i]==expectedAmount && row.DeltaAmounts[i]==expected, market+" "+baseClass+" signo "+sign+" "+row.Class+" "+i+" independiente sin factores");
                        }
                    }
                }
            }
            List<FloorRow> eme = book.GetRows("EMEA", book.NewDraft("EMEA"));
            // The computed 37.05 must stand even though the printed source reads 37.1, so
            // projection does not snap to the rounded printed value.
            Check(eme.Single(x=>x.Class=="ECM").Amounts[0]==37.05m && eme.Single(x=>x.Class=="ECM").SourceAmounts[0]==37.1m, "EMEA ECM 37,05 calculado mantiene fuente aproximada 37,1");
            // CCM differs from its printed source even with untouched bases, so it is flagged
            // changed.
            Check(eme.Single(x=>x.Class=="CCM").Amounts[0]==38.05m && eme.Single(x=>x.Class=="CCM").ChangedPeriods[0], "EMEA CCM 38,05 sin redondeo ni edición de base");
            // ICAR daily 1 with XXAR's delta of -2 must yield -1: negative results are neither
            // clamped nor truncated.
            FloorDraft baseOne = book.NewDraft("US"); baseOne.Bases.Single(x=>x.Class=="ICAR").Daily=1; Check(book.GetRows("US", baseOne).Single(x=>x.Class=="XXAR").Amounts[0]==-1m, "resultado base 1 menos 2 es -1 sin truncamiento");
            // Every array of a returned row is overwritten here; the next call must still show the
            // original values, proving GetRows hands out fresh arrays each time.
            List<FloorRow> isolatedRows = book.GetRows("EMEA", book.NewDraft("EMEA")); FloorRow isolated = isolatedRows.Single(x=>x.Class=="ECM"); isolated.Amounts[0]=999;isolated.SourceAmounts[0]=999;isolated.SourceTexts[0]="mutado";isolated.Deltas[0]="mutado";isolated.SourceDeltaAmounts[0]=999;isolated.DeltaAmounts[0]=999;isolated.CalculatedPeriods[0]=false;isolated.ChangedPeriods[0]=false;isolated.PendingPeriods[0]=true;
            FloorRow fresh = book.GetRows("EMEA", book.NewDraft("EMEA")).Single(x=>x.Class=="ECM"); Check(fresh.Amounts[0]==37.05m&&fresh.SourceAmounts[0]==37.1m&&fresh.SourceTexts[0]=="37,1"&&fresh.Deltas[0]=="-"&&fresh.SourceDeltaAmounts[0]==0&&fresh.DeltaAmounts[0]==0&&fresh.CalculatedPeriods[0]&&fresh.ChangedPeriods[0]&&!fresh.PendingPeriods[0],"arrays de filas devueltas aislados profundamente");
            // Each text must be rejected on load: empty or null, currency prefix, dot decimal,
            // three decimals, unbalanced, nested or signed parentheses, leading minus or plus,
            // surrounding whitespace, newline or NUL, exponent, a lone double dash, empty
            // parentheses and an oversized dot-grouped number.
            foreach (string invalid in new[]{"",null,"USD 2,00","NaN","1.23","1,234","(2,00","2,00)","((2,00))","(-2,00)","-2,00","+2,00"," 2,00","2,00 ","2,00\n","2,00\0","1e3","--","()","79.228.162.514.264.337.593.543.950.336"}) {
                SourceRejected(catalogPath,delegate(Catalog c){Dependency(c,"US","XXAR",0)["amount"]=invalid;},"US XXAR Diario","ajuste inválido rechazado: "+(invalid ?? "null"));
            }
            // The amount key missing entirely must fail just like a bad value.
            SourceRejected(catalogPath,delegate(Catalog c){Dependency(c,"US","XXAR",0).Remove("amount");},"US XXAR Diario","ajuste ausente rechazado");
            // Each replacement differs from XXAR's catalog reference, including a lowercase
            // spelling, so references are matched exactly and case-sensitively.
            foreach(string reference in new[]{"","ICMR","CFAR","icar"}) SourceRejected(catalogPath,delegate(Catalog c){Dependency(c,"US","XXAR",0)["referenceClass"]=reference;},"US XXAR","referencia inválida o contradictoria rechazada: "+reference);
            // A base row's dependency must not point at another class.
            SourceRejected(catalogPath,delegate(Catalog c){Dependency(c,"US","ECAR",0)["referenceClass"]="ICAR";},"US ECAR","base no admite otra referencia");
            // A nonzero amount on a base row's dependency is rejected rather than ignored.
            SourceRejected(catalogPath,delegate(Catalog c){Dependency(c,"US","ECAR",0)["amount"]="1,00";},"US ECAR Diario","base no ignora ajuste inesperado");
            // For each period: a removed record, a duplicated record and a blank reference each
            // fail with the market and class in the message.
            foreach (int period in new[]{0,1,2}) {
                SourceRejected(catalogPath,delegate(Catalog c){c.Tariffs.Remove(Dependency(c,"US","XXAR",period));},"US XXAR","dependencia período ausente "+period);
                // The copied dictionary carries the same keys, so the catalog then holds two
                // matching records for one period.
                SourceRejected(catalogPath,delegate(Catalog c){c.Tariffs.Add(new Dictionary<string,object>(Dependency(c,"US","XXAR",period)));},"US XXAR","dependencia período duplicada "+period);
                SourceRejected(catalogPath,delegate(Catalog c){Dependency(c,"US","XXAR",period)["referenceClass"]="";},"US XXAR","referencia período ausente "+period);
            }
            Check(before==HashFile(catalogPath), "matriz y fuentes inválidas no modifican catálogo en disco");
        }
        /// <summary>
        /// Builds a complete override table from the catalog deltas of every non-base row in every
        /// market; each call returns new objects, so a test can alter one copy freely.
        /// </summary>
        private static List<FloorDependencyValue> DependencySnapshot(FloorBook book) {
            return FloorBook.Markets.SelectMany(delegate(string m){
                return book.GetRows(m, null).Where(x=>!x.IsBase).Select(x=>new FloorDependencyValue{Market=m,Class=x.Class,Daily=x.DeltaAmounts[0],Weekly=x.DeltaAmounts[1],Monthly=x.DeltaAmounts[2]});
            }).ToList();
        }
        /// <summary>
        /// Checks per-version dependency overrides: they change computed amounts per period and
        /// class, never touch source data, and must form a complete, unique, exact-case table with
        /// at most two decimals.
        /// </summary>
        private static void Overrides(FloorBook book) {
            List<FloorDependencyValue> values = DependencySnapshot(book);
            FloorDraft draft = book.NewDraft("US");
            draft.Bases.Single(x=>x.Class=="CFAR").Weekly=300m;
            values.Single(x=>x.Market=="US"&&x.Class=="SFAR").Weekly=-7.13m;
            // With SFAR's base weekly at 300, an override of -7.13 gives 300 - 7.13 = 292.87.
            Check(book.GetRows("US", draft, values).Single(x=>x.Class=="SFAR").Amounts[1]==292.87m,"override versión SFAR semanal 300 menos 7,13 = 292,87 inmediato");
            List<FloorRow> built=book.GetRows("US", draft), copy=book.GetRows("US", draft, values);
            decimal[] sourceDeltaCopy=copy.Single(x=>x.Class=="SFAR").SourceDeltaAmounts;
            // Overrides change results only; the source delta numbers and their printed literals
            // stay the catalog's 9 / 49.5 / 198 and "9,00" / "49,50" / "198,00".
            Check(sourceDeltaCopy.SequenceEqual(new[]{9m,49.5m,198m}) && copy.Single(x=>x.Class=="SFAR").Deltas.SequenceEqual(new[]{"9,00","49,50","198,00"}),"override conserva diferencia y literal originales US SFAR");
            Check(copy.Where(x=>x.Class!="SFAR").SelectMany(x=>x.Amounts).SequenceEqual(built.Where(x=>x.Class!="SFAR").SelectMany(x=>x.Amounts)),"override clase aislada");
            // Only weekly was overridden, so daily and monthly match the projection without
            // overrides.
            Check(copy.Single(x=>x.Class=="SFAR").Amounts[0]==built.Single(x=>x.Class=="SFAR").Amounts[0] && copy.Single(x=>x.Class=="SFAR").Amounts[2]==built.Single(x=>x.Class=="SFAR").Amounts[2],"override semanal no deriva diario ni mensual");
            FloorDraft latin=book.NewDraft("LAC");
            // US entries in the override table must not alter LAC rows.
            Check(book.GetRows("LAC", latin, values).SelectMany(x=>x.Amounts).SequenceEqual(book.GetRows("LAC", latin).SelectMany(x=>x.Amounts)),"override US separado de LAC");
            FloorDependencyValue us=values.Single(x=>x.Market=="US"&&x.Class=="SFAR"); us.Daily=1.23m; us.Monthly=0m;
            FloorRow final=book.GetRows("US", draft, values).Single(x=>x.Class=="SFAR");
            // A zero override is applied as zero, not treated as absent: 45 + 1.23 = 46.23, 300 -
            // 7.13 = 292.87 and 1080 + 0 = 1080.
            Check(final.Amounts.SequenceEqual(new[]{46.23m,292.87m,1080m}) && final.DeltaAmounts.SequenceEqual(new[]{1.23m,-7.13m,0m}),"tres ajustes personalizados positivo negativo cero con períodos independientes");
            Check(final.CalculatedPeriods.All(x=>x)&&final.PendingPeriods.All(x=>!x),"override calculado sin pendientes");
            // Writing into the returned row must change neither the override entry nor the source
            // deltas of a later projection.
            final.DeltaAmounts[0]=999;final.SourceDeltaAmounts[0]=999;Check(us.Daily==1.23m&&book.GetRows("US",draft,values).Single(x=>x.Class=="SFAR").SourceDeltaAmounts[0]==9,"fila override no muta instantánea ni fuente");
            // A null draft yields the printed reference rows, and overrides are ignored there.
            Check(book.GetRows("US",null,values).SelectMany(x=>x.Amounts).SequenceEqual(book.GetRows("US",null).SelectMany(x=>x.Amounts)),"referencia impresa no aplica overrides de versión");
            // Passing null for overrides must match omitting the argument, so the catalog deltas
            // are used.
            Check(book.GetRows("US", draft, null).SelectMany(x=>x.Amounts).SequenceEqual(book.GetRows("US", draft).SelectMany(x=>x.Amounts)),"legacy null usa ajustes catálogo");
            // Two entries sharing one class must make GetRows throw.
            List<FloorDependencyValue> duplicate=DependencySnapshot(book);duplicate[1].Class=duplicate[0].Class;
            Reject(delegate{book.GetRows("US",draft,duplicate);},"GetRows rechaza override duplicado antes de elegir fila");
            List<FloorDependencyValue> missing=DependencySnapshot(book);missing.RemoveAt(0);
            Reject(delegate{book.GetRows("US",draft,missing);},"GetRows rechaza tabla incompleta");
            // Lowercase class names are not normalised to a known class.
            List<FloorDependencyValue> unknown=DependencySnapshot(book);unknown[0].Class="ecmr";
            Reject(delegate{book.GetRows("US",draft,unknown);},"GetRows no normaliza clase desconocida");
            // Three-decimal override values are refused, like three-decimal bases.
            List<FloorDependencyValue> fractional=DependencySnapshot(book);fractional[0].Daily=0.001m;
            Reject(delegate{book.GetRows("US",draft,fractional);},"GetRows rechaza ajuste con tres decimales");
        }
        /// <summary>
        /// Serialises every floor_versions row ordered by id, giving a byte-comparable snapshot of
        /// what is stored.
        /// </summary>
        private static string StoredRows(string path) {
            using (var d=new NativeDatabase(path,true)) return CoreCodec.Serializer().Serialize(d.Query("SELECT * FROM floor_versions ORDER BY id"));
        }
        /// <summary>
        /// Projects every stored version and the versions active on two dates, and checks by
        /// re-encoding that projection leaves bases and metadata unchanged.
        /// </summary>
        private static void StoredProjection(Store store, FloorBook book, string context) {
            foreach (FloorVersion v in store.GetFloorVersions()) {
                string before = FloorVersionCodec.Encode(v); foreach (FloorDraft d in v.Markets) Projection(book, d, context + " versión " + v.Id + " " + d.Market); Check(FloorVersionCodec.Encode(v)==before, context+" no muta bases ni metadatos "+v.Id);
            }
            // 2026-10-01 lies before the season window and 2026-12-25 inside it (2026-12-20 to
            // 2027-01-05); both dates must resolve to some active version.
            foreach (DateTime day in new[]{new DateTime(2026,10,1),new DateTime(2026,12,25)}) { FloorVersion a=store.GetEffectiveFloorVersion(day); Check(a!=null, context+" versión activa "+day.ToString("yyyy-MM-dd")); foreach(FloorDraft d in a.Markets) Projection(book,d,context+" activa "+a.Id+" "+d.Market); }
        }
        /// <summary>
        /// Stores three versions, then proves that projecting, backing up, reopening and restoring
        /// keep the stored rows byte-identical.
        /// </summary>
        private static void PersistedProjections(FloorBook book,string outputDir) {
            string path = Path.Combine(outputDir,"projection.sqlite"), backup=Path.Combine(outputDir,"projection-backup.sqlite"); string raw;
            using (var store=new Store(path)) {
                FloorVersion first=book.NewVersion("Original bases");first.Dependencies=null;FloorVersion second=store.SaveFloorVersion(first);store.ActivateFloorVersion(second.Id,true);
                FloorVersion others=book.NewVersion("Bases distintas");others.Dependencies=null;
                // Shifts every base so the second version's numbers differ from the first.
                foreach(FloorDraft d in others.Markets) foreach(FloorBaseValue b in d.Bases){b.Daily+=0.17m;b.Weekly+=3.29m;b.Monthly+=7.43m;}
                store.SaveFloorVersion(others);
                FloorVersion season=FloorBook.Clone(others);season.Name="Temporada";season.ValidFrom="2026-12-20";season.ValidTo="2027-01-05";FloorVersion stored=store.SaveFloorVersion(season);store.ActivateFloorVersion(stored.Id,false);
                // Queries and projections must not rewrite stored rows.
                raw=StoredRows(path);StoredProjection(store,book,"guardada");Check(StoredRows(path)==raw,"consultar versiones guardadas/activas conserva registros 1.1.0 exactos");
                store.Backup(backup);Check(StoredRows(backup)==raw,"respaldo conserva bases y payload exactos");
            }
            // The version saved just before Restore must vanish: the count returns to 3 and the
            // rows match the backup exactly.
            using(var reopened=new Store(path)){StoredProjection(reopened,book,"reinicio");Check(StoredRows(path)==raw,"reinicio no reescribe versiones para calcular");reopened.SaveFloorVersion(book.NewVersion("Descartada al restaurar"));reopened.Restore(backup);Check(reopened.GetFloorVersions().Count==3 && StoredRows(path)==raw,"restaurar recupera mismas bases sin migrarlas");StoredProjection(reopened,book,"restaurada");Check(StoredRows(path)==raw,"proyección restaurada conserva payload");}
        }
        /// <summary>
        /// Builds a v1 database: writes a preference and one synthetic reservation with the current
        /// schema, then drops the newer tables and sets user_version to 1, and checks that the
        /// result still passes database validation.
        /// </summary>
        private static void Legacy(string path, FloorBook book) {
            using (var store=new Store(path)) { store.SetPreference("legacy.preference","conservar"); Reservation row=new Reservation{ Id="TEST-F02-ONLY",Brand="Sydevia",ProductCode="US1",Currency="USD",Days=3,SeatPrice=100.01m,TotalPrice=130.17m,Pickup=new DateTime(2026,10,2),ReturnDate=new DateTime(2026,10,5),Raw=new Dictionary<string,string>{{"TEST","sintética"}}}; ImportBatch batch=new ImportBatch{Rows=new List<Reservation>{row},FileName="fixture-f02.xlsx",FileHash=CoreCodec.Hash("F02 aislado"),Sheet="Fixture",ReportDate=new DateTime(2026,10,1)}; Check(store.Commit(batch).CanCommit, "fixture reserva sintética"); }
            using(var d=new NativeDatabase(path,false)){ d.Exec("DROP TABLE calendar_events"); d.Exec("DROP TABLE report_current"); d.Exec("DROP TABLE report_observations"); d.Exec("DROP TABLE reports"); d.Exec("DROP TABLE floor_activations"); d.Exec("DROP TABLE floor_versions"); d.Exec("DROP TABLE floor_drafts"); d.Exec("PRAGMA user_version=1"); Store.ValidateDatabase(d); }
        }
        public static Dictionary<string, object> Run(string catalogPath,string outputDir) {
            // Clears results from any earlier run before the first check.
            checks.Clear();Directory.CreateDirectory(outputDir);Catalog source=new Catalog(catalogPath);FloorBook book=new FloorBook(source);
            // Editing only CFAR weekly must move only SFAR weekly: 270.01 + 49.50 = 319.51.
            FloorDraft us=book.NewDraft("US");us.Bases.Single(x=>x.Class=="CFAR").Weekly=270.01m;Check(book.GetRows("US",us).Single(x=>x.Class=="SFAR").Amounts[1]==319.51m,"US CFAR semanal 270,01 + SFAR 49,50 = 319,51 independiente del diario");
            Overrides(book);
            foreach (string market in FloorBook.Markets) {
                List<FloorRow> rows = book.GetRows(market, null); FloorDraft neutral=book.NewDraft(market);
                // Each market projects 20 classes, 4 of them bases.
                Check(rows.Count==20 && rows.Count(x=>x.IsBase)==4,market+" 20 clases y 4 bases");
                // Row order must follow the first appearance of each class among the catalog's
                // "floor" records; LINQ Distinct keeps first-seen order.
                Check(rows.Select(x=>x.Class).SequenceEqual(source.Tariffs.Where(x=>Catalog.Text(x,"kind")=="floor"&&Catalog.Text(x,"market")==market).Select(x=>Catalog.Text(x,"vehicleClass")).Distinct()),market+" orden fuente");
                // With a null draft every period shows the printed literal and source amount, with
                // no changed, calculated or pending flags.
                foreach(FloorRow row in rows) for(int p=0;p<3;p++){Dictionary<string,object> original=source.Tariffs.Single(x=>Catalog.Text(x,"kind")=="floor" && Catalog.Text(x,"market")==market && Catalog.Text(x,"vehicleClass")==row.Class && Catalog.Text(x,"period")==FloorBook.Periods[p]);Check(row.SourceTexts[p]==Catalog.Text(original,"amount"),market+" "+row.Class+" "+p+" literal intacto");Check(row.Amounts[p]==row.SourceAmounts[p] && !row.ChangedPeriods[p] && !row.CalculatedPeriods[p] && !row.PendingPeriods[p],market+" "+row.Class+" "+p+" referencia impresa sin calcular");}
                // A neutral draft recalculates every row even though no base was edited.
                Projection(book,neutral,market+" bases originales también recalculan");
                // One cent on the first base's daily must flag only its daily period as changed.
                neutral.Bases[0].Daily+=0.01m;List<FloorRow> edited=book.GetRows(market, neutral);Check(edited.Single(x=>x.Class==neutral.Bases[0].Class).ChangedPeriods.SequenceEqual(new[]{true,false,false}),market+" diario independiente");
                Projection(book,neutral,market+" diario editado");
                // Base edits must leave every literal dependency text unchanged.
                Check(edited.SelectMany(x=>x.Deltas).SequenceEqual(rows.SelectMany(x=>x.Deltas)),market+" dependencias literales intactas");
                // First takes any period's record, since a class's dependency records are checked
                // above to share one reference.
                foreach(FloorRow row in rows.Where(x=>!x.IsBase)){Dictionary<string,object> dep=source.Tariffs.First(x=>Catalog.Text(x,"kind")=="dependencia"&&Catalog.Text(x,"market")==market&&Catalog.Text(x,"vehicleClass")==row.Class);Check(row.ReferenceClass==Catalog.Text(dep,"referenceClass"),market+" "+row.Class+" referencia documentada");}
                // Same period-isolation check for weekly and for monthly, applied to the second
                // base.
                foreach(int p in new[]{1,2}){FloorDraft only=book.NewDraft(market);if(p==1)only.Bases[1].Weekly++;else only.Bases[1].Monthly++;List<FloorRow> changed=book.GetRows(market, only);bool[] expected=new[]{false,false,false};expected[p]=true;Check(changed.Single(x=>x.Class==only.Bases[1].Class).ChangedPeriods.SequenceEqual(expected),market+" base período independiente "+p);Projection(book,only,market+" período independiente "+p);}
                // Editing a clone must not affect the original draft or the catalog's printed
                // texts.
                FloorDraft clone=FloorBook.Clone(neutral);clone.Bases[0].Daily+=5;Check(clone.Bases[0].Daily!=neutral.Bases[0].Daily && book.GetRows(market, null).SelectMany(x=>x.SourceTexts).SequenceEqual(rows.SelectMany(x=>x.SourceTexts)),market+" clone y fuente aislados");
            }
            // Printed reference values, with Spanish dot thousands: "1.080,0" reads as 1080.
            Check(book.GetRows("US", null).Single(x=>x.Class=="SFAR").Amounts.SequenceEqual(new[]{54m,319.5m,1278m}),"US SFAR 54 / 319,5 / 1.278");Check(book.GetRows("US", null).Single(x=>x.Class=="CFAR").Amounts[2]==1080,"miles españoles: 1.080,0 = 1080");Check(book.GetRows("EMEA", null).Single(x=>x.Class=="ECAR").Amounts[0]==37.05m,"EMEA ECAR decimal 37,05 exacto");Check(book.GetRows("US", null).Single(x=>x.Class=="ECMR").Deltas.All(x=>x=="-"),"guiones de dependencia preservados");
            // A dependency typed into a Pisos cell may carry a sign before "$".
            System.Reflection.MethodInfo typed=typeof(FloorTablesView).GetMethod("TryDependencyInput",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static);Func<string,decimal?> cell=delegate(string text){object[] args={text,null};return (bool)typed.Invoke(null,args)?(decimal?)args[1]:null;};
            // A parenthesised amount after "$" is read as negative as well.
            Check(cell("-$ 5")==-5m&&cell("+$ 5")==5m&&cell("($ 5)")==-5m&&cell("x$ 5")==null&&cell("$ 5 $")==null,"celda de ajuste: -$ 5 y +$ 5 aceptados, x$ 5 y $ 5 $ rechazados");
            // ArithmeticMatrix must leave the catalog file unchanged; PersistedProjections writes
            // its databases under outputDir.
            ArithmeticMatrix(catalogPath,book);PersistedProjections(book,outputDir);
            FloorDraft invalid=book.NewDraft("US");invalid.Name="";Reject(delegate{FloorBook.Validate(invalid);},"nombre obligatorio");
            // Three decimals on a base are rejected.
            invalid=book.NewDraft("US");invalid.Bases[0].Daily=0.001m;Reject(delegate{FloorBook.Validate(invalid);},"máximo 2 decimales");
            Invalid(book,delegate(FloorDraft d){d.Name=new string('x',101);},"nombre máximo 100");Invalid(book,delegate(FloorDraft d){d.Notes=new string('x',1001);},"nota máximo 1000");Invalid(book,delegate(FloorDraft d){d.Market="OTHER";},"mercado restringido");
            Invalid(book,delegate(FloorDraft d){d.Currency="usd";},"moneda mayúscula");Invalid(book,delegate(FloorDraft d){d.Currency="USDD";},"moneda tres letras");Invalid(book,delegate(FloorDraft d){d.Currency="USD\n";},"moneda sin caracteres adicionales");Invalid(book,delegate(FloorDraft d){d.ValidFrom="2026-10-01";},"vigencia ambas fechas");Invalid(book,delegate(FloorDraft d){d.ValidFrom="2026-10-03";d.ValidTo="2026-10-02";},"vigencia ordenada");Invalid(book,delegate(FloorDraft d){d.ValidFrom="2026-02-30";d.ValidTo="2026-10-02";},"calendario válido");Invalid(book,delegate(FloorDraft d){d.ValidFrom="1/10/2026";d.ValidTo="2026-10-02";},"formato ISO estricto");
            // 1000000000.01 is over the upper limit, while 1000000000 itself is accepted further
            // on.
            Invalid(book,delegate(FloorDraft d){d.Bases.RemoveAt(0);},"exactamente cuatro bases");Invalid(book,delegate(FloorDraft d){d.Bases[1].Class=d.Bases[0].Class;},"sin duplicados bases");Invalid(book,delegate(FloorDraft d){d.Bases[0].Daily=-0.01m;},"sin importes negativos");Invalid(book,delegate(FloorDraft d){d.Bases[0].Weekly=1000000000.01m;},"límite superior");Invalid(book,delegate(FloorDraft d){d.Bases[0].Monthly=12.001m;},"mensual máximo 2 decimales");
            string floorPath=Path.Combine(outputDir,"floors.sqlite");
            using (var store=new Store(floorPath)) {
                // Saving the same editor draft twice with a changed daily value must append two
                // records rather than overwrite one.
                FloorDraft first=book.NewDraft("US"); first.Bases[0].Daily=33.17m; first.Currency="PYG"; first.ValidFrom="2026-10-01"; first.ValidTo="2026-11-30"; first.Notes="Nota prueba"; FloorDraft initial=store.SaveFloorDraft(first); first.Bases[0].Daily=34.29m; FloorDraft repeated=store.SaveFloorDraft(first);
                Check(initial.Id>0&&repeated.Id>initial.Id&&store.GetFloorDrafts("US").Count==2,"append historial");Check(store.GetFloorDrafts("US").Single(x=>x.Id==initial.Id).Bases[0].Daily==33.17m,"versión anterior intacta");Check(store.GetFloorDrafts("NA").Count==0,"mercados separados");
                Check(initial.Currency=="PYG"&&initial.ValidFrom=="2026-10-01"&&initial.ValidTo=="2026-11-30"&&initial.Notes=="Nota prueba"&&initial.SavedAt.EndsWith("Z"),"metadatos y UTC conservados");
                // Saving returns new objects; the editor draft keeps Id 0 and an empty SavedAt.
                Check(first.Id==0 && first.SavedAt=="", "guardar no muta editor");
                // Every limit is inclusive: name 100, notes 1000, daily 0, weekly 1000000000, and
                // monthly 999999999.99 survives storage exactly.
                FloorDraft bounds=book.NewDraft("EMEA"); bounds.Name=new string('x',100); bounds.Notes=new string('x',1000); bounds.Bases[0].Daily=0; bounds.Bases[0].Weekly=1000000000m; bounds.Bases[0].Monthly=999999999.99m; Check(store.SaveFloorDraft(bounds).Bases[0].Monthly==999999999.99m,"límites inclusivos y decimal grande exacto");
                FloorDraft bad=book.NewDraft("US"); bad.Bases[0].Daily=-1m; Reject(delegate{store.SaveFloorDraft(bad);},"guardar inválido rechazado");Check(store.GetFloorDrafts("US").Count==2,"validación no inserta versiones");
                // The NA draft saved after the backup must disappear on restore, while the
                // preference survives.
                store.SetPreference("f02.test","preservada"); store.Backup(Path.Combine(outputDir,"backup.sqlite")); store.SaveFloorDraft(book.NewDraft("NA")); store.Restore(Path.Combine(outputDir,"backup.sqlite")); Check(store.GetFloorDrafts("US").Count==2 && store.GetFloorDrafts("NA").Count==0 && store.GetPreference("f02.test")=="preservada","backup restore v2");
            }
            // Last() returns the first save (33.17), so drafts are listed newest first.
            using(var reopened=new Store(floorPath)){Check(reopened.GetFloorDrafts("US").Count==2 && reopened.GetFloorDrafts("US").Last().Bases[0].Daily==33.17m,"reinicio decimal exacto");}
            // Two Store instances on one file append concurrently; all 12 drafts must land with 12
            // distinct ids.
            using(var a=new Store(floorPath))using(var b=new Store(floorPath)){Task one=Task.Factory.StartNew(delegate{for(int i=0;i<6;i++)a.SaveFloorDraft(book.NewDraft("LAC"));}),two=Task.Factory.StartNew(delegate{for(int i=0;i<6;i++)b.SaveFloorDraft(book.NewDraft("LAC"));});Task.WaitAll(one,two);Check(a.GetFloorDrafts("LAC").Count==12,"dos conexiones append sin pérdidas");Check(a.GetFloorDrafts("LAC").Select(x=>x.Id).Distinct().Count()==12,"ids concurrentes únicos");}
            // Keeps an exact copy of the v1 file and its reservation payload before any upgrade
            // touches the original.
            string legacy=Path.Combine(outputDir,"legacy.sqlite");Legacy(legacy,book);string legacyBefore=HashFile(legacy);string legacyFixture=Path.Combine(outputDir,"legacy-to-restore.sqlite");File.Copy(legacy,legacyFixture);string legacyFixtureBefore=HashFile(legacyFixture);string reservationPayload;using(var d=new NativeDatabase(legacy,true))reservationPayload=d.Scalar("SELECT payload FROM reservations");
            // Opening the v1 file through Store upgrades it, keeping the reservation and
            // preference and creating an empty drafts table.
            using(var store=new Store(legacy)){Check(store.GetPreference("legacy.preference")=="conservar" && store.GetReservations().Count==1,"upgrade v1 conserva reserva y preferencia");Check(store.GetFloorDrafts("US").Count==0,"upgrade crea tabla vacía");store.SaveFloorDraft(book.NewDraft("US"));}
            using(var d=new NativeDatabase(legacy,true)){Store.ValidateDatabase(d);Check(d.Scalar("PRAGMA user_version")=="5" && d.Scalar("SELECT payload FROM reservations")==reservationPayload,"upgrade esquema v5 conserva payload reserva exacto");}
            // The upgrade writes pre-migration snapshots under outputDir/backups; each must still
            // be a valid v1 database holding the same reservation payload.
            string[] upgradeBackups=Directory.GetFiles(Path.Combine(outputDir,"backups"),"antes-calendario-v5-*.sqlite");Check(upgradeBackups.Length>=1,"snapshot previo único antes DDL");
            foreach(string upgradeBackup in upgradeBackups) using(var d=new NativeDatabase(upgradeBackup,true)){Store.ValidateDatabase(d);Check(d.Scalar("PRAGMA user_version")=="1" && d.Scalar("SELECT payload FROM reservations")==reservationPayload,"snapshot v1 verificado y reserva intacta");}
            // Restoring a v1 file into a current store must upgrade the restored data without
            // modifying the source file.
            using(var store=new Store(floorPath)){store.Restore(legacyFixture);Check(store.GetReservations().Count==1&&store.GetPreference("legacy.preference")=="conservar"&&store.GetFloorDrafts("US").Count==0,"restore v1 devuelve v5 con datos anteriores");Check(HashFile(legacyFixture)==legacyFixtureBefore,"restore no muta fuente v1");
            FloorDraft good=store.SaveFloorDraft(book.NewDraft("US"));
            // Each corrupt case starts from a fresh backup of the live store and damages one
            // thing; a failed restore must leave the live data, including the good draft, in
            // place.
            string corrupt=Path.Combine(outputDir,"corrupt.sqlite");store.Backup(corrupt);using(var d=new NativeDatabase(corrupt,false))d.Exec("UPDATE floor_drafts SET payload='{}'");Reject(delegate{store.Restore(corrupt);},"restauración payload corrupto rechazada");Check(store.GetFloorDrafts("US").Single().Id==good.Id&&store.GetReservations().Count==1,"restore fallido conserva base activa");
            // Cases rejected in turn: an empty payload with a matching fingerprint, a market
            // column out of step with the payload, duplicate JSON keys, an amount stored as a
            // string (trying both number spellings), an extra index, a weakened table definition
            // with the same columns, and a foreign application_id. A trigger then aborts an
            // insert, which must surface as IOException and roll back, and the next append must
            // take id good.Id + 1.
            using(var d=new NativeDatabase(corrupt,false))d.Exec("UPDATE floor_drafts SET fingerprint=?",CoreCodec.Hash("{}"));Reject(delegate{store.Restore(corrupt);},"payload malformado aun con hash válido rechazado");store.Backup(corrupt);using(var d=new NativeDatabase(corrupt,false))d.Exec("UPDATE floor_drafts SET market='LAC'");Reject(delegate{store.Restore(corrupt);},"metadatos fuera payload rechazados");store.Backup(corrupt);using(var d=new NativeDatabase(corrupt,false)){string all=d.Scalar("SELECT payload FROM floor_drafts");all=all.Replace("\"Market\":\"US\"","\"Market\":\"LAC\",\"Market\":\"US\"");d.Exec("UPDATE floor_drafts SET payload=?,fingerprint=?",all,CoreCodec.Hash(all));}Reject(delegate{store.Restore(corrupt);},"claves JSON duplicadas rechazadas");store.Backup(corrupt);using(var d=new NativeDatabase(corrupt,false)){string all=d.Scalar("SELECT payload FROM floor_drafts");all=all.Replace("\"Daily\":32.00","\"Daily\":\"32.00\"");if(all==d.Scalar("SELECT payload FROM floor_drafts"))all=all.Replace("\"Daily\":32,","\"Daily\":\"32\",");d.Exec("UPDATE floor_drafts SET payload=?,fingerprint=?",all,CoreCodec.Hash(all));}Reject(delegate{store.Restore(corrupt);},"importe string fuera JSON tipado rechazado");store.Backup(corrupt);using(var d=new NativeDatabase(corrupt,false))d.Exec("CREATE INDEX extra ON floor_drafts(market)");Reject(delegate{store.Restore(corrupt);},"índice SQL ajeno rechazado");store.Backup(corrupt);using(var d=new NativeDatabase(corrupt,false)){d.Exec("DROP TABLE floor_drafts");d.Exec(Store.SchemaSql["floor_drafts"].Replace("name TEXT NOT NULL","name TEXT"));}Reject(delegate{store.Restore(corrupt);},"DDL débil con iguales columnas rechazado");store.Backup(corrupt);using(var d=new NativeDatabase(corrupt,false))d.Exec("PRAGMA application_id=123");Reject(delegate{store.Restore(corrupt);},"application_id ajeno rechazado");using(var d=new NativeDatabase(floorPath,false))d.Exec("CREATE TRIGGER fail_floor BEFORE INSERT ON floor_drafts BEGIN SELECT RAISE(ABORT,'fixture rollback'); END");bool rollback=false;try{store.SaveFloorDraft(book.NewDraft("US"));}catch(IOException){rollback=true;}Check(rollback && store.GetFloorDrafts("US").Count==1,"fallo SQL revierte insert transaccional");using(var d=new NativeDatabase(floorPath,false))d.Exec("DROP TRIGGER fail_floor");Check(store.SaveFloorDraft(book.NewDraft("US")).Id==good.Id+1,"rollback permite siguiente append sin pérdidas");}
            // A v1 file with a corrupt reservation payload must be refused before migration and
            // left byte-identical.
            string badLegacy=Path.Combine(outputDir,"bad-legacy.sqlite");File.Copy(legacyFixture,badLegacy);using(var d=new NativeDatabase(badLegacy,false))d.Exec("UPDATE reservations SET payload='{}'");string invalidLegacyBefore=HashFile(badLegacy);Reject(delegate{using(new Store(badLegacy)){}},"v1 corrupto rechazado antes migración");Check(HashFile(badLegacy)==invalidLegacyBefore,"v1 inválido no mutado");Check(legacyBefore==legacyFixtureBefore,"fixture legacy copiada exactamente");
            // Runs the version tests in their own subfolder and merges their check texts into this
            // run's list.
            var period = FloorVersionsTests.Run(catalogPath, Path.Combine(outputDir,"versions"));checks.AddRange((string[])period["checks"]);
            // Reaching here means every check passed, since any failure has already thrown.
            return new Dictionary<string, object>{{"passed",true},{"count",checks.Count},{"checks",checks.ToArray()}};
        }
    }
}
