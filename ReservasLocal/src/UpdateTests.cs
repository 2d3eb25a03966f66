/*
 * Exercises the update client end to end against an in-memory feed, a real RSA key and real files
 * under the given directory, and turns the outcome into an exit code. Run builds signed manifests
 * with Make, serves them through Feed, and drives the client through Check and Download, which
 * block on the async calls. Each passing check appends its name to the static Checks list. The
 * first failed Assert or unexpected exception stops the run, writes failure.txt and returns 1.
 * Feed state is changed between steps, so the order of the steps matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal {
	public static class UpdateTests {
		/// <summary>
		/// Stands in for the transport. It serves the manifest for paths ending in .json, the
		/// signature for .sig and the installer for anything else. It reads the current field
		/// values on every call, so changes made after Check affect a later Download.
		/// </summary>
		private sealed class Feed : IUpdateTransport {
			internal byte[] Manifest;
			internal byte[] Signature;
			internal byte[] Installer;
			/// <summary>
			/// Overrides the reported length. Null reports the real byte count, and -1 is used
			/// below to model a response whose length is not known.
			/// </summary>
			internal long? AdvertisedLength;
			/// <summary>
			/// When set, the response claims to come from this URI instead of the requested one.
			/// </summary>
			internal string ChangedUri;
			internal bool SlowOpen;
			internal bool SlowRead;
			/// <summary>
			/// Absolute paths in call order; the assertions check both the exact paths and how many
			/// requests were made.
			/// </summary>
			internal readonly List<string> Requests = new List<string>();
			internal HttpStatusCode Status = HttpStatusCode.OK;
			public async Task<UpdateResponse> OpenAsync(Uri uri, CancellationToken token) {
				// The path is recorded before the cancellation check, so even a token that is
				// already cancelled counts a request here. The pre-cancelled test expects zero
				// requests, so it needs the client to stop before calling the transport at all.
				Requests.Add(uri.AbsolutePath);
				token.ThrowIfCancellationRequested();
				// Three seconds is far longer than the 50 ms tokens and timeout used below, so
				// those always expire during this delay.
				if (SlowOpen) await Task.Delay(3000, token);
				byte[] bytes = uri.AbsolutePath.EndsWith(".json") ? Manifest : uri.AbsolutePath.EndsWith(".sig") ? Signature : Installer;
				return new UpdateResponse {
					Uri = ChangedUri == null ? uri : new Uri(ChangedUri),
					Status = Status,
					Stream = SlowRead ? (Stream)new DelayedStream(bytes) : new MemoryStream(bytes, false),
					Length = AdvertisedLength ?? bytes.Length
				};
			}
		}
		/// <summary>
		/// Delays every ReadAsync by three seconds while honouring the token, so cancellation lands
		/// in the read phase rather than at open.
		/// </summary>
		private sealed class DelayedStream : MemoryStream {
			internal DelayedStream(byte[] bytes) : base(bytes, false) {}
			public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) {
				await Task.Delay(3000, token);
				return await base.ReadAsync(buffer, offset, count, token);
			}
		}
		/// <summary>
		/// Collects every reported percentage in order, for the check on the first and last values.
		/// </summary>
		private sealed class ProgressRecorder : IProgress<int> {
			internal readonly List<int> Values = new List<int>();
			public void Report(int value) { Values.Add(value); }
		}
		/// <summary>
		/// Throws on failure, so the whole run stops at the first broken check; only the names of
		/// passing checks are recorded.
		/// </summary>
		private static void Assert(bool condition, string name) {
			if (!condition) throw new Exception("Falló: " + name);
			Checks.Add(name);
		}
		/// <summary>
		/// Only UpdateException counts as a rejection. Any other exception escapes to Run's catch
		/// and fails the run, so these checks also pin the exception type.
		/// </summary>
		private static void Rejected(Action action, string name) {
			bool rejected = false;
			try { action(); } catch (UpdateException) { rejected = true; }
			Assert(rejected, name);
		}
		/// <summary>
		/// Same pattern for constructor argument checks, which pass when ArgumentException or a
		/// derived type is thrown.
		/// </summary>
		private static void BadArgument(Action action, string name) {
			bool rejected = false;
			try { action(); } catch (ArgumentException) { rejected = true; }
			Assert(rejected, name);
		}
		/// <summary>
		/// Lowercase hex without separators; for example, bytes 0xAB 0x01 give "ab01". This is the
		/// form placed in the manifest's sha256 field.
		/// </summary>
		private static string Hash(byte[] bytes) {
			using(SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
		}
		/// <summary>
		/// The signature is carried as ASCII Base64 text of the RSA SHA-256 signature over the
		/// exact manifest bytes.
		/// </summary>
		private static byte[] Sign(RSACryptoServiceProvider key, byte[] manifest) {
			using(SHA256 hash = SHA256.Create()) return Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(manifest, hash)));
		}
		/// <summary>
		/// Builds a valid feed: a default 8193-byte installer, a manifest whose size and sha256
		/// match it, and a signature over the serialized manifest. The mutation runs before
		/// serialization and signing, so every BadManifest case is correctly signed and can only be
		/// rejected on its content.
		/// </summary>
		private static Feed Make(RSACryptoServiceProvider key, Action<Dictionary<string, object>> mutate = null, byte[] content = null) {
			byte[] installer = content ?? new byte[8193];
			// Fills a repeating pattern in which the byte cast wraps; for example, index 7 gives
			// 259, stored as 3.
			if (content == null) for (int index = 0; index < installer.Length; index++) installer[index] = (byte)unchecked(index * 37);
			Dictionary<string, object> manifest = new Dictionary<string, object> {
				{"schema", 1}, {"appId", "SyteFenLocal"}, {"version", "1.2.0.0"},
				{"architecture", "x64"}, {"installer", "SyteFen-1.2.0-Windows-x64.exe"},
				{"size", installer.Length}, {"sha256", Hash(installer)}, {"notes", "Actualización de prueba, sin datos personales."}
			};
			if (mutate != null) mutate(manifest);
			// Serialized without a BOM; the BOM case later adds one on purpose.
			byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(manifest));
			return new Feed { Manifest = bytes, Signature = Sign(key, bytes), Installer = installer };
		}
		private static AppUpdateClient Client(string key, Feed feed, int timeout = 5000) {
			return new AppUpdateClient(Origin, key, "x64", new Version(1, 1, 1, 0), feed, timeout);
		}
		private static UpdateRelease Check(AppUpdateClient client) { return client.CheckAsync(CancellationToken.None).GetAwaiter().GetResult(); }
		private static PreparedUpdate Download(AppUpdateClient client, UpdateRelease release, string root, IProgress<int> progress = null) {
			return client.DownloadAsync(release, root, progress, CancellationToken.None).GetAwaiter().GetResult();
		}
		private static void BadManifest(RSACryptoServiceProvider rsa, string key, Action<Dictionary<string, object>> mutation, string name) {
			Feed feed = Make(rsa, mutation, null);
			Rejected(delegate { Check(Client(key, feed, 5000)); }, name);
		}
		public static int Run(string directory, string junctionDirectory) {
			// Checks is static, so without this a second Run in the same process would also report
			// names from the earlier run.
			Checks.Clear();
			Directory.CreateDirectory(directory);
			try {
				using(RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048, new CspParameters(24))) {
					// Keeps the generated key from being kept in the key container store.
					rsa.PersistKeyInCsp = false;
					// Only the public part goes to the client; the private export is checked near
					// the end as an argument the constructor refuses.
					string key = rsa.ToXmlString(false);
					Feed feed = Make(rsa, null, null);
					AppUpdateClient client = Client(key, feed, 5000);
					UpdateRelease release = Check(client);
					Assert(release.Version == new Version(1, 2, 0, 0) && release.Size == 8193 && release.Architecture == "x64", "Firma RSA SHA256 real y campos autenticados");
					// Check fetches the manifest and then the signature, and nothing else; the
					// installer path appears only after Download.
					Assert(feed.Requests.Count == 2 && feed.Requests[0] == "/x64/latest.json" && feed.Requests[1] == "/x64/latest.sig", "Rutas exactas de consulta");
					ProgressRecorder progress = new ProgressRecorder();
					string staging = null;
					using(PreparedUpdate prepared = Download(client, release, directory, progress)) {
						// Captured while the object is alive, so the later assertion can confirm
						// the directory is gone after Dispose.
						staging = Path.GetDirectoryName(prepared.InstallerPath);
						Assert(File.ReadAllBytes(prepared.InstallerPath).Length == 8193, "Descarga íntegra a archivo real");
						Assert(progress.Values[0] == 0 && progress.Values[progress.Values.Count - 1] == 100, "Progreso termina tras verificar hash");
						Assert(feed.Requests[2] == "/releases/SyteFen-1.2.0-Windows-x64.exe", "Ruta exacta de instalador");
						// Called twice so the lock assertions that follow show that a repeated
						// verification keeps the file protected.
						prepared.VerifyBeforeInstall();
						prepared.VerifyBeforeInstall();
						Assert(true, "Segunda verificación conserva un bloqueo válido");
						bool writeBlocked = false;
						bool deleteBlocked = false;
						bool moveBlocked = false;
						// Only IOException marks an attempt as blocked; any other exception type
						// fails the run.
						try { File.WriteAllBytes(prepared.InstallerPath, new byte[1]); } catch (IOException) { writeBlocked = true; }
						try { File.Delete(prepared.InstallerPath); } catch (IOException) { deleteBlocked = true; }
						try { Directory.Move(Path.GetDirectoryName(prepared.InstallerPath), Path.GetDirectoryName(prepared.InstallerPath) + "-moved"); } catch (IOException) { moveBlocked = true; }
						Assert(writeBlocked && deleteBlocked && moveBlocked, "Handles reales impiden escritura, eliminación y cambio de directorio antes de instalar");
					}
					Assert(!Directory.Exists(staging), "Dispose elimina solamente su staging completo");
					using(PreparedUpdate tamperedInstaller = Download(client, release, directory, null)) {
						// No verification has run yet on this download, and this write must
						// succeed for the run to continue. The later VerifyBeforeInstall is
						// expected to notice the flipped bit.
						string changedPath = tamperedInstaller.InstallerPath;
						byte[] changed = (byte[])feed.Installer.Clone();
						changed[0] ^= 1;
						File.WriteAllBytes(changedPath, changed);
						Rejected(tamperedInstaller.VerifyBeforeInstall, "Revalidación detecta manipulación después de descargar");
					}
					using(PreparedUpdate signatureTampered = Download(client, release, directory, null)) {
						// Changes the release's signature bytes after the download;
						// re-verification is expected to fail because of that change alone.
						release.Signature[0] = 33;
						Rejected(signatureTampered.VerifyBeforeInstall, "Revalidación comprueba otra vez la firma");
					}
					// Firma malformada y otra clave válida.
					feed = Make(rsa, null, null);
					// Flips one bit of the signature's Base64 text.
					feed.Signature[10] ^= 1;
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "Firma malformada o corrupta");
					feed = Make(rsa, null, null);
					// Alters a byte near the end of the serialized manifest without signing it
					// again.
					feed.Manifest[feed.Manifest.Length - 3] ^= 1;
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "Manifiesto manipulado sin nueva firma");
					using(RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048, new CspParameters(24))) {
						other.PersistKeyInCsp = false;
						feed = Make(rsa, null, null);
						feed.Signature = Sign(other, feed.Manifest);
						Rejected(delegate { Check(Client(key, feed, 5000)); }, "Firma de otra clave rechazada");
					}
					// Each case is correctly signed, so rejection must come from the field rules:
					// architecture, downgrade, four-part version, app identity, schema and unknown
					// keys.
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["architecture"] = "x86"; }, "Arquitectura ajena rechazada");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["version"] = "1.0.0.0"; }, "Downgrade rechazado");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["version"] = "1.2.0"; }, "Versión requiere cuatro componentes");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["appId"] = "OtraApp"; }, "Identidad ajena rechazada");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["schema"] = 2; }, "Esquema futuro rechazado");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["extra"] = true; }, "Campos adicionales rechazados");
					// Names that leave the folder, are absolute or URIs, carry a stream suffix, or
					// name a different architecture or version from the manifest are all expected
					// to fail.
					foreach (string path in new string[] {
						"../evil.exe", "..\\evil.exe", "https://evil.test/a.exe", "/a.exe", "x.exe:evil",
						"SyteFen-1.2.0-Windows-x86.exe", "SyteFen-1.2.1-Windows-x64.exe"
					}) {
						BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["installer"] = path; }, "Ruta/nombre peligroso: " + path);
					}
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["size"] = 0; }, "Tamaño cero rechazado");
					// One byte over 25 MiB (26214400 = 25 × 1024 × 1024). Rejection is expected
					// from the manifest alone, before any installer request.
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["size"] = 26214401L; }, "Instalador sobre 25 MiB rechazado antes de descargar");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["size"] = 8193.5; }, "Tamaño fraccionario rechazado");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["sha256"] = "abc"; }, "Hash inválido rechazado");
					BadManifest(rsa, key, delegate(Dictionary<string, object> m) { m["notes"] = new string('a', 2001); }, "Descripción excesiva rechazada");
					feed = Make(rsa, null, null);
					// The installed version equals the offered one. Check returns null and the
					// request count stays at two, so the installer is never fetched.
					client = new AppUpdateClient(Origin, key, "x64", new Version(1, 2, 0, 0), feed, 5000);
					Assert(Check(client) == null && feed.Requests.Count == 2, "Misma versión no ofrece ni descarga instalador");
					feed = Make(rsa, delegate(Dictionary<string, object> m) { m["architecture"] = "x86"; m["installer"] = "SyteFen-1.2.0-Windows-x86.exe"; }, null);
					client = new AppUpdateClient(Origin, key, "x86", new Version(1, 1, 1, 0), feed, 5000);
					Assert(Check(client).Architecture == "x86" && feed.Requests[0] == "/x86/latest.json", "Canal x86 válido");
					feed = Make(rsa, null, null);
					// An oversized body with no advertised length, so the test expects the limit
					// to apply while the body is read.
					feed.Manifest = new byte[16385];
					feed.AdvertisedLength = -1;
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "Límite manifiesto con streaming sin Content-Length");
					feed = Make(rsa, null, null);
					feed.Signature = new byte[4097];
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "Límite firma");
					feed = Make(rsa, null, null);
					// Prepends a UTF-8 BOM and signs the result, so only the encoding rule can
					// reject it.
					byte[] bomJson = new byte[feed.Manifest.Length + 3];
					bomJson[0] = 0xEF; bomJson[1] = 0xBB; bomJson[2] = 0xBF;
					Buffer.BlockCopy(feed.Manifest, 0, bomJson, 3, feed.Manifest.Length);
					feed.Manifest = bomJson;
					feed.Signature = Sign(rsa, bomJson);
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "UTF8 con BOM rechazado aun firmado");
					feed = Make(rsa, null, null);
					// Bytes that are not valid UTF-8, again correctly signed.
					feed.Manifest = new byte[] { 0xFF, 0xFE };
					feed.Signature = Sign(rsa, feed.Manifest);
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "UTF8 inválido rechazado aun firmado");
					feed = Make(rsa, null, null);
					feed.ChangedUri = "https://evil.test/x64/latest.json";
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "Respuesta de otro host rechazada");
					feed = Make(rsa, null, null);
					feed.ChangedUri = Origin.AbsoluteUri + "otra.json";
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "Respuesta de otra ruta rechazada");
					// A 302 status is expected to fail rather than be followed.
					feed = Make(rsa, null, null); feed.Status = HttpStatusCode.Found;
					Rejected(delegate { Check(Client(key, feed, 5000)); }, "Redirect rechazado");
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					release = Check(client);
					// Changes the served installer after Check, so the downloaded bytes no longer
					// match the signed sha256.
					feed.Installer[0] ^= 1;
					Rejected(delegate { Download(client, release, directory, null); }, "Hash de descarga incorrecto rechazado");
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					release = Check(client);
					// Resize replaces the array, so the feed serves 8192 bytes while advertising
					// 8193. The short body must still be rejected.
					Array.Resize(ref feed.Installer, 8192);
					feed.AdvertisedLength = 8193;
					Rejected(delegate { Download(client, release, directory, null); }, "Truncado aunque anuncie tamaño correcto");
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					release = Check(client);
					// One byte more than the signed size, with no advertised length.
					Array.Resize(ref feed.Installer, 8194);
					feed.AdvertisedLength = -1;
					Rejected(delegate { Download(client, release, directory, null); }, "Streaming mayor que tamaño firmado");
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					release = Check(client);
					// The bytes are correct, but the advertised length is over 25 MiB.
					feed.AdvertisedLength = 26214401L;
					Rejected(delegate { Download(client, release, directory, null); }, "Content-Length excesivo rechazado");
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					release = Check(client);
					feed.ChangedUri = "https://evil.test/installer.exe";
					Rejected(delegate { Download(client, release, directory, null); }, "Host del instalador cambiado rechazado");
					// Límite exacto válido de 25 MiB no interrumpe el flujo.
					feed = Make(rsa, null, new byte[26214400]);
					client = Client(key, feed, 5000);
					release = Check(client);
					using(PreparedUpdate boundary = Download(client, release, directory, null)) {
						boundary.VerifyBeforeInstall();
						Assert(new FileInfo(boundary.InstallerPath).Length == 26214400L, "Instalador válido de exactamente 25 MiB");
						// Disposed twice here and a third time by the using block. None of these
						// calls may throw, and verifying afterwards must raise
						// ObjectDisposedException.
						boundary.Dispose();
						boundary.Dispose();
						bool disposed = false;
						try { boundary.VerifyBeforeInstall(); } catch (ObjectDisposedException) { disposed = true; }
						Assert(disposed, "Dispose idempotente y verificación después de cierre rechazada");
					}
					// Grows this feed's installer by one byte while reusing the 25 MiB release,
					// with no advertised length.
					Array.Resize(ref feed.Installer, 26214401);
					feed.AdvertisedLength = -1;
					Rejected(delegate { Download(client, release, directory, null); }, "Streaming de 25 MiB más un byte rechazado");
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					release = Check(client);
					Rejected(delegate { Download(client, release, "relative", null); }, "Staging relativo rechazado");
					// Runs only when the caller supplies a junction directory.
					if (!string.IsNullOrEmpty(junctionDirectory)) {
						Rejected(delegate { Download(client, release, junctionDirectory, null); }, "Staging con junction real rechazado");
					}
					// The test expects staging under this subfolder. Every earlier download was
					// disposed or failed, so no folder should remain.
					string updates = Path.Combine(directory, "updates");
					Assert(Directory.GetDirectories(updates).Length == 0, "Verificados, inválidos y parciales no acumulan staging");
					// A directory from someone else inside the staging area, which Dispose must
					// leave untouched.
					string marker = Path.Combine(updates, Guid.NewGuid().ToString("N"));
					Directory.CreateDirectory(marker);
					File.WriteAllText(Path.Combine(marker, "marker.txt"), "otro staging");
					using(PreparedUpdate releaseCleanup = Download(client, release, directory, null)) {
						string installerPath = releaseCleanup.InstallerPath;
						string releaseDirectory = Path.GetDirectoryName(installerPath);
						releaseCleanup.VerifyBeforeInstall();
						// An outside read handle on the installer, which can only open if the
						// update's own handles share read access. Disposing while it is open must
						// not throw and must leave the file in place.
						using(FileStream retained = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
							releaseCleanup.Dispose();
							Assert(File.Exists(installerPath), "Cleanup best-effort conserva EXE todavía en uso");
							Assert(File.ReadAllText(Path.Combine(marker, "marker.txt")) == "otro staging", "Dispose conserva staging ajeno");
						}
						// Manual cleanup once the outside handle is closed. The non-recursive
						// delete needs the folder to be empty by now.
						File.Delete(installerPath);
						Directory.Delete(releaseDirectory, false);
					}
					File.Delete(Path.Combine(marker, "marker.txt"));
					Directory.Delete(marker, false);
					// Cancelaciones previa, durante lectura y sin descarga parcial.
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					// Cancelled before the call; the assertion also requires that no transport
					// request was made.
					using(CancellationTokenSource cancellation = new CancellationTokenSource()) {
						cancellation.Cancel();
						bool cancelled = false;
						try { client.CheckAsync(cancellation.Token).GetAwaiter().GetResult(); } catch (OperationCanceledException) { cancelled = true; }
						Assert(cancelled && feed.Requests.Count == 0, "Cancelación previa sin solicitud");
					}
					// With false the open is delayed, with true the first read is; either way the
					// 50 ms token expires during the three-second delay.
					foreach (bool readPhase in new bool[] { false, true }) {
						feed = Make(rsa, null, null); feed.SlowOpen = !readPhase; feed.SlowRead = readPhase;
						client = Client(key, feed, 5000);
						using(CancellationTokenSource cancellation = new CancellationTokenSource(50)) {
							bool cancelled = false;
							try { client.CheckAsync(cancellation.Token).GetAwaiter().GetResult(); } catch (OperationCanceledException) { cancelled = true; }
							Assert(cancelled, readPhase ? "Cancelación durante lectura" : "Cancelación durante apertura");
						}
					}
					feed = Make(rsa, null, null);
					client = Client(key, feed, 5000);
					release = Check(client);
					feed.SlowRead = true;
					// Counted beforehand, so the check after cancellation compares against the
					// folders already there rather than against zero.
					int downloadStagingBefore = Directory.GetDirectories(updates).Length;
					using(CancellationTokenSource cancellation = new CancellationTokenSource(50)) {
						bool cancelled = false;
						try { client.DownloadAsync(release, directory, null, cancellation.Token).GetAwaiter().GetResult(); } catch (OperationCanceledException) { cancelled = true; }
						Assert(cancelled, "Cancelación durante descarga elimina parcial");
					}
					Assert(Directory.GetDirectories(updates).Length == downloadStagingBefore, "Cancelación no deja staging parcial");
					// Timeout total: la apertura excede el presupuesto.
					feed = Make(rsa, null, null); feed.SlowOpen = true;
					// Same slow open but no token, so the 50 ms client timeout must surface as
					// UpdateException, not as OperationCanceledException.
					Rejected(delegate { Check(Client(key, feed, 50)); }, "Timeout total aplicado");
					// Parámetros de seguridad inválidos.
					foreach (string uri in new string[] {
						"http://updates.example.test/", "https://updates.example.test:444/", "https://user@updates.example.test/",
						"https://updates.example.test/path/", "https://updates.example.test/?q=1"
					}) BadArgument(delegate { new AppUpdateClient(new Uri(uri), key, "x64", new Version(1, 1, 1, 0)); }, "Origen inválido: " + uri);
					// This export includes the private parameters, and the client must refuse such
					// a key.
					BadArgument(delegate { new AppUpdateClient(Origin, rsa.ToXmlString(true), "x64", new Version(1, 1, 1, 0)); }, "Clave privada no se acepta en cliente");
					BadArgument(delegate { new AppUpdateClient(Origin, key, "arm64", new Version(1, 1, 1, 0)); }, "Arquitectura no soportada");
				}
				// Written only after every check has passed; the report holds the recorded names
				// and their count.
				File.WriteAllText(Path.Combine(directory, "update-tests.json"), new JavaScriptSerializer().Serialize(new {
					ok = true, checks = Checks, total = Checks.Count,
					exercisedDependencies = "inyectado; RSA y filesystem Windows reales; sin instalación",
					notProven = "No probado aquí: validación del principal contra Cloudflare"
				}), new UTF8Encoding(false));
				Console.WriteLine("PASS: " + Checks.Count + " comprobaciones de actualización.");
				return 0;
			} catch (Exception ex) {
				File.WriteAllText(Path.Combine(directory, "failure.txt"), ex.ToString());
				Console.Error.WriteLine(ex);
				return 1;
			}
		}
		/// <summary>
		/// Shared by all the helpers and cleared at the start of Run.
		/// </summary>
		private static readonly List<string> Checks = new List<string>();
		/// <summary>
		/// The origin used by every valid client; the requested paths, such as /x64/latest.json,
		/// are taken relative to it.
		/// </summary>
		private static readonly Uri Origin = new Uri("https://updates.example.test/");
	}
}
