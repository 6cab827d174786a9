using System.Net;
using System.Net.Sockets;
using CoreWCF;
using CoreWCF.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Restaurant.Service;
using Restaurant.Service.Backup;
using Restaurant.Service.Data;
using Restaurant.Service.Logging;
using Restaurant.Service.Security;

// Usage: --create-db <path> [password]. Without a third argument a built-in password is used.
if (args.Length >= 2 && args[0] == "--create-db")
{
    var db = new JetDatabase(args[1], args.Length >= 3 ? args[2] : "torravio");
    // Any existing file at the path is deleted first, so its data is lost before the new database
    // is created.
    if (File.Exists(db.Path)) File.Delete(db.Path);
    db.EnsureCreated();
    SchemaMigrator.Apply(db, _ => null, _ => { });
    Console.WriteLine($"Empty database created: {db.Path}");
    // All command-line modes return before the web host is built, so neither port is bound.
    return 0;
}
if (args.Length >= 2 && args[0] == "--apply-update")
    return Restaurant.Service.Updates.Updater.Run(args[1]);
if (args.Length >= 2 && (args[0] == "--verify" || args[0] == "--restore"))
    return RunBackupCommand(args[0], args[1]);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // Stays correct when installed as a service with a different working dir.
    ContentRootPath = AppContext.BaseDirectory
}); 

// Runs as a Windows service when installed with `sc create`; plain console otherwise.
builder.Host.UseWindowsService(o => o.ServiceName = "TORRAVIORestaurantService");

// A missing or empty Logging:Folder falls back to a Logs folder under the common application data
// folder.
var logFolder = builder.Configuration["Logging:Folder"];
var loggerProvider = new FileLoggerProvider(string.IsNullOrEmpty(logFolder)
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORRAVIO Restaurant", "Logs")
    : logFolder);
builder.Logging.AddProvider(loggerProvider);
// The app has not been built yet, so app.Logger is unavailable. Startup messages go straight
// through the file provider.
var startupLog = loggerProvider.CreateLogger("Restaurant.Service.Startup");
startupLog.LogInformation("Process {Pid} starting: {Exe}", Environment.ProcessId, Environment.ProcessPath);

// 8765 and 8766 are used only when the keys are absent.
var port = builder.Configuration.GetValue("Gateway:Port", 8765);
var healthPort = builder.Configuration.GetValue("Gateway:HealthPort", 8766);
var options = GatewayOptions.Load(builder.Configuration);

// The net.tcp gateway is bound to this PC only (loopback) unless LAN access is
// switched on; then it listens on every address.
var address = options.AllowRemote ? IPAddress.Any : IPAddress.Loopback;
builder.WebHost.UseNetTcp(address, port);

// Plain /health on its own port so a monitoring script can ask
// about the service without speaking WCF.
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(healthPort));

builder.Services.AddSingleton(options);
// This default must stay in step with the one in RunBackupCommand, or the command-line tools would
// open a different file than the service.
var connectionString = builder.Configuration["Database:Path"] ?? @"%ProgramData%\TORRAVIO Restaurant\Data\Restaurant.mdb";
builder.Services.AddSingleton(new JetDatabase(connectionString, builder.Configuration["Database:Password"]));
builder.Services.AddSingleton<ConnectionRegistry>();
builder.Services.AddSingleton<DatabaseMaintenance>();
builder.Services.AddSingleton<BackupEngine>();
builder.Services.AddSingleton<Restaurant.Service.Licensing.LicenceManager>();
builder.Services.AddHostedService<BackupScheduler>();
builder.Services.AddSingleton<Restaurant.Service.Updates.UpdateManager>();
// The hosted service is resolved from the singleton, so /health and the background runner share
// one UpdateManager. AddHostedService<UpdateManager>() would create a second instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<Restaurant.Service.Updates.UpdateManager>());
builder.Services.AddSingleton<TerminalAccess>();
builder.Services.AddSingleton<UserAccounts>();

builder.Services.AddSingleton<DataGatewayService>();
builder.Services.AddServiceModelServices();

var app = builder.Build();
startupLog.LogInformation("Host built");

// Test build only (assembly metadata UpdateTestBreak): fail at start to exercise the rollback.
string testBreak = typeof(GatewayOptions).Assembly
    .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
    .OfType<System.Reflection.AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "UpdateTestBreak")?.Value ?? "";
// Exits with code 3 before the database is touched or any port is bound.
if (testBreak == "start")
{
    app.Logger.LogError("TEST BUILD: this version is built to fail at start (update rollback test).");
    return 3;
}

