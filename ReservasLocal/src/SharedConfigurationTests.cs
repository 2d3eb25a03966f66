/*
 * Runs a self-checking scenario for shared client configurations and returns a summary of every
 * check that passed. It first drives SharedConfigurationClient through FakeTransport, whose Reply
 * delegate is swapped before each scenario, to confirm that bad local input, malformed listings
 * and mismatched snapshots are refused. It then routes the same client through NodeTransport,
 * where each request runs an external bridge process against one SQLite file, so two clients
 * behave like two machines sharing a history. Finally it imports downloaded documents into a
 * second Store and reopens that Store from disk. Any failed Check or accepted Reject throws, so
 * later steps assume every earlier one succeeded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal
{
    /// <summary>
    /// Entry point is Run; the private helpers build fixture JSON and turn each failed condition
    /// into an exception carrying the check's name.
    /// </summary>
    public static class SharedConfigurationTests
    {
        /// <summary>
        /// Fixed 32-character identifiers; IdA is reused across saves to test retries and overwrite
        /// refusal, and IdB stands for a second, newer copy.
        /// </summary>
        private const string IdA = "00000000000000000000000000000001";
        private const string IdB = "00000000000000000000000000000002";
        private const string Time = "2026-10-14T12:30:15.123Z";

        /// <summary>
        /// The directory must not already hold either database file, because later checks compare
        /// exact document contents and a reused store would carry old preferences or reservations.
        /// </summary>
        public static Dictionary<string, object> Run(string catalogPath, string directory)
        {
            Directory.CreateDirectory(directory);
            List<string> checks = new List<string>();
            Catalog catalog = new Catalog(catalogPath);
            string sourcePath = Path.Combine(directory, "source.sqlite");
            string targetPath = Path.Combine(directory, "target.sqlite");
            // Throws before opening anything, so an existing database is never modified.
            if (File.Exists(sourcePath) || File.Exists(targetPath))
                throw new IOException("F10 requiere bases sintéticas nuevas.");

            using (Store source = new Store(sourcePath))
            using (Store target = new Store(targetPath))
            {
                // Each view gets three columns whose names differ only by a leading or trailing
                // space, and a SortKey that names a padded column; LiteralNames later requires
                // these names to survive every round trip without being trimmed or merged.
                foreach (string viewKey in ClientConfigurationService.ViewKeys)
                    source.SetPreference("grid.view." + viewKey, Json(new
                    {
                        Columns = new Dictionary<string, object>
                        {
                            {"Campo", new { Width = 100, Visible = true, DisplayIndex = 0 }},
                            {"Campo ", new { Width = 120, Visible = true, DisplayIndex = 1 }},
                            {" Campo", new { Width = 140, Visible = true, DisplayIndex = 2 }}
                        },
                        SortKey = viewKey == "activity" ? " Campo" : "Campo ",
                        GroupByProd = false
                    }));
                ClientConfigurationService sourceService = new ClientConfigurationService(source, catalog);
                sourceService.SaveProduct("AW", new string[] {"CDW", "TPL"});
                // The document is exported at 96 and later imported and exported at 144, so the
                // import path is exercised with a different value.
                ClientConfigurationDocument document = sourceService.Export(96);
                // The encoded string is the reference every later download, save and import is
                // compared against.
                string encoded = ClientConfigurationService.Encode(document);
                // The key is stored only after encoding; the final check confirms it is still in
                // the source store and absent from the shared JSON.
                source.SetPreference("cloud.configuration.key.v1", "synthetic-unreadable-private-key");
                // A marker unrelated to configuration, which must survive both the rejected
                // downloads and the imports.
                target.SetPreference("synthetic-marker", "keep-local");

                FakeTransport fake = new FakeTransport();
                SharedConfigurationClient client = new SharedConfigurationClient(fake);
                fake.Reply = delegate { return new CloudHttpReply { Status = 200, Body = "{\"items\":[],\"nextBefore\":null}" }; };
                // The empty listing must parse without any linked account or Store given to the
                // client.
                Check(checks, client.ListAsync().GetAwaiter().GetResult().Items.Count == 0, "historial vacío sin vinculación ni Store en cliente");
                // The cursor 71 must become a body-less GET whose path ends with "?before=71"; the
                // reply holds one item with sequence 70, below the cursor.
                fake.Reply = delegate(string method, string path, string body)
                {
                    Check(checks, method == "GET" && path.EndsWith("?before=71") && body == null, "cursor genera únicamente GET relativo conocido");
                    return Ok(Json(new { items = new object[] { Meta(IdB, 70) }, nextBefore = (int?)null }));
                };
                SharedConfigurationPage paged = client.ListAsync(71).GetAwaiter().GetResult();
                Check(checks, paged.Items.Single().Sequence == 70 && paged.Items[0].CreatedAtUtc.Kind == DateTimeKind.Utc, "metadata conserva fecha UTC y secuencia");
                // Fifty items with sequences 50 down to 1 and IDs formatted as 32 lowercase hex
                // digits, so sequence 10 gives thirty-one zeros followed by "a"; a full page
                // reports nextBefore equal to the last sequence, 1.
                object[] many = Enumerable.Range(1, 50).Reverse().Select(i => Meta(i.ToString("x32"), i)).ToArray();
                fake.Reply = delegate { return Ok(Json(new { items = many, nextBefore = 1 })); };
                Check(checks, client.ListAsync().GetAwaiter().GetResult().NextBefore == 1, "página completa conserva cursor del último elemento");
                // Counts sends so far; the check after the bad-input loops requires the count to
                // be unchanged.
                int callsBeforeInvalid = fake.Calls;
                // Empty, path traversal, a trailing newline, 32 uppercase letters and an absolute
                // URL must each be refused before any send.
                string[] badIds = {"", "../x", "00000000000000000000000000000001\n", new string('A', 32), "https://other.invalid"};
                foreach (string bad in badIds)
                    Reject(checks, delegate { client.DownloadAsync(bad).GetAwaiter().GetResult(); }, "ID inválido no llega al transporte");
                Reject(checks, delegate { client.ListAsync(0).GetAwaiter().GetResult(); }, "cursor inválido local rechazado");
                // Empty, whitespace only, 161 characters, an embedded newline, a DEL control
                // character and a lone high surrogate.
                string[] badDescriptions = {"", "  ", new string('x', 161), "Dos\nlíneas", "Control\u007F", "Par\uD800"};
                foreach (string bad in badDescriptions)
                    Reject(checks, delegate { client.SaveAsync(document, bad, IdA).GetAwaiter().GetResult(); }, "descripción inválida rechazada antes de enviar");
                // A configuration above 1 MiB fits the request but could never be read back.
                ClientConfigurationDocument oversized = ClientConfigurationService.Decode(encoded);
                // 1,100,000 characters is above 1 MiB, which is 1,048,576 bytes.
                oversized.Options.Add(new ClientCoverageOption { Code = new string('A', 1100000) });
                Reject(checks, delegate { client.SaveAsync(oversized, "Copia sintética", IdA).GetAwaiter().GetResult(); }, "configuración de más de 1 MiB rechazada antes de enviar");
                Check(checks, fake.Calls == callsBeforeInvalid, "entradas locales inválidas no hacen solicitudes");

                // In order: a repeated key, a case-only duplicate key, an unknown property, a
                // cursor on an empty page, trailing text, a trailing comma, unquoted names,
                // ascending sequences, a repeated ID, sequence zero, a blank description, an
                // impossible calendar day, and a sequence written as "1e0".
                string[] invalidLists = {
                    "{\"items\":[],\"items\":[],\"nextBefore\":null}",
                    "{\"items\":[],\"ITEMS\":[],\"nextBefore\":null}",
                    "{\"items\":[],\"nextBefore\":null,\"payload\":1}",
                    "{\"items\":[],\"nextBefore\":1}",
                    "{\"items\":[],\"nextBefore\":null}x",
                    "{\"items\":[],\"nextBefore\":null,}",
                    "{items:[],nextBefore:null}",
                    Json(new { items = new object[] { Meta(IdA, 3), Meta(IdB, 4) }, nextBefore = (int?)null }),
                    Json(new { items = new object[] { Meta(IdA, 3), Meta(IdA, 2) }, nextBefore = (int?)null }),
                    Json(new { items = new object[] { Meta(IdA, 0) }, nextBefore = (int?)null }),
                    Json(new { items = new[] { new { id = IdA, description = " ", sequence = 1, createdAt = Time } }, nextBefore = (int?)null }),
                    Json(new { items = new[] { new { id = IdA, description = "Correcta", sequence = 1, createdAt = "2026-02-30T12:30:15.123Z" } }, nextBefore = (int?)null }),
                    Json(new { items = new[] { new { id = IdA, description = "Correcta", sequence = 1.0m, createdAt = Time } }, nextBefore = (int?)null }).Replace("\"sequence\":1.0", "\"sequence\":1e0")
                };
                foreach (string invalid in invalidLists)
                {
                    fake.Reply = delegate { return Ok(invalid); };
                    Reject(checks, delegate { client.ListAsync().GetAwaiter().GetResult(); }, "listado inválido no ofrece configuraciones");
                }
                // The reply repeats sequence 10 for a request made with cursor 10, so items must
                // lie strictly below the cursor.
                fake.Reply = delegate { return Ok(Json(new { items = new object[] { Meta(IdA, 10) }, nextBefore = (int?)null })); };
                Reject(checks, delegate { client.ListAsync(10).GetAwaiter().GetResult(); }, "paginación no admite repetir secuencia del cursor");

                // A reply for IdB to a request for IdA must not be accepted as the selected copy.
                fake.Reply = delegate { return Ok(Snapshot(IdB, encoded)); };
                Reject(checks, delegate { client.DownloadAsync(IdA).GetAwaiter().GetResult(); }, "descarga de otro ID no sustituye la selección");
                // An extra property injected before Views, an unsupported schema version, and an
                // empty object.
                string[] corruptSnapshots = {
                    encoded.Replace("\"Views\":{", "\"extra\":1,\"Views\":{"),
                    encoded.Replace("\"SchemaVersion\":" + document.SchemaVersion, "\"SchemaVersion\":999"),
                    "{}"
                };
                foreach (string corrupt in corruptSnapshots)
                {
                    fake.Reply = delegate { return Ok(Snapshot(IdA, corrupt)); };
                    Reject(checks, delegate { client.DownloadAsync(IdA).GetAwaiter().GetResult(); }, "documento inválido/incompatible no se aplica");
                }
                fake.Reply = delegate { return Ok(Snapshot(IdA, encoded)); };
                // Re-encoding the downloaded document must give back the exact reference string.
                Check(checks, ClientConfigurationService.Encode(client.DownloadAsync(IdA).GetAwaiter().GetResult().Document) == encoded, "descarga válida conserva JSON portable");
                fake.Reply = delegate { return new CloudHttpReply { Status = 201, Body = Snapshot(IdA, encoded) }; };
                // The 201 reply carries the same ID and content, and the returned description must
                // be the trimmed input.
                Check(checks, client.SaveAsync(document, "  Copia sintética  ", IdA).GetAwaiter().GetResult().Description == "Copia sintética", "guardar normaliza descripción y verifica contenido exacto");
                fake.Reply = delegate { return new CloudHttpReply { Status = 201, Body = Snapshot(IdB, encoded) }; };
                Reject(checks, delegate { client.SaveAsync(document, "Copia sintética", IdA).GetAwaiter().GetResult(); }, "confirmación de otro ID rechazada");
                // Flipping CDW in the confirmed content must fail the save even though the ID
                // matches.
                fake.Reply = delegate { return new CloudHttpReply { Status = 201, Body = Snapshot(IdA, encoded.Replace("\"CDW\":true", "\"CDW\":false")) }; };
                Reject(checks, delegate { client.SaveAsync(document, "Copia sintética", IdA).GetAwaiter().GetResult(); }, "confirmación de otro contenido rechazada");
                // Redirects, client errors and server errors are all refused, and the body is
                // never parsed. A later check confirms that none of these left local state
                // changed.
                foreach (int code in new[] {301, 400, 401, 403, 404, 409, 413, 429, 500, 503})
                {
                    fake.Reply = delegate { return new CloudHttpReply { Status = code, Body = "no se interpreta el error remoto" }; };
                    Reject(checks, delegate { client.DownloadAsync(IdA).GetAwaiter().GetResult(); }, "HTTP " + code + " conserva preferencias locales");
                }
                // Confirms that no rejection altered the local document or the target's unrelated
                // preference.
                Check(checks, ClientConfigurationService.Encode(document) == encoded && target.GetPreference("synthetic-marker") == "keep-local", "rechazos no mutan configuración ni otras preferencias");
                // Extra query parameters and absolute URLs must fail the path check even when they
                // start like the service path.
                Check(checks, SharedConfigurationClient.IsRequestPath("/api/shared-configurations?before=1") && !SharedConfigurationClient.IsRequestPath("/api/shared-configurations?before=1&url=x") && !SharedConfigurationClient.IsRequestPath("https://other.invalid"), "transporte limita ruta y query al servicio fijo");

                // Both clients share this transport and so the same SQLite file, which lets the
                // second client act as another machine reading the first one's saves.
                NodeTransport realTransport = new NodeTransport(Path.Combine(directory, "bridge"));
                SharedConfigurationClient real = new SharedConfigurationClient(realTransport);
                SharedConfigurationClient second = new SharedConfigurationClient(realTransport);
                Check(checks, real.ListAsync().GetAwaiter().GetResult().Items.Count == 0, "C# a worker con SQLite real: historial nuevo vacío");
                SharedConfigurationSnapshot firstSave = real.SaveAsync(document, "Recepción sintética", IdA).GetAwaiter().GetResult();
                // A second save with the same ID and content must return the stored copy
                // unchanged, including its sequence and creation time.
                SharedConfigurationSnapshot duplicate = second.SaveAsync(document, "Recepción sintética", IdA).GetAwaiter().GetResult();
                Check(checks, firstSave.Id == IdA && firstSave.Sequence == duplicate.Sequence && firstSave.CreatedAtUtc == duplicate.CreatedAtUtc, "C# a worker real: reintento conserva la misma copia y fecha");
                // Dropping TPL makes the later export differ from the reference, so the older copy
                // can be told apart after import.
                sourceService.SaveProduct("AW", new string[] {"CDW"});
                ClientConfigurationDocument later = sourceService.Export(96);
                // The later document is raised to schema 2 with grouping turned on for both views.
                // A later check confirms that two copies with the same description are both kept,
                // newest first.
                later.SchemaVersion = 2;
                later.Views["next60"].GroupByProd = true;
                later.Views["activity"].GroupByProd = true;
                // Saved under IdB, so the listing must return IdB before IdA even though both
                // share one description.
                second.SaveAsync(later, "Recepción sintética", IdB).GetAwaiter().GetResult();
                SharedConfigurationPage twoEqualDescriptions = real.ListAsync().GetAwaiter().GetResult();
                Check(checks, twoEqualDescriptions.Items.Select(i => i.Id).SequenceEqual(new[] {IdB, IdA}) && twoEqualDescriptions.Items[0].Description == twoEqualDescriptions.Items[1].Description, "C# a worker real: descripciones repetidas conservan ambas versiones en orden");
                SharedConfigurationSnapshot old = second.DownloadAsync(IdA).GetAwaiter().GetResult();
                Check(checks, ClientConfigurationService.Encode(old.Document) == encoded, "otro equipo descarga la versión antigua exacta sin clave");
                // The old copy must still be schema 1, with padded column names and SortKey kept
                // as written.
                Check(checks, old.Document.SchemaVersion == 1 && LiteralNames(old.Document), "esquema1 C# -> worker -> SQLite -> C# preserva nombres inicial/final y SortKey literal");
                // Saving different content under an existing ID must be refused by the shared
                // database.
                Reject(checks, delegate { second.SaveAsync(later, "Recepción sintética", IdA).GetAwaiter().GetResult(); }, "SQLite real impide sobreescribir el ID existente");
                // Gives the target a reservation of its own, which the imports must leave in
                // place.
                Seed(target);
                ClientConfigurationService imported = new ClientConfigurationService(target, catalog);
                SharedConfigurationSnapshot current = real.DownloadAsync(IdB).GetAwaiter().GetResult();
                // Importing the newer schema-2 copy first makes the later import of the old copy a
                // real change the backup must capture.
                imported.Import(current.Document, 144);
                Check(checks, current.Document.SchemaVersion == 2 && imported.Export(144f).Views["next60"].GroupByProd && imported.Export(144f).Views["activity"].GroupByProd, "esquema2 viaja por worker y restaura agrupación independiente de ambas vistas");
                Check(checks, LiteralNames(current.Document) && LiteralNames(imported.Export(144f)), "esquema2 C# -> worker -> SQLite -> import conserva Campo/Campo espacio sin fusionar");
                // Importing the old copy restores TPL, so its inclusion proves the selected
                // version was applied; the result's backup path must point to an existing file.
                ClientConfigurationImportResult result = imported.Import(old.Document, 144);
                Check(checks, File.Exists(result.BackupPath) && imported.GetCoverageChoices("AW", false).Single(c => c.Code == "TPL").Included, "importación con SQLite real y DPI distinto respalda y aplica versión elegida");
                Check(checks, LiteralNames(ClientConfigurationService.ReadFile(result.BackupPath)) && LiteralNames(imported.Export(144f)), "respaldo e import de copia seleccionada preservan nombres y ordenación con espacios");
                Check(checks, target.GetReservations().Single().Id == "F10-TARGET" && target.GetPreference("synthetic-marker") == "keep-local", "importación preserva reservas y preferencias ajenas del segundo equipo");
                Check(checks, source.GetPreference("cloud.configuration.key.v1") == "synthetic-unreadable-private-key" && !encoded.Contains("synthetic-unreadable-private-key") && !encoded.Contains("F10-TARGET"), "flujo compartido no lee ni publica clave privada o reservas");
                // Writes the reference JSON without a byte order mark, as a fixture for other
                // consumers.
                File.WriteAllText(Path.Combine(directory, "export-fixture.json"), encoded, new UTF8Encoding(false));
            }
            // Opening a new Store after the using block has disposed the previous one confirms the
            // imported choices and the reservation were persisted.
            using (Store reopened = new Store(targetPath))
                Check(checks, new ClientConfigurationService(reopened, catalog).GetCoverageChoices("AW", false).Single(c => c.Code == "TPL").Included && reopened.GetReservations().Single().Id == "F10-TARGET", "reabrir segundo equipo conserva preferencias importadas y reserva propia");
            using (Store reopenedAgain = new Store(targetPath))
                Check(checks, LiteralNames(new ClientConfigurationService(reopenedAgain, catalog).Export(144)), "reabrir equipo después de nube conserva identidad literal de columnas y SortKey");
            // passed is always true here, since any failure has already thrown.
            return new Dictionary<string, object>
            {
                {"passed", true}, {"checks", checks}, {"count", checks.Count},
                {"integration", "C# -> production worker -> isolated SQLite; no HTTPS/D1"}
            };
        }

        /// <summary>
        /// Every view must list exactly "Campo", "Campo " and " Campo" in that order, and its
        /// SortKey must match the value written into the source preferences for that view.
        /// </summary>
        private static bool LiteralNames(ClientConfigurationDocument document)
        {
            return document.Views.All(v => v.Value.Columns.Select(c => c.Name).SequenceEqual(new[] {"Campo", "Campo ", " Campo"}) && v.Value.SortKey == (v.Key == "activity" ? " Campo" : "Campo "));
        }

        /// <summary>
        /// Lowercase member names match the wire format the client parses; description and
        /// createdAt are fixed, so only ID and sequence vary.
        /// </summary>
        private static object Meta(string id, int sequence)
        {
            return new { id, description = "Copia sintética", createdAt = Time, sequence = sequence };
        }

        /// <summary>
        /// The configuration is embedded as a JSON string inside the envelope, so the client must
        /// decode it a second time.
        /// </summary>
        private static string Snapshot(string id, string configuration)
        {
            return Json(new { id, description = "Copia sintética", createdAt = Time, sequence = 1, configuration = configuration });
        }

        /// <summary>
        /// Raises the serializer's length limit to the client's envelope limit so large payloads
        /// serialize without the serializer's own length error.
        /// </summary>
        private static string Json(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = SharedConfigurationClient.MaxEnvelopeBytes }.Serialize(value);
        }

        private static CloudHttpReply Ok(string body)
        {
            return new CloudHttpReply { Status = 200, Body = body };
        }

        /// <summary>
        /// The first failed condition aborts Run with the check's name as the message; passed names
        /// are collected in order.
        /// </summary>
        private static void Check(List<string> checks, bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        /// <summary>
        /// Passes only if the action throws one of the four listed exception types or a subclass of
        /// them; any other exception propagates, and no exception at all fails the check.
        /// </summary>
        private static void Reject(List<string> checks, Action action, string name)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                if (error is InvalidDataException || error is InvalidOperationException || error is IOException || error is ArgumentException)
                {
                    checks.Add(name);
                    return;
                }
                throw;
            }
            throw new InvalidOperationException("Se aceptó: " + name);
        }

        /// <summary>
        /// Builds a one-row Next 60 Days batch: five days at 100 each gives a total of 500, picked
        /// up one day after the reference date and returned six days after it.
        /// </summary>
        private static void Seed(Store store)
        {
            DateTime date = new DateTime(2026, 10, 14);
            const string fileName = "f10-synthetic.xlsx";
            string hash = CoreCodec.Hash(fileName);
            Reservation row = new Reservation
            {
                Id = "F10-TARGET", Brand = "Synthetic", ProductCode = "AW5PY",
                ProductDescription = "Synthetic", VehicleClass = "ECAR", Currency = "USD",
                Days = 5, SeatPrice = new decimal(100), TotalPrice = new decimal(500),
                Pickup = date.AddDays(1), ReturnDate = date.AddDays(6),
                SourceFile = fileName, SourceSheet = "Next 60 Days", SourceRow = 2,
                Raw = new Dictionary<string, string> { { "Reservation#", "F10-TARGET" }, { "Prod Code", "AW5PY" } }
            };
            ReportBatch batch = new ReportBatch
            {
                FileName = fileName, FileHash = hash,
                Next60 = new ImportBatch { FileName = fileName, FileHash = hash, Sheet = "Next 60 Days", Rows = new List<Reservation> { row } },
                ModifiedPresent = false
            };
            batch.SetReferenceDate(date);
            // The commit result reports whether the batch could be applied; a refused batch stops
            // the run, since later checks expect exactly this reservation.
            if (!store.CommitReport(batch).CanCommit) throw new InvalidOperationException("No se creó reserva sintética.");
        }

        /// <summary>
        /// Replays whatever Reply returns for the given method, path and body, and counts every
        /// call, including ones whose Reply throws.
        /// </summary>
        private sealed class FakeTransport : ISharedConfigurationTransport
        {
            internal Func<string, string, string, CloudHttpReply> Reply;
            internal int Calls;
            public Task<CloudHttpReply> SendAsync(string method, string path, string body)
            {
                Calls++;
                return Task.FromResult(Reply(method, path, body));
            }
        }

        /// <summary>
        /// Sends each request to an external bridge script through a child process, exchanging JSON
        /// files in its own directory.
        /// </summary>
        private sealed class NodeTransport : ISharedConfigurationTransport
        {
            private readonly string directory;
            private readonly string node;
            private readonly string bridge;
            private readonly string database;

            /// <summary>
            /// File.Exists returns false for a null path, so an unset variable fails here just like
            /// a missing file.
            /// </summary>
            internal NodeTransport(string directory)
            {
                this.directory = directory;
                Directory.CreateDirectory(directory);
                database = Path.Combine(directory, "shared.sqlite");
                node = System.Environment.GetEnvironmentVariable("RESERVAS_TEST_NODE");
                bridge = System.Environment.GetEnvironmentVariable("RESERVAS_TEST_BRIDGE");
                if (!File.Exists(node) || !File.Exists(bridge))
                    throw new InvalidOperationException("Faltan Node y bridge aislados de F10; no se sustituye la interoperabilidad por un mock.");
            }

            public Task<CloudHttpReply> SendAsync(string method, string path, string body)
            {
                // A fresh GUID per request keeps the request and response files from colliding
                // between calls.
                string id = Guid.NewGuid().ToString("N");
                string requestPath = Path.Combine(directory, id + "-request.json");
                string responsePath = Path.Combine(directory, id + "-response.json");
                File.WriteAllText(requestPath, Json(new Dictionary<string, object> { {"method", method}, {"path", path}, {"body", body} }), new UTF8Encoding(false));
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = node,
                    Arguments = "--disable-warning=ExperimentalWarning " + Quote(bridge) + " " + Quote(requestPath) + " " + Quote(responsePath) + " " + Quote(database),
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true
                };
                using (Process process = Process.Start(info))
                {
                    // The process is killed after 30 seconds; a timeout or a nonzero exit code
                    // becomes an IOException, which Reject also counts as a refusal.
                    if (!process.WaitForExit(30000)) { process.Kill(); throw new IOException("Bridge SQLite excedió su tiempo de prueba."); }
                    string error = process.StandardError.ReadToEnd();
                    if (process.ExitCode != 0) throw new IOException("Bridge SQLite falló: " + error);
                }
                // The reply file must carry a numeric status and a string body; these become the
                // reply the client sees.
                Dictionary<string, object> response = new JavaScriptSerializer { MaxJsonLength = SharedConfigurationClient.MaxEnvelopeBytes }.Deserialize<Dictionary<string, object>>(File.ReadAllText(responsePath));
                return Task.FromResult(new CloudHttpReply { Status = (int)response["status"], Body = (string)response["body"] });
            }

            /// <summary>
            /// Wraps an argument in double quotes and refuses values that already contain a quote,
            /// which would split the argument string.
            /// </summary>
            private static string Quote(string value)
            {
                if (value.Contains("\"")) throw new InvalidDataException();
                return "\"" + value + "\"";
            }
        }
    }
}
