/*
 * Builds the version text for the window title and header, and moves an update from a network
 * fetch to a checked installer file. UpdateHttpTransport sends one GET request and wraps the reply
 * in an UpdateResponse, whose Dispose closes the stream and then the response. UpdateRelease holds
 * a release's metadata and its own copies of the manifest and signature bytes. PreparedUpdate ties
 * that release to a staged installer path, checks it again just before install, and keeps the
 * checked file open until it is disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ReservasLocal
{
    internal static class AppReleaseInfo
    {
        private const string ReleaseDate = "15/10/2026";

        internal static string VersionText
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? "v?" : "v" + version.ToString(3);
            }
        }

        internal static string ReleaseDateText
        {
            get
            {
                return ReleaseDate;
            }
        }

        internal static string WindowTitle
        {
            get
            {
                return "SyteFen · Local · " + VersionText;
            }
        }

        internal static string HeaderText
        {
            get
            {
                return VersionText + Environment.NewLine + "Actualización: " + ReleaseDateText;
            }
        }
    }

    public sealed class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class UpdateRelease
    {
        public Version Version { get; private set; }
        public string Architecture { get; private set; }
        public string Installer { get; private set; }
        public long Size { get; private set; }
        public string Sha256 { get; private set; }
        public string Notes { get; private set; }
        internal readonly byte[] Manifest;
        internal readonly byte[] Signature;

        internal UpdateRelease(Version version, string architecture, string installer,
            long size, string hash, string notes, byte[] manifest, byte[] signature)
        {
            Version = version;
            Architecture = architecture;
            Installer = installer;
            Size = size;
            Sha256 = hash;
            Notes = notes;
            // The arrays are cloned, so later writes to the caller's buffers cannot change the
            // stored manifest or signature.
            Manifest = (byte[])manifest.Clone();
            Signature = (byte[])signature.Clone();
        }
    }

    public sealed class PreparedUpdate : IDisposable
    {
        private readonly AppUpdateClient client;
        private readonly UpdateStaging staging;
        private FileStream verifiedFile;
        private bool disposed;

        public UpdateRelease Release { get; private set; }
        public string InstallerPath { get; private set; }

        internal PreparedUpdate(AppUpdateClient client, UpdateRelease release,
            UpdateStaging staging, string path)
        {
            this.client = client;
            Release = release;
            this.staging = staging;
            InstallerPath = path;
        }

        public void VerifyBeforeInstall()
        {
            if (disposed) throw new ObjectDisposedException("PreparedUpdate");
            // A repeated call first releases the handle from the previous check, then runs every
            // check again.
            if (verifiedFile != null) { verifiedFile.Dispose(); verifiedFile = null; }
            client.Revalidate(Release);
            staging.ValidateFile(InstallerPath);
            // FileShare.Read lets other readers in but refuses writers while this stream is open,
            // and the hash check reads this same stream, so the handle and path checks and the
            // hash all apply to one open file.
            var file = new FileStream(InstallerPath, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // If any check throws, the stream is disposed before the exception is rethrown, so
            // verifiedFile stays null and no handle is left open.
            try
            {
                UpdateStaging.ValidateHandle(file.SafeFileHandle, false);
                UpdateStaging.ValidateFinalPath(file.SafeFileHandle, InstallerPath);
                AppUpdateClient.VerifyFile(file, Release);
                // The stream is kept open after success so the file stays shut to writers until
                // Dispose.
                verifiedFile = file;
            }
            catch { file.Dispose(); throw; }
        }

        public void Dispose()
        {
            if (disposed) return;
            // The flag is set first, so a second Dispose returns at once; DeleteFailed runs only
            // after the held handle is closed.
            disposed = true;
            if (verifiedFile != null) verifiedFile.Dispose();
            staging.DeleteFailed();
        }
    }

    internal sealed class UpdateResponse : IDisposable
    {
        internal Uri Uri;
        internal HttpStatusCode Status;
        internal long Length;
        internal Stream Stream;
        internal Action Close;
        public void Dispose()
        {
            // The finally makes Close run even when disposing the stream throws.
            try { if (Stream != null) Stream.Dispose(); }
            finally { if (Close != null) Close(); }
        }
    }

    internal sealed class UpdateHttpTransport : IUpdateTransport
    {
        public async Task<UpdateResponse> OpenAsync(Uri uri, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            // Redirects are not followed, so a 3xx reply comes back as the response itself, with
            // its status and ResponseUri for the caller to judge.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            // Timeout limits the wait for the response to 30 s; ReadWriteTimeout limits each later
            // read or write on the stream to 15 s.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "SyteFenLocal-Updater/1";
            request.ServerCertificateValidationCallback = delegate(object sender,
                System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                SslPolicyErrors errors)
            { return errors == SslPolicyErrors.None; };
            // Cancelling the token aborts the request; the registration is disposed with the
            // response, or here on failure.
            var registration = token.Register(request.Abort);
            HttpWebResponse owned = null;
            try
            {
                owned = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                // The UpdateResponse takes ownership of the response and the registration, and its
                // Close disposes both.
                return new UpdateResponse {
                    Uri = owned.ResponseUri,
                    Status = owned.StatusCode,
                    Length = owned.ContentLength,
                    Stream = owned.GetResponseStream(),
                    Close = delegate { owned.Dispose(); registration.Dispose(); }
                };
            }
            catch
            {
                if (owned != null) owned.Dispose();
                registration.Dispose();
                // When the failure came from a cancellation abort, this raises
                // OperationCanceledException instead of the WebException; otherwise the original
                // exception is rethrown.
                token.ThrowIfCancellationRequested();
                throw;
            }
        }
    }
}
