/*
 * Sends one JSON request to the shared configuration host and returns its status code and body
 * text. The path is checked with SharedConfigurationClient.IsRequestPath before any request is
 * built. Request and response bodies share one byte cap and use strict UTF-8. HTTP error statuses
 * come back as replies, while connection failures become an IOException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReservasLocal
{
internal sealed class SharedConfigurationHttp : ISharedConfigurationTransport
{
    // RESERVAS_SHARED_CONFIGURATION_URL replaces the host (e.g. http://127.0.0.1:8790 for stubs/shared-configuration-service.js).
    private static readonly string Host = Environment.GetEnvironmentVariable("RESERVAS_SHARED_CONFIGURATION_URL") ?? "https://config-sync.example";
    /// <summary>
    /// The cap counts encoded UTF-8 bytes, not characters, and it applies to both the request and
    /// the response body.
    /// </summary>
    private const int MaximumEncodedBytes = 2101248;
    public async Task<CloudHttpReply> SendAsync(string method, string path, string body)
    {
        if (!SharedConfigurationClient.IsRequestPath(path)) throw new InvalidDataException("Ruta de configuración inválida.");
        // The OR adds TLS 1.2 to the process-wide protocol set and keeps any protocols already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Host + path);
        request.Method = method;
        // Redirects are not followed, so a 3xx response reaches the caller as its status.
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.Accept = "application/json";
        // Timeout only covers synchronous calls, so this timer aborts the async request after 30
        // seconds, and the abort surfaces as a WebException.
        using (var timer = new System.Threading.Timer(delegate(object o) { request.Abort(); }, null, 30000, Timeout.Infinite))
        {
            try
            {
                if (body != null)
                {
                    // This encoder throws on invalid surrogates instead of replacing them.
                    byte[] bytes = new UTF8Encoding(false, true).GetBytes(body);
                    if (bytes.Length > MaximumEncodedBytes) throw new InvalidDataException("La configuración supera el tamaño permitido.");
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;
                    using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }
                HttpWebResponse response;
                try { response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false); }
                catch (WebException e) { response = e.Response as HttpWebResponse; if (response == null) throw; }
                using (response)
                using (var source = response.GetResponseStream())
                using (var captured = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        // The size is checked before writing, so 2,100,000 captured bytes plus a
                        // read of 8,192 bytes gives 2,108,192, which is over 2,101,248 and throws.
                        if (captured.Length + read > MaximumEncodedBytes) throw new InvalidDataException("Respuesta de nube demasiado grande.");
                        captured.Write(buffer, 0, read);
                    }
                    return new CloudHttpReply { Status = (int)response.StatusCode, Body = new UTF8Encoding(false, true).GetString(captured.ToArray()) };
                }
            }
            catch (WebException)
            {
                // Any WebException from the try, including a timer abort, ends here, while an
                // InvalidDataException passes through unchanged.
                throw new IOException("No se pudo conectar con la nube. Compruebe Internet e intente nuevamente. La configuración local se conserva.");
            }
        }
    }
}
}
