/*
 * Keeps one 32-byte profile key per Windows user and uses it to store and fetch an encrypted
 * configuration document through a transport. CreateProfile or Link must run first, because every
 * other operation reads the key through CurrentKey and throws until a key is saved. Three subkeys
 * come from the master key through Derive: one for the bearer token, one for AES encryption and
 * one for the HMAC tag. Downloads and saves both go through RequireSuccess and then ReadSnapshot,
 * which checks the reply and decrypts it with Decrypt. SaveAsync also carries an expected
 * revision, so a newer remote copy is refused rather than overwritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal {
    /*
     * Zero-knowledge transport for complete portable configurations. Each profile
     * has its own random recovery key; the value sent to the service is only a
     * derived bearer token, while AES-256-CBC plus HMAC-SHA256 keep configuration
     * contents opaque to the service.
     */
    public sealed class CloudConfigurationClient {
        /// <summary>
        /// Preference slot that holds the DPAPI-protected key as Base64; IsLinked treats any
        /// non-empty value here as linked.
        /// </summary>
        private const string KeyPreference = "cloud.configuration.key.v1";
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect, so a blob only opens when the same
        /// bytes are supplied.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyteFen cloud local key v1");
        private readonly Store store;
        private readonly ICloudConfigurationTransport transport;

        /// <summary>
        /// Uses the HTTP transport by default; the internal overload lets another
        /// ICloudConfigurationTransport be injected.
        /// </summary>
        public CloudConfigurationClient(Store store)
            : this(store, new CloudConfigurationHttp()) {}
        internal CloudConfigurationClient(Store store, ICloudConfigurationTransport transport) {
            this.store = store;
            this.transport = transport;
        }

        public bool IsLinked {
            get { return !string.IsNullOrEmpty(store.GetPreference(KeyPreference)); }
        }

        public string RecoveryCode {
            get { return FormatKey(CurrentKey()); }
        }

        public string CreateProfile() {
            // Refuses a second profile so an existing key is not replaced silently.
            if (IsLinked) throw new InvalidOperationException("Este equipo ya está vinculado a un perfil.");
            byte[] key = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(key);
            SaveKey(key);
            return FormatKey(key);
        }

        /// <summary>
        /// Downloads and decrypts with a candidate key without storing it, so a recovery code can
        /// be checked before Link commits it.
        /// </summary>
        public async Task<CloudConfigurationSnapshot> PreviewLinkAsync(string recoveryCode) {
            return await DownloadAsync(ParseKey(recoveryCode)).ConfigureAwait(false);
        }

        /// <summary>
        /// Stores the parsed key without checking IsLinked, so any previously saved key is
        /// replaced.
        /// </summary>
        public void Link(string recoveryCode) {
            SaveKey(ParseKey(recoveryCode));
        }

        public Task<CloudConfigurationSnapshot> DownloadAsync() { return DownloadAsync(CurrentKey()); }
        private async Task<CloudConfigurationSnapshot> DownloadAsync(byte[] key) {
            CloudHttpReply reply = await transport.SendAsync("GET", Token(key), null).ConfigureAwait(false);
            RequireSuccess(reply);
            return ReadSnapshot(reply.Body, key);
        }

        public async Task<CloudConfigurationSnapshot> SaveAsync(ClientConfigurationDocument document, int expectedRevision) {
            // int.MaxValue is rejected because the expectedRevision + 1 check below would
            // overflow.
            if (expectedRevision < 0 || expectedRevision == int.MaxValue) throw new ArgumentOutOfRangeException("expectedRevision");
            byte[] key = CurrentKey();
            string outer = Encrypt(key, document);
            JavaScriptSerializer serializer = Json();
            Dictionary<string, object> request = new Dictionary<string, object>();
            request.Add("payload", outer);
            request.Add("expectedRevision", expectedRevision);
            CloudHttpReply reply = await transport.SendAsync("PUT", Token(key), serializer.Serialize(request)).ConfigureAwait(false);
            RequireSuccess(reply);
            CloudConfigurationSnapshot result = ReadSnapshot(reply.Body, key);
            // Any 2xx other than 200 is rejected here, and the reply must echo the exact
            // ciphertext that was sent with the next revision, e.g. expected 4 must come back as
            // 5.
            if (reply.Status != 200 || result.Document == null || result.Revision != expectedRevision + 1 || result.EncryptedPayload != outer)
                throw new InvalidDataException("La nube no confirmó el contenido y la revisión guardados. Consulte la copia remota antes de volver a guardar.");
            return result;
        }

        /// <summary>
        /// Maps HTTP statuses to exceptions: 409 signals a revision conflict, 401 and 403 a token
        /// mismatch, 413 an oversized body and 429 throttling; any other non-2xx status becomes an
        /// IOException.
        /// </summary>
        private static void RequireSuccess(CloudHttpReply reply) {
            if (reply.Status >= 200 && reply.Status < 300) return;
            if (reply.Status == 409) throw new InvalidOperationException(
                "La configuración cambió en otro equipo. Importe o revise la copia más reciente antes de volver a guardar.");
            if (reply.Status == 401 || reply.Status == 403) throw new InvalidOperationException(
                "No se pudo validar el acceso al perfil. Revise la clave de recuperación.");
            if (reply.Status == 413) throw new InvalidDataException("La configuración supera el tamaño permitido por la nube.");
            if (reply.Status == 429) throw new InvalidOperationException("La nube alcanzó un límite temporal. Intente nuevamente más tarde.");
            throw new IOException("El servicio de configuración no está disponible. La configuración local se conserva.");
        }

        /// <summary>
        /// The 1,600,000-character limit leaves room above the 1,500,000-character payload cap that
        /// Decrypt enforces.
        /// </summary>
        private static JavaScriptSerializer Json() {
            return new JavaScriptSerializer { MaxJsonLength = 1600000, RecursionLimit = 12 };
        }

        private static CloudConfigurationSnapshot ReadSnapshot(string body, byte[] key) {
            try {
                Dictionary<string, object> wire = Json().Deserialize<Dictionary<string, object>>(body);
                object payload, revisionObj, updated;
                // JavaScriptSerializer returns small integers as int, so a revision sent as text
                // or as a fraction fails this test.
                if (wire == null || !wire.TryGetValue("payload", out payload)
                    || !wire.TryGetValue("revision", out revisionObj) || !(revisionObj is int)
                    || !wire.TryGetValue("updatedAt", out updated)) throw new InvalidDataException();
                int revision = (int)revisionObj;
                // A revision of 0 with null payload and timestamp means the profile has no saved
                // copy yet; the snapshot then has a null Document.
                if (revision == 0 && payload == null && updated == null) return new CloudConfigurationSnapshot { Revision = 0 };
                DateTime timestamp;
                if (!(payload is string) || revision < 1 || !(updated is string)
                    || !DateTime.TryParse((string)updated, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out timestamp))
                    throw new InvalidDataException();
                return new CloudConfigurationSnapshot {
                    Document = Decrypt(key, (string)payload), Revision = revision,
                    UpdatedAtUtc = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc),
                    EncryptedPayload = (string)payload
                };
            } catch (InvalidDataException) { throw; }
            catch (Exception e) {
                // InvalidDataException from Decrypt passes through with its own message; parser or
                // cryptographic errors are wrapped in one generic message.
                if (e is OutOfMemoryException) throw;
                throw new InvalidDataException("La nube devolvió una configuración inválida; no se aplicaron cambios.");
            }
        }

        /// <summary>
        /// DPAPI with CurrentUser scope ties the stored blob to this Windows account.
        /// </summary>
        private void SaveKey(byte[] key) {
            store.SetPreference(KeyPreference, Convert.ToBase64String(
                ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser)));
        }

        private byte[] CurrentKey() {
            string blob = store.GetPreference(KeyPreference);
            if (string.IsNullOrEmpty(blob))
                throw new InvalidOperationException("Primero cree un perfil o vincule este equipo con una clave de recuperación.");
            try {
                byte[] key = ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
                // A blob that opens but does not hold exactly 32 bytes is treated like one that
                // cannot be opened.
                if (key.Length != 32) throw new CryptographicException();
                return key;
            } catch (Exception e) {
                if (e is OutOfMemoryException) throw;
                throw new InvalidOperationException("La clave guardada no se puede abrir con este usuario de Windows. Vincule el equipo con su clave de recuperación.");
            }
        }

        /// <summary>
        /// 32 bytes give 44 Base64 characters with one '='; trimming it and adding the
        /// four-character prefix gives 47, the length ParseKey requires.
        /// </summary>
        internal static string FormatKey(byte[] key) {
            return "RA1-" + Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] ParseKey(string code) {
            code = (code ?? "").Trim();
            // Trim lets surrounding whitespace through, but any other length is rejected before
            // decoding.
            if (code.Length != 47 || !code.StartsWith("RA1-", StringComparison.Ordinal))
                throw new InvalidDataException("La clave de recuperación debe comenzar por RA1- y tener 47 caracteres.");
            try {
                string body = code.Substring(4);
                foreach (char c in body)
                    if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '-' && c != '_')
                        throw new FormatException();
                // The single '=' is put back so the 43-character body decodes to 32 bytes.
                byte[] key = Convert.FromBase64String(body.Replace('-', '+').Replace('_', '/') + "=");
                // Re-encoding must reproduce the code exactly, which rejects a last character
                // whose unused low bits are not zero.
                if (key.Length != 32 || FormatKey(key) != code) throw new FormatException();
                return key;
            } catch (FormatException) { throw new InvalidDataException("Clave de recuperación inválida."); }
        }

        /// <summary>
        /// HMAC-SHA256 keyed by the master key over a purpose label gives a separate 32-byte subkey
        /// for each purpose.
        /// </summary>
        private static byte[] Derive(byte[] master, string purpose) {
            using (HMACSHA256 h = new HMACSHA256(master))
                return h.ComputeHash(Encoding.UTF8.GetBytes("SyteFen cloud " + purpose + " v1"));
        }

        /// <summary>
        /// The service receives only this derived value, never the master key.
        /// </summary>
        internal static string Token(byte[] key) {
            return Convert.ToBase64String(Derive(key, "auth")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string Encrypt(byte[] key, ClientConfigurationDocument document) {
            // Only a document with exactly three views is accepted, matching the check in Decrypt.
            if (document == null || document.Views.Count != 3) throw new InvalidDataException("Se requiere una configuración portable completa.");
            // The strict encoder throws on invalid UTF-16 instead of replacing characters.
            byte[] plain = new UTF8Encoding(false, true).GetBytes(ClientConfigurationService.Encode(document));
            using (Aes aes = Aes.Create())
            using (MemoryStream envelope = new MemoryStream()) {
                aes.Key = Derive(key, "encryption");
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.GenerateIV();
                // Envelope layout: four marker bytes, 16-byte IV, CBC ciphertext, then a 32-byte
                // HMAC over everything before it.
                envelope.Write(new byte[] { 82, 65, 67, 49 }, 0, 4);
                envelope.Write(aes.IV, 0, 16);
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    envelope.Write(cipher, 0, cipher.Length);
                }
                byte[] body = envelope.ToArray();
                // The tag is computed over marker, IV and ciphertext, so Decrypt can verify it
                // before it decrypts anything.
                using (HMACSHA256 h = new HMACSHA256(Derive(key, "authentication"))) {
                    byte[] tag = h.ComputeHash(body); envelope.Write(tag, 0, tag.Length);
                }
                return Convert.ToBase64String(envelope.ToArray());
            }
        }

        internal static ClientConfigurationDocument Decrypt(byte[] key, string payload) {
            // 1,500,000 characters comfortably covers the Base64 of the 1,100,000-byte envelope
            // cap, which is 1,466,668 characters.
            if (payload == null || payload.Length > 1500000)
                throw new InvalidDataException("Configuración cifrada inválida.");
            byte[] envelope;
            try { envelope = Convert.FromBase64String(payload); }
            catch (FormatException) { throw new InvalidDataException("Configuración cifrada inválida."); }
            // Re-encoding must equal the input, which rejects whitespace or other non-canonical
            // Base64. 68 bytes is the minimum: 4 marker + 16 IV + 16 for one cipher block + 32
            // tag. Subtracting those 52 fixed bytes must leave a whole number of 16-byte blocks.
            if (Convert.ToBase64String(envelope) != payload || envelope.Length < 68 || envelope.Length > 1100000
                || envelope[0] != 82 || envelope[1] != 65 || envelope[2] != 67 || envelope[3] != 49 || (envelope.Length - 52) % 16 != 0)
                throw new InvalidDataException("Configuración cifrada incompatible.");
            using (HMACSHA256 h = new HMACSHA256(Derive(key, "authentication"))) {
                byte[] expected = h.ComputeHash(envelope, 0, envelope.Length - 32);
                int diff = 0;
                // Differences from all 32 bytes are OR-ed together, so the loop never exits early
                // on the first mismatch.
                for (int i = 0; i < 32; i++) diff |= expected[i] ^ envelope[envelope.Length - 32 + i];
                if (diff != 0) throw new InvalidDataException("La clave no corresponde o el contenido fue alterado. No se aplicaron cambios.");
            }
            using (Aes aes = Aes.Create()) {
                aes.Key = Derive(key, "encryption");
                byte[] iv = new byte[16]; Buffer.BlockCopy(envelope, 4, iv, 0, 16); aes.IV = iv;
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
                    // The ciphertext starts after marker and IV at offset 20 and excludes the
                    // trailing tag, hence length minus 52.
                    byte[] plain = decryptor.TransformFinalBlock(envelope, 20, envelope.Length - 52);
                    ClientConfigurationDocument document = ClientConfigurationService.Decode(new UTF8Encoding(false, true).GetString(plain));
                    // A decoded document is still rejected unless it has the three views that
                    // Encrypt requires.
                    if (document.Views.Count != 3) throw new InvalidDataException("Configuración portable incompleta.");
                    return document;
                }
            }
        }
    }
}
