using System;
using System.IO;
using System.Text;

// The helper that InstallerBootstrap extracts and runs as
// validate|install "<root>" "<stage>" "<version>" "<arch>" "<true|false>" "<result file>".
internal static class InstallTransaction
{
    static int Main(string[] args)
    {
        // Exit codes: 0 done, 40 arguments or root refused by validation, 50 install failed.
        if (args.Length != 7) return 40;
        string root = args[1], stage = args[2], version = args[3], result = args[6];
        bool install = args[0] == "install";
        try
        {
            if (!install && args[0] != "validate") throw new ArgumentException("Operación desconocida: " + args[0]);
            Validate(root, stage, version, args[4], args[5], install);
        }
        catch (Exception exception)
        {
            WriteResult(result, exception.Message);
            return 40;
        }
        if (!install) return 0;
        try
        {
            Install(root, stage, version);
            return 0;
        }
        catch (Exception exception)
        {
            WriteResult(result, "No se pudo instalar: " + exception.Message);
            return 50;
        }
    }

    static void Validate(string root, string stage, string version, string arch, string test, bool stageExists)
    {
        // Nothing is written here: validate runs before the stage folder exists, install repeats
        // the checks once the stage has been extracted.
        Version parsed;
        if (!Version.TryParse(version, out parsed) || parsed.Revision < 0 || parsed.ToString() != version)
            throw new ArgumentException("Versión inválida: " + version);
        if (arch != "x64" && arch != "x86") throw new ArgumentException("Arquitectura inválida: " + arch);
        if (test != "true" && test != "false") throw new ArgumentException("Modo de prueba inválido: " + test);
        if (!Path.IsPathRooted(root) || Path.GetFullPath(root) != root)
            throw new ArgumentException("Carpeta de instalación inválida: " + root);
        string marker = Path.DirectorySeparatorChar + ".local-work" + Path.DirectorySeparatorChar;
        if (test == "true" && root.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0)
            throw new ArgumentException("/TESTMODE requiere /D en una subcarpeta local de .local-work.");
        if (File.Exists(root) || File.Exists(Path.Combine(root, "versions")))
            throw new IOException("La carpeta de instalación no es válida: " + root);
        if (Path.GetDirectoryName(stage) != root || !Path.GetFileName(stage).StartsWith(".stage-" + version + "-", StringComparison.Ordinal))
            throw new ArgumentException("Carpeta de preparación inválida: " + stage);
        if (Directory.Exists(stage) != stageExists)
            throw new IOException(stageExists ? "Falta la carpeta de preparación." : "La carpeta de preparación ya existe.");
    }

    static void Install(string root, string stage, string version)
    {
        if (!File.Exists(Path.Combine(stage, "ReservasAmigos.exe"))) throw new FileNotFoundException("Falta ReservasAmigos.exe en el paquete.");
        string versions = Path.Combine(root, "versions");
        string target = Path.Combine(versions, version);
        Directory.CreateDirectory(versions);
        // Other versions and the rest of root stay as they are. The same version installed again
        // replaces its folder: the old one is set aside and put back if the move fails.
        string previous = null;
        if (Directory.Exists(target))
        {
            previous = Path.Combine(root, ".previous-" + version + "-" + Guid.NewGuid().ToString("N"));
            Directory.Move(target, previous);
        }
        try { Directory.Move(stage, target); }
        catch
        {
            if (previous != null) Directory.Move(previous, target);
            throw;
        }
        if (previous == null) return;
        try { Directory.Delete(previous, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static void WriteResult(string file, string message)
    {
        // InstallerBootstrap reads this file as UTF-16 (Encoding.Unicode).
        try { File.WriteAllText(file, message, Encoding.Unicode); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
