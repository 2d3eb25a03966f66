/*
 * Creates a new, uniquely named staging directory under "updates" in a local data directory for
 * update installers, and keeps handles open on the data, updates and staging directories while it
 * is in use. Each directory must be an absolute local path with no reparse-point ancestor. Its
 * opened handle must also report the expected attributes, and its final path must match the
 * requested one. ValidateFile checks a file placed in the staging directory, DeleteFailed removes
 * the staging directory after a failure, and Dispose closes the handles in reverse order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ReservasLocal
{
    internal sealed class UpdateStaging : IDisposable
    {
        /// <summary>
        /// Share mode, creation disposition and flags that Pin passes to CreateFile.
        /// </summary>
        private const uint Share = 3;
        private const uint OpenExisting = 3;
        private const uint OpenBackup = 0x2200000;

        /// <summary>
        /// Stays null if construction fails before the name is chosen.
        /// </summary>
        internal string Directory { get; private set; }
        /// <summary>
        /// Filled in pin order — data, updates, staging — which is why the last entry is the
        /// staging directory and why handles are released from the end.
        /// </summary>
        private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();

        internal UpdateStaging(string dataDirectory)
        {
            // On any failure the handles opened so far are released, and the exception is then
            // rethrown.
            try
            {
                if (string.IsNullOrWhiteSpace(dataDirectory) || !Path.IsPathRooted(dataDirectory))
                    throw new UpdateException("Se requiere un directorio local absoluto.");
                // The trailing separator is trimmed so later comparisons do not depend on it.
                string absolute = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar);
                // Network paths starting with a double backslash are refused, and so is a missing
                // directory.
                if (absolute.StartsWith(@"\\", StringComparison.Ordinal) || !System.IO.Directory.Exists(absolute))
                    throw new UpdateException("El directorio local de datos no existe o es de red.");
                ValidateAncestors(absolute);
                // Each parent is pinned and checked before its child is created. Pin checks the
                // path again through the opened handle, not only by name.
                Pin(absolute);
                string updates = Path.Combine(absolute, "updates");
                System.IO.Directory.CreateDirectory(updates);
                Pin(updates);
                // Format "N" gives 32 hex digits with no hyphens, so the name is new for each
                // instance; the existence check below throws on any clash.
                Directory = Path.Combine(updates, Guid.NewGuid().ToString("N"));
                if (System.IO.Directory.Exists(Directory) || File.Exists(Directory))
                    throw new UpdateException("El directorio temporal ya existe.");
                System.IO.Directory.CreateDirectory(Directory);
                Pin(Directory);
            }
            catch { Dispose(); throw; }
        }

        private void Pin(string path)
        {
            // Access 0 opens the directory without read or write rights; the handle is kept only
            // after both checks pass, otherwise it is disposed here.
            SafeFileHandle handle = CreateFile(path, 0, Share, IntPtr.Zero, OpenExisting, OpenBackup, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                // The error code is read straight after CreateFile, before Dispose can overwrite
                // the thread's last error.
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new UpdateException("No se pudo fijar el directorio de actualización: " + path, new Win32Exception(error));
            }
            try
            {
                ValidateHandle(handle, true);
                ValidateFinalPath(handle, path);
                handles.Add(handle);
            }
            catch { handle.Dispose(); throw; }
        }

        internal static void ValidateFinalPath(SafeFileHandle handle, string expected)
        {
            // Uses a 32768-character buffer. A returned length of 0 means failure, and a length
            // equal to or larger than the capacity means the buffer was too small; both throw.
            var builder = new StringBuilder(32768);
            uint length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
            if (length == 0 || length >= builder.Capacity)
                throw new UpdateException("No se pudo validar la ruta real de actualización.");
            string actual = builder.ToString();
            // The "\\?\" prefix is removed, so "\\?\C:\x" compares as "C:\x". Trailing backslashes
            // are ignored, and case does not matter.
            if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
                actual = actual.Substring(4);
            string wanted = Path.GetFullPath(expected).TrimEnd('\\');
            if (!string.Equals(wanted, actual.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("La ruta real de actualización cambió.");
        }

        internal static void ValidateHandle(SafeFileHandle handle, bool directory)
        {
            FileInformation information;
            if (!GetFileInformationByHandle(handle, out information))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Throws if bit 0x400 is set, or if bit 0x10 does not match the directory argument; a
            // failed query throws Win32Exception instead.
            if ((information.Attributes & 0x400u) != 0 ||
                ((information.Attributes & 0x10u) != 0) != directory)
                throw new UpdateException("La ruta de actualización contiene un enlace o un tipo de archivo inválido.");
        }

        internal void ValidateFile(string path)
        {
            // The file's parent must be exactly the staging directory, so a file in a subfolder or
            // anywhere else is refused.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Directory, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("El instalador salió del directorio temporal.");
            // The whole chain is checked again when the file is used, not only when the directory
            // was created.
            ValidateAncestors(Directory);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new UpdateException("El instalador es un enlace.");
        }

        /// <summary>
        /// Walks from the path up to the root through Parent and throws at the first directory
        /// marked as a reparse point.
        /// </summary>
        private static void ValidateAncestors(string path)
        {
            var directory = new DirectoryInfo(path);
            while (directory != null)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new UpdateException("La ruta de actualización contiene un enlace.");
                directory = directory.Parent;
            }
        }

        internal void DeleteFailed()
        {
            try
            {
                // Only a staging directory that exists and is not a reparse point is touched;
                // files that are reparse points are left in place.
                if (Directory != null && System.IO.Directory.Exists(Directory) &&
                    (File.GetAttributes(Directory) & FileAttributes.ReparsePoint) == 0)
                {
                    foreach (string file in System.IO.Directory.GetFiles(Directory))
                        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                            File.Delete(file);
                    // After a successful construction the last handle is the staging directory's,
                    // and it is closed before the directory is deleted.
                    if (handles.Count > 0)
                    {
                        handles[handles.Count - 1].Dispose();
                        handles.RemoveAt(handles.Count - 1);
                    }
                    // The delete is non-recursive, so it throws if anything is left inside; IO and
                    // access errors are swallowed, and the finally block always releases the
                    // remaining handles.
                    System.IO.Directory.Delete(Directory, false);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally { Dispose(); }
        }

        public void Dispose()
        {
            // Safe to call again: the list is emptied, so a second call does nothing.
            for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
            handles.Clear();
        }

        /// <summary>
        /// Fields follow the order in which GetFileInformationByHandle fills them; only Attributes
        /// is read here.
        /// </summary>
        private struct FileInformation
        {
            internal uint Attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Creation;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Access;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Write;
            internal uint Volume;
            internal uint SizeHigh;
            internal uint SizeLow;
            internal uint Links;
            internal uint IndexHigh;
            internal uint IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path,
            uint length, uint flags);
    }
}
