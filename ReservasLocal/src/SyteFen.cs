/*
 * Declares the asynchronous transport contracts used for cloud configuration, shared configuration
 * and update requests, plus a three-way choice for a pending product coverage change.
 */
using System;
using System.Data.Common;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ReservasLocal
{
    internal interface ICloudConfigurationTransport
    {
        /// <summary>
        /// Takes a token where the shared transport takes a path; both return a CloudHttpReply.
        /// </summary>
        Task<CloudHttpReply> SendAsync(string method, string token, string body);
    }

    internal interface ISharedConfigurationTransport
    {
        Task<CloudHttpReply> SendAsync(string method, string path, string body);
    }

    internal interface IUpdateTransport
    {
        /// <summary>
        /// The CancellationToken lets callers abandon opening the URI.
        /// </summary>
        Task<UpdateResponse> OpenAsync(Uri uri, CancellationToken token);
    }

    internal enum ProductCoveragePendingDecision
    {
        Save,
        Discard,
        Cancel
    }

}
