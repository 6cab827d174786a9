/*
 * Keeps the server program up to date. It fetches a signed release feed and checks it with a key
 * built into the assembly, downloads and verifies the chosen package together with the package of
 * the installed version, then plans an installation that starts only when no bill is open.
 * Progress lives in an UpdateState that _sync guards and that is saved to JSON at every phase
 * change, while the _work semaphore lets one check, download or install run at a time.
 * ExecuteAsync drives it all in periodic ticks: an optional automatic check, then TickAsync, which
 * first reads any result left by the updater process and then moves a planned install through
 * Announced, Waiting and Installing. The install makes a tested backup, writes a job file and
 * starts a copy of this executable with --apply-update; the outcome comes back through
 * update-result.json.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;
using Restaurant.Contracts;
using Restaurant.Service.Backup;
using Restaurant.Service.Data;
using Restaurant.Service.Licensing;
using Restaurant.Updates;

namespace Restaurant.Service.Updates;

/// <summary>
/// Runs as a hosted background service. The same instance also answers status, schedule, settings
/// and package-chunk calls from other threads, so every change to _state goes through _sync.
/// </summary>
public sealed class UpdateManager : BackgroundService
{
    /// <summary>
    /// 500 * 1024 * 1024 is 524,288,000 bytes; FetchAsync also refuses a size of zero or less.
    /// </summary>
    const int MaxPackageBytes = 500 * 1024 * 1024;   // a release above it is refused before loading
    /// <summary>
    /// One shared client with no client-wide timeout; each request sets its own limit through a
    /// linked CancellationTokenSource, two minutes for the feed and two hours for a package.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    readonly ConnectionRegistry _registry;
    readonly BackupEngine _backup;
    readonly LicenceManager _licence;
    readonly IConfiguration _config;
    readonly ILogger<UpdateManager> _log;
    readonly UpdateState _state;
    /// <summary>
    /// Guards _state and _waitingSince; SaveState takes it again while it serialises, which works
    /// because Monitor locks are re-entrant on the same thread.
    /// </summary>
    readonly object _sync = new();
    /// <summary>
    /// Capacity one; callers use WaitAsync(0), so a second check, download or install gives up at
    /// once instead of queuing behind the first.
    /// </summary>
    readonly SemaphoreSlim _work = new(1, 1);
    /// <summary>
    /// Maps a terminal name (compared without case) to the UTC time it last reported an open bill;
    /// BusyReason ignores entries older than 45 seconds and nothing removes them otherwise.
    /// </summary>
    readonly ConcurrentDictionary<string, DateTime> _busy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bytes received for the file being fetched right now; it is reset at the start of every fetch
    /// and read with Interlocked by Status to show progress.
    /// </summary>
    long _downloaded;
    /// <summary>
    /// True while this process itself has entered or handed off an installation; TickAsync uses it
    /// to tell its own Installing phase apart from one left by an updater that vanished.
    /// </summary>
    volatile bool _installingHere;

    // what this build is, fixed at startup
    readonly string _publicKey;
    readonly string _feedUrl;
    readonly string _installedVersion;
    readonly TimeSpan _checkInterval;
    readonly TimeSpan _firstCheck;
    readonly TimeSpan _announce;
    readonly TimeSpan _grace;
    readonly string? _testDryRun;

    public UpdateManager(ConnectionRegistry registry, BackupEngine backup, LicenceManager licence,
        IConfiguration config, ILogger<UpdateManager> log)
    {
        _registry = registry;
        _backup = backup;
        _licence = licence;
        _config = config;
        _log = log;
        // Environment variables in the configured path are expanded and the result is made
        // absolute, so every derived file name below is a full path.
        Folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(config["Updates:Folder"]
            ?? @"%ProgramData%\TORRAVIO Restaurant\Updates"));

        // The key comes from the release data built into this version; the installed files can be changed,
        // that cannot.
        var (publicKey, feedUrl) = UpdateFormat.BuiltIn(typeof(UpdateManager).Assembly);
        // The key used to verify every feed, both at check time and each time ReadFeed re-reads
        // the stored feed.
        _publicKey = publicKey;
        _installedVersion = BackupEngine.AppVersion;
        // A configured address overrides the built-in one; an empty address disables checking,
        // since every check first tests its length.
        _feedUrl = config["Updates:FeedUrl"] ?? feedUrl;
        // Configured values are clamped: CheckHours 0.25 becomes a 1-hour interval, and negative
        // minutes or seconds become zero; the defaults are 12 hours, 10 minutes, 120 seconds and
        // 20 seconds.
        _checkInterval = TimeSpan.FromHours(Math.Max(1, config.GetValue("Updates:CheckHours", 12.0)));
        _firstCheck = TimeSpan.FromMinutes(Math.Max(0, config.GetValue("Updates:FirstCheckMinutes", 10.0)));
        _announce = TimeSpan.FromSeconds(Math.Max(0, config.GetValue("Updates:AnnounceSeconds", 120)));
        _grace = TimeSpan.FromSeconds(Math.Max(0, config.GetValue("Updates:GraceSeconds", 20)));
        // Runs last because LoadState needs Folder for StateFile and _log for its warning.
        _state = LoadState();
    }

    public string Folder { get; }
    string Staging => Path.Combine(Folder, "staging");
    string Packages => Path.Combine(Folder, "packages");
    string StateFile => Path.Combine(Folder, "update-state.json");
    string SettingsFile => Path.Combine(Folder, "update-settings.json");
    internal string HistoryFile => Path.Combine(Folder, "update-history.jsonl");
    internal string ResultFile => Path.Combine(Folder, "update-result.json");

    /// <summary>
    /// The same name is used in the staging folder (the new release) and in the packages folder
    /// (the installed release, kept for rollback and for terminals).
    /// </summary>
    string PackageName(string version) => "TORRAVIORestaurant_" + version + "_Setup.msi";

    /// <summary>
    /// Stays true after the updater has taken over, until ProcessUpdaterResult or Reset moves the
    /// phase on.
    /// </summary>
    public bool Installing => _state.Phase == "Installing";

    /// <summary>The server checks this before agreeing to any database or licence work.</summary>
    public void ThrowIfInstalling()
    {
        if (Installing) throw new InvalidOperationException("The server is being updated. Wait a few minutes; the program reconnects by itself.");
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Prepares the folders and clears an interrupted installation before the first tick can
        // act on the stored state.
        Startup();
        // The first automatic check waits _firstCheck (10 minutes by default) after start-up.
        var nextCheck = DateTime.UtcNow + _firstCheck;

        while (!stop.IsCancellationRequested)
        {
            try
            {
                // The settings file is re-read on every tick, so switching AutoCheck takes effect
                // without a restart.
                if (_feedUrl.Length > 0 && LoadSettings().AutoCheck && DateTime.UtcNow >= nextCheck)
                {
                    // The next check time moves forward before the check runs, so a failing check
                    // still waits a full interval before it is tried again.
                    nextCheck = DateTime.UtcNow + _checkInterval;
                    // Not in background mode: the download also happens inside this tick, and
                    // TickAsync runs only after it ends.
                    await CheckAsync("automatic", stop);
                }
                // Runs on every tick whether or not a check was due, so results and planned
                // installs are handled every few seconds.
                await TickAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError("Update check failed: {Message}", ex.Message); }

            // The tick length is read from configuration on every pass, 15 seconds by default; a
            // stop request during the wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(_config.GetValue("Updates:TickSeconds", 15)), stop); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Runs once when the service starts; tests call it directly.</summary>
    internal void Startup()
    {
        // Errors are only logged, so the service still starts when the update folder cannot be
        // prepared.
        try
        {
            PrepareFolders();
            // An unfinished phase with neither a result nor a live updater means the installation was interrupted:
            // report it and let billing continue at once.
            if (!File.Exists(ResultFile) && !UpdaterRunning() && _state.Phase is "Installing" or "Announced" or "Waiting")
                Reset("The last installation did not finish; nothing is planned now.");
        }
        catch (Exception ex) { _log.LogError("Update folder problem: {Message}", ex.Message); }
    }

    internal async Task TickAsync(CancellationToken stop)
    {
        // A result file wins: ProcessUpdaterResult handles it, and it returns early while the
        // updater still holds its lock file.
        if (File.Exists(ResultFile)) ProcessUpdaterResult();
        else if (Installing && !_installingHere && !UpdaterRunning())
            // The updater stopped without a word: billing continues and nothing is planned now.
            Reset("The updater stopped without reporting a result (see the update log in the Logs folder). Billing continues; nothing is planned now.");

        // Runs even after a result or a reset on the same tick; the planned time or the semaphore
        // decides whether anything happens.
        await TickInstallAsync(stop);
    }

    // -------------------------------------------------------------------------------------- status & access
    public SoftwareUpdateStatus Status(string? computer, bool busy)
    {
        // a busy terminal reports in regularly; one that stops reporting stops counting after 45 seconds
        if (computer != null)
        {
            // A report with busy set refreshes the terminal's timestamp and one without it removes
            // the entry; a null computer only reads the status.
            if (busy) _busy[computer] = DateTime.UtcNow;
            else _busy.TryRemove(computer, out _);
        }

        UpdateState s;
        // The state is copied under the lock so the rest of the method, with its file checks and
        // feed verification, works on one consistent snapshot without holding _sync.
        lock (_sync) s = _state.Copy();
        // The stored feed is verified again on each call; with no stored feed every Available
        // field comes back empty and Ready is false.
        var feed = ReadFeed(s.SignedFeed);
        // The offered release is matched by exact version text, while the installed one below is
        // matched by parsed version.
        var pick = feed?.Releases.FirstOrDefault(r => r.Version == s.AvailableVersion);
        var installed = feed?.Releases.FirstOrDefault(r => UpdateFormat.ParseVersion(r.Version) == UpdateFormat.ParseVersion(_installedVersion));
        // The installed version's package is offered to terminals only when the feed lists that
        // version and the file is in the packages folder; its SHA-256 comes from the signed feed,
        // not from hashing the file.
        var haveInstalledPackage = installed != null &&
            File.Exists(Path.Combine(Packages, PackageName(_installedVersion)));

        // DeferredUntil appears only while the deferral belongs to the version now on offer, and
        // History carries the 30 newest entries, newest first.
        return new SoftwareUpdateStatus
        {
            InstalledVersion = _installedVersion,
            AvailableVersion = pick?.Version ?? "",
            AvailableDate = pick?.Date ?? "",
            AvailableNotes = pick?.Notes ?? "",
            Mandatory = pick?.Mandatory ?? false,
            AvailableSize = pick?.Size ?? 0,
            DownloadedBytes = Interlocked.Read(ref _downloaded),
            Ready = pick != null && s.ReadyFile.Length > 0 && File.Exists(s.ReadyFile),
            Phase = s.Phase,
            Message = s.Message,
            ScheduledFor = s.ScheduledFor,
            InstallStartsAt = s.InstallStartsAt,
            DeferredUntil = s.DeferredVersion == s.AvailableVersion ? s.DeferredUntil : null,
            MinimumClientVersion = installed?.MinimumClientVersion ?? "",
            PackageForTerminals = haveInstalledPackage,
            PackageSize = haveInstalledPackage ? new FileInfo(Path.Combine(Packages, PackageName(_installedVersion))).Length : 0,
            PackageSha256 = haveInstalledPackage ? installed!.Sha256 : "",
            FeedConfigured = _feedUrl.Length > 0,
            LastCheck = s.LastCheck,
            LastCheckOk = s.LastCheckOk,
            LastCheckMessage = s.LastCheckMessage,
            SignedFeed = s.SignedFeed,
            Settings = LoadSettings(),
            History = ReadHistory(30).ToArray()
        };
    }

    // ---------------------------------------------------------------------------------------- checking
    /// <summary>Fetches the signed feed, verifies it and downloads the recommended package. With
    /// <paramref name="background"/> the download goes on after the answer has been returned.</summary>
    /// <returns>The result text shown to the administrator.</returns>
    public async Task<string> CheckAsync(string by, CancellationToken stop, bool background = false)
    {
        // Returns at once instead of waiting when another check, download or install holds the
        // semaphore.
        if (!await _work.WaitAsync(0, stop)) return "A check or a download is already running.";
        // Set when a background task takes over the semaphore; from then on that task's EndWork
        // releases it and the finally below must not.
        var handedOff = false;
        try
        {
            if (_feedUrl.Length == 0)
            {
                const string msg = "Updates are not set up on this server yet (the update address is missing).";
                // Each early exit records the check, so LastCheck and the history show even checks
                // that ended without a download.
                SetPhase("Idle", msg); RecordCheck(false, msg, by);
                return msg;
            }

            SetPhase("Checking", "Checking for updates ...");
            ReleaseFeed feed;
            try
            {
                // Two-minute limit for fetching the feed, and a service stop also cancels the
                // request.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
                cts.CancelAfter(TimeSpan.FromMinutes(2));
                using var response = await Http.GetAsync(new Uri(_feedUrl), cts.Token);
                response.EnsureSuccessStatusCode();
                var signed = await response.Content.ReadAsStringAsync(cts.Token);
                // A feed that fails verification throws with the reason, which the catch below
                // turns into the administrator's message.
                feed = UpdateFormat.Verify(signed, _publicKey, out var reason)
                    ?? throw new InvalidOperationException("the update information could not be checked (" + reason + ")");
                // Only verified feed text is stored, and later readers verify it again through
                // ReadFeed.
                lock (_sync) _state.SignedFeed = signed;
            }
            catch (Exception ex)
            {
                // Every failure ends here, including a timeout (shown by Short as "no answer in
                // time") and a service stop during the fetch.
                var msg = $"Could not check for updates: {Short(ex)}. RetailKey Dine {_installedVersion} keeps running normally.";
                SetPhase("Idle", msg); RecordCheck(false, msg, by);
                return msg;
            }

            // The channel from the settings and the licence's installation code are passed to
            // Pick; when it returns no release, nothing newer is on offer.
            var pick = UpdateFormat.Pick(feed, _installedVersion, LoadSettings().Channel, _licence.InstallationCode);
            if (pick == null)
            {
                const string msg = "You have the latest version.";
                SetPhase("Idle", msg); RecordCheck(true, msg, by);
                // Nothing newer applies, so any previously staged package is deleted and ReadyFile
                // is cleared.
                DeleteStaged();
                return msg;
            }

            // A version whose installation failed is added to SkipVersions elsewhere; this check
            // does not download it or plan it again.
            if (_state.SkipVersions.Contains(pick.Version))
            {
                const string msg = "An update is available, but the last attempt did not work; another copy will be tried in about a week.";
                SetPhase("Idle", msg); RecordCheck(true, msg, by);
                return msg;
            }

            // A release whose minimum client version is above this build's own version is not
            // offered yet.
            if (pick.MinimumClientVersion.Length > 0 && UpdateFormat.ParseVersion(pick.MinimumClientVersion) > UpdateFormat.ParseVersion(BackupEngine.AppVersion))
            {
                var msg = $"Version {pick.Version} needs version {pick.MinimumClientVersion} or later on the terminals; it will be offered later.";
                SetPhase("Idle", msg); RecordCheck(true, msg, by);
                return msg;
            }

            // a new release replaces the remembered answer for an older one
            lock (_sync)
                if (_state.AvailableVersion != pick.Version)
                {
                    // A deferral for a different version is dropped once another release is on
                    // offer. For example, 2.3 deferred and 2.4 found clears the deferral, while
                    // finding 2.3 again keeps it.
                    if (_state.DeferredVersion.Length > 0 && _state.DeferredVersion != pick.Version)
                    {
                        _state.DeferredVersion = ""; _state.DeferredUntil = null;
                    }
                    _state.AvailableVersion = pick.Version;
                }
            // Written after AvailableVersion changes so the history line carries the new version.
            RecordCheck(true, "Version " + pick.Version + " is available.", by);

            if (background)
            {
                // the download goes on by itself and releases the work lock when it ends
                handedOff = true;
                // Fire-and-forget; the service stop token still cancels the download, and EndWork
                // in the finally releases the semaphore even when the download throws.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        try { await DownloadThenPlan(pick, feed, stop); }
                        catch (Exception ex) { _log.LogError("Update download failed: {Message}", ex.Message); }
                    }
                    finally { EndWork(); }
                });
                return "Version " + pick.Version + " is available and is being downloaded.";
            }

            // Returns the download's error message, or on success the message the download left in
            // the state, such as the "ready to install" text.
            return await DownloadThenPlan(pick, feed, stop) ?? _state.Message;
        }
        finally { if (!handedOff) _work.Release(); }
    }

    async Task<string?> DownloadThenPlan(Release pick, ReleaseFeed feed, CancellationToken stop)
    {
        var result = await DownloadAsync(pick, feed, stop);
        if (result != null) return result;
        // A required release that downloaded fine and has no plan yet is planned for the next
        // install time; Schedule itself refuses when no staged file exists.
        if (pick.Mandatory && _state.ScheduledFor == null) Schedule("tonight", "automatic (required update)");
        return null;
    }

    void EndWork()
    {
        // After a background download that ended early, for example by cancellation, a phase still
        // at Checking or Downloading is replaced by Scheduled, Ready or Idle to match the state,
        // and the message is kept.
        if (_state.Phase is "Checking" or "Downloading")
            SetPhase(_state.ScheduledFor != null ? "Scheduled" : _state.ReadyFile.Length > 0 ? "Ready" : "Idle", _state.Message);
        _work.Release();
    }

    async Task<string?> DownloadAsync(Release release, ReleaseFeed feed, CancellationToken stop)
    {
        // The rollback package is the feed entry whose parsed version equals the installed one and
        // whose status is not draft.
        var installed = feed.Releases.FirstOrDefault(r => UpdateFormat.ParseVersion(r.Version) == UpdateFormat.ParseVersion(_installedVersion) && r.Status != "draft");
        var installedFile = Path.Combine(Packages, PackageName(_installedVersion));
        // Without that entry no rollback package can be fetched, so the new release is not
        // downloaded at all.
        if (installed == null)
        {
            var msg = $"Version {release.Version} was found, but the package of the installed version {_installedVersion} is not in the update information, so an automatic rollback would not be possible. The update was not downloaded; contact TORRAVIO Infotech.";
            SetPhase("Idle", msg); History("Download", release.Version, false, msg);
            return msg;
        }

        // the fallback package: downloaded once per installed version
        if (!File.Exists(installedFile) || !Verified(installedFile, installed, out _))
        {
            // The rollback package is fetched first, and when it fails its message is returned and
            // the new release is not fetched.
            if (await FetchAsync(installed, installedFile, stop) is { } fallbackErr) return fallbackErr;
        }

        // New releases go to the staging folder, and the rollback package goes to the packages
        // folder.
        var target = Path.Combine(Staging, PackageName(release.Version));
        // A file already staged for this exact path that still verifies is reused without
        // downloading it again.
        if (_state.ReadyFile == target && File.Exists(target) && Verified(target, release, out _))
        {
            SetPhase("Ready", "Version " + release.Version + " is downloaded and checked, ready to install.");
            return null;
        }

        if (await FetchAsync(release, target, stop) is { } err) return err;

        // ReadyFile is set only after FetchAsync has verified the file and moved it into place.
        lock (_sync) _state.ReadyFile = target;
        SaveState();
        SetPhase("Ready", "Version " + release.Version + " is downloaded and checked, ready to install.");
        // The size is shown in MB with one decimal, so 157,286,400 bytes shows as 150.0 MB,
        // followed by the first 12 characters of the checksum from the feed.
        History("Download", release.Version, true, $"Downloaded and verified ({release.Size / 1048576.0:0.0} MB, SHA-256 {release.Sha256[..12]}...).");
        return null;
    }

    async Task<string?> FetchAsync(Release release, string target, CancellationToken stop)
    {
        // The download is verified against the signed feed before it is renamed into place, so a broken or
        // hijacked download can never be installed.
        var partial = target + ".partial";
        try
        {
            // Only sizes from 1 byte up to MaxPackageBytes are accepted, since the size limits the
            // download loop and is checked again by Verified.
            if (release.Size <= 0 || release.Size > MaxPackageBytes)
                throw new InvalidOperationException("the package size in the update information is not valid");

            var url = new Uri(new Uri(_feedUrl), release.Url);
            if (!UpdateFormat.AllowedUrl(url)) throw new InvalidOperationException("the package address must use https");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            var disk = new DriveInfo(Path.GetPathRoot(target)!);
            // Three times the package size must be free; a 200 MB package needs 600 MB, and the
            // message shows that figure in whole MB.
            if (disk.AvailableFreeSpace < release.Size * 3)
                throw new InvalidOperationException($"not enough free disk space ({release.Size * 3 / 1048576} MB needed)");

            SetPhase("Downloading", "Downloading version " + release.Version + " ...");
            // The progress counter restarts for each file, so the rollback package and the new
            // release are each counted from zero.
            Interlocked.Exchange(ref _downloaded, 0);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // Two-hour limit for one package download, and the service stop also cancels it.
            cts.CancelAfter(TimeSpan.FromHours(2));

            // ResponseHeadersRead streams the body in chunks instead of buffering a package of up
            // to 500 MB in memory.
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
            {
                response.EnsureSuccessStatusCode();
                // A declared length that differs from the signed size is refused before any byte
                // is read; a response without a length goes on to the byte count below.
                if (response.Content.Headers.ContentLength is { } declared && declared != release.Size)
                    throw new InvalidOperationException($"the server sent {declared} bytes instead of {release.Size}");

                await using var input = await response.Content.ReadAsStreamAsync(cts.Token);
                // FileMode.Create truncates a .partial file left over from an earlier attempt.
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                int n;
                while ((n = await input.ReadAsync(buffer, cts.Token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), cts.Token);
                    // The running total is checked after every chunk, so a body longer than the
                    // signed size stops at the first chunk that crosses it.
                    if (Interlocked.Add(ref _downloaded, n) > release.Size)
                        throw new InvalidOperationException("the package is larger than expected");
                }
            }

            // Verification runs after the using block has closed both streams, so the hash covers
            // the complete file on disk.
            if (!Verified(partial, release, out var reason)) throw new InvalidOperationException(reason);
            // Overwrites an existing file at the target, such as a stale rollback package that
            // failed verification.
            File.Move(partial, target, true);
            return null;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { TryDelete(partial); throw; }
        catch (Exception ex)
        {
            // A timeout from the two-hour limit also lands here, because the stop token was not
            // cancelled; only a service stop is rethrown above.
            TryDelete(partial);
            var msg = $"The download of version {release.Version} failed: {Short(ex)}. Nothing was installed; it will try again at the next check.";
            SetPhase("Idle", msg); History("Download", release.Version, false, msg);
            _log.LogWarning("{Message}", msg);
            return msg;
        }
    }

    static bool Verified(string file, Release release, out string reason)
    {
        // Checks run from cheapest to dearest: size, then SHA-256 compared without case against
        // the signed feed, then the package's own properties through MsiInfo.Matches, which
        // supplies the reason itself when it fails.
        reason = "";
        var info = new FileInfo(file);
        if (info.Length != release.Size)
        {
            reason = $"the package has {info.Length} bytes instead of {release.Size}";
            return false;
        }
        if (!string.Equals(UpdateFormat.Sha256File(file), release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            reason = "the package checksum does not match the signed update information";
            return false;
        }
        if (!MsiInfo.Matches(file, release.Version, out reason)) return false;
        return true;
    }

    // --------------------------------------------------------------------------------- schedule & backup
    /// <summary>action: "tonight", "now", "later", "cancel". Returns an updated status message.</summary>
    public string Schedule(string action, string by)
    {
        Release? ready;
        lock (_sync)
        {
            // The whole method runs under _sync, so a plan cannot change while the tick reads it.
            if (_state.Phase == "Installing") return "The update is being installed.";
            // The stored feed is verified again to find the release on offer; with no stored feed,
            // ready is null.
            var feed = ReadFeed(_state.SignedFeed);
            ready = feed?.Releases.FirstOrDefault(r => r.Version == _state.AvailableVersion);
            switch (action)
            {
                case "tonight":
                case "now":
                    // Installing tonight or now needs the offered release and its staged file
                    // still present.
                    if (ready == null || _state.ReadyFile.Length == 0 || !File.Exists(_state.ReadyFile))
                    { return "No downloaded update to install. Check for updates first."; }
                    _state.ScheduleKind = action;
                    // "now" plans for the current moment, so the next tick already starts the
                    // announcement; "tonight" plans for the next configured install time.
                    _state.ScheduledFor = action == "now" ? DateTime.Now : NextInstallTime();
                    // Clearing InstallStartsAt makes the tick announce again, and clearing
                    // _waitingSince restarts the 4-hour waiting limit.
                    _state.InstallStartsAt = null;
                    _waitingSince = null;
                    SetPhaseLocked("Scheduled", action == "now"
                        ? "Version " + ready.Version + " will be installed in a few minutes, when no bill is open."
                        : $"Version {ready.Version} will be installed at {_state.ScheduledFor:dd/MM/yyyy HH:mm}, when no bill is open.");
                    History("Scheduled", ready.Version, true, _state.Message, by);
                    break;

                case "later":
                    if (ready == null) return "No update is waiting.";
                    // A required release cannot be deferred; only its time can change.
                    if (ready.Mandatory) return "This is a required update; it can be moved to tonight but not skipped.";
                    _state.DeferredVersion = ready.Version;
                    // The deferral lasts seven days from now, in local time like every planned
                    // time here.
                    _state.DeferredUntil = DateTime.Now.AddDays(7);
                    _state.ScheduledFor = null; _state.ScheduleKind = "";
                    SetPhaseLocked("Ready", $"Version {ready.Version} will be offered again on {_state.DeferredUntil:dd/MM/yyyy}.");
                    History("Deferred", ready.Version, true, _state.Message, by);
                    break;

                case "cancel":
                    // There is nothing to cancel unless a time is planned or the announcement or
                    // the wait has already begun.
                    if (_state.ScheduledFor == null && _state.Phase is not ("Announced" or "Waiting")) return "No installation is planned.";
                    // A required update stays planned: it moves to the next install time instead of disappearing.
                    var next = NextInstallTime();
                    // Example with install time 01:00 at 14:00: next is tomorrow 01:00; if the
                    // cancelled plan was already tomorrow 01:00, it moves to the day after, so a
                    // cancelled required update always moves at least one install time later.
                    if (_state.ScheduledFor is { } was && was >= next) next = next.AddDays(1);
                    // Only a required release stays planned, and a cancelled optional one goes
                    // back to Ready.
                    _state.ScheduledFor = ready?.Mandatory == true ? next : null;
                    _state.ScheduleKind = ready?.Mandatory == true ? "tonight" : "";
                    _state.InstallStartsAt = null;
                    SetPhaseLocked(_state.ScheduledFor != null ? "Scheduled" : "Ready",
                        _state.ScheduledFor != null ? $"Required update moved to {_state.ScheduledFor:dd/MM/yyyy HH:mm}." : "The installation was cancelled.");
                    History("Cancelled", ready?.Version ?? "", true, _state.Message, by);
                    break;

                // An unknown action changes nothing and saves nothing.
                default: return "Unknown action.";
            }
            // The Saved state also covers the fields changed after SetPhaseLocked, such as the
            // deferral date.
            SaveState();
            return _state.Message;
        }
    }

    /// <summary>The configured install time (01:00 by default) today, or tomorrow once that time has gone.</summary>
    DateTime NextInstallTime()
    {
        // The setting must be in "hh:mm" form; anything that does not parse falls back to 01:00.
        var at = TimeSpan.TryParseExact(LoadSettings().InstallTime, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : new TimeSpan(1, 0, 0);
        var time = DateTime.Today + at;
        // Strictly later than now: at exactly 01:00 the result is 01:00 tomorrow, and at 00:30 it
        // is 01:00 today.
        return time > DateTime.Now ? time : time.AddDays(1);
    }

    // ----------------------------------------------------------------------------- install (guarded)
    async Task TickInstallAsync(CancellationToken stop)
    {
        DateTime? scheduled;
        lock (_sync) scheduled = _state.ScheduledFor;
        // Does nothing until the planned local time has come.
        if (scheduled is not { } when || DateTime.Now < when) return;
        // When a check or download holds the semaphore the install step is skipped and tried again
        // on the next tick.
        if (!await _work.WaitAsync(0, stop)) return;
        try
        {
            var now = DateTime.Now;
            // First pass after the planned time: announce and return. With the 120-second default,
            // a tick at 01:00:05 means the installation starts no earlier than 01:02:05.
            if (_state.InstallStartsAt == null)
            {
                // announce first so open terminals can see the banner and finish their work
                lock (_sync) { _state.InstallStartsAt = now + _announce; _waitingSince ??= now; }
                SetPhase("Announced", $"The server will be updated at {now + _announce:HH:mm}. Finish open bills; the program will be back in a few minutes.");
                return;
            }
            if (now < _state.InstallStartsAt) return;

            var busy = BusyReason();
            if (busy != null)
            {
                // Example: announced at 01:00 and still busy at 05:00:15, so the plan moves to the
                // next install time, 01:00 the following day.
                if (now - _waitingSince.GetValueOrDefault(now) > TimeSpan.FromHours(4))
                {
                    // Waiting the whole night for billing to stop is worse than trying again at the next install time.
                    lock (_sync)
                    {
                        _state.ScheduledFor = NextInstallTime();
                        _state.ScheduleKind = "tonight";
                        _state.InstallStartsAt = null;
                        _waitingSince = null;
                    }
                    SetPhase("Scheduled", $"The update waited 4 hours for billing to stop ({busy}); it is planned again for {_state.ScheduledFor:dd/MM/yyyy HH:mm}.");
                    History("Postponed", _state.AvailableVersion, true, _state.Message);
                    return;
                }
                // While billing goes on, the check is repeated about once a minute.
                lock (_sync) _state.InstallStartsAt = now.AddMinutes(1);
                SetPhase("Waiting", "The update is waiting: " + busy + ". It starts when billing stops.");
                return;
            }

            // Set before the phase becomes Installing so TickAsync treats this phase as its own
            // and not as a vanished updater.
            _installingHere = true;
            // From here ThrowIfInstalling refuses new database and licence work, and the grace
            // delay gives work already running time to finish and terminals time to report.
            SetPhase("Installing", "The server is being updated. The program will be back in a few minutes.");
            await Task.Delay(_grace, stop);
            // Billing is checked again after the grace delay, since a bill may have opened after
            // the first check.
            busy = BusyReason();
            if (busy != null)
            {
                _installingHere = false;
                lock (_sync) _state.InstallStartsAt = DateTime.Now.AddMinutes(1);
                SetPhase("Waiting", "The update is waiting: " + busy + ". It starts when billing stops.");
                return;
            }
            // InstallNow is synchronous, with hashing, a backup and a process start, so it runs on
            // the thread pool while the semaphore stays held.
            await Task.Run(InstallNow, stop);
        }
        finally { _work.Release(); }
    }

    string? BusyReason()
    {
        // Terminals that have not reported within 45 seconds no longer count as busy.
        var occupied = _busy.Where(b => DateTime.UtcNow - b.Value < TimeSpan.FromSeconds(45)).Select(b => b.Key).ToList();
        // The name "this-pc" is shown as "this PC" in the message; other names are listed as
        // reported.
        if (occupied.Count > 0) return "a bill is open on " + string.Join(", ", occupied.Select(c => c == "this-pc" ? "this PC" : c));
        // Transactions still open in the connection registry also block the installation.
        if (_registry.OpenTransactions > 0) return "a bill is being saved";
        return null;
    }

    /// <summary>
    /// Local time of the first announcement for the current plan, guarded by _sync; it is a plain
    /// field, so a restart forgets it.
    /// </summary>
    DateTime? _waitingSince;

    void InstallNow()
    {
        var feed = ReadFeed(_state.SignedFeed);
        var pick = feed?.Releases.FirstOrDefault(r => r.Version == _state.AvailableVersion);
        var installed = feed?.Releases.FirstOrDefault(r => UpdateFormat.ParseVersion(r.Version) == UpdateFormat.ParseVersion(_installedVersion) && r.Status != "draft");
        var installedFile = Path.Combine(Packages, PackageName(_installedVersion));
        // When the feed no longer lists the release, the stored version text is still used in the
        // messages.
        var version = pick?.Version ?? _state.AvailableVersion;
        try
        {
            // The staged package is verified again right before installing, since it may have
            // changed on disk since the download.
            if (pick == null || !File.Exists(_state.ReadyFile) || !Verified(_state.ReadyFile, pick, out var bad))
                throw new InvalidOperationException("the downloaded package is no longer valid; it will be downloaded again");
            // An equal version is refused as well as an older one.
            if (UpdateFormat.ParseVersion(pick.Version) <= UpdateFormat.ParseVersion(_installedVersion))
                throw new InvalidOperationException("a downgrade is never installed");
            // The installed version's package must be present and must verify, because the job
            // hands it to the updater for a rollback.
            if (installed == null || !File.Exists(installedFile) || !Verified(installedFile, installed, out _))
                throw new InvalidOperationException("the package of the installed version (needed for an automatic rollback) is missing");
            if (_testDryRun == null && !UpdaterAllowed(out var why)) throw new InvalidOperationException(why);

            // Every failure from here on is an exception that the catch below turns into the
            // Failed phase with one message.
            SetPhase("Installing", "Making a backup before the update ...");
            BackupResult backup;
            try { backup = _backup.Create("BeforeUpdate", "update " + version); }
            catch (Exception ex) { throw new InvalidOperationException("the backup before the update failed (" + ex.Message + ")"); }
            if (!backup.Success || backup.Backup == null)
                throw new InvalidOperationException("the backup before the update failed (" + backup.Message + ")");
            // The new backup must pass BackupEngine.Check and report Valid before anything is
            // changed.
            var test = _backup.Check(backup.Backup.FullPath, true);
            if (!test.Valid)
                throw new InvalidOperationException("the backup before the update did not pass its test restore (" + test.Message + ")");
            History("Backup", version, true, "Backup before the update: " + backup.Backup.FileName);

            if (_testDryRun != null)
            {
                var ok = _testDryRun == "success";
                FinishedLocally(version, ok, ok ? "Test mode: the gate and the backup passed; the updater was not started." : "Test mode: simulated failure, rolled back.");
                return;
            }

            // Item1 of the installed product is its product code, passed to the job as the
            // previous product, and Item2 is the version that UpdaterAllowed compared.
            var current = MsiInfo.Installed();
            if (current == null) throw new InvalidOperationException("the installed product was not found");

            // The updater folder is recreated empty each time, and the updater runs from the
            // copies placed there rather than from the program folder.
            var updater = Path.Combine(Folder, "updater");
            if (Directory.Exists(updater)) Directory.Delete(updater, true);
            Directory.CreateDirectory(updater);
            var copyExe = Path.Combine(updater, "Restaurant.Service.exe");
            File.Copy(Environment.ProcessPath!, copyExe);
            var appsettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(appsettings)) File.Copy(appsettings, Path.Combine(updater, "appsettings.json"));

            // Everything the updater needs to install and roll back travels in this job: both
            // packages, both product codes, the installed features, the backup and the health
            // port.
            var job = new UpdateJob
            {
                TargetVersion = version,
                Package = _state.ReadyFile,
                TargetProductCode = MsiInfo.Read(_state.ReadyFile)?.GetValueOrDefault("ProductCode") ?? "",
                PreviousVersion = _installedVersion,
                PreviousPackage = installedFile,
                PreviousProductCode = current.Value.Item1,
                Features = MsiInfo.InstalledFeatures(current.Value.Item1),
                BackupPath = backup.Backup.FullPath,
                HealthPort = _config.GetValue("Gateway:HealthPort", 8766),
                Folder = Folder,
                // the same place the service writes its logs
                LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORRAVIO Restaurant", "Logs"),
                Started = DateTime.Now
            };
            var jobFile = Path.Combine(Folder, "update-job.json");
            File.WriteAllText(jobFile, JsonSerializer.Serialize(job, new JsonSerializerOptions { WriteIndented = true }));
            History("Install", version, true, $"Installing version {version} (from {_installedVersion}); the updater has taken over.");
            _log.LogInformation("Starting the updater for version {Version}", version);
            // The process is started with the job file as its only argument after --apply-update;
            // its outcome comes back later through ResultFile.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copyExe,
                "--apply-update \"" + jobFile + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = updater });

            // After the hand-off the plan is cleared, but the phase stays Installing and
            // _installingHere stays true until ProcessUpdaterResult reads the outcome.
            lock (_sync) { _state.ScheduledFor = null; _state.ScheduleKind = ""; _state.InstallStartsAt = null; _waitingSince = null; }
            SaveState();
        }
        catch (Exception ex)
        {
            // Failures here do not add the version to SkipVersions, so a later check can download
            // and plan it again.
            var msg = $"Version {version} was not installed: {ex.Message}. The restaurant data and the installed program were not changed.";
            _log.LogError("{Message}", msg);
            lock (_sync) { _state.ScheduledFor = null; _state.ScheduleKind = ""; _state.InstallStartsAt = null; _waitingSince = null; }
            _installingHere = false;
            SetPhase("Failed", msg); History("Install", version, false, msg);
        }
    }

    bool UpdaterAllowed(out string reason)
    {
        reason = "";
        // Two conditions: the process must run as a Windows service, and the installed product's
        // parsed version must equal this build's version.
        if (!WindowsServiceHelpers.IsWindowsService())
        { reason = "the update can only be installed by the RetailKey Dine service"; return false; }
        var current = MsiInfo.Installed();
        if (current == null || UpdateFormat.ParseVersion(current.Value.Item2) != UpdateFormat.ParseVersion(_installedVersion))
        { reason = "this program is not the installed copy of RetailKey Dine"; return false; }
        return true;
    }

    void FinishedLocally(string version, bool success, string message)
    {
        lock (_sync)
        {
            // A failed version is added once to SkipVersions; a successful one also deletes the
            // staged package and clears the offer and the deferral.
            if (!success && !_state.SkipVersions.Contains(version)) _state.SkipVersions.Add(version);
            _state.ScheduledFor = null; _state.ScheduleKind = ""; _state.InstallStartsAt = null; _waitingSince = null;
            if (success) { DeleteStaged(); _state.AvailableVersion = ""; _state.DeferredVersion = ""; _state.DeferredUntil = null; }
        }
        _installingHere = false;
        SetPhase(success ? "Idle" : "Failed", message);
        History(success ? "Installed" : "RolledBack", version, success, message);
    }

    bool UpdaterRunning()
    {
        var lockFile = Path.Combine(Folder, "update.lock");
        // No lock file means no updater is running.
        if (!File.Exists(lockFile)) return false;
        try
        {
            // Opening the file with FileShare.None succeeds only when no other process holds it
            // open; the handle is closed again at once.
            using var fs = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;   // we could take it: nobody is running
        }
        catch (IOException) { return true; }
    }

    void ProcessUpdaterResult()
    {
        // Until the lock is free the result file is left for a later tick.
        if (UpdaterRunning()) return;   // wait until the updater has really exited
        _installingHere = false;
        var json = File.ReadAllText(ResultFile);
        // The file is deleted before parsing, so an unreadable result is not read again on every
        // tick; it then changes no phase.
        File.Delete(ResultFile);
        UpdateResult? result;
        try { result = JsonSerializer.Deserialize<UpdateResult>(json); }
        catch (JsonException) { result = null; }
        if (result == null) return;

        lock (_sync)
        {
            // Any outcome other than "Installed" puts the version in SkipVersions and, when it is
            // still on offer, deletes its staged package.
            if (result.Outcome != "Installed" && !_state.SkipVersions.Contains(result.Version)) _state.SkipVersions.Add(result.Version);
            if (result.Outcome != "Installed" && _state.AvailableVersion == result.Version)
            {
                DeleteStaged();
                _state.AvailableVersion = "";
            }
            // The plan is cleared whatever the outcome, and a success also clears the offer, the
            // staged path and the deferral.
            _state.ScheduledFor = null; _state.ScheduleKind = ""; _state.InstallStartsAt = null;
            if (result.Outcome == "Installed")
            {
                _state.AvailableVersion = ""; _state.ReadyFile = ""; _state.DeferredVersion = ""; _state.DeferredUntil = null;
            }
        }
        SetPhase(result.Outcome == "Installed" ? "Idle" : "Failed", result.Message);
        _log.LogInformation("Update result: {Outcome} {Version}: {Message}", result.Outcome, result.Version, result.Message);
        // Cleanup is best effort: the updater folder and the job file are removed, then old
        // packages.
        try { Directory.Delete(Path.Combine(Folder, "updater"), true); } catch { }
        TryDelete(Path.Combine(Folder, "update-job.json"));
        CleanupPackages();
    }

    /// <summary>Nothing is planned now.</summary>
    void Reset(string message)
    {
        // Unlike the result handling, this keeps AvailableVersion, ReadyFile and SkipVersions, so
        // the staged download can be planned again.
        lock (_sync) { _state.ScheduledFor = null; _state.ScheduleKind = ""; _state.InstallStartsAt = null; }
        SetPhase("Idle", message);
    }

    void CleanupPackages()
    {
        try
        {
            // Only the installed version's package stays in the packages folder, matched without
            // case, and staging is emptied completely.
            var keep = PackageName(_installedVersion);
            foreach (var file in Directory.GetFiles(Packages))
                if (!string.Equals(Path.GetFileName(file), keep, StringComparison.OrdinalIgnoreCase)) TryDelete(file);
            foreach (var file in Directory.GetFiles(Staging)) TryDelete(file);
        }
        catch (Exception ex) { _log.LogWarning("Update cleanup: {Message}", ex.Message); }
    }

    // ------------------------------------------------------------------------------------ settings/IO
    public UpdateSettings LoadSettings()
    {
        // The file is read on every call; a missing file gives the defaults and an unreadable one
        // logs a warning and gives the defaults.
        try
        {
            if (File.Exists(SettingsFile))
                return Normalize(JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(SettingsFile))
                                    ?? new UpdateSettings());
        }
        catch (Exception ex) { _log.LogWarning("Update settings unreadable, defaults used: {Message}", ex.Message); }
        return new UpdateSettings();
    }

    public UpdateSettings SaveSettings(UpdateSettings s, string by)
    {
        // The normalised settings are written and returned, so the caller sees exactly what was
        // stored.
        s = Normalize(s);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        History("Settings", "", true, $"Automatic check {(s.AutoCheck ? "on" : "off")}, channel {s.Channel}, install time {s.InstallTime}.", by);
        return s;
    }

    /// <summary>Reduces the settings to the known channels and a valid clock time (01:00 when it is not valid).</summary>
    static UpdateSettings Normalize(UpdateSettings s) => new()
    {
        AutoCheck = s.AutoCheck,
        Channel = s.Channel == "beta" ? "beta" : "stable",
        InstallTime = TimeSpan.TryParseExact(s.InstallTime ?? "", @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var at)
            ? at.ToString(@"hh\:mm")
            : "01:00"
    };

    /// <summary>Part of the installed version's package, for the terminals that update from this server.
    /// At most 4 MB are returned per call.</summary>
    public byte[] PackageChunk(string version, long offset, int count)
    {
        // Versions are compared after parsing, and only the installed version's package is served.
        if (UpdateFormat.ParseVersion(version) != UpdateFormat.ParseVersion(_installedVersion))
            throw new InvalidOperationException("This server has version " + _installedVersion + ".");
        var path = Path.Combine(Packages, PackageName(_installedVersion));
        if (!File.Exists(path)) throw new InvalidOperationException("The installation package is not on the server PC yet. Check for updates on the server PC first.");
        // Count is clamped to 0..4 MiB and offset must lie within 0..length, so offset equal to
        // the length returns an empty array.
        count = Math.Clamp(count, 0, 4 * 1024 * 1024);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (offset < 0 || offset > fs.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        fs.Position = offset;
        // Example: a 10 MB file read at offset 9 MB with count 4 MB returns 1 MB; a shorter array
        // tells the caller the end was reached.
        var data = new byte[Math.Min(count, fs.Length - offset)];
        var read = 0;
        // Loops because one Read may return fewer bytes than asked.
        while (read < data.Length)
        {
            var n = fs.Read(data, read, data.Length - read);
            if (n == 0) break;
            read += n;
        }
        return data;
    }

    // -------------------------------------------------------------------------------- state & history
    void PrepareFolders()
    {
        Directory.CreateDirectory(Folder);
        // The permissions are replaced only when running as SYSTEM on Windows.
        if (OperatingSystem.IsWindows() && System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem)
        {
            // Only SYSTEM and the administrators may change what is installed from here.
            var security = new System.Security.AccessControl.DirectorySecurity();
            // SetAccessRuleProtection(true, false) drops the inherited rules, leaving only the two
            // full-control rules added below.
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            new DirectoryInfo(Folder).SetAccessControl(security);
        }
        // Staging and packages are created after the permissions are set, so they inherit them.
        Directory.CreateDirectory(Staging);
        Directory.CreateDirectory(Packages);
        // .partial files left by an interrupted download are deleted.
        foreach (var partial in Directory.GetFiles(Staging, "*.partial")) TryDelete(partial);
    }

    void RecordCheck(bool ok, string message, string by)
    {
        // The check result also becomes the status message, while the phase is left as the caller
        // set it.
        lock (_sync) { _state.LastCheck = DateTime.Now; _state.LastCheckOk = ok; _state.LastCheckMessage = message; _state.Message = message; }
        SaveState();
        // Successful automatic checks write no history line; manual checks record who ran them,
        // and automatic failures record no user.
        if (by != "automatic" || !ok) History("Check", _state.AvailableVersion, ok, message, by == "automatic" ? "" : by);
    }

    void SetPhase(string phase, string message)
    {
        lock (_sync) SetPhaseLocked(phase, message);
    }

    /// <summary>
    /// The caller must hold _sync; every phase change is saved to disk at once.
    /// </summary>
    void SetPhaseLocked(string phase, string message)
    {
        _state.Phase = phase;
        _state.Message = message;
        SaveState();
    }

    void DeleteStaged()
    {
        // Deletes the staged file and clears ReadyFile, so Ready turns false in Status.
        if (_state.ReadyFile.Length > 0) TryDelete(_state.ReadyFile);
        _state.ReadyFile = "";
    }

    UpdateState LoadState()
    {
        try
        {
            // A missing or unreadable state file gives a fresh state, with a warning in the
            // unreadable case.
            if (File.Exists(StateFile))
                return JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(StateFile)) ?? new UpdateState();
        }
        catch (Exception ex) { _log.LogWarning("Update state unreadable, starting fresh: {Message}", ex.Message); }
        return new UpdateState();
    }

    void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            string json;
            lock (_sync) json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
            // The state is written to a .tmp file and then moved over the real file, so an
            // interrupted write leaves the previous state file whole.
            File.WriteAllText(StateFile + ".tmp", json);
            File.Move(StateFile + ".tmp", StateFile, true);
        }
        catch (Exception ex) { _log.LogWarning("Update state not saved: {Message}", ex.Message); }
    }

    void History(string evt, string version, bool success, string message, string user = "")
    {
        AppendHistory(HistoryFile, new UpdateHistoryItem { Time = DateTime.Now, Event = evt, Version = version,
            Success = success, Message = message, User = user });
        // Failed events are logged as warnings and the others as information.
        _log.Log(success ? LogLevel.Information : LogLevel.Warning, "Update {Event} {Version}: {Message}", evt, version, message);
    }

    internal static void AppendHistory(string file, UpdateHistoryItem item)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // One JSON object per line; write errors are swallowed so history never stops an
            // update step.
            File.AppendAllText(file, JsonSerializer.Serialize(item) + Environment.NewLine);
        }
        catch { }
    }

    List<UpdateHistoryItem> ReadHistory(int max)
    {
        var items = new List<UpdateHistoryItem>();
        try
        {
            if (!File.Exists(HistoryFile)) return items;
            // The whole file is read and reversed, then the newest max lines are taken; a broken
            // line is skipped but still counts toward max.
            foreach (var line in File.ReadLines(HistoryFile).Reverse().Take(max))
                try { if (JsonSerializer.Deserialize<UpdateHistoryItem>(line) is { } h) items.Add(h); }
                catch (JsonException) { /* skip a broken line */ }
        }
        catch (IOException) { }
        return items;
    }

    /// <summary>
    /// Stored text is verified again on every read, and an empty or failing feed gives null.
    /// </summary>
    ReleaseFeed? ReadFeed(string signed) =>
        signed.Length == 0 ? null : UpdateFormat.Verify(signed, _publicKey, out _);

    /// <summary>
    /// A timeout shows as "no answer in time"; other messages lose their trailing period because
    /// the callers add their own.
    /// </summary>
    static string Short(Exception ex) => ex is TaskCanceledException ? "no answer in time" : ex.Message.TrimEnd('.');

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* cleanup is best effort */ }
    }
}
