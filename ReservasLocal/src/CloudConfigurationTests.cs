/*
 * Runs one end-to-end pass of the cloud configuration feature against two new SQLite stores and an
 * in-memory transport, and returns the labels of every check that held. Both clients share that
 * transport, so it acts as a single remote profile whose payload and revision both equipment
 * copies read and overwrite. The run creates a key on store A, links store B with it, and checks
 * encryption round trips and tampering. It then saves, downloads and imports a configuration, and
 * checks rejected conflicts, forged replies, remote errors and bad payloads. Check and Reject stop
 * the whole run with an InvalidOperationException carrying the label of the first expectation that
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal
{
    public static class CloudConfigurationTests
    {
        public static Dictionary<string, object> Run(string catalogPath, string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            var first = Path.Combine(dataDir, "a.sqlite");
            var second = Path.Combine(dataDir, "b.sqlite");
            // Both databases must be new so that no key or preference left by an earlier run
            // affects linking, such as CreateProfile refusing to replace an existing key.
            if (File.Exists(first) || File.Exists(second)) throw new IOException("Las pruebas requieren bases nuevas.");
            var checks = new List<string>();
            using (var storeA = new Store(first))
            using (var storeB = new Store(second))
            {
                // One transport instance serves both clients, so a save by clientA is what clientB
                // later downloads and what its stale-revision save collides with.
                var transport = new FakeTransport();
                var clientA = new CloudConfigurationClient(storeA, transport);
                var clientB = new CloudConfigurationClient(storeB, transport);
                Check(checks, !clientA.IsLinked, "sin perfil no se simula una vinculación");
                Reject(checks, () => clientA.DownloadAsync().GetAwaiter().GetResult(), "leer sin clave falla sin escribir preferencias");

                var key = clientA.CreateProfile();
                var binary = CloudConfigurationClient.ParseKey(key);
                // From here on the transport answers 403 to any token other than the one derived
                // from this key.
                transport.AllowedToken = CloudConfigurationClient.Token(binary);
                // The expected length of 47 matches the non-canonical case below, "RA1-" plus 43
                // characters, which has the right length but invalid characters and must still be
                // rejected.
                Check(checks, key.Length == 47 && CloudConfigurationClient.FormatKey(binary) == key, "clave aleatoria de 256 bits con formato canónico recuperable");
                Check(checks, clientA.IsLinked && clientA.RecoveryCode == key, "clave local protegida por usuario de Windows puede reabrirse");
                var storedKeyBlob = storeA.GetPreference("cloud.configuration.key.v1");
                Check(checks, !storedKeyBlob.Contains(key) && !storedKeyBlob.Contains(Convert.ToBase64String(binary)), "preferencia local no almacena la clave en claro");
                Reject(checks, () => clientA.CreateProfile(), "no reemplazar silenciosamente una clave existente");
                foreach (var bad in new[] { "", key + "x", key.Replace("RA1-", "RA2-"), "RA1-" + new string('!', 43) })
                    Reject(checks, () => CloudConfigurationClient.ParseKey(bad), "rechazo de clave no canónica");

                // The shared profile has never been written, so the transport replies with a null
                // payload, revision 0 and a null updatedAt; the preview must accept that without
                // linking store B.
                var emptyPreview = clientB.PreviewLinkAsync(key).GetAwaiter().GetResult();
                Check(checks, emptyPreview != null && emptyPreview.Revision == 0 && emptyPreview.Document == null && !clientB.IsLinked, "perfil autorizado vacío se verifica sin vincular ni importar");
                clientB.Link(key);
                Check(checks, clientB.IsLinked && clientB.RecoveryCode == key, "segundo equipo se vincula con la misma clave");

                var configurationA = new ClientConfigurationService(storeA, new Catalog(catalogPath));
                configurationA.SaveProduct("AW", new[] { "CDW", "TPL" });
                var document = configurationA.Export(96);
                // Encrypting the same document twice with the same key must give different base64
                // strings; otherwise identical saves would be recognisable on the server.
                var first_ciphertext = CloudConfigurationClient.Encrypt(binary, document);
                var second_ciphertext = CloudConfigurationClient.Encrypt(binary, document);
                Check(checks, first_ciphertext != second_ciphertext, "cada guardado usa un IV aleatorio");
                Check(checks, ClientConfigurationService.Encode(CloudConfigurationClient.Decrypt(binary, first_ciphertext)) == ClientConfigurationService.Encode(document), "cifrado autenticado conserva configuración exacta");
                Check(checks, transport.AllowedToken != key.Substring(4) && !first_ciphertext.Contains("Products"), "token derivado y contenido cifrado separados de clave maestra y preferencias");
                var wrongKey = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(wrongKey);
                Reject(checks, () => CloudConfigurationClient.Decrypt(wrongKey, first_ciphertext), "clave incorrecta rechazada antes de aplicar configuración");
                var raw = Convert.FromBase64String(first_ciphertext);
                // One bit is flipped at each of four offsets, including the first and last byte,
                // and every altered blob must make Decrypt throw.
                foreach (var index in new[] { 0, 8, 25, raw.Length - 1 })
                {
                    var altered = (byte[])raw.Clone(); altered[index] ^= 1;
                    Reject(checks, () => CloudConfigurationClient.Decrypt(binary, Convert.ToBase64String(altered)), "rechaza alteración de cabecera, IV, cifrado o MAC");
                }
                Reject(checks, () => CloudConfigurationClient.Decrypt(binary, first_ciphertext + "\n"), "rechaza base64 no canónico");
                Reject(checks, () => CloudConfigurationClient.Decrypt(binary, new string('A', 1_500_001)), "rechaza respuesta cifrada excesiva");

                // Expected revision 0 matches the transport's initial revision, so the PUT is
                // accepted and the stored revision becomes 1.
                var saved = clientA.SaveAsync(document, 0).GetAwaiter().GetResult();
                Check(checks, saved.Revision == 1 && saved.UpdatedAtUtc.Kind == DateTimeKind.Utc, "guardado confirma revisión y fecha del servidor");
                Check(checks, transport.LastToken == transport.AllowedToken && !transport.LastBody.Contains(key) && !transport.LastBody.Contains("AW\":") && !transport.LastBody.Contains("cloud.configuration.key"), "petición sólo contiene cifrado, revisión y token derivado");
                var preferencesBeforeDownload = storeB.ReadClientPreferences();
                var downloaded = clientB.DownloadAsync().GetAwaiter().GetResult();
                // DownloadAsync only returns the validated document; the preference count on store
                // B must be unchanged until Import is called explicitly.
                Check(checks, downloaded.Revision == 1 && storeB.ReadClientPreferences().Count == preferencesBeforeDownload.Count, "descarga valida sin aplicar cambios locales");
                var configurationB = new ClientConfigurationService(storeB, new Catalog(catalogPath));
                var result = configurationB.Import(downloaded.Document, 96);
                Check(checks, File.Exists(result.BackupPath) && configurationB.GetCoverageChoices("AW", false).Single(c => c.Code == "CDW").Included, "importación explícita conserva respaldo SQLite y aplica preferencias");
                // clientA moves the revision from 1 to 2, so clientB's PUT with expected revision
                // 1 gets a 409 and SaveAsync must throw without the transport storing anything.
                clientA.SaveAsync(document, 1).GetAwaiter().GetResult();
                Reject(checks, () => clientB.SaveAsync(document, 1).GetAwaiter().GetResult(), "revisión obsoleta no sobrescribe una modificación concurrente");
                Check(checks, transport.Revision == 2, "conflicto conserva revisión y contenido anteriores");

                // ReplyOverride is returned to any authorised request without touching the stored
                // payload or revision, so these three cases test only how SaveAsync judges the
                // reply.
                transport.ReplyOverride = "{\"payload\":null,\"revision\":0,\"updatedAt\":null}";
                Reject(checks, () => clientA.SaveAsync(document, 2).GetAwaiter().GetResult(), "respuesta vacía de PUT no confirma un guardado");
                transport.ReplyOverride = new JavaScriptSerializer().Serialize(new
                {
                    payload = transport.Payload,
                    revision = 99,
                    updatedAt = "2026-10-05T22:00:00.000Z"
                });
                // Expected revision 2 should lead to revision 3, so a reply claiming 99 must not
                // count as a confirmed save.
                Reject(checks, () => clientA.SaveAsync(document, 2).GetAwaiter().GetResult(), "revisión inesperada de PUT no confirma un guardado");
                transport.ReplyOverride = new JavaScriptSerializer().Serialize(new
                {
                    payload = transport.Payload,
                    revision = 3,
                    updatedAt = "2026-10-05T22:00:00.000Z"
                });
                // The revision fits, but the payload is the one already stored rather than the
                // bytes just sent, so the save must still be rejected.
                Reject(checks, () => clientA.SaveAsync(document, 2).GetAwaiter().GetResult(), "contenido anterior de PUT no confirma los bytes enviados");
                transport.ReplyOverride = null;

                var portable = ClientConfigurationService.Encode(configurationB.Export(96));
                Check(checks, !portable.Contains(key) && !portable.Contains(storedKeyBlob) && !portable.Contains("cloud.configuration"), "claves y rutas nunca forman parte del archivo portable");
                // ForceStatus takes priority over the token check, so each status, including the
                // 302 redirect, reaches the client even with a valid token.
                foreach (var status in new[] { 401, 403, 404, 413, 429, 503, 302 })
                {
                    transport.ForceStatus = status;
                    Reject(checks, () => clientB.DownloadAsync().GetAwaiter().GetResult(), "error remoto no modifica configuración local");
                }
                transport.ForceStatus = 0;
                // The payload is valid base64 but not a valid encryption of a document, so the
                // download must fail before anything can be imported.
                transport.Payload = Convert.ToBase64String(new byte[80]);
                Reject(checks, () => clientB.DownloadAsync().GetAwaiter().GetResult(), "payload remoto inválido no llega a la importación");
                // After the forced errors and the bad payload, the CDW choice imported earlier on
                // store B must still be included.
                Check(checks, configurationB.GetCoverageChoices("AW", false).Single(c => c.Code == "CDW").Included, "fallos de red, límites y contenido conservan selecciones locales");
                Check(checks, new CloudConfigurationClient(storeA, transport).RecoveryCode == key, "reabrir cliente conserva vinculación protegida");

                // The ciphertext and the key that opens it are left as plain text files in dataDir
                // after the run.
                File.WriteAllText(Path.Combine(dataDir, "interop-payload.txt"), first_ciphertext);
                File.WriteAllText(Path.Combine(dataDir, "interop-key.txt"), key);
            }
            // Reaching this point means every Check passed, so "passed" is always true here; a
            // failure never returns and throws instead.
            return new Dictionary<string, object> {
                { "passed", true }, { "checks", checks }, { "count", checks.Count },
                { "transport", "synthetic; HTTP/D1 real se verifica por separado" }
            };
        }

        /// <summary>
        /// Records the label only when the condition holds, so the returned list shows which
        /// expectations ran, in order, up to the first failure.
        /// </summary>
        private static void Check(List<string> checks, bool value, string label)
        {
            if (!value) throw new InvalidOperationException(label);
            checks.Add(label);
        }

        /// <summary>
        /// Any exception thrown by the action counts as a rejection, whatever its type or cause;
        /// the action completing normally fails the check.
        /// </summary>
        private static void Reject(List<string> checks, Action action, string label)
        {
            bool failed = false;
            try { action(); } catch (Exception) { failed = true; }
            Check(checks, failed, label);
        }

        /// <summary>
        /// An in-memory server for one profile that checks the token, keeps a single payload and
        /// revision, and applies optimistic concurrency on PUT.
        /// </summary>
        private sealed class FakeTransport : ICloudConfigurationTransport
        {
            internal string AllowedToken, Payload, ReplyOverride;
            internal int Revision;
            internal int ForceStatus;
            internal string LastBody, LastToken;

            public Task<CloudHttpReply> SendAsync(string method, string token, string body)
            {
                // Locking on the instance makes reading and updating Payload and Revision atomic
                // for each request.
                lock (this)
                {
                    LastToken = token; LastBody = body;
                    // Status is chosen in this order: a forced status, then 403 for a token that
                    // does not match, otherwise 200.
                    int status = ForceStatus != 0 ? ForceStatus : token != AllowedToken ? 403 : 200;
                    if (status != 200) return Task.FromResult(new CloudHttpReply { Status = status, Body = "{}" });
                    if (ReplyOverride != null)
                        return Task.FromResult(new CloudHttpReply { Status = 200, Body = ReplyOverride });
                    if (method == "PUT")
                    {
                        // MaxJsonLength is raised above the serializer default so request bodies
                        // carrying payloads of up to about 1.5 million characters still
                        // deserialize.
                        var parsed = new JavaScriptSerializer { MaxJsonLength = 1_600_000 }.Deserialize<Dictionary<string, object>>(body);
                        // A PUT whose expectedRevision differs from the stored one gets a 409 and
                        // leaves the payload and revision unchanged.
                        if ((int)parsed["expectedRevision"] != Revision)
                            return Task.FromResult(new CloudHttpReply { Status = 409, Body = "{}" });
                        Payload = (string)parsed["payload"]; Revision++;
                    }
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 1_600_000 };
                    // GET and PUT return the same shape; updatedAt is null only while nothing has
                    // been saved, that is while the revision is 0.
                    return Task.FromResult(new CloudHttpReply { Status = status, Body = serializer.Serialize(new Dictionary<string, object> {
                        { "payload", Payload }, { "revision", Revision },
                        { "updatedAt", Revision == 0 ? null : "2026-10-05T22:00:00.000Z" }
                    }) });
                }
            }
        }
    }
}