var database = app.Services.GetRequiredService<JetDatabase>();
// Optionally create an empty database at start.
if (builder.Configuration.GetValue("Database:CreateIfMissing", false))
    database.EnsureCreated(app.Logger);
var maintenance = app.Services.GetRequiredService<DatabaseMaintenance>();
// Check the database before binding the port, so a broken file is reported before any client connects.
startupLog.LogInformation("Checking the database");
// This runs before the check, so the check sees the file after cleanup. It also runs before
// Accounts is assigned below.
app.Services.GetRequiredService<BackupEngine>().CleanupInterrupted();
var (dbStatus, dbMessage) = maintenance.Check();
startupLog.LogInformation("Database check: {Status}", dbStatus);
// "Ok" is compared exactly and case-sensitively. Any other status skips migration and password
// hashing.
if (dbStatus == "Ok") app.Logger.LogInformation("{Result}", maintenance.MigrateSchema());

app.Logger.LogInformation(
    "EvnoRix Dine service starting. Database: {Path} ({Status}), net.tcp port {Port}, LAN access {Remote}",
    database.Path, dbStatus, port, options.AllowRemote ? "enabled" : "disabled (this PC only)");

if (dbStatus != "Ok") app.Logger.LogError("{Message}", dbMessage);

// Hash any plain-text passwords still stored in the database.
if (dbStatus == "Ok")
{
    // A failure is logged and startup continues.
    try { app.Services.GetRequiredService<UserAccounts>().HashPlainPasswords(); }
    catch (Exception exception) { app.Logger.LogError("Password hashing failed: {Message}", exception.Message); }
}

app.Services.GetRequiredService<BackupEngine>().Accounts = app.Services.GetRequiredService<UserAccounts>();

// Terminal access gets a check for transactions of type 2 or 3 in the transaction table.
var busyCheck = () =>
{
    // Each call opens and disposes its own connection, so nothing is shared between calls.
    using var conn = database.CreateConnection(); conn.Open();
    using var cmd = new System.Data.OleDb.OleDbCommand(
        "SELECT COUNT(*) FROM [tblTranMaster] WHERE [TranType] IN (2,3)", conn);
    // True when at least one row of type 2 or 3 exists.
    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
};
app.Services.GetRequiredService<TerminalAccess>().Start(busyCheck);

// Licence: load it and log its state with this PC's installation code.
var licence = app.Services.GetRequiredService<Restaurant.Service.Licensing.LicenceManager>();
// Load runs before Status and InstallationCode are read.
licence.Load();
app.Logger.LogInformation("Licence: {Message} Installation code {Code}",
    licence.Status().Message, licence.InstallationCode);
app.UseServiceModel(sm =>
{
    // No transport security; message sizes and reader quotas raised to the maximum,
    // long timeouts for large result sets and idle terminals.
    var binding = new NetTcpBinding(SecurityMode.None)
    {
        MaxReceivedMessageSize = int.MaxValue,
        MaxBufferSize = int.MaxValue,
        SendTimeout = TimeSpan.FromMinutes(5),
        ReceiveTimeout = TimeSpan.FromHours(12)    // an idle connection is cleaned up after this
    };
    // The reader quotas are separate from the message size limits, so large strings and arrays
    // need both raised.
    binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
    binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
    sm.AddService<DataGatewayService>();
    sm.AddServiceEndpoint<DataGatewayService, Restaurant.Contracts.IDataGateway>(binding, "/RestaurantGateway");
});

// Plain HTTP status, no WCF and no password, for admin use: a monitoring script, or
// Invoke-WebRequest http://localhost:8766/health to see what the service is doing.
// The health port is not reachable from another PC (ListenLocalhost above).
app.MapGet("/health", (ConnectionRegistry registry, DatabaseMaintenance maintenance,
                      BackupEngine backup, Restaurant.Service.Licensing.LicenceManager licence,
                      Restaurant.Service.Updates.UpdateManager updates) =>
    Results.Ok(new
    {
        licence = licence.Status().State,
        licenceDays = licence.Status().DaysLeft,
        existingCustomer = licence.Status().ExistingCustomer,
        lastBackup = backup.Store.ReadHistory(200).FirstOrDefault(h =>
            h.Operation == "Backup" && h.Success &&
            (h.Kind == "Manual" || h.Kind == "Automatic"))?.Time,
        program = "ok", version = BackupEngine.AppVersion,
        migration = testBreak != "schema" &&
                    !maintenance.LastMigration.StartsWith("Schema update failed",
                        StringComparison.Ordinal),
        update = updates.Status(null, false).Phase,
        database = database.Path,
        databaseCheck = maintenance.Check().State, maintenance = maintenance.LastMigration,
        lanAccess = options.AllowRemote,
        openConnections = registry.Count,
        now = DateTime.Now
    }));

