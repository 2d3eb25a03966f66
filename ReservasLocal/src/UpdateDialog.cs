/*
 * Checks for a newer release, downloads it on request, then installs it and says which executable
 * to start next. UpdateDialog runs Check when first shown and Download when the install button is
 * clicked. Download keeps a PreparedUpdate only on success and closes with DialogResult.OK.
 * UpdateInstallation.Apply runs that update's installer silently, checks the installed file
 * version, and returns the executable to launch, which Restart starts with the data directory.
 * UpdateSettings builds the AppUpdateClient from the update origin, an embedded key, the process
 * bitness and the running assembly version.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace ReservasLocal {
/// <summary>
/// The busy flag is shared by Check, Download and the close handlers, so a close or cancel click
/// during a request cancels it instead of closing. Check sets release, and install is enabled only
/// when release is non-null, so the button never passes Download a null release. Prepared stays
/// null unless a download completes.
/// </summary>
internal sealed class UpdateDialog : Form{private readonly AppUpdateClient client=UpdateSettings.CreateClient();private readonly string dataDirectory;private readonly CancellationTokenSource cancellation=new CancellationTokenSource();private readonly Label status=new Label{Dock=DockStyle.Top,Height=55,Text="Buscando actualizaciones…"};private readonly TextBox notes=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Color.White};private readonly ProgressBar progress=new ProgressBar{Dock=DockStyle.Bottom,Height=20,Style=ProgressBarStyle.Marquee};private readonly Button install=new Button{Text="Instalar actualización",AutoSize=true,Enabled=false};private readonly Button cancel=new Button{Text="Cancelar",AutoSize=true};private UpdateRelease release;private bool busy;internal PreparedUpdate Prepared{get;private set;}
/// <summary>
/// Controls are added with the Fill box first so it takes only the space left after the bottom
/// panel, the progress bar and the top label are docked. With right-to-left flow, cancel is added
/// first and appears rightmost.
/// </summary>
internal UpdateDialog(string directory){dataDirectory=directory;Text="Actualizar Reservas Amigos";StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(490,290);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;Font=new Font("Segoe UI",9F);Padding=new Padding(18);var panel=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=42,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(0,8,0,0)};panel.Controls.Add(cancel);panel.Controls.Add(install);Controls.Add(notes);Controls.Add(status);Controls.Add(progress);Controls.Add(panel);cancel.Click+=delegate{if(busy){cancellation.Cancel();cancel.Enabled=false;status.Text="Cancelando…";}else Close();};install.Click+=async delegate{await Download();};Load+=delegate{SmallScreenLayout.FitToWorkingArea(this,Screen.FromControl(Owner??this).WorkingArea);};Shown+=async delegate{await Check();};FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy){e.Cancel=true;cancellation.Cancel();cancel.Enabled=false;status.Text="Cancelando…";}};}
/// <summary>
/// The marquee bar runs until the check returns. The finally block clears busy and enables cancel
/// again whether the check finds a release, finds none, is cancelled or fails.
/// </summary>
private async Task Check(){busy=true;try{release=await client.CheckAsync(cancellation.Token);progress.Style=ProgressBarStyle.Blocks;if(release==null){status.Text="Ya tenés la última versión disponible.";notes.Text="Versión instalada: "+UpdateSettings.CurrentVersion;cancel.Text="Cerrar";}else{status.Text="Nueva versión disponible: "+release.Version;notes.Text="Versión instalada: "+UpdateSettings.CurrentVersion+"\r\n\r\n"+release.Notes+"\r\n\r\nSe creará un respaldo y se reiniciará la aplicación con tus datos conservados.";install.Enabled=true;}}catch(OperationCanceledException){status.Text="Búsqueda cancelada.";cancel.Text="Cerrar";}catch(Exception ex){ShowError("No se pudo consultar la actualización.",ex);}finally{busy=false;progress.Style=ProgressBarStyle.Blocks;cancel.Enabled=true;}}
/// <summary>
/// Reported progress is clamped to the bar's range, so 130 shows as 100 and -4 as 0. The IsDisposed
/// check skips reports that arrive after the form is gone. busy is cleared before Close so the
/// FormClosing handler does not block the successful close. On failure, install stays disabled.
/// </summary>
private async Task Download(){busy=true;install.Enabled=false;status.Text="Descargando actualización…";progress.Value=0;try{Prepared=await client.DownloadAsync(release,dataDirectory,new Progress<int>(n=>{if(!IsDisposed)progress.Value=Math.Max(0,Math.Min(100,n));}),cancellation.Token);busy=false;DialogResult=DialogResult.OK;Close();}catch(OperationCanceledException){status.Text="Descarga cancelada. La aplicación no fue modificada.";cancel.Text="Cerrar";}catch(Exception ex){ShowError("No se pudo preparar la actualización.",ex);}finally{busy=false;if(!IsDisposed){cancel.Enabled=true;progress.Style=ProgressBarStyle.Blocks;}}}
/// <summary>
/// Failures leave the dialog open with the exception message and only a close option. Disposing the
/// form also disposes the cancellation source.
/// </summary>
private void ShowError(string title,Exception ex){status.Text=title;notes.Text=ex.Message+"\r\n\r\nPodés seguir usando la aplicación y volver a intentar con conexión a Internet.";cancel.Text="Cerrar";}protected override void Dispose(bool disposing){if(disposing)cancellation.Dispose();base.Dispose(disposing);}}
/// <summary>
/// Pairs a downloaded update with the backup location that Apply reports if installation fails.
/// Apply disposes Prepared when it finishes.
/// </summary>
internal sealed class UpdateInstallation{internal readonly PreparedUpdate Prepared;internal readonly string BackupPath;internal UpdateInstallation(PreparedUpdate prepared,string backup){Prepared=prepared;BackupPath=backup;}
internal static string InstallationExecutable(string architecture,Version version){if(architecture!="x64"&&architecture!="x86")throw new ArgumentException("Arquitectura inválida.");return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","ReservasAmigosLocal-"+architecture,"versions",version.ToString(4),"ReservasAmigos.exe");}
/// <summary>
/// The install runs on a worker task started from Shown, so the modal window keeps pumping messages
/// and its marquee animates. Closing the window in finally ends ShowDialog. The result is the new
/// executable on success. After an install failure it is the current executable, so the old version
/// reopens. It is null if the installer is still running after 120000 ms, so the caller does not
/// launch a second copy.
/// </summary>
internal string Apply(){Exception failure=null;string target=null;bool stillRunning=false;using(Prepared){var window=new Form{Text="Actualizando Reservas Amigos",ClientSize=new Size(450,125),FormBorderStyle=FormBorderStyle.FixedDialog,ControlBox=false,StartPosition=FormStartPosition.CenterScreen,Font=new Font("Segoe UI",10F),Padding=new Padding(18)};try{window.Controls.Add(new Label{Dock=DockStyle.Fill,Text="Instalando la nueva versión.\r\nLos datos tienen un respaldo y se conservarán."});window.Controls.Add(new ProgressBar{Dock=DockStyle.Bottom,Style=ProgressBarStyle.Marquee,Height=22});window.Shown+=async delegate{try{string verified=await Task.Run(delegate{Prepared.VerifyBeforeInstall();var start=new ProcessStartInfo(Prepared.InstallerPath,"/S /NOLAUNCH"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(Prepared.InstallerPath)};using(var installer=Process.Start(start)){if(!installer.WaitForExit(120000)){stillRunning=true;throw new IOException("El instalador está tardando más de lo previsto y sigue abierto. Esperá a que termine antes de abrir la aplicación desde su acceso directo.");}if(installer.ExitCode!=0)throw new IOException("El instalador no completó la actualización (código "+installer.ExitCode+").");}string exe=InstallationExecutable(Prepared.Release.Architecture,Prepared.Release.Version);if(!File.Exists(exe)||FileVersionInfo.GetVersionInfo(exe).FileVersion!=Prepared.Release.Version.ToString(4))throw new IOException("No se pudo verificar la versión instalada.");return exe;});target=verified;}catch(Exception ex){failure=ex;}finally{window.Close();}};window.ShowDialog();}finally{window.Dispose();}}if(failure!=null){MessageBox.Show((stillRunning?"La instalación sigue en curso.":"No se completó la actualización. Se volverá a abrir la versión anterior.")+"\n\n"+failure.Message+"\n\nRespaldo conservado en:\n"+BackupPath,"Actualizar",MessageBoxButtons.OK,MessageBoxIcon.Warning);return stillRunning?null:Application.ExecutablePath;}return target;}
/// <summary>
/// Starts the chosen executable with its folder as the working directory and the data directory as
/// a quoted argument, without waiting for it.
/// </summary>
internal static void Restart(string executable,string dataDirectory){Process.Start(new ProcessStartInfo(executable,"--data-dir "+Quote(dataDirectory)){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(executable)});}
/// <summary>
/// Paths containing a quote or NUL are rejected. Trailing backslashes are trimmed because one right
/// before the closing quote would escape it under Windows argument parsing, so C:\Datos\ becomes
/// "C:\Datos".
/// </summary>
internal static string Quote(string value){if(value.IndexOf('"')>=0||value.IndexOf('\0')>=0)throw new ArgumentException("Ruta inválida.");return "\""+value.TrimEnd('\\')+"\"";}}
/// <summary>
/// Values used to build the update client.
/// </summary>
internal static class UpdateSettings{
/// <summary>
/// RESERVAS_UPDATE_URL, when set, replaces the update origin (e.g. a local feed); AppUpdateClient still
/// requires an HTTPS root on the default port.
/// </summary>
public static readonly string BaseUrl=Environment.GetEnvironmentVariable("RESERVAS_UPDATE_URL")??"https://updates.example/";
/// <summary>
/// RSA public key in .NET's XML key format, handed to AppUpdateClient by CreateClient.
/// </summary>
public const string PublicKeyXml="<RSAKeyValue><Modulus>rfrUrtyfzg544kyVepzWzEve1hvfVCxVbGQ5x2dME/dSIqREGPnbOtQslyRf26wPCvRewZW1k0TkNtURA0l7LTkHgkh56ykSVptAM2aHWSQZxiHNpRt+MTIN6DAKsgFiA5idP9/htKf1Codg22VB9spFr+xvc3taTaW5nqK5B7viPGDZs9r9VAoumuZS5LjzRhAQNt1Fl8CW8R8Y9AkXkXmvvsZMXU4LEEBxTTp7yn3EdM6j/NjF1hKSIsxmPp6RKFCqDlQELUPic5fDsXjE3RAT/KKoAOwpIR4EnOROViv98FcNE7fREPAW/Erpz3FElh/vFq1uVmpzr1Ctq+1/cRxBHvqIZ0JuyxwGtDzHf93+LnPMFW2ITTVhAKT9e58oTefe1UnGmdC1NfnkRPrrmplVDtt4TgqHbjJEb9wx9BBMPGtO/DfImIDC75hplB+npXbxeY/5tGS8dARu9MFINM0jiA9Ccdo2lYR40HHXxg3m0YJZVGRp4DsFpUZLaYpp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
/// <summary>
/// Reflects the running process, not the OS: IntPtr.Size is 8 only in a 64-bit process.
/// </summary>
public static string Architecture{get{return IntPtr.Size==8?"x64":"x86";}}
public static Version CurrentVersion{get{return Assembly.GetExecutingAssembly().GetName().Version;}}
/// <summary>
/// Each call builds a new client. BaseUrl is read once when the class is first used, so later
/// changes to the environment variable are not seen.
/// </summary>
public static AppUpdateClient CreateClient(){return new AppUpdateClient(new Uri(BaseUrl),PublicKeyXml,Architecture,CurrentVersion);}}
}
