/*
 * Sends one request to a fixed cloud configuration endpoint with a bearer token and returns the
 * HTTP status and UTF-8 body. Redirects are refused, a timer aborts requests lasting over 30
 * seconds, and responses are capped at 1,600,000 bytes. Connection failures become an IOException.
 */
#nullable disable
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace ReservasLocal
{
 public sealed class CloudConfigurationSnapshot
 {
  public ClientConfigurationDocument Document;
  public int Revision;
  public DateTime UpdatedAtUtc;
  internal string EncryptedPayload;
 }
 internal sealed class CloudHttpReply { internal int Status; internal string Body; }
 internal sealed class CloudConfigurationHttp : ICloudConfigurationTransport
 {
  const string Endpoint="https://config-updates.example/api/client-configuration";
  public async Task<CloudHttpReply> SendAsync(string method,string token,string body)
  {
   ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
   HttpWebRequest request=(HttpWebRequest)WebRequest.Create(Endpoint);request.Method=method;request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;request.Accept="application/json";request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
   // Disposing the timer at the end of the call cancels the pending abort.
   using(Timer watchdog=new Timer(delegate(object o){request.Abort();},null,30000,Timeout.Infinite))
   try{
    // A null body sends no content and no Content-Type.
    if(body!=null){byte[] data=Encoding.UTF8.GetBytes(body);request.ContentType="application/json";request.ContentLength=data.Length;using(Stream output=await request.GetRequestStreamAsync().ConfigureAwait(false))await output.WriteAsync(data,0,data.Length).ConfigureAwait(false);}
    // Error statuses arrive as a WebException carrying a response; they are returned as ordinary
    // replies, and only failures with no response are rethrown.
    HttpWebResponse response;try{response=(HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);}
    catch(WebException ex){response=ex.Response as HttpWebResponse;if(response==null)throw;}
    // The cap is checked before each write: 1,595,000 buffered plus an 8192-byte read exceeds it
    // and throws InvalidDataException, which the WebException handler does not catch.
    using(response)using(Stream input=response.GetResponseStream())using(MemoryStream stream=new MemoryStream())
    {byte[] buffer=new byte[8192];int read;while((read=await input.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false))>0){if(stream.Length+read>1600000)throw new InvalidDataException("Respuesta de nube demasiado grande.");stream.Write(buffer,0,read);}
    // This decoder throws on invalid UTF-8 instead of substituting characters.
    CloudHttpReply result=new CloudHttpReply();result.Status=(int)response.StatusCode;result.Body=new UTF8Encoding(false,true).GetString(stream.ToArray());return result;}
   }catch(WebException){throw new IOException("No se pudo conectar con la nube. Compruebe Internet e intente nuevamente. La configuración local se conserva.");}
  }
 }
}