// Blocks until the host shuts down; 0 is returned only after that.
app.Run();
return 0;

/// <summary>
/// `--verify file` and `--restore file`, run from a command prompt with the service stopped.
/// Exit code 0 = valid/restored, 3 = backup not valid, 4 = database in use, 5 = restore failed.
/// </summary>
static int RunBackupCommand(string command, string file)
{
    // Only appsettings.json beside the executable and environment variables are read. The host
    // builder and its command-line configuration are not used here.
    var config = new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .AddEnvironmentVariables().Build();
    using var loggerFactory = LoggerFactory.Create(b =>
        b.AddSimpleConsole(o => { o.SingleLine = true; }));
    var dbPath = config["Database:Path"] ?? @"%ProgramData%\TORRAVIO Restaurant\Data\Restaurant.mdb";
    var database = new JetDatabase(dbPath, config["Database:Password"]);
    using var registry = new ConnectionRegistry(database, config,
        loggerFactory.CreateLogger<ConnectionRegistry>());
    var engine = new BackupEngine(new DatabaseMaintenance(database, registry, config,
        loggerFactory.CreateLogger<DatabaseMaintenance>()), registry, config,
        loggerFactory.CreateLogger<BackupEngine>());

    var path = engine.ResolvePath(file);
    if (command == "--verify")
    {
        // Verify needs no lock, so it may run while the service is up.
        var check = engine.Check(path, deep: true);
        Console.WriteLine(check.Message);
        if (check.Backup != null)
            Console.WriteLine($"Backup of {check.Backup.Created:dd/MM/yyyy HH:mm} ({check.Backup.Kind}), " +
                              $"program {check.Backup.AppVersion}, {check.Backup.Bills} bills, last bill {check.Backup.LastBill}");
        return check.Valid ? 0 : 3;
    }

    // The database must not be in use by the service or by anything else.
    if (IsServiceRunningFromThisFolder() || IsFileLocked(database.Path))
    {
        Console.WriteLine("Stop the EvnoRix Dine service first (services.msc > EvnoRix Dine Data Service > Stop), then run this again.");
        return 4;
    }
    var result = engine.Restore(path, "recovery (command line)", "", true);
    Console.WriteLine(result.Message);
    foreach (var warning in result.Warnings) Console.WriteLine("Warning: " + warning);
    if (result.Success) Console.WriteLine("Start the EvnoRix Dine service again (or restart the PC).");
    return result.Success ? 0 : 5;
}

/// <summary>True when the installed service is not stopped and runs from this folder.</summary>
static bool IsServiceRunningFromThisFolder()
{
    try
    {
        using var service = new System.ServiceProcess.ServiceController("TORRAVIORestaurantService");
        if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
            return false;
        // A service installed from another folder is not this installation's service.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\TORRAVIORestaurantService");
        // ImagePath may be quoted and followed by arguments. For example, "C:\Svc\Svc.exe" -x
        // gives folder C:\Svc.
        var imagePath = (key?.GetValue("ImagePath") as string ?? "").Trim().Trim('"');
        var exeEnd = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Without ".exe" the folder cannot be found, so the service is taken to be this one and
        // the restore is refused.
        if (exeEnd < 0) return true;
        // The +4 keeps ".exe" in the substring, so everything after it is dropped.
        var folder = Path.GetDirectoryName(imagePath[..(exeEnd + 4)].Trim('"')) ?? "";
        // BaseDirectory normally ends with a backslash, so both sides are trimmed before the
        // case-insensitive comparison.
        return string.Equals(Path.GetFullPath(folder).TrimEnd('\\'),
                             AppContext.BaseDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
    catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException) { return false; }   // not installed as a service
}

/// <summary>True when the file exists and cannot be opened exclusively.</summary>
static bool IsFileLocked(string path)
{
    // A missing file counts as not locked.
    if (!File.Exists(path)) return false;
    // FileShare.None makes the open fail with IOException while any other handle is open on the
    // file.
    try { using var s = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return false; }
    catch (IOException) { return true; }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class MethodMarkerAttribute : Attribute { }
}
