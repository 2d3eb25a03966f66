/*
 * Checks a fixed HTTPS update origin for a signed release manifest and downloads the installer it
 * describes. CheckAsync fetches the manifest and its detached signature for the configured
 * architecture. Parse verifies the RSA signature over the raw bytes before reading any JSON, then
 * returns an UpdateRelease or null. DownloadAsync first re-parses that release's stored manifest
 * bytes through Revalidate. It then streams the installer into a staging directory, enforcing the
 * signed size and SHA-256 along the way, and returns a PreparedUpdate. On any failure the staged
 * files are deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal {
    public sealed class AppUpdateClient {
        /// <summary>
        /// Limits checked while reading, so a response with no declared length still cannot grow
        /// past them. The installer limit is 25 MiB (26,214,400 bytes).
        /// </summary>
        public const int MaximumManifestBytes = 16 * 1024, MaximumSignatureBytes = 4096;
        public const long MaximumInstallerBytes = 25L * 1024 * 1024;
        /// <summary>
        /// The key is kept as XML, and each verification builds and disposes its own RSA instance
        /// from it.
        /// </summary>
        readonly Uri baseUri; readonly string publicKey, architecture; readonly Version currentVersion; readonly IUpdateTransport transport; readonly int timeoutMilliseconds;
        /// <summary>
        /// Throws on invalid byte sequences instead of replacing them, so malformed UTF-8 in the
        /// manifest or signature raises an exception rather than being altered.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// The default timeout of 120000 ms applies in full to installer downloads; CheckAsync caps
        /// it at 30 s.
        /// </summary>
        public AppUpdateClient(Uri baseUri, string publicKeyXml, string architecture, Version currentVersion)
            : this(baseUri, publicKeyXml, architecture, currentVersion, new UpdateHttpTransport(), 120000) { }
        internal AppUpdateClient(Uri uri, string key, string arch, Version current, IUpdateTransport transport, int timeoutMilliseconds) {
            // The origin must be a bare HTTPS root on the default port, such as one with path "/"
            // and nothing else. Every Resource path then resolves directly under that root.
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/") throw new ArgumentException("El origen de actualizaciones debe ser una raíz HTTPS sin credenciales ni parámetros.");
            if (arch != "x64" && arch != "x86") throw new ArgumentException("Arquitectura inválida.");
            if (current == null || current.Build < 0 || current.Revision < 0) throw new ArgumentException("La versión actual debe tener cuatro componentes.");
            if (transport == null || timeoutMilliseconds <= 0) throw new ArgumentException("Transporte inválido.");
            // Parses the key once up front so a private key or one under 2048 bits fails at
            // construction instead of at the first check.
            using (RSACryptoServiceProvider trial = CreateRsa(key)) { if (!trial.PublicOnly || trial.KeySize < 2048) throw new ArgumentException("Se requiere una clave RSA pública de al menos 2048 bits."); }
            baseUri = uri; publicKey = key; architecture = arch; currentVersion = current; this.transport = transport; this.timeoutMilliseconds = timeoutMilliseconds;
        }
        static RSACryptoServiceProvider CreateRsa(string xml) {
            var rsa = new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false };
            // The provider is disposed only when parsing fails; on success the caller owns it.
            try { rsa.FromXmlString(xml); return rsa; } catch { rsa.Dispose(); throw; }
        }
        Uri Resource(string path) {
            Uri u = new Uri(baseUri, path);
            // Rechecks the resolved URI so that a path such as "//host/x" cannot move the request
            // to another host, port or scheme.
            if (u.Scheme != Uri.UriSchemeHttps || u.Host != baseUri.Host || u.Port != baseUri.Port || u.UserInfo.Length != 0) throw new UpdateException("Origen de descarga inválido.");
            return u;
        }
        static void ValidateResponse(UpdateResponse response, Uri expected, long limit) {
            // An exact match on the final URI means any redirect is treated as a failure. Length
            // -1 is taken as "unknown", and any other negative value is rejected.
            if (response == null || response.Stream == null || response.Uri == null || !string.Equals(response.Uri.AbsoluteUri, expected.AbsoluteUri, StringComparison.Ordinal) || response.Status != HttpStatusCode.OK) throw new UpdateException("La descarga cambió de origen o devolvió una respuesta inválida.");
            if (response.Length > limit || response.Length < -1) throw new UpdateException("La descarga supera el tamaño permitido.");
        }
        /// <summary>
        /// Buffers a whole response of at most limit bytes and always disposes it. When a length
        /// was declared, the byte count read must equal it.
        /// </summary>
        async Task<byte[]> ReadSmallAsync(Uri uri, int limit, CancellationToken token) {
            UpdateResponse response = await transport.OpenAsync(uri, token).ConfigureAwait(false);
            try {
                ValidateResponse(response, uri, limit);
                using (MemoryStream buffer = new MemoryStream()) {
                    byte[] chunk = new byte[4096]; int n;
                    while ((n = await response.Stream.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false)) > 0) {
                        token.ThrowIfCancellationRequested();
                        // Checked before writing, so with limit 4096 and 4000 bytes already
                        // buffered, a 200-byte chunk fails.
                        if (buffer.Length + n > limit) throw new UpdateException("La descarga supera el tamaño permitido.");
                        buffer.Write(chunk, 0, n);
                    }
                    token.ThrowIfCancellationRequested();
                    if (response.Length >= 0 && response.Length != buffer.Length) throw new UpdateException("Descarga incompleta.");
                    return buffer.ToArray();
                }
            } finally { response.Dispose(); }
        }
        /// <summary>
        /// Returns null when the signed version equals the current one. Parse rejects lower
        /// versions, so a non-null result is always newer.
        /// </summary>
        public async Task<UpdateRelease> CheckAsync(CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                timeout.CancelAfter(Math.Min(timeoutMilliseconds, 30000));
                try {
                    byte[] manifest = await ReadSmallAsync(Resource(architecture + "/latest.json"), MaximumManifestBytes, timeout.Token).ConfigureAwait(false);
                    // The manifest and signature are fetched one after the other and share the
                    // same deadline.
                    byte[] signature = await ReadSmallAsync(Resource(architecture + "/latest.sig"), MaximumSignatureBytes, timeout.Token).ConfigureAwait(false);
                    var release = Parse(manifest, signature);
                    return release.Version == currentVersion ? null : release;
                } catch (Exception error) { throw Translate(error, cancellationToken, timeout.Token); }
            }
        }
        /// <summary>
        /// The deadline token is linked to the caller's token, so it is also cancelled when the
        /// caller cancels. The caller is checked first so that a user cancellation is reported as
        /// OperationCanceledException and not as a timeout.
        /// </summary>
        static Exception Translate(Exception error, CancellationToken caller, CancellationToken deadline) {
            if (caller.IsCancellationRequested) return new OperationCanceledException(caller);
            if (deadline.IsCancellationRequested) return new UpdateException("La actualización excedió el tiempo de espera.", error);
            if (error is UpdateException) return error;
            return new UpdateException("No se pudo verificar o descargar la actualización.", error);
        }
        UpdateRelease Parse(byte[] manifest, byte[] signatureText) {
            // Repeats the size limits because Revalidate passes bytes that did not go through
            // ReadSmallAsync.
            if (manifest.Length == 0 || manifest.Length > MaximumManifestBytes || signatureText.Length == 0 || signatureText.Length > MaximumSignatureBytes) throw new UpdateException("Metadatos de actualización inválidos.");
            if (manifest.Length >= 3 && manifest[0] == 0xEF && manifest[1] == 0xBB && manifest[2] == 0xBF) throw new UpdateException("El manifiesto debe ser UTF-8 sin BOM.");
            string sig = StrictUtf8.GetString(signatureText).Trim();
            // Surrounding whitespace is trimmed, but inner whitespace or URL-safe characters are
            // rejected. A Base64 length that is not a multiple of four can still make
            // FromBase64String throw, which the callers wrap.
            if (!Regex.IsMatch(sig, @"\A[A-Za-z0-9+/]+={0,2}\z")) throw new UpdateException("Firma inválida.");
            byte[] signature = Convert.FromBase64String(sig);
            using (RSACryptoServiceProvider rsa = CreateRsa(publicKey))
            using (SHA256 sha = SHA256.Create()) if (!rsa.VerifyData(manifest, sha, signature)) throw new UpdateException("La firma de la actualización no es válida.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes, RecursionLimit = 8 };
            var fields = serializer.DeserializeObject(StrictUtf8.GetString(manifest)) as Dictionary<string, object>;
            // Exactly eight keys are allowed: schema, appId, version, architecture, installer,
            // sha256, notes and size. An extra or missing key fails, either here or in Text.
            if (fields == null || fields.Count != 8 || !fields.ContainsKey("schema") || !(fields["schema"] is int) || (int)fields["schema"] != 1 || Text(fields, "appId") != "SyteFenLocal") throw new UpdateException("Esquema de actualización inválido.");
            string version = Text(fields, "version"); Version parsed;
            if (!Regex.IsMatch(version, @"\A(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\z") || !Version.TryParse(version, out parsed)) throw new UpdateException("Versión inválida.");
            // An equal version is allowed here; CheckAsync turns it into null, and Revalidate
            // rejects it.
            if (parsed < currentVersion) throw new UpdateException("Se rechazó una actualización a una versión anterior.");
            string arch = Text(fields, "architecture"), file = Text(fields, "installer"), hash = Text(fields, "sha256"), notes = Text(fields, "notes");
            if (arch != architecture) throw new UpdateException("La actualización corresponde a otra arquitectura.");
            string expectedShortName = "SyteFen-" + parsed.ToString(3), expectedLongName = "SyteFen-" + parsed.ToString(4);
            if (file != expectedShortName + "-Windows-" + arch + ".exe") {
                if (file != expectedLongName + "-Windows-" + arch + ".exe") throw new UpdateException("Nombre o ruta del instalador inválidos.");
            }
            if (parsed.Revision != 0 && file == expectedShortName + "-Windows-" + arch + ".exe") throw new UpdateException("El nombre del instalador omite la revisión.");
            long size; object s;
            // The serializer yields int or long for integers. NumberStyles.None rejects a minus
            // sign, and the range 1 to 25 MiB is then enforced.
            if (!fields.TryGetValue("size", out s) || (!(s is int) && !(s is long) || !long.TryParse(Convert.ToString(s, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out size) || size <= 0 || size > MaximumInstallerBytes)) throw new UpdateException("Tamaño de instalador inválido.");
            if (!Regex.IsMatch(hash, @"\A[0-9a-fA-F]{64}\z") || notes.Length > 2000 || notes.IndexOf('\0') >= 0) throw new UpdateException("Hash o descripción inválidos.");
            // The hash is stored in lowercase so that it compares directly with VerifyFile's
            // lowercase hex.
            return new UpdateRelease(parsed, arch, file, size, hash.ToLowerInvariant(), notes, manifest, signatureText);
        }
        /// <summary>
        /// Throws when the field is missing or is not a JSON string, including when it is a number
        /// or null.
        /// </summary>
        static string Text(Dictionary<string, object> fields, string name) { object o; if (!fields.TryGetValue(name, out o) || !(o is string)) throw new UpdateException("Campo de actualización inválido: " + name); return (string)o; }
        /// <summary>
        /// Re-verifies the stored manifest and signature and compares every field. An UpdateRelease
        /// whose properties no longer match the signed bytes is therefore refused. It also requires
        /// a strictly newer version.
        /// </summary>
        internal void Revalidate(UpdateRelease release) {
            if (release == null) throw new ArgumentNullException("release");
            UpdateRelease parsed;
            try { parsed = Parse(release.Manifest, release.Signature); }
            catch (UpdateException) { throw; }
            catch (Exception exception) { throw new UpdateException("Los metadatos preparados dejaron de ser válidos.", exception); }
            if (parsed.Version != release.Version || parsed.Architecture != release.Architecture || parsed.Installer != release.Installer || parsed.Size != release.Size || parsed.Sha256 != release.Sha256 || parsed.Notes != release.Notes || parsed.Version <= currentVersion)
                throw new UpdateException("La actualización preparada no coincide con el manifiesto firmado.");
        }
        public async Task<PreparedUpdate> DownloadAsync(UpdateRelease release, string dataDirectory, IProgress<int> progress, CancellationToken cancellationToken) {
            // Revalidate runs outside the try block, so its errors are not passed through
            // Translate and no staging directory is created.
            Revalidate(release); cancellationToken.ThrowIfCancellationRequested();
            UpdateStaging staging = null; bool ready = false;
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                timeout.CancelAfter(timeoutMilliseconds);
                try {
                    staging = new UpdateStaging(dataDirectory);
                    // Safe to combine, because Parse restricts Installer to the fixed file-name
                    // pattern.
                    string final = Path.Combine(staging.Directory, release.Installer);
                    Uri uri = Resource("releases/" + release.Installer);
                    UpdateResponse response = await transport.OpenAsync(uri, timeout.Token).ConfigureAwait(false);
                    try {
                        ValidateResponse(response, uri, release.Size);
                        // A declared length must equal the signed size exactly; ValidateResponse
                        // only checked the upper bound.
                        if (response.Length >= 0 && response.Length != release.Size) throw new UpdateException("El tamaño anunciado no coincide con el manifiesto.");
                        // CreateNew fails if the file already exists rather than overwriting it.
                        using (FileStream file = new FileStream(final, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.Asynchronous)) {
                            // These checks run on the open handle before any byte is written.
                            UpdateStaging.ValidateHandle(file.SafeFileHandle, false); UpdateStaging.ValidateFinalPath(file.SafeFileHandle, final);
                            byte[] buffer = new byte[65536]; long total = 0; int n; if (progress != null) progress.Report(0);
                            while ((n = await response.Stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                                timeout.Token.ThrowIfCancellationRequested(); total += n;
                                if (total > release.Size) throw new UpdateException("El instalador supera el tamaño firmado.");
                                await file.WriteAsync(buffer, 0, n, timeout.Token).ConfigureAwait(false);
                                // Reports 0 to 99 while downloading, and 100 only once the result
                                // exists. For a size of 1000 with 500 bytes read, 500*99/1000
                                // gives 49.
                                if (progress != null) progress.Report((int)(total * 99 / release.Size));
                            }
                            timeout.Token.ThrowIfCancellationRequested();
                            if (total != release.Size) throw new UpdateException("Descarga de instalador incompleta.");
                            // The data is flushed to disk before hashing, and the hash is read
                            // back from the same open handle.
                            file.Flush(true); file.Position = 0; VerifyFile(file, release);
                        }
                    } finally { response.Dispose(); }
                    timeout.Token.ThrowIfCancellationRequested();
                    // ready is set only after PreparedUpdate is built, so any earlier failure
                    // makes the finally block call DeleteFailed on the staging directory.
                    var result = new PreparedUpdate(this, release, staging, final); if (progress != null) progress.Report(100); ready = true; return result;
                } catch (Exception error) { throw Translate(error, cancellationToken, timeout.Token); }
                finally { if (!ready && staging != null) staging.DeleteFailed(); }
            }
        }
        /// <summary>
        /// Checks the length first and then hashes from position 0. The same verification can
        /// therefore be repeated on a reopened file stream.
        /// </summary>
        internal static void VerifyFile(FileStream file, UpdateRelease release) {
            if (file.Length != release.Size) throw new UpdateException("El tamaño del instalador cambió.");
            file.Position = 0;
            using (SHA256 sha = SHA256.Create()) {
                string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                if (actual != release.Sha256) throw new UpdateException("El hash del instalador no coincide con la actualización firmada.");
            }
        }
    }
}
