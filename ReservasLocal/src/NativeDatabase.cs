using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.IO.Compression;
using ReservasLocal;
namespace ReservasLocal;
internal sealed class NativeDatabase : IDisposable
{
    /// <summary>
    /// SQLite result codes and sqlite3_open_v2 flags; ROW and DONE are the two non-error results of
    /// sqlite3_step.
    /// </summary>
    private const int OK=0,ROW=100,DONE=101,READONLY=1,READWRITE=2,CREATE=4,FULLMUTEX=0x10000;
    private IntPtr handle; internal IntPtr Handle{get{return handle;}}
    /// <summary>
    /// Appends a NUL terminator for the native side; callers that pass an explicit length subtract
    /// one so the terminator is excluded.
    /// </summary>
    private static byte[] Utf8(string value){return Encoding.UTF8.GetBytes(value+"\0");}
    /// <summary>
    /// A negative length means the string is NUL-terminated, so it scans for the end and throws
    /// after 32768 bytes; a null pointer yields null.
    /// </summary>
    private static string StringAt(IntPtr pointer,int length){if(pointer==IntPtr.Zero)return null;if(length<0){length=0;while(Marshal.ReadByte(pointer,length)!=0){if(++length>32768)throw new InvalidDataException("Nombre SQLite inválido.");}}byte[] b=new byte[length];Marshal.Copy(pointer,b,0,length);return Encoding.UTF8.GetString(b);}
    internal NativeDatabase(string path,bool readOnly){
        // Read-only opens never create the file, while writable opens create it if it is missing.
        // FULLMUTEX is set in both cases.
        int rc=NativeSqlite.Instance.sqlite3_open_v2(Utf8(Path.GetFullPath(path)),out handle,(readOnly?READONLY:READWRITE|CREATE)|FULLMUTEX,IntPtr.Zero);
        // SQLite can hand back a handle even when the open fails, so it is closed before throwing.
        if(rc!=OK){if(handle!=IntPtr.Zero){NativeSqlite.Instance.sqlite3_close(handle);handle=IntPtr.Zero;}throw new IOException("No se puede abrir SQLite (código "+rc+").");}
        // Waits up to 5000 ms on a locked database instead of failing at once.
        NativeSqlite.Instance.sqlite3_busy_timeout(handle,5000);
        try{Exec("PRAGMA foreign_keys=ON");Exec("PRAGMA trusted_schema=OFF");if(!readOnly)Exec("PRAGMA synchronous=FULL");}catch{Dispose();throw;}
    }
    /// <summary>
    /// The argument count must equal the statement's parameter count. Parameters are 1-based, hence
    /// i+1. Null binds NULL, int and long bind as int64, and anything else binds as
    /// invariant-culture text. The -1 destructor tells SQLite to copy the buffer.
    /// </summary>
    private IntPtr Prepare(string sql,object[] args){if(handle==IntPtr.Zero)throw new ObjectDisposedException("SQLite");IntPtr statement;int rc=NativeSqlite.Instance.sqlite3_prepare_v2(handle,Utf8(sql),-1,out statement,IntPtr.Zero);if(rc!=OK){if(statement!=IntPtr.Zero)NativeSqlite.Instance.sqlite3_finalize(statement);throw new IOException("SQLite no pudo preparar la operación (código "+rc+").");}try{if(NativeSqlite.Instance.sqlite3_bind_parameter_count(statement)!=args.Length)throw new InvalidOperationException("Cantidad de parámetros SQLite incorrecta.");for(int i=0;i<args.Length;i++){object value=args[i];if(value==null)rc=NativeSqlite.Instance.sqlite3_bind_null(statement,i+1);else if(value is int||value is long)rc=NativeSqlite.Instance.sqlite3_bind_int64(statement,i+1,Convert.ToInt64(value,CoreCodec.Invariant));else{byte[] b=Utf8(Convert.ToString(value,CoreCodec.Invariant));rc=NativeSqlite.Instance.sqlite3_bind_text(statement,i+1,b,b.Length-1,new IntPtr(-1));}if(rc!=OK)throw new IOException("SQLite no pudo ligar parámetros (código "+rc+").");}return statement;}catch{NativeSqlite.Instance.sqlite3_finalize(statement);throw;}}
    /// <summary>
    /// Column type 5 (NULL) becomes null, and every other type is read as text. A repeated column
    /// name makes Add throw. A loop that stops on anything but DONE throws.
    /// </summary>
    internal List<Dictionary<string,string>> Query(string sql,params object[] args){IntPtr statement=Prepare(sql,args);try{int count=NativeSqlite.Instance.sqlite3_column_count(statement);List<Dictionary<string,string>> result=new List<Dictionary<string,string>>();int rc;while((rc=NativeSqlite.Instance.sqlite3_step(statement))==ROW){Dictionary<string,string> row=new Dictionary<string,string>(StringComparer.Ordinal);for(int i=0;i<count;i++)row.Add(StringAt(NativeSqlite.Instance.sqlite3_column_name(statement,i),-1),NativeSqlite.Instance.sqlite3_column_type(statement,i)==5?null:StringAt(NativeSqlite.Instance.sqlite3_column_text(statement,i),NativeSqlite.Instance.sqlite3_column_bytes(statement,i)));result.Add(row);}if(rc!=DONE)throw new IOException("SQLite no pudo leer los datos (código "+rc+").");return result;}finally{NativeSqlite.Instance.sqlite3_finalize(statement);}}
    internal void Exec(string sql,params object[] args){IntPtr statement=Prepare(sql,args);try{int rc;do{rc=NativeSqlite.Instance.sqlite3_step(statement);}while(rc==ROW);if(rc!=DONE)throw new IOException("SQLite no pudo aplicar la operación (código "+rc+").");}finally{NativeSqlite.Instance.sqlite3_finalize(statement);}}
    /// <summary>
    /// Returns null both when there are no rows and when the value itself is NULL.
    /// </summary>
    internal string Scalar(string sql,params object[] args){List<Dictionary<string,string>> rows=Query(sql,args);return rows.Count==0?null:rows[0].Values.First();}
    /// <summary>
    /// Copies 256 pages per step. Busy or locked results (5, 6) are retried after 50 ms, up to 20
    /// times. The backup is always finished, and a finish error is reported only if no step error
    /// was thrown.
    /// </summary>
    internal static void Copy(NativeDatabase source,NativeDatabase destination){IntPtr b=NativeSqlite.Instance.sqlite3_backup_init(destination.handle,Utf8("main"),source.handle,Utf8("main"));if(b==IntPtr.Zero)throw new IOException("SQLite no pudo iniciar el respaldo consistente.");int rc=0,final=0;try{for(int attempts=0;;){rc=NativeSqlite.Instance.sqlite3_backup_step(b,256);if(rc==DONE)break;if(rc!=OK){if(rc!=5&&rc!=6||attempts++>=20)throw new IOException("SQLite no pudo completar el respaldo (código "+rc+").");Thread.Sleep(50);}}}finally{final=NativeSqlite.Instance.sqlite3_backup_finish(b);}if(final!=OK)throw new IOException("SQLite no pudo cerrar el respaldo (código "+final+").");}
    /// <summary>
    /// Safe to call repeatedly, since the handle is zeroed after closing.
    /// </summary>
    public void Dispose(){if(handle!=IntPtr.Zero){NativeSqlite.Instance.sqlite3_close(handle);handle=IntPtr.Zero;}}
}
