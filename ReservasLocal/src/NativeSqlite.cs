/*
 * Binds the Windows system SQLite library, winsqlite3.dll, through P/Invoke and exposes its entry
 * points as delegate fields on one lazily created shared instance. The private constructor runs on
 * first use of Instance or of ModulePath, Version or SourceId. It rejects processes that are not
 * 64-bit, stores each extern as a delegate, then reads the library's version and source id and the
 * full path of the loaded module. The class holds no connection or statement state, so callers
 * pass in every handle and UTF-8 byte array themselves.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ReservasLocal
{
    public sealed class NativeSqlite
    {
        public const string ExpectedSha256 = null;
        private readonly string modulePath;
        private readonly string version;
        private readonly string sourceId;

        /// <summary>
        /// The steps run in a set order: bitness check, delegate capture, then the native reads.
        /// LoadedModulePath has to come after the sqlite3_libversion call, because GetModuleHandleW
        /// only finds a module that is already loaded, and a DllImport library is loaded when one
        /// of its functions is first called.
        /// </summary>
        private NativeSqlite()
        {
            // A 32-bit process fails here, before any SQLite entry point is touched.
            if (IntPtr.Size != 8)
                throw new PlatformNotSupportedException("Esta distribución requiere ejecutar el programa x64 (64 bits).");
            sqlite3_open_v2 = SystemApi.Get_sqlite3_open_v2();
            sqlite3_close = SystemApi.Get_sqlite3_close();
            sqlite3_busy_timeout = SystemApi.Get_sqlite3_busy_timeout();
            sqlite3_prepare_v2 = SystemApi.Get_sqlite3_prepare_v2();
            sqlite3_step = SystemApi.Get_sqlite3_step();
            sqlite3_finalize = SystemApi.Get_sqlite3_finalize();
            sqlite3_bind_text = SystemApi.Get_sqlite3_bind_text();
            sqlite3_bind_null = SystemApi.Get_sqlite3_bind_null();
            sqlite3_bind_int64 = SystemApi.Get_sqlite3_bind_int64();
            sqlite3_bind_parameter_count = SystemApi.Get_sqlite3_bind_parameter_count();
            sqlite3_column_count = SystemApi.Get_sqlite3_column_count();
            sqlite3_column_name = SystemApi.Get_sqlite3_column_name();
            sqlite3_column_text = SystemApi.Get_sqlite3_column_text();
            sqlite3_column_bytes = SystemApi.Get_sqlite3_column_bytes();
            sqlite3_column_type = SystemApi.Get_sqlite3_column_type();
            sqlite3_backup_init = SystemApi.Get_sqlite3_backup_init();
            sqlite3_backup_step = SystemApi.Get_sqlite3_backup_step();
            sqlite3_backup_finish = SystemApi.Get_sqlite3_backup_finish();
            version = ReadUtf8(SystemApi.VersionPointer());
            sourceId = ReadUtf8(SystemApi.SourceIdPointer());
            modulePath = SystemApi.LoadedModulePath();
        }

        /// <summary>
        /// Copies a NUL-terminated UTF-8 string owned by the library into a managed string. It
        /// scans byte by byte for the terminator, so a 5-byte string followed by 0 gives length 5
        /// and copies 5 bytes. A null pointer throws, and at most 32768 bytes are accepted: after
        /// byte 32768 is found non-zero, length becomes 32769 and the loop throws.
        /// </summary>
        private static string ReadUtf8(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
                throw new InvalidDataException("El motor SQLite no informó su versión.");
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0)
            {
                length = checked(length + 1);
                if (length > 32768)
                    throw new InvalidDataException("El identificador del motor SQLite no es válido.");
            }
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Every delegate is Cdecl to match SQLite's C calling convention. The [In] byte[]
        /// parameters are marshalled one way only, so text must arrive already encoded as UTF-8.
        /// The filename for open_v2 needs its own terminating zero byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int OpenDelegate([In] byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int HandleDelegate(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int HandleIntDelegate(IntPtr handle, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr StringDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int PrepareDelegate(IntPtr db, [In] byte[] sql, int length, out IntPtr stmt, IntPtr tail);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int BindTextDelegate(IntPtr stmt, int index, [In] byte[] value, int length, IntPtr destructor);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int BindInt64Delegate(IntPtr stmt, int index, long value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr ColumnPointerDelegate(IntPtr stmt, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr BackupInitDelegate(IntPtr destination, [In] byte[] destinationName, IntPtr source, [In] byte[] sourceName);

        internal readonly OpenDelegate sqlite3_open_v2;
        internal readonly HandleDelegate sqlite3_close;
        internal readonly HandleIntDelegate sqlite3_busy_timeout;
        internal readonly PrepareDelegate sqlite3_prepare_v2;
        internal readonly HandleDelegate sqlite3_step;
        internal readonly HandleDelegate sqlite3_finalize;
        internal readonly BindTextDelegate sqlite3_bind_text;
        internal readonly HandleIntDelegate sqlite3_bind_null;
        internal readonly BindInt64Delegate sqlite3_bind_int64;
        internal readonly HandleDelegate sqlite3_bind_parameter_count;
        internal readonly HandleDelegate sqlite3_column_count;
        internal readonly ColumnPointerDelegate sqlite3_column_name;
        internal readonly ColumnPointerDelegate sqlite3_column_text;
        internal readonly HandleIntDelegate sqlite3_column_bytes;
        internal readonly HandleIntDelegate sqlite3_column_type;
        internal readonly BackupInitDelegate sqlite3_backup_init;
        internal readonly HandleIntDelegate sqlite3_backup_step;
        internal readonly HandleDelegate sqlite3_backup_finish;

        /// <summary>
        /// Holds the extern declarations. Each one is limited to the System32 search path, so a
        /// winsqlite3.dll placed beside the executable or on PATH is not loaded in its place. The
        /// Get_ methods turn each extern method group into a delegate instance that the outer
        /// constructor stores in a readonly field.
        /// </summary>
        private static class SystemApi
        {
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_open_v2")]
            private static extern int sqlite3_open_v2([In] byte[] filename, out IntPtr db, int flags, IntPtr vfs);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_close")]
            private static extern int sqlite3_close(IntPtr db);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_busy_timeout")]
            private static extern int sqlite3_busy_timeout(IntPtr db, int ms);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_prepare_v2")]
            private static extern int sqlite3_prepare_v2(IntPtr db, [In] byte[] sql, int length, out IntPtr stmt, IntPtr tail);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_step")]
            private static extern int sqlite3_step(IntPtr stmt);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_finalize")]
            private static extern int sqlite3_finalize(IntPtr stmt);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_bind_text")]
            private static extern int sqlite3_bind_text(IntPtr stmt, int index, [In] byte[] value, int length, IntPtr destructor);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_bind_null")]
            private static extern int sqlite3_bind_null(IntPtr stmt, int index);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_bind_int64")]
            private static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_bind_parameter_count")]
            private static extern int sqlite3_bind_parameter_count(IntPtr stmt);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_column_count")]
            private static extern int sqlite3_column_count(IntPtr stmt);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_column_name")]
            private static extern IntPtr sqlite3_column_name(IntPtr stmt, int index);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_column_text")]
            private static extern IntPtr sqlite3_column_text(IntPtr stmt, int index);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_column_bytes")]
            private static extern int sqlite3_column_bytes(IntPtr stmt, int index);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_column_type")]
            private static extern int sqlite3_column_type(IntPtr stmt, int index);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_backup_init")]
            private static extern IntPtr sqlite3_backup_init(IntPtr destination, [In] byte[] destinationName, IntPtr source, [In] byte[] sourceName);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_backup_step")]
            private static extern int sqlite3_backup_step(IntPtr backup, int pages);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_backup_finish")]
            private static extern int sqlite3_backup_finish(IntPtr backup);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_libversion")]
            private static extern IntPtr sqlite3_libversion();
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_sourceid")]
            private static extern IntPtr sqlite3_sourceid();
            /// <summary>
            /// SetLastError lets LoadedModulePath report the Windows error through
            /// Marshal.GetLastWin32Error when a call fails.
            /// </summary>
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
            private static extern IntPtr GetModuleHandleW(string moduleName);
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "GetModuleFileNameW")]
            private static extern uint GetModuleFileNameW(IntPtr module, StringBuilder fileName, int size);

            internal static OpenDelegate Get_sqlite3_open_v2() { return sqlite3_open_v2; }
            internal static HandleDelegate Get_sqlite3_close() { return sqlite3_close; }
            internal static HandleIntDelegate Get_sqlite3_busy_timeout() { return sqlite3_busy_timeout; }
            internal static PrepareDelegate Get_sqlite3_prepare_v2() { return sqlite3_prepare_v2; }
            internal static HandleDelegate Get_sqlite3_step() { return sqlite3_step; }
            internal static HandleDelegate Get_sqlite3_finalize() { return sqlite3_finalize; }
            internal static BindTextDelegate Get_sqlite3_bind_text() { return sqlite3_bind_text; }
            internal static HandleIntDelegate Get_sqlite3_bind_null() { return sqlite3_bind_null; }
            internal static BindInt64Delegate Get_sqlite3_bind_int64() { return sqlite3_bind_int64; }
            internal static HandleDelegate Get_sqlite3_bind_parameter_count() { return sqlite3_bind_parameter_count; }
            internal static HandleDelegate Get_sqlite3_column_count() { return sqlite3_column_count; }
            internal static ColumnPointerDelegate Get_sqlite3_column_name() { return sqlite3_column_name; }
            internal static ColumnPointerDelegate Get_sqlite3_column_text() { return sqlite3_column_text; }
            internal static HandleIntDelegate Get_sqlite3_column_bytes() { return sqlite3_column_bytes; }
            internal static HandleIntDelegate Get_sqlite3_column_type() { return sqlite3_column_type; }
            internal static BackupInitDelegate Get_sqlite3_backup_init() { return sqlite3_backup_init; }
            internal static HandleIntDelegate Get_sqlite3_backup_step() { return sqlite3_backup_step; }
            internal static HandleDelegate Get_sqlite3_backup_finish() { return sqlite3_backup_finish; }
            internal static IntPtr VersionPointer() { return sqlite3_libversion(); }
            internal static IntPtr SourceIdPointer() { return sqlite3_sourceid(); }
            /// <summary>
            /// Returns the path of the winsqlite3.dll actually mapped into the process. It throws
            /// if the module is not loaded.
            /// </summary>
            internal static string LoadedModulePath()
            {
                IntPtr module = GetModuleHandleW("winsqlite3.dll");
                if (module == IntPtr.Zero)
                    throw new IOException("No se pudo identificar el motor SQLite del sistema.", new Win32Exception(Marshal.GetLastWin32Error()));
                // The buffer holds 32768 characters. GetModuleFileNameW returns the number of
                // characters copied, and a return equal to the buffer size means the path was cut
                // short. A 40-character path returns 40 and passes, while 0 or 32768 or more
                // throws with the Windows error.
                StringBuilder path = new StringBuilder(32768);
                uint length = GetModuleFileNameW(module, path, path.Capacity);
                if (length == 0 || length >= path.Capacity)
                    throw new IOException("No se pudo consultar la ruta del motor SQLite del sistema.", new Win32Exception(Marshal.GetLastWin32Error()));
                // Normalizes the returned path into an absolute form.
                return Path.GetFullPath(path.ToString());
            }
        }

        /// <summary>
        /// ExecutionAndPublication makes the constructor run at most once, even when several
        /// threads touch Instance at the same time. With a value factory, Lazy caches a thrown
        /// exception, so a 32-bit process gets the same PlatformNotSupportedException on every
        /// later access.
        /// </summary>
        private static readonly Lazy<NativeSqlite> shared = new Lazy<NativeSqlite>(() => new NativeSqlite(), LazyThreadSafetyMode.ExecutionAndPublication);
        internal static NativeSqlite Instance
        {
            get { return shared.Value; }
        }
        /// <summary>
        /// Reading this, Version or SourceId forces the one-time initialization and can throw its
        /// exceptions.
        /// </summary>
        public static string ModulePath
        {
            get { return Instance.modulePath; }
        }
        public static string Version
        {
            get { return Instance.version; }
        }
        public static string SourceId
        {
            get { return Instance.sourceId; }
        }
        /// <summary>
        /// Does not touch Instance, so it reports the process bitness without loading SQLite and
        /// without throwing in a 32-bit process.
        /// </summary>
        public static int PointerSize
        {
            get { return IntPtr.Size; }
        }
    }
}
