/*
 * Entry point of a Windows Forms reservations program that either runs one diagnostic or test mode
 * chosen by command-line switches, or opens the normal window. Test modes run first and need no
 * lock: each writes a JSON result into the data directory and returns an exit code. Otherwise a
 * named mutex tied to the data directory guards the SQLite store, and MainForm runs over that
 * store and the catalog. When the window closes, any update the form left pending is applied, the
 * mutex is released, and the program can restart itself. Any exception ends as exit code 1, with a
 * failure file or a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ReservasLocal {
 static class Program {
  [STAThread]
  static int Main(string[] args) {
   // With ThrowException, unhandled exceptions on the UI thread are not turned into the default
   // Windows Forms error dialog. They leave Application.Run and reach the catch below, so the
   // throw inside the timer handler further down ends the process with exit code 1. The mode must
   // be set before any window is created.
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
   Application.EnableVisualStyles();
   // Must run before the first control is created; false selects GDI-based TextRenderer drawing as
   // the default.
   Application.SetCompatibleTextRenderingDefault(false);
   // Every failure below lands in the single catch. It writes failure.txt into the raw --data-dir
   // value or the self-test output directory, and otherwise shows a message box unless the first
   // argument is --backup. It always returns 1.
   try {
    // pendingUpdate and restartApp live outside the using blocks so the update is applied after
    // the form and store are disposed, and the restart happens after the mutex is released.
    var baseDir=AppDomain.CurrentDomain.BaseDirectory; UpdateInstallation pendingUpdate=null; string restartApp=null;
    // Positional mode: args[1] goes to CoreTests.Run and args[2] is the output directory, which is
    // not created here. The exit code is 0 whatever the result holds.
    if(args.Length>=3 && args[0]=="--self-test"){var result=CoreTests.Run(args[1],args[2]);File.WriteAllText(Path.Combine(args[2],"core-test-return.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8);return 0;}
    var dataDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ReservasAmigosLocal");
    // The value after --data-dir is made absolute against the current directory, e.g. "out"
    // becomes the full path of .\out. A trailing --data-dir with no value throws into the catch.
    int dataIndex=Array.IndexOf(args,"--data-dir"); if(dataIndex>=0){if(dataIndex+1>=args.Length)throw new ArgumentException("Falta directorio de pruebas.");dataDir=Path.GetFullPath(args[dataIndex+1]);}
    // dbPath is only computed here; the database is opened later, and only on the normal path.
    Directory.CreateDirectory(dataDir); var dbPath=Path.Combine(dataDir,"reservas.sqlite");
    // Each test group requires an explicit --data-dir so tests never write into the user's real
    // LocalApplicationData folder. When several switches are given, the first matching group in
    // this order wins, and within a group the first switch in the ternary wins.
    if(args.Contains("--calendar-events-test") || args.Contains("--calendar-ui-test") || args.Contains("--calendar-indicator-test")){
     if(dataIndex<0) throw new ArgumentException("Las pruebas de calendario requieren --data-dir aislado.");
     string kind=args.Contains("--calendar-events-test") ? "calendar-events" : args.Contains("--calendar-ui-test") ? "calendar-ui" : "calendar-indicator";
     var calendarResult=kind=="calendar-events" ? CalendarEventsTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir) : kind=="calendar-ui" ? CalendarViewTests.Run(dataDir) : CalendarIndicatorTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     // MaxJsonLength is raised to 20,000,000 characters because JavaScriptSerializer's default
     // limit would throw on large result dictionaries.
     File.WriteAllText(Path.Combine(dataDir,kind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(calendarResult),Encoding.UTF8);
     // The exit code comes from the "passed" entry. If that key is missing or not a bool, the cast
     // throws and the catch returns 1.
     return (bool)calendarResult["passed"] ? 0 : 1;
    }
    if(args.Contains("--shared-configuration-test") || args.Contains("--shared-configuration-ui-test")){
     if(dataIndex<0) throw new ArgumentException("Las pruebas F10 requieren --data-dir aislado.");
     string kind=args.Contains("--shared-configuration-ui-test") ? "shared-configuration-ui" : "shared-configuration";
     var sharedResult=kind=="shared-configuration-ui" ? SharedConfigurationUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir) : SharedConfigurationTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     File.WriteAllText(Path.Combine(dataDir,kind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(sharedResult),Encoding.UTF8);
     return (bool)sharedResult["passed"] ? 0 : 1;
    }
    if(args.Contains("--report-transfer-ui-test") || args.Contains("--cloud-configuration-test") || args.Contains("--report-workbook-export-test")){
     if(dataIndex<0) throw new ArgumentException("Las pruebas de transferencia requieren --data-dir aislado.");
     string kind=args.Contains("--report-transfer-ui-test") ? "report-transfer-ui" : args.Contains("--cloud-configuration-test") ? "cloud-configuration" : "report-workbook-export";
     var transferResult=kind=="report-transfer-ui" ? ReportTransferUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir) : kind=="cloud-configuration" ? CloudConfigurationTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir) : ReportWorkbookExportTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     File.WriteAllText(Path.Combine(dataDir,kind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(transferResult),Encoding.UTF8);
     return (bool)transferResult["passed"] ? 0 : 1;
    }
    if(args.Contains("--column-picker-resize-test") || args.Contains("--reservation-coverage-ui-test")){
     if(dataIndex<0) throw new ArgumentException("Las pruebas de interfaz requieren --data-dir aislado.");
     string kind=args.Contains("--column-picker-resize-test")?"column-picker-resize":"reservation-coverage-ui";
     var interfaceResult=kind=="column-picker-resize"?ColumnPickerResizeTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):ReservationCoverageDetailTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     File.WriteAllText(Path.Combine(dataDir,kind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(interfaceResult),Encoding.UTF8);
     return (bool)interfaceResult["passed"] ? 0 : 1;
    }
    if(args.Contains("--client-configuration-test") || args.Contains("--product-coverage-ui-test") || args.Contains("--client-configuration-ui-test")){
     if(dataIndex<0) throw new ArgumentException("Las pruebas F08 requieren --data-dir aislado.");
     string kind=args.Contains("--client-configuration-test")?"client-configuration":args.Contains("--product-coverage-ui-test")?"product-coverage-ui":"client-configuration-ui";
     // ClientConfigurationTests.Run returns only a list of checks, so it is wrapped with passed
     // always true. This mode exits 0 unless Run throws.
     Dictionary<string,object> result; if(kind=="client-configuration"){var checks=ClientConfigurationTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);result=new Dictionary<string,object>{{"passed",true},{"checks",checks},{"count",checks.Count}};} else {result=kind=="product-coverage-ui"?ProductCoverageEditorTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):ClientConfigurationIntegrationTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);}
     File.WriteAllText(Path.Combine(dataDir,kind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(result),Encoding.UTF8);
     return (bool)result["passed"] ? 0 : 1;
    }
    if(args.Contains("--high-dpi-ui-test") || args.Contains("--clipboard-test") || args.Contains("--reservation-status-style-test")){
     if(dataIndex<0) throw new ArgumentException("Las pruebas de presentación requieren --data-dir aislado.");
     string kind=args.Contains("--high-dpi-ui-test")?"high-dpi-ui":args.Contains("--clipboard-test")?"clipboard":"reservation-status-style";
     // The clipboard and status-style tests receive no paths; only the output file uses dataDir.
     var presentationResult=kind=="high-dpi-ui"?HighDpiUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):kind=="clipboard"?ReservationClipboardTests.Run():ReservationStatusStyleTests.Run();
     File.WriteAllText(Path.Combine(dataDir,kind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(presentationResult),Encoding.UTF8);
     return (bool)presentationResult["passed"] ? 0 : 1;
    }
    // Unlike the groups above, this mode and the next few return 0 regardless of the outcome, so
    // pass or fail is read only from the JSON file.
    if(args.Contains("--small-screen-ui-test")){
     if(dataIndex<0) throw new ArgumentException("La prueba de pantallas pequeñas requiere --data-dir aislado.");
     var result=SmallScreenUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     File.WriteAllText(Path.Combine(dataDir,"small-screen-ui-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(result),Encoding.UTF8);
     return 0;
    }
    if(args.Contains("--floor-comparison-test") || args.Contains("--floor-indicator-ui-test") || args.Contains("--floor-integration-test")){
     if(dataIndex<0) throw new ArgumentException("La prueba F06 requiere --data-dir aislado.");
     string testKind=args.Contains("--floor-comparison-test")?"floor-comparison":args.Contains("--floor-indicator-ui-test")?"floor-indicator-ui":"floor-integration";var result=testKind=="floor-comparison"?ReservationFloorComparisonTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):testKind=="floor-indicator-ui"?SeatPriceIndicatorUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):FloorComparisonIntegrationTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     File.WriteAllText(Path.Combine(dataDir,testKind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(result),Encoding.UTF8);
     return 0;
    }
    // UpdateTests.Run supplies the exit code itself and nothing is serialized here.
    if(args.Contains("--updates-core-test")){if(dataIndex<0)throw new ArgumentException("La prueba de actualizaciones requiere --data-dir aislado.");return UpdateTests.Run(dataDir,null);}
    if(args.Contains("--report-current-test") || args.Contains("--daily-ui-test")){
     if(dataIndex<0) throw new ArgumentException("La prueba F05 requiere --data-dir aislado.");
     bool ui=args.Contains("--daily-ui-test");var result=ui?DailyReportUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):ReportCurrentTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);File.WriteAllText(Path.Combine(dataDir,ui?"daily-ui-tests.json":"report-current-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(result),Encoding.UTF8);return 0;
    }
    if(args.Contains("--amounts-test") || args.Contains("--reports-test") || args.Contains("--navigation-test")){
     if(dataIndex<0) throw new ArgumentException("La prueba F04 requiere --data-dir aislado.");
     string testKind=args.Contains("--amounts-test")?"amounts":args.Contains("--reports-test")?"reports":"navigation";var result=testKind=="amounts"?ReservationAmountsTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):testKind=="reports"?ReportTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir):NavigationUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     File.WriteAllText(Path.Combine(dataDir,testKind+"-tests.json"),new JavaScriptSerializer{MaxJsonLength=20000000}.Serialize(result),Encoding.UTF8);
     return 0;
    }
    if(args.Contains("--manifest-acceptance")){
     // The argument right after --manifest-acceptance is the source file; this JSON uses the
     // default serializer length limit.
     int sourceIndex=Array.IndexOf(args,"--manifest-acceptance"); if(dataIndex<0 || sourceIndex+1>=args.Length)throw new ArgumentException("La aceptación requiere archivo fuente y --data-dir aislado.");
     var result=ManifestAcceptance.Run(args[sourceIndex+1],dataDir); File.WriteAllText(Path.Combine(dataDir,"manifest-acceptance.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8); return 0;
    }
    if(args.Contains("--floors-core-test") || args.Contains("--floors-ui-test")){
     if(dataIndex<0) throw new ArgumentException("La prueba de pisos requiere --data-dir aislado.");
     bool ui=args.Contains("--floors-ui-test");
     var result=ui ? FloorTablesUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir) : FloorTablesTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);
     File.WriteAllText(Path.Combine(dataDir,ui?"floors-ui-tests.json":"floors-core-tests.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8);
     return 0;
    }
    if(args.Contains("--includes-test")){
     if(dataIndex<0)throw new ArgumentException("La prueba requiere --data-dir aislado.");
     // The catalog checks are stored inside the UI result under "catalogChecks", so one file holds
     // both suites.
     var result=IncludesUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir); result["catalogChecks"]=IncludesTests.Run(new Catalog(Path.Combine(baseDir,"catalog.json"))); File.WriteAllText(Path.Combine(dataDir,"includes-tests.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8); return 0;
    }
    if(args.Contains("--columns-test")){
     if(dataIndex<0)throw new ArgumentException("La prueba requiere --data-dir aislado.");
     var result=ColumnsUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir); result["groupingChecks"]=ProductGroupingTests.Run(new Catalog(Path.Combine(baseDir,"catalog.json"))); File.WriteAllText(Path.Combine(dataDir,"columns-tests.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8); return 0;
    }
    if(args.Contains("--scroll-test")){
     if(dataIndex<0)throw new ArgumentException("La prueba requiere --data-dir aislado.");
     var result=ScrollUiTests.Run(Path.Combine(baseDir,"catalog.json"),dataDir);File.WriteAllText(Path.Combine(dataDir,"scroll-tests.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8);return 0;
    }
    if(args.Contains("--native-check")){
     if(dataIndex<0)throw new ArgumentException("El diagnóstico requiere --data-dir aislado.");
     // processBits is IntPtr.Size*8, i.e. 32 or 64 for the running process, reported alongside the
     // loaded native SQLite build.
     var result=new Dictionary<string,object>{{"processBits",IntPtr.Size*8},{"os",Environment.OSVersion.VersionString},{"sqliteVersion",NativeSqlite.Version},{"sqliteSourceId",NativeSqlite.SourceId},{"sqlitePath",NativeSqlite.ModulePath}};
     File.WriteAllText(Path.Combine(dataDir,"native-check.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8);return 0;
    }
    if(args.Contains("--compatibility-test")){
     // The argument after --compatibility-test is a backup path handed to CompatibilityTests.
     int index=Array.IndexOf(args,"--compatibility-test");if(dataIndex<0 || index+1>=args.Length)throw new ArgumentException("La prueba requiere respaldo y --data-dir aislado.");
     var result=CompatibilityTests.Run(args[index+1],dataDir);File.WriteAllText(Path.Combine(dataDir,"compatibility-tests.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8);return 0;
    }
    // Hashing the upper-cased full path gives one mutex name per data directory, so case variants
    // of a path collide while different directories can run side by side. The Local\ prefix scopes
    // it to the current session. All test modes above run without this lock.
    string mutexName="Local\\ReservasAmigosLocal-"+Hash(dataDir.ToUpperInvariant());
    // initiallyOwned is true, but ownership is only granted when createdNew is true. A second
    // process on the same data directory gets false.
    bool createdNew; using(var mutex=new Mutex(true,mutexName,out createdNew)){
    // Exit code 2 marks the busy case; the message box appears only for a plain interactive start
    // with no arguments.
    if(!createdNew){if(args.Length==0)MessageBox.Show("Esta base ya está abierta en otra instancia de Reservas Amigos.","Reservas Amigos");return 2;}
    using(var store=new Store(dbPath)){
    // --backup is positional (args[0]) and refuses to overwrite an existing file; the catch
    // suppresses the message box for this mode.
    if(args.Length>=2 && args[0]=="--backup"){if(File.Exists(args[1]))throw new IOException("El respaldo ya existe; elija un nombre nuevo.");store.Backup(Path.GetFullPath(args[1]));return 0;}
    if(args.Contains("--persistence-check")){
     // Null seat or total prices count as 0 in the sums, so the figures stay comparable across
     // runs.
     var data=store.GetReservations();var result=new Dictionary<string,object>{{"count",data.Count},{"seatSum",data.Sum(r=>r.SeatPrice??0m)},{"totalSum",data.Sum(r=>r.TotalPrice??0m)},{"days",data.Sum(r=>r.Days)}};
     File.WriteAllText(Path.Combine(dataDir,"persistence-check.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8);return 0;
    }
    // The catalog is loaded only after the backup and persistence modes have returned, so those
    // modes do not need catalog.json.
    var catalog=new Catalog(Path.Combine(baseDir,"catalog.json"));
    if(args.Contains("--catalog-test")){var result=AppTests.CatalogChecks(catalog);File.WriteAllText(Path.Combine(dataDir,"catalog-tests.json"),new JavaScriptSerializer().Serialize(result),Encoding.UTF8);return 0;}
    using(var form=new MainForm(store,catalog,dbPath)){
    if(args.Contains("--floors-smoke")){
     if(dataIndex<0)throw new ArgumentException("La captura de pisos requiere --data-dir aislado.");
     // Capturing happens once the window is first shown; Close then ends Application.Run.
     form.Shown+=(o,e)=>{form.CaptureFloorViews(dataDir);form.Close();};
    }
    // An 800 ms timer, stopped on its first tick so it runs once, delays the check after Shown. It
    // then saves a screenshot and, for ui-smoke, the reference views, and writes the JSON before
    // throwing on failure. Because of ThrowException, that throw leaves Application.Run without
    // closing the form, and the catch records failure.txt.
    if(args.Contains("--ui-smoke") || args.Contains("--ui-compat-test") || args.Contains("--ui-view-check")){form.Shown+=(o,e)=>{var timer=new System.Windows.Forms.Timer{Interval=800};timer.Tick+=(oo,ee)=>{timer.Stop();string kind=args.Contains("--ui-compat-test")?"ui-compat-test":args.Contains("--ui-view-check")?"ui-view-check":"ui-smoke";bool ok=kind=="ui-compat-test"?form.CompatibilityUiSmoke():kind=="ui-view-check"?form.CompatibilityViewCheck():form.UiSmoke();form.SaveScreenshot(Path.Combine(dataDir,kind+".png"));if(kind=="ui-smoke")form.CaptureReferenceViews(dataDir);File.WriteAllText(Path.Combine(dataDir,kind+".json"),"{\"passed\":"+(ok?"true":"false")+"}");if(!ok)throw new InvalidOperationException("Falló verificación de interfaz empaquetada: "+kind);form.Close();};timer.Start();};}
    // Automatic update checks run only when none of the capture or smoke switches is present;
    // --data-dir alone still enables them.
    if(!args.Any(a=>a=="--floors-smoke" || a=="--ui-smoke" || a=="--ui-compat-test" || a=="--ui-view-check"))form.EnableAutomaticUpdateCheck();
    Application.Run(form);
    // Read after the message loop ends but before the form is disposed.
    pendingUpdate=form.PendingUpdate;
    }
    }
    // Applied while the mutex is still held and after the store is closed; Apply returns the
    // program to restart, or null.
    if(pendingUpdate!=null)restartApp=pendingUpdate.Apply();
    // Released explicitly before disposal; this line is reached only on the normal path, and the
    // restart below can then take the mutex again.
    mutex.ReleaseMutex();
    }
    // The restarted instance receives the same dataDir.
    if(restartApp!=null)UpdateInstallation.Restart(restartApp,dataDir);
    return 0;
   } catch(Exception ex){string errorDataDir=null;int dataIndex=Array.IndexOf(args,"--data-dir");if(dataIndex>=0&&dataIndex+1<args.Length)errorDataDir=args[dataIndex+1];else if(args.Length>=3&&args[0]=="--self-test")errorDataDir=args[2];if(errorDataDir!=null){Directory.CreateDirectory(errorDataDir);File.WriteAllText(Path.Combine(errorDataDir,"failure.txt"),ex.ToString(),Encoding.UTF8);} else if(args.Length==0 || args[0]!="--backup") MessageBox.Show("La aplicación no pudo completar la operación.\n"+ex.Message,"Reservas Amigos",MessageBoxButtons.OK,MessageBoxIcon.Error); return 1;}
  }
  /// <summary>
  /// Takes the SHA-256 of the UTF-8 bytes and renders it with BitConverter as "AB-CD-…". The dashes
  /// are removed, leaving 64 upper-case hex characters, and the first 24 (96 bits) are kept.
  /// </summary>
  static string Hash(string s){using(SHA256 sha=SHA256.Create()){return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").Substring(0,24);}}
 }
}
