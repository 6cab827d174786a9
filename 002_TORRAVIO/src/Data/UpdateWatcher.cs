/*
 * Polls the server for its phased update status, reacts to each phase, and fetches and installs a
 * matching package on terminals that are behind. Start creates a DispatcherTimer that calls Poll,
 * which sends the server whether a working window is open and passes the reply to Apply. Apply
 * logs phase changes and shows a corner notice once per announcement. During Installing it either
 * shuts the program down on the server PC or covers the screen with an overlay that refuses to
 * close until the phase moves on. DownloadForThisPc fetches the package in 1 MiB chunks and
 * verifies it, and InstallOnThisPc then hands it to msiexec and exits.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORRAVIO;
using TORRAVIO.Data;
using Restaurant.Contracts;

namespace TORRAVIO.Data;

/// <summary>
/// Every terminal learns about the phased server update within 30 seconds
/// and gets it safely — nobody has to sit at their till waiting for it.
/// </summary>
public static class UpdateWatcher
{
    /// <summary>
    /// Latest status from a successful poll; it keeps its value while the server is unreachable, so
    /// callers still see the last known phase.
    /// </summary>
    public static SoftwareUpdateStatus? Last { get; private set; }
    /// <summary>
    /// Raised at the end of Apply after every successful poll, even when the phase did not change.
    /// </summary>
    public static event Action<SoftwareUpdateStatus>? Changed;

    /// <summary>
    /// Null until Start runs; once set, it also marks that polling has begun.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer? _timer;

    public static string ThisVersion =>
        typeof(UpdateWatcher).Assembly.GetName().Version?.ToString(3) ?? "";

    public static void Start()
    {
        // A second call, or a run under end-to-end tests, does nothing.
        if (_timer != null || E2E.Active) return;
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        // Poll catches its own exceptions, so a failed request does not escape this async handler.
        _timer.Tick += async (s, e) => await Poll();
        _timer.Start();
        // Polls once right away instead of waiting for the first tick; the returned task is
        // discarded.
        _ = Poll();
    }

    /// <summary>Someone is entering an order — never show an install prompt then.</summary>
    public static bool Busy() =>
        Application.Current.Windows.OfType<Window>().Any(w => w.IsVisible &&
            w is not MenuTest and not frmLogin and not SoftwareUpdateWindow
              && w is not UpdateOverlayWindow and not UpdateNoticeWindow
              && w.Owner is not SoftwareUpdateWindow);

    /// <summary>
    /// Full-screen overlay during Installing; null when none is shown or when creating it failed.
    /// </summary>
    private static UpdateOverlayWindow? _overlay;
    /// <summary>
    /// Guards against overlapping polls, for example a tick arriving while the previous request is
    /// still awaited.
    /// </summary>
    private static bool _polling;
    /// <summary>
    /// Available version joined with the install start time of the last announcement shown, so each
    /// distinct announcement opens one notice.
    /// </summary>
    private static string _announced = "";
    /// <summary>
    /// Phase last written to the log, or "unreachable"; used only to log each change once.
    /// </summary>
    private static string _lastPhase = "";

    public static async Task<SoftwareUpdateStatus?> Poll()
    {
        // An overlapping call returns the cached status instead of sending a second request.
        if (_polling) return Last;
        _polling = true;
        try
        {
            // Busy reads the open windows, so it is evaluated here before Task.Run moves the
            // blocking gateway call off this thread.
            bool busy = Busy();
            var s = await Task.Run(() => GatewayClient.Call(g => g.GetUpdateStatus(busy)));
            Apply(s);
            return s;
        }
        catch (Exception ex)
        {
            // The server may be down or being restarted: stay in this phase
            // until it is back, and say so plainly if a window is open.
            if (_lastPhase != "unreachable")
            {
                Log("server not reachable: " + ex.Message);
                _lastPhase = "unreachable";
            }
            // An open overlay stays open while the server is gone; only its text changes.
            if (_overlay != null)
                _overlay.SetText("The server is being updated. The program reconnects by itself ...");
            return Last;
        }
        finally { _polling = false; }
    }

    /// <summary>
    /// Appends a timestamped line to update-watcher.log under local app data; every failure is
    /// swallowed, so logging never interrupts polling.
    /// </summary>
    private static void Log(string line)
    {
        try
        {
            string ld = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "TORRAVIO Restaurant", "Logs");
            Directory.CreateDirectory(ld);
            File.AppendAllText(Path.Combine(ld, "update-watcher.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Phases are compared as exact strings; only Announced and Installing trigger actions here,
    /// and any phase other than Installing closes an open overlay.
    /// </summary>
    private static void Apply(SoftwareUpdateStatus s)
    {
        if (s.Phase != _lastPhase)
        {
            Log($"server phase {s.Phase} ({s.Message}); this PC busy={Busy()}, server PC={OnServerPc()}");
            _lastPhase = s.Phase;
        }
        Last = s;
        // Polls every 5 seconds while an update is near or running, so the overlay goes away soon
        // after it ends; otherwise the interval is 30 seconds.
        bool urgent = s.Phase is "Announced" or "Waiting" or "Installing";
        if (_timer != null) _timer.Interval = TimeSpan.FromSeconds(urgent ? 5 : 30);

        if (s.Phase == "Installing")
        {
            // Closes only when nobody is entering an order; a busy server PC gets the overlay
            // instead and is checked again on the next 5-second poll.
            if (OnServerPc() && !Busy())
            {
                // On the server PC the program closes for the update and
                // reopens by itself once the update has finished.
                Log("closing for the server update; it opens again when the update has finished");
                ExitForUpdate();
                return;
            }
            // Created once per Installing period; if ShowOverlay returns null, the next poll tries
            // again.
            _overlay ??= ShowOverlay();
            _overlay?.SetText(s.Message);
        }
        else if (_overlay != null)
        {
            // This close succeeds only because Last was already set to the new, non-Installing
            // phase above; otherwise the overlay's Closing handler would cancel it.
            _overlay.Close();
            _overlay = null;
        }

        if (s.Phase == "Announced")
        {
            // If the server moves the start time or offers another version, the key changes and a
            // fresh notice appears.
            string key = s.AvailableVersion + s.InstallStartsAt;
            if (_announced != key)
            {
                _announced = key;
                // A notice that cannot be shown is skipped; Changed is still raised.
                try { new UpdateNoticeWindow(s.Message).Show(); } catch { }
            }
        }
        Changed?.Invoke(s);
    }

    private static UpdateOverlayWindow? ShowOverlay()
    {
        try
        {
            var w = new UpdateOverlayWindow();
            // Owned by the main window only while that window is visible, so the overlay stays
            // above it.
            if (Application.Current.MainWindow is { IsVisible: true } owner && owner != w)
                w.Owner = owner;
            w.Show();
            return w;
        }
        catch { return null; }
    }

    /// <summary>This PC and the server are the same machine.</summary>
    public static bool OnServerPc()
    {
        // A blank or missing server setting counts as local, as do ".", localhost, the loopback
        // addresses and this machine's name; any other address of this PC does not.
        string h = (GatewayClient.Settings.Server ?? "").Trim();
        return h.Length == 0 || h == "." || h.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               h == "127.0.0.1" || h == "::1" ||
               h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    private static void ExitForUpdate()
    {
        try
        {
            // Wait until the server reports that the update has finished, then
            // open the program again — the owner does not have to do it.
            string exe = Environment.ProcessPath ?? "";
            // The script checks a health endpoint on the port after the gateway port, for example
            // 8081 when the gateway uses 8080.
            int helper = GatewayClient.Settings.Port + 1;
            // Waits 20 seconds, then checks health every 5 seconds until the reported update is no
            // longer Installing or 30 minutes have passed, and then starts this executable. Failed
            // requests simply retry, and single quotes in the path are doubled to keep it one
            // PowerShell literal.
            string cmd = "$deadline=(Get-Date).AddMinutes(30); Start-Sleep -Seconds 20; while((Get-Date) -lt $deadline){ " +
                         "try{ $h=Invoke-RestMethod -UseBasicParsing -TimeoutSec 5 'http://localhost:" + helper + "/health'; " +
                         "if($h.update -ne 'Installing'){ break } }catch{}; Start-Sleep -Seconds 5 }; " +
                         "Start-Process -FilePath '" + exe.Replace("'", "''") + "'";
            Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + cmd + "\"")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch { }
        // Shutdown runs even if starting the script failed; in that case nothing reopens the
        // program.
        Application.Current.Shutdown();
    }

    /// <summary>This PC is behind and should take its own signed copy.</summary>
    public static bool ThisPcBehind(SoftwareUpdateStatus? s) =>
        s != null && !OnServerPc() &&
        Restaurant.Updates.UpdateFormat.ParseVersion(ThisVersion) < Restaurant.Updates.UpdateFormat.ParseVersion(s.InstalledVersion);

    /// <summary>The installed program is below the server's minimum: nothing else may run.</summary>
    public static bool ThisPcMustUpdate(SoftwareUpdateStatus? s) =>
        ThisPcBehind(s) && s!.MinimumClientVersion.Length > 0 &&
        Restaurant.Updates.UpdateFormat.ParseVersion(ThisVersion) < Restaurant.Updates.UpdateFormat.ParseVersion(s.MinimumClientVersion);

    /// <summary>
    /// Public key built into this assembly, used to check the signature of the feed the server
    /// supplies.
    /// </summary>
    private static string PublicKey() =>
        Restaurant.Updates.UpdateFormat.BuiltIn(typeof(UpdateWatcher).Assembly).Item1;

    /// <summary>
    /// Download the installed version's signed package from the server and
    /// verify it against the signed release information and checksum. Returns
    /// the local path of the verified MSI.
    /// </summary>
    public static async Task<string> DownloadForThisPc(SoftwareUpdateStatus s, IProgress<double>? progress)
    {
        if (!s.PackageForTerminals)
            throw new InvalidOperationException(
                "The server PC does not have the installation package yet. Open SOFTWARE UPDATE on the server PC and press Check now.");
        // The feed comes through the server but is accepted only if it verifies against the
        // built-in key; why carries the reason for a failure.
        var feed = Restaurant.Updates.UpdateFormat.Verify(s.SignedFeed, PublicKey(), out string why)
                   ?? throw new InvalidOperationException(why);
        // Versions are matched by parsed value, so different spellings of one version still match.
        var release = feed.Releases.FirstOrDefault(r =>
            Restaurant.Updates.UpdateFormat.ParseVersion(r.Version) == Restaurant.Updates.UpdateFormat.ParseVersion(s.InstalledVersion))
            ?? throw new InvalidOperationException("Version " + s.InstalledVersion + " is not in TORRAVIO's release information.");
        // The signed size must equal what the server reports, because the download loop below uses
        // it as its end.
        if (release.Size != s.PackageSize)
            throw new InvalidOperationException("The package on the server PC does not have the expected size.");

        string dir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "TORRAVIO Restaurant", "Update");
        Directory.CreateDirectory(dir);
        // Clears earlier downloads, partial or finished; a file that cannot be deleted is left in
        // place.
        foreach (var old in Directory.GetFiles(dir))
            try { File.Delete(old); } catch { }
        string file = Path.Combine(dir, "MelvoDor_" + release.Version + "_Setup.msi");
        // Written under a .partial name and renamed only after every check passes, so the final
        // name always holds a verified package.
        string part = file + ".partial";

        await Task.Run(() =>
        {
            using var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
            long got = 0;
            while (got < release.Size)
            {
                // Copies the offset so the lambda captures a fixed value. Each call asks for 1 MiB
                // from there, so a 2.5 MiB package takes three calls, the last returning half a
                // MiB.
                long at = got;
                byte[] chunk = GatewayClient.Call(g => g.GetUpdatePackage(release.Version, at, 1048576));
                // Without this, an empty reply before the expected size would loop forever.
                if (chunk.Length == 0) throw new InvalidOperationException("The server stopped sending the package.");
                fs.Write(chunk, 0, chunk.Length);
                got += chunk.Length;
                // Reports progress as a fraction from 0 to 1.
                progress?.Report((double)got / release.Size);
            }
        });
        // bytes changed since the server checked them must never be installed
        if (!string.Equals(Restaurant.Updates.UpdateFormat.Sha256File(part), release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidOperationException("The package checksum does not match TORRAVIO's signed release information; it was deleted.");
        }
        // The second check compares the MSI's own properties with the release version.
        if (!Restaurant.Updates.MsiInfo.Matches(part, release.Version, out string mismatch))
        {
            File.Delete(part);
            throw new InvalidOperationException(mismatch);
        }
        // Overwrites any earlier file of the same name.
        File.Move(part, file, true);
        return file;
    }

    public static void InstallOnThisPc(string package)
    {
        // Hidden until the installed program closes (msiexec waits for TORRAVIO to
        // release its install folder), then a visible progress line, then TORRAVIO
        // reopens — the till user never has to start anything by hand.
        string exe = Environment.ProcessPath ?? "";
        // msiexec runs elevated with a basic UI and no restart, and the script waits for it. The
        // program is started again whether or not the install succeeded.
        string cmd = "try{ Start-Process -FilePath msiexec.exe -Verb RunAs -Wait -ArgumentList '/i \\\"" +
                     package.Replace("'", "''") + "\\\" /qb! /norestart' }catch{}; Start-Process -FilePath '" +
                     exe.Replace("'", "''") + "'";
        Process.Start(new ProcessStartInfo("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + cmd + "\"")
        { UseShellExecute = false, CreateNoWindow = true });
        // Exits right after launching the script, so msiexec can replace the install folder.
        System.Windows.Application.Current.Shutdown();
    }
}

/// <summary>A short message in the corner of the screen.</summary>
public class UpdateNoticeWindow : Window
{
    /// <summary>
    /// A topmost, non-activating tool window, so it does not take focus from the screen in use.
    /// </summary>
    public UpdateNoticeWindow(string text)
    {
        Title = "RetailKey Dine - server update";
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.Height;
        Width = 420;
        SetResourceReference(BackgroundProperty, "WarningSoftBrush");
        var panel = new StackPanel { Margin = new System.Windows.Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold
        });
        var ok = new Button { Content = "OK", MinWidth = 90, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        ok.Click += (_, __) => Close();
        panel.Children.Add(ok);
        Content = panel;
        // The position needs ActualWidth, which is known only after layout, so it is set on
        // Loaded: 16 pixels in from the top right of the work area.
        Loaded += (_, __) =>
        {
            var work = SystemParameters.WorkArea;
            Left = work.Right - ActualWidth - 16;
            Top = work.Top + 16;
        };
    }
}

/// <summary>Full-screen notice shown while the server update is being installed.</summary>
public class UpdateOverlayWindow : Window
{
    /// <summary>
    /// Holds the server's phase message set through SetText; it sits between the heading and the
    /// fixed note.
    /// </summary>
    private readonly TextBlock _text = new()
    {
        FontSize = 18, TextWrapping = TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center,
        Margin = new System.Windows.Thickness(0, 14, 0, 0)
    };

    public UpdateOverlayWindow()
    {
        Title = "RetailKey Dine - server update";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        WindowState = WindowState.Maximized;
        SetResourceReference(BackgroundProperty, "BackdropBrush");

        var panel = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            MaxWidth = 640
        };
        var icon = new TextBlock { Text = "\ue895", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 56, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var head = new TextBlock { Text = "Server update in progress", FontSize = 28, FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        var note = new TextBlock { Text = "Please wait. Your data is safe. This screen closes by itself when the server is back (usually 2 to 5 minutes).",
            TextWrapping = TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center, Margin = new System.Windows.Thickness(0, 18, 0, 0) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        panel.Children.Add(icon);
        panel.Children.Add(head);
        panel.Children.Add(_text);
        panel.Children.Add(note);
        Content = panel;
        Closing += (_, e) =>
        {
            // Closed while an update is running: the update finishes the job,
            // this screen only reports it. It can never be put away early.
            if (UpdateWatcher.Last?.Phase == "Installing") e.Cancel = true;
        };
    }

    /// <summary>
    /// Called on each Installing poll, and by Poll while the server is unreachable.
    /// </summary>
    public void SetText(string text) => _text.Text = text;
}
