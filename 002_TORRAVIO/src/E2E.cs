/*
 * Runs a scripted end-to-end scenario inside the running WPF app and writes a line-based report to
 * a file. TryRun reads the command line, routes message boxes to a scripted responder and printing
 * to files, points the gateway client at the chosen server, and installs exception handlers. It
 * then queues the login check and the named scenario on the dispatcher and exits the process with
 * a pass/fail code. Scenario steps go through Do, which posts an action to the dispatcher and
 * waits until it finishes, a new window appears, or a timeout passes. Check and CheckEq add to
 * static counters that the final summary reads, and Q, Scalar and Num read the database to verify
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Reporting;

namespace TORRAVIO;

/// <summary>
/// Console-level (no NUnit) end-to-end driver. Runs inside the app when it is
/// started with --e2e, against the gateway: it drives the real windows through
/// their own event handlers and then verifies the outcome in the database.
///
/// Message boxes are answered by a silent responder and printing renders to
/// files, so nothing blocks.
/// </summary>
internal static class E2E
{
    /// <summary>
    /// Replies handed out one per dialog in FIFO order; while any remain, they take priority over
    /// the text rules.
    /// </summary>
    private static readonly Queue<DialogResult> _answers = new();
    /// <summary>
    /// Maps a text fragment to a reply, consulted only when the queue is empty; the key is matched
    /// case-insensitively against the dialog text.
    /// </summary>
    private static readonly Dictionary<string, DialogResult> _rules = new();
    /// <summary>
    /// Windows already reported as opened, so TrackWindows logs each window's opening and hooks its
    /// Closed event only once.
    /// </summary>
    private static readonly HashSet<Window> _known = new();
    /// <summary>
    /// Assigned only in TryRun; Log uses a null-conditional call, so logging before that writes
    /// nothing.
    /// </summary>
    private static StreamWriter _log = null!;
    /// <summary>
    /// Read by the SUMMARY line; only _fails and _exceptions affect the result and exit code, while
    /// _legacy is only reported.
    /// </summary>
    private static int _fails = 0, _checks = 0, _exceptions = 0, _legacy = 0;
    /// <summary>
    /// While set, any dispatcher exception whose message contains this fragment counts as a legacy
    /// issue instead of a handler exception; the handler does not reset it.
    /// </summary>
    private static string? _expectedUnhandled;
    public static bool Active { get; private set; }
    public static string OutDir { get; private set; }

    /// <summary>Tell the driver that the next known legacy crash will kill the form.</summary>
    public static void ExpectLegacyException(string messagePart) => _expectedUnhandled = messagePart;

    /// <summary>Returns true when the process was started in E2E mode (and never returns false in that case).</summary>
    public static bool TryRun(string[] args)
    {
        // Requires --e2e followed by a scenario name and an output path, e.g. {"--e2e", "smoke",
        // "out.txt"} gives i = 0 and needs Length >= 3; otherwise the app starts normally.
        int i = Array.IndexOf(args, "--e2e");
        if (i < 0 || args.Length < i + 3) return false;
        string scenario = args[i + 1];
        string outFile = Path.GetFullPath(args[i + 2]);
        // Defaults to localhost:9765; --port must be an invariant-culture integer or int.Parse
        // throws before anything is set up.
        int port = 9765;
        int portIdx = Array.IndexOf(args, "--port");
        if (portIdx >= 0 && args.Length > portIdx + 1) port = int.Parse(args[portIdx + 1], CultureInfo.InvariantCulture);
        string server = "localhost";
        int serverIdx = Array.IndexOf(args, "--server");
        if (serverIdx >= 0 && args.Length > serverIdx + 1) server = args[serverIdx + 1];

        Active = true;
        // Rendered prints and Snap screenshots go to a "prints" folder beside the report, e.g.
        // run/out.txt gives run/prints.
        OutDir = Path.Combine(Path.GetDirectoryName(outFile)!, "prints");
        Directory.CreateDirectory(OutDir);
        // append: false replaces any earlier report; AutoFlush keeps every logged line on disk
        // even when Environment.Exit ends the process abruptly.
        _log = new StreamWriter(outFile, append: false) { AutoFlush = true };

        // every dialog routes to a deterministic responder instead of a real window
        MessageBox.Silent = true;
        // Precedence is queued answer first, then the first rule whose key occurs in the text,
        // then a default per button set: Yes for YesNo/YesNoCancel, Ignore for AbortRetryIgnore,
        // Cancel for RetryCancel, OK otherwise.
        MessageBox.SilentResponder = (text, caption, buttons) =>
        {
            // FirstOrDefault on a dictionary yields a default pair with a null Key when nothing
            // matches, which is why the pattern tests Key for not null; with several matching
            // keys, the one enumerated first wins.
            DialogResult r = _answers.Count > 0 ? _answers.Dequeue()
                : _rules.FirstOrDefault(p => text.Contains(p.Key, StringComparison.OrdinalIgnoreCase)) is { Key: not null } hit ? hit.Value
                : buttons switch
                {
                    MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel => DialogResult.Yes,
                    MessageBoxButtons.AbortRetryIgnore => DialogResult.Ignore,
                    MessageBoxButtons.RetryCancel => DialogResult.Cancel,
                    _ => DialogResult.OK,
                };
            // Every dialog is logged with its chosen reply, so the report shows what the scenario
            // saw and answered.
            Log($"  MSGBOX [{caption}] \"{text}\" ({buttons}) -> {r}");
            return r;
        };
        // ReportPrinter: write the rendered file to OutDir instead of spooling
        ReportPrinter.RenderOnlyFolder = OutDir;
        // Entries starting with "RENDER ERROR" are logged verbatim; all others are shortened to
        // their file name.
        ReportPrinter.RenderOnlyLog = (title, kind, files) =>
            Log($"  PRINT/{kind} \"{title}\" -> {string.Join(", ", files.Select(f => f.StartsWith("RENDER ERROR") ? f : Path.GetFileName(f)))}");

        GatewayClient.Reconfigure(new ClientSettings { Server = server, Port = port, PrintMode = "Preview" });

        var app = Application.Current;
        // Marking the exception handled keeps the dispatcher running, so later steps are still
        // judged.
        app.DispatcherUnhandledException += (s, e) =>
        {
            e.Handled = true; // keep judging subsequent steps instead of dying
            // string.Contains here is ordinal and case-sensitive, so the fragment must match the
            // message exactly.
            if (_expectedUnhandled is not null && e.Exception.Message.Contains(_expectedUnhandled))
            {
                // the WinForms code raises this same crash
                _legacy++;
                // Only the first stack frame mentioning TORRAVIO. is logged, to point at the app
                // code that threw.
                Log("  LEGACY-ISSUE (unhandled exception the WinForms code raises too): "
                    + e.Exception.GetType().Name + ": " + e.Exception.Message + " @ "
                    + (e.Exception.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("TORRAVIO."))?.Trim()));
                return;
            }
            // The first 20 are logged in full, the 21st logs a single suppression note, and above
            // 300 the run aborts with exit code 2, distinct from the normal fail code 1.
            _exceptions++;
            if (_exceptions <= 20) Log("  UNHANDLED EXCEPTION (DispatcherUnhandledException): " + e.Exception);
            else if (_exceptions == 21) Log("  ... further unhandled exceptions suppressed");
            if (_exceptions > 300)
            {
                Log("ABORT: exception storm (more than 300 unhandled exceptions)");
                Log("RESULT FAIL");
                _log.Flush(); Environment.Exit(2);
            }
        };
        // These two handlers only log; they do not change any counter or the result.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("  UNHANDLED EXCEPTION (AppDomain): " + e.ExceptionObject);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => Log("  UNOBSERVED TASK EXCEPTION: " + e.Exception);

        // With explicit shutdown, closing the last window does not end the app; the run always
        // ends through Environment.Exit.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Posted at Loaded priority so it runs after the dispatcher has handled pending work of
        // higher priority; the driver then runs on the UI thread, and its awaits resume there.
        app.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(async () =>
        {
            Log($"E2E scenario '{scenario}' against {GatewayClient.EndpointAddress} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            try
            {
                var util = new ClsUtility();
                // The login is checked before every scenario; a failed login counts as a failure,
                // but the scenario still runs.
                Check("login admin/admin via ClsUtility.Verifyuser", util.Verifyuser("admin", "admin"));
                await E2EScenarios.Run(scenario);
            }
            catch (Exception e)
            {
                // An exception escaping the scenario counts as one failure, and the summary is
                // still written.
                _fails++;
                Log("SCENARIO ABORTED: " + e);
            }
            Log("");
            // The messages count comes from the MessageBox silent log, not from the responder
            // above.
            Log($"SUMMARY checks={_checks} failed={_fails} handlerExceptions={_exceptions} legacyIssues={_legacy} messages={MessageBox.SilentLog.Count}");
            // Handler exceptions fail the result even when every check passed, and the exit code
            // below reflects both _fails and _exceptions.
            Log(_fails == 0 && _exceptions == 0 ? "RESULT PASS" : "RESULT FAIL");
            _log.Flush(); _log.Dispose();
            // Exit code 1 when any check failed or any handler exception occurred, otherwise 0.
            Environment.Exit(_fails != 0 || _exceptions != 0 ? 1 : 0);
        }));
        // Returns at once; the scenario runs later on the dispatcher and the process ends there.
        return true;
    }

    // ---------------- logging / assertions ----------------
    public static void Log(string line) { try { _log?.WriteLine(line); } catch { } }

    /// <summary>
    /// Returns ok so scenario code can branch on the outcome, e.g. skip dependent steps after a
    /// failure.
    /// </summary>
    public static bool Check(string what, bool ok, string? detail = null)
    {
        _checks++;
        if (!ok) _fails++;
        Log($"  CHECK {(ok ? "ok  " : "FAIL")} {what}{(detail is null ? "" : " [" + detail + "]")}");
        return ok;
    }

    /// <summary>
    /// When both values are IConvertible and parse as invariant doubles, they match within 0.011
    /// (12.50 vs 12.509 passes, 12.50 vs 12.52 fails); otherwise trimmed strings are compared
    /// case-insensitively, so "Abc " equals "abc", and null, DBNull and "" all convert to "" and
    /// match each other.
    /// </summary>
    public static void CheckEq(string what, object? expected, object? actual)
    {
        bool ok = expected is IConvertible && actual is IConvertible
                  && double.TryParse(Convert.ToString(expected, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double ed)
                  && double.TryParse(Convert.ToString(actual, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double ad)
            ? Math.Abs(ed - ad) < 0.011
            : string.Equals(Convert.ToString(expected, CultureInfo.InvariantCulture)?.Trim(), Convert.ToString(actual, CultureInfo.InvariantCulture)?.Trim(), StringComparison.OrdinalIgnoreCase);
        Check(what, ok, $"expected={expected} actual={actual}");
    }

    // ---------------- dialog / idle orchestration ----------------
    public static void Answer(params DialogResult[] answers) { foreach (var a in answers) _answers.Enqueue(a); }
    /// <summary>
    /// A null answer removes the rule; a non-null one adds it or replaces the existing reply for
    /// that fragment.
    /// </summary>
    public static void AnswerWhen(string textPart, DialogResult? answer = null)
    {
        if (answer is null) _rules.Remove(textPart); else _rules[textPart] = answer.Value;
    }

    /// <summary>Keep the window far off-screen so a real user never sees the E2E's
    /// steps, and give it a usable size before it is shown.</summary>
    public static void MoveOffScreen(Window w)
    {
        // Manual startup location and Normal state are needed so the Left/Top values below are
        // honoured.
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        if (w.WindowState != WindowState.Normal) w.WindowState = WindowState.Normal;
        w.Left = -30000; w.Top = -30000;
        w.ShowActivated = false;
        w.ShowInTaskbar = false;
        // Width and height are filled in only for manually sized windows with no width or one
        // below 300 (height below 200), giving 1366x768.
        if (w.SizeToContent == SizeToContent.Manual && (double.IsNaN(w.Width) || w.Width < 300)) w.Width = 1366;
        if (w.SizeToContent == SizeToContent.Manual && (double.IsNaN(w.Height) || w.Height < 200)) w.Height = 768;
    }

    /// <summary>
    /// Only visible windows count; Win returns the last one of type T in the order
    /// Application.Windows yields them.
    /// </summary>
    public static IEnumerable<Window> OpenWindows() => Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible);
    public static T? Win<T>() where T : Window => OpenWindows().OfType<T>().LastOrDefault();

    /// <summary>
    /// Called from Idle, so windows that open during a step are reported the next time the driver
    /// idles.
    /// </summary>
    private static void TrackWindows()
    {
        foreach (var w in Application.Current.Windows.OfType<Window>().ToList())
            if (w.IsVisible && _known.Add(w))
            {
                w.Closed += (s, e) => Log("  WINDOW closed: " + w.GetType().Name);
                Log($"  WINDOW opened: {w.GetType().Name} \"{w.Title}\"");
            }
    }

    /// <summary>
    /// Awaiting an empty invoke at ApplicationIdle returns only after the dispatcher has drained
    /// work of higher priority, such as input, layout and render, so the UI has settled.
    /// </summary>
    public static async Task Idle(int ms = 0)
    {
        if (ms > 0) await Task.Delay(ms);
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        TrackWindows();
    }

    /// <summary>
    /// Posts the action with BeginInvoke instead of running it directly, so a modal dialog opened
    /// inside it does not block the driver, which keeps polling every 40 ms.
    /// </summary>
    public static async Task Do(string step, Action action, int timeoutMs = 60000)
    {
        Log("STEP " + step);
        // Snapshot taken before the action runs, including hidden windows, so a window counts as
        // new only if it did not exist yet.
        var before = new HashSet<Window>(Application.Current.Windows.OfType<Window>());
        bool done = false;
        bool newWindow = false;
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            try { action(); }
            catch (Exception ex) { _exceptions++; Log($"  EXCEPTION in '{step}': {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}"); }
            finally { done = true; }
        }));
        var sw = Stopwatch.StartNew();
        do
        {
            await Task.Delay(40);
            await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (done) break;
            // A newly visible, loaded window ends the wait even though the action is still
            // running, e.g. inside a ShowDialog call; this is not counted as a timeout.
            if (Application.Current.Windows.OfType<Window>().Any(w => !before.Contains(w) && w.IsVisible && w.IsLoaded))
            {
                await Idle(150);
                newWindow = true;
                break;
            }
        } while (sw.ElapsedMilliseconds <= timeoutMs);
        // A timeout only counts a failure; the action is not cancelled and may still finish later.
        if (!done && !newWindow) { Log($"  TIMEOUT waiting for '{step}'"); _fails++; }
        await Idle(60);
    }

    /// <summary>Create a window, move it off-screen and show it. Returns the created
    /// instance, or the last open window of that type.</summary>
    public static async Task<T?> Open<T>(params object[]? ctorArgs) where T : Window
    {
        // w is set inside the posted action; if the constructor throws, w stays null and the
        // result falls back to the last visible window of that type, which may be an older one.
        T? w = null;
        await Do("open " + typeof(T).Name, () => { w = (T)Activator.CreateInstance(typeof(T), ctorArgs)!; MoveOffScreen(w); w.Show(); }, 60000);
        await Idle(250);
        return w ?? Win<T>();
    }

    public static async Task Close(Window? w)
    {
        if (w is null) return;
        // Close goes through Do, so a dialog raised by the window's closing code is answered and
        // logged like any other step.
        await Do("close " + w.GetType().Name, () => w.Close(), 60000);
    }

    public static async Task CloseAll()
    {
        // Closes in the reverse of Application.Windows order; close failures are logged but not
        // counted as failures.
        foreach (var w in OpenWindows().Reverse().ToList())
        {
            try { w.Close(); } catch (Exception e) { Log("  close failed: " + e.Message); }
            await Idle(30);
        }
    }

    // ---------------- member access (works for private fields and named elements) ----------------

    public static T C<T>(object owner, string name) where T : class
    {
        // A field that exists but holds null falls through to FindName, so a null field is
        // reported as not found unless a named element matches.
        object? o = Find(owner, name);
        if (o is null) throw new InvalidOperationException($"{owner.GetType().Name}.{name} not found");
        return o as T ?? throw new InvalidOperationException($"{owner.GetType().Name}.{name} is {o.GetType().Name}, not {typeof(T).Name}");
    }

    /// <summary>Whether the owner has a field or named element of that name and type.</summary>
    public static bool Is<T>(object owner, string name) where T : class => Find(owner, name) is T;

    /// <summary>
    /// Looks up fields declared on the runtime type, then named elements in the element's name
    /// scope; private fields declared on a base class are not found by GetField.
    /// </summary>
    private static object? Find(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(owner)
        ?? (owner as FrameworkElement)?.FindName(name);

    /// <summary>
    /// Unlike Find, this also searches static fields and does not fall back to named elements.
    /// </summary>
    public static T Field<T>(object owner, string name) => (T)(owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        ?? throw new InvalidOperationException($"{owner.GetType().Name}.{name} field not found")).GetValue(owner)!;

    /// <summary>Set a control's text without needing it to have focus, so a hidden
    /// control still gets a value; a warning is logged when it is not visible.</summary>
    public static void SetText(object w, string name, string text)
    {
        // Sets the property directly, so focus and key events are bypassed; an invisible target is
        // still written, with only a warning logged.
        var o = C<object>(w, name);
        if (o is UIElement vis && !vis.IsVisible) Log("  WARNING: '" + name + "' is not visible - a user could not type into it");
        switch (o)
        {
            case TextBox tb: tb.Text = text; break;
            case PasswordBox pb: pb.Password = text; break;
            // The first matching case wins, so ComboBoxEx is tested before ComboBox.
            case ComboBoxEx cbe: cbe.Text = text; break;
            case ComboBox cb: cb.Text = text; break;
            case DateTimePicker dp: dp.Text = text; break;
            case TextBlock t: t.Text = text; break;
            default: throw new InvalidOperationException(name + " is " + o.GetType().Name);
        }
    }

    public static string GetText(object w, string name)
    {
        var o = C<object>(w, name);
        // Types not listed, such as PasswordBox, fall back to ToString.
        return o switch
        {
            TextBox tb => tb.Text,
            ComboBoxEx cbe => cbe.Text,
            DateTimePicker dp => dp.Text,
            TextBlock t => t.Text,
            ButtonBase b => b.Text,
            Label l => l.Text,
            _ => o.ToString()!,
        };
    }

    public static void SetChecked(object w, string name, bool value)
    {
        // ToggleButton covers check boxes and radio buttons; the value is set even when the
        // control is hidden or disabled.
        var cb = C<ToggleButton>(w, name);
        if (!cb.IsVisible || !cb.IsEnabled) Log("  WARNING: '" + name + "' is not visible/enabled - a user could not tick it");
        cb.IsChecked = value;
    }

    /// <summary>Fire a button's click the way the UI does: raise its Click routed event,
    /// which runs the click code exactly as pressing the button would.</summary>
    public static Task Click(object w, string buttonName, string? step = null)
    {
        var b = C<ButtonBase>(w, buttonName);
        // Without an explicit step name, the log shows the window type and button name.
        return Click(b, step ?? $"{w.GetType().Name}: click {buttonName}");
    }

    public static Task Click(ButtonBase b, string step) => Do(step, () =>
    {
        if (!b.IsEnabled) Log("  WARNING: '" + b.Name + "' is disabled - a user could not click it");
        if (!b.IsVisible) Log("  WARNING: '" + b.Name + "' is not visible - a user could not click it");
        // The Click event is raised even on a disabled or hidden button; the warnings above record
        // what a user could not have done.
        b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, b));
    });

    /// <summary>Invoke a form's own named method. Picks the overload whose parameter
    /// count is closest to the given arguments and fills the rest with defaults (the
    /// sender field for handlers named control_Event, empty event args).</summary>
    public static object? Invoke(object target, string method, params object?[] args)
    {
        // Overloads are ranked by how far their parameter count is from the argument count; on a
        // tie, the one GetMethods returns first wins.
        var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(x => x.Name == method)
            .OrderBy(x => Math.Abs(x.GetParameters().Length - args.Length))
            .FirstOrDefault() ?? throw new MissingMethodException(target.GetType().Name, method);
        var ps = m.GetParameters();
        var call = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            // Given arguments fill parameters from the left; only missing ones are defaulted.
            if (i < args.Length) { call[i] = args[i]; continue; }
            var t = ps[i].ParameterType;
            if (i == 0 && t == typeof(object))
            {
                // For a name like btnSave_Click, the sender is the value of field btnSave; a name
                // with no underscore, or one starting with it, gives a null sender.
                int us = method.IndexOf('_');
                var sender = us > 0 ? target.GetType().GetField(method[..us], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
                call[i] = sender?.GetValue(target);
            }
            else if (t == typeof(RoutedEventArgs)) call[i] = new RoutedEventArgs();
            else if (t == typeof(EventArgs)) call[i] = EventArgs.Empty;
            else call[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
        }
        // Rethrows the handler's own exception with its original stack instead of the reflection
        // wrapper; the bare throw after it is never reached.
        try { return m.Invoke(target, call); }
        catch (TargetInvocationException tie) when (tie.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw(); throw; }
    }

    /// <summary>
    /// Runs through Do, so an exception from the method is counted and logged rather than thrown to
    /// the scenario.
    /// </summary>
    public static Task Call(object target, string method, params object?[] args) =>
        Do(target.GetType().Name + "." + method + "()", () => Invoke(target, method, args));

    /// <summary>Raise the control's keyboard/text events for a single character, the way a
    /// physical key or a paste would reach it (PreviewTextInput on the control first).</summary>
    public static void Key(UIElement el, char c)
    {
        // Enter, Backspace and Escape are sent as PreviewKeyDown, then KeyDown only if not
        // handled; other characters are sent as PreviewTextInput.
        var src = PresentationSource.FromVisual(el);
        if (c == '\r' || c == '\b' || c == (char)27)
        {
            var k = c == '\r' ? System.Windows.Input.Key.Enter : c == '\b' ? System.Windows.Input.Key.Back : System.Windows.Input.Key.Escape;
            var e = new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, k) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            el.RaiseEvent(e);
            if (!e.Handled)
            {
                el.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, k) { RoutedEvent = Keyboard.KeyDownEvent });
            }
        }
        else
        {
            var text = new TextCompositionEventArgs(Keyboard.PrimaryDevice,
                new TextComposition(InputManager.Current, el, c.ToString())) { RoutedEvent = TextCompositionManager.PreviewTextInputEvent };
            el.RaiseEvent(text);
            // The TextInput event itself is not raised; only a TextBox gets the character
            // inserted, replacing any selection, and only if no preview handler claimed it.
            if (!text.Handled && el is TextBox tb)
            {
                tb.SelectedText = c.ToString();
                // The caret moves past the inserted character, e.g. with "ab" and the caret at 2,
                // typing 'c' gives "abc" with the caret at 3.
                tb.CaretIndex = tb.SelectionStart + 1;
                tb.SelectionLength = 0;
            }
        }
    }

    /// <summary>
    /// The whole string is typed inside one Do, so it appears as a single step in the log.
    /// </summary>
    public static Task Type(object w, string name, string text) => Do($"{w.GetType().Name}: type '{text}' into {name}", () =>
    {
        var el = C<UIElement>(w, name);
        foreach (char c in text) Key(el, c);
    });

    public static Task Enter(object w, string name) => Do(w.GetType().Name + ": press Enter in " + name,
        () => Key(C<UIElement>(w, name), '\r'));

    /// <summary>Click a dbGrid cell the way the mouse would.</summary>
    public static Task GridClick(object w, string grid, int dataCol, int row, bool doubleClick = false) => Do($"{w.GetType().Name}: {(doubleClick ? "double-" : "")}click {grid}[{dataCol},{row}]",
        () => C<DataGridView>(w, grid).SimulateCellClick(dataCol, row, doubleClick));

    /// <summary>Drive a dbGrid cell edit through the grid's own simulation of a user
    /// editing the cell.</summary>
    public static Task GridEdit(object w, string grid, int col, int row, object? value) =>
        Do($"{w.GetType().Name}: edit {grid}[{col},{row}] = {value}", () => C<DataGridView>(w, grid).SimulateCellEdit(col, row, value));

    /// <summary>
    /// Shows only visible columns and at most maxRows rows; a cell that throws when read appears as
    /// "?".
    /// </summary>
    public static string Dump(DataGridView g, int maxRows = 20)
    {
        var sb = new StringBuilder();
        sb.Append("    | ").AppendJoin(" | ", g.Columns.Cast<TORRAVIO.Controls.DataGridViewColumn>().Where(c => c.Visible).Select(c => c.HeaderText)).AppendLine();
        for (int i = 0; i < Math.Min(g.Rows.Count, maxRows); i++)
        {
            sb.Append("    | ").AppendJoin(" | ", g.Columns.Cast<TORRAVIO.Controls.DataGridViewColumn>().Where(c => c.Visible)
                .Select(c => { try { return Convert.ToString(g.Rows[i].Cells[c.Index].Value); } catch { return "?"; } })).AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    public static void LogGrid(object w, string grid, int maxRows = 20)
    {
        var g = C<DataGridView>(w, grid);
        Log($"  GRID {w.GetType().Name}.{grid} rows={g.Rows.Count}");
        Log(Dump(g, maxRows));
    }

    // ---------------- database ----------------

    /// <summary>Run a query through the app's own OleDb classes.</summary>
    public static DataTable Q(string sql)
    {
        // Errors are logged and counted as failures, and an empty table is returned, so Scalar
        // then gives null and Num gives 0.
        var dt = new DataTable();
        try
        {
            var cn = new OleDbConnection("e2e");
            new OleDbDataAdapter(sql, cn).Fill(dt);
        }
        catch (Exception ex) { Log("  QUERY FAILED " + sql + ": " + ex.Message); _fails++; }
        return dt;
    }
    /// <summary>
    /// Returns the first cell of the first row, or null when there are no rows or columns.
    /// </summary>
    public static object? Scalar(string sql) { var t = Q(sql); return t.Rows.Count > 0 && t.Columns.Count > 0 ? t.Rows[0][0] : null; }
    public static double Num(object? v) => v is null || v is DBNull || Convert.ToString(v) == "" ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Date values are printed to the minute; other values are printed with the invariant culture.
    /// </summary>
    public static void LogTable(string sql, int maxRows = 30)
    {
        var dt = Q(sql);
        Log($"  DB {sql} -> {dt.Rows.Count} rows");
        Log("    | " + string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        foreach (DataRow r in dt.Rows.Cast<DataRow>().Take(maxRows))
            Log("    | " + string.Join(" | ", r.ItemArray!.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm") : Convert.ToString(v, CultureInfo.InvariantCulture))));
    }

    // ---------------- screenshots ----------------

    /// <summary>Render a window to a PNG. The window sits offscreen (MoveOffScreen) so the
    /// test never steals the user's screen, and RenderTargetBitmap.Render paints an
    /// offscreen window the same as an onscreen one.</summary>
    public static void Snap(Window w, string name) => Render(w, Path.Combine(OutDir, "screen_" + name + ".png"));

    /// <summary>Render a window to name.png beside the output folder, where the result files go.</summary>
    public static void Shot(Window w, string name) => Render(w, Path.Combine(Path.GetDirectoryName(OutDir)!, name + ".png"));

    /// <summary>
    /// Renders the window's first visual child, its content surface, at 96 dpi; sizes are rounded
    /// up and kept at least 1 pixel, and errors are logged without failing the run.
    /// </summary>
    private static void Render(Window w, string path)
    {
        try
        {
            var surface = (FrameworkElement)VisualTreeHelper.GetChild(w, 0);
            int pw = (int)Math.Ceiling(surface.ActualWidth), ph = (int)Math.Ceiling(surface.ActualHeight);
            var bmp = new RenderTargetBitmap(Math.Max(1, pw), Math.Max(1, ph), 96, 96, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // A white rectangle is painted first, so transparent areas come out white in the
                // PNG.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pw, ph));
                dc.DrawRectangle(new VisualBrush(surface), null, new Rect(0, 0, pw, ph));
            }
            bmp.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(path)) enc.Save(fs);
            Log("  SCREEN " + Path.GetFileName(path));
        }
        catch (Exception e) { Log("  SCREEN failed: " + e.Message); }
    }

    /// <summary>Admin password used by the tests.</summary>
    internal static string KnownAdminPassword = "admin";
}
