/*
 * Renders one named window offscreen at a requested size into a PNG and writes a text report
 * beside it. TryRun reads the command line, applies gateway overrides, then queues an async action
 * on the dispatcher at Loaded priority and returns true at once. That action optionally logs in,
 * builds the window through its shortest constructor, shows it offscreen, waits, optionally checks
 * a toggle, captures it and walks the visual tree with Clipped, CutHeaders and Descendants to list
 * layout faults. It ends by shutting the application down, whether it succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace TORRAVIO
{
    /// <summary>
    /// A headless renderer: <c>TORRAVIO.exe --snapshot &lt;WindowTypeName&gt; &lt;out.png&gt; &lt;width&gt; &lt;height&gt;</c>.
    ///
    /// The window is shown offscreen (Left=-30000) and rendered into a RenderTargetBitmap.
    /// <see cref="TORRAVIO.Controls.FormWindow.WorkAreaOverride"/> makes it open at the requested size.
    ///
    /// Beside the PNG it writes the same file with a <c>.txt</c> extension listing clipped
    /// elements, column headers that cut their text and grids wider than their viewport.
    /// </summary>
    internal static class Snapshot
    {
        // Elements whose layout clip is more than 2px short of their render size. Rows, cells,
        // the column header presenter and text cut by TextTrimming are not reported.
        private static IEnumerable<string> Clipped(DependencyObject node)
        {
            // Objects that are not FrameworkElements are not checked themselves, but their
            // children are still walked.
            if (node is FrameworkElement fe)
            {
                // A hidden element, a column header presenter or a row ends the walk of its whole
                // branch, so nothing beneath it is reported.
                if (!fe.IsVisible || fe is DataGridColumnHeadersPresenter || fe is DataGridRow)
                {
                    yield break;
                }
                if (fe is DataGridCell)
                {
                    yield break;
                }
                Geometry existing = LayoutInformation.GetLayoutClip(fe);
                // A TextBlock with TextTrimming is skipped because its cut is shown as an
                // ellipsis; any other element with a layout clip is measured.
                if (existing != null && !(fe is TextBlock trim && trim.TextTrimming != TextTrimming.None))
                {
                    Rect R = existing.Bounds;
                    double shortW = fe.RenderSize.Width - R.Width;
                    double shortH = fe.RenderSize.Height - R.Height;
                    // Both the shortfall and the clip edge must fall inside the render size.
                    // Example: RenderSize 120x30 with clip bounds 100x30 at x=0 gives shortW=20
                    // and Right=100<120, so the line reads "needs 120x30 got 100x30".
                    if ((shortW > 2 && R.Right < fe.RenderSize.Width)
                        || (shortH > 2 && R.Bottom < fe.RenderSize.Height))
                    {
                        string label = string.IsNullOrEmpty(fe.Name) ? "" : "#" + fe.Name;
                        // Shows at most the first 30 characters of a TextBlock, or the string
                        // content of a ContentControl; other content adds nothing.
                        string text = fe is TextBlock t ? " \"" + (t.Text.Length > 30 ? t.Text.Substring(0, 30) : t.Text) + "\""
                            : fe is ContentControl cc && cc.Content is string cs ? " \"" + cs + "\"" : "";
                        yield return $"CLIP {fe.GetType().Name}{label}{text} needs {fe.RenderSize.Width:0}x{fe.RenderSize.Height:0} got {R.Width:0}x{R.Height:0}";
                        // After an element is reported its descendants are not searched, so one
                        // clipped container gives one line.
                        yield break;
                    }
                }
            }
            // Depth-first walk in visual child order.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                foreach (string s in Clipped(VisualTreeHelper.GetChild(node, i)))
                {
                    yield return s;
                }
            }
        }

        // Column headers whose text is wider than the space inside the header.
        private static IEnumerable<string> CutHeaders(DependencyObject node)
        {
            if (node is FrameworkElement feH && !feH.IsVisible)
            {
                yield break;
            }
            // Only headers that have a column and non-empty string content are measured; once such
            // a header is reached, its children are never searched.
            if (node is DataGridColumnHeader header && header.Column != null && header.Content is string txt && txt.Length > 0)
            {
                var ft = new FormattedText(txt, System.Globalization.CultureInfo.CurrentUICulture, header.FlowDirection,
                    new Typeface(header.FontFamily, header.FontStyle, header.FontWeight, header.FontStretch),
                    header.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(header).PixelsPerDip);
                // Usable width is the header width minus padding and borders on both sides.
                // Example: 80 wide, padding 4+4, border 1+1 gives 70.
                double width = header.ActualWidth - header.Padding.Left - header.Padding.Right - header.BorderThickness.Left - header.BorderThickness.Right;
                // The 0.5 tolerance absorbs rounding. With width 70 and text 72.3, the line
                // reports needs ceil(72.3+80-70)=83 got 80.
                if (ft.WidthIncludingTrailingWhitespace > width + 0.5)
                {
                    string scope = "";
                    // Climbs the visual parents to the nearest DataGridView so the report can name
                    // the grid.
                    for (DependencyObject p = header; p != null; p = VisualTreeHelper.GetParent(p))
                    {
                        if (p is TORRAVIO.Controls.DataGridView g)
                        {
                            scope = string.IsNullOrEmpty(g.Name) ? "" : "#" + g.Name;
                            break;
                        }
                    }
                    yield return $"HEADER grid{scope} col {header.Column.DisplayIndex} \"{txt}\" needs {Math.Ceiling(ft.WidthIncludingTrailingWhitespace + header.ActualWidth - width)} got {header.ActualWidth:0}";
                    yield break;
                }
                yield break;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                foreach (string s in CutHeaders(VisualTreeHelper.GetChild(node, i)))
                {
                    yield return s;
                }
            }
        }

        /// <summary>
        /// Yields every visual descendant in pre-order, without the node itself.
        /// </summary>
        private static IEnumerable<DependencyObject> Descendants(DependencyObject node)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                DependencyObject c = VisualTreeHelper.GetChild(node, i);
                yield return c;
                foreach (DependencyObject d in Descendants(c))
                {
                    yield return d;
                }
            }
        }

        /// <returns>true if this invocation was a snapshot (the caller should then not wire up the database)</returns>
        public static bool TryRun(string[] args)
        {
            // The type name and output path must follow --snapshot; width and height are optional
            // and default to 1366x768.
            int i = Array.IndexOf(args, "--snapshot");
            if (i < 0 || args.Length < i + 3)
            {
                return false;
            }
            string typeName = args[i + 1];
            string output = Path.GetFullPath(args[i + 2]);
            double width = args.Length > i + 3 && double.TryParse(args[i + 3], out double w) ? w : 1366;
            double height = args.Length > i + 4 && double.TryParse(args[i + 4], out double h) ? h : 768;
            // These flags are looked for anywhere in args, not only after --snapshot.
            int li = Array.IndexOf(args, "--login");
            int ci = Array.IndexOf(args, "--toggle");
            int wi = Array.IndexOf(args, "--wait");
            // The default settle time is 2500 ms.
            int wait = wi >= 0 && args.Length > wi + 1 && int.TryParse(args[wi + 1], out int ms) ? ms : 2500;
            int ki = Array.IndexOf(args, "--keyboard");
            if (ki >= 0 && args.Length > ki + 1)
            {
                // Set before any window is built so the new window reads it.
                TORRAVIO.Data.GatewayClient.Settings.TouchKeyboard = args[ki + 1];
            }
            int pi = Array.IndexOf(args, "--port");
            if (pi >= 0 && args.Length > pi + 1 && int.TryParse(args[pi + 1], out int port))
            {
                // A copy, so the shared settings object is not changed in place.
                TORRAVIO.Data.ClientSettings s = TORRAVIO.Data.GatewayClient.Settings.Clone();
                s.Server = "localhost"; s.Port = port;
                TORRAVIO.Data.GatewayClient.Reconfigure(s);
            }
            Application app = Application.Current;
            // Loaded priority lets application startup finish first; the work runs later on the UI
            // thread, and the result is recorded only in the report files.
            _ = app.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(async () =>
            {
                string log = output + ".txt";
                try
                {
                    // Login is tried only when both a user and a password follow --login; a failed
                    // check ends in an ERROR report.
                    if (li >= 0 && args.Length > li + 2 && !new ClsUtility().Verifyuser(args[li + 1], args[li + 2]))
                    {
                        throw new InvalidOperationException("login failed");
                    }
                    // Set before the window is constructed so it opens at the requested size.
                    TORRAVIO.Controls.FormWindow.WorkAreaOverride = new Rect(0, 0, width, height);
                    // Case-insensitive name match on types deriving from Window; the first match
                    // in assembly type order wins.
                    Type t = typeof(Snapshot).Assembly.GetTypes().FirstOrDefault(
                        x => x.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase) && typeof(Window).IsAssignableFrom(x))
                        ?? throw new InvalidOperationException("Window type not found: " + typeName);

                    // A parameterless constructor is used when there is one. Otherwise strings get
                    // "", value types their default, Window parameters a new unshown Window, and
                    // anything else null.
                    var ctor = t.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
                    object[] parms = ctor.GetParameters().Select(p =>
                        p.ParameterType == typeof(string) ? (object)"" :
                        p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) :
                        typeof(Window).IsAssignableFrom(p.ParameterType) ? new Window() : null).ToArray();

                    var window = (Window)ctor.Invoke(parms);
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.WindowState = WindowState.Normal;
                    window.Left = -30000;
                    window.Top = -30000;
                    window.ShowInTaskbar = false;
                    window.ShowActivated = false;
                    // Only manually sized windows are resized. Width is forced when unset, too
                    // large, a login was given, or the type is MenuTest; login does not affect
                    // height.
                    if (window.SizeToContent == SizeToContent.Manual)
                    {
                        if (double.IsNaN(window.Width) || window.Width > width || li >= 0 || t.Name == "MenuTest")
                        {
                            window.Width = width;
                        }
                        if (double.IsNaN(window.Height) || window.Height > height || t.Name == "MenuTest")
                        {
                            window.Height = height;
                        }
                    }
                    window.Show();
                    await Task.Delay(wait);
                    // The named element must be a ToggleButton, or the run fails; checking it adds
                    // an 800 ms wait before capture.
                    if (ci >= 0 && args.Length > ci + 1)
                    {
                        if (window.FindName(args[ci + 1]) is ToggleButton tb)
                        {
                            tb.IsChecked = true;
                        }
                        else
                        {
                            throw new InvalidOperationException("Toggle not found: " + args[ci + 1]);
                        }
                        await Task.Delay(800);
                    }
                    // Let pending layout and rendering finish before capturing.
                    await app.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

                    // The first visual child of the window is captured; its size is rounded up,
                    // and Max(1) keeps the bitmap size positive.
                    FrameworkElement root = (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
                    int pw = (int)Math.Ceiling(root.ActualWidth), ph = (int)Math.Ceiling(root.ActualHeight);
                    var bmp = new RenderTargetBitmap(Math.Max(1, pw), Math.Max(1, ph), 96, 96, PixelFormats.Pbgra32);
                    var draw = new DrawingVisual();
                    using (DrawingContext dc = draw.RenderOpen())
                    {
                        // A white fill goes under the content so transparent areas come out white
                        // in the PNG.
                        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pw, ph));
                        dc.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, pw, ph));
                    }
                    bmp.Render(draw);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using (var fs = File.Create(output))
                    {
                        enc.Save(fs);
                    }

                    // Reports are built after the PNG is saved, so a failure here still leaves the
                    // image.
                    var clipped = Clipped(root).ToList();
                    var cut = CutHeaders(root).ToList();
                    // Adds a WIDE line for each visible grid whose first ScrollViewer can scroll
                    // more than 1px sideways, naming it by its logical parent DataGridView.
                    cut.AddRange(Descendants(root).OfType<DataGrid>().Where(g => g.IsVisible).Select(g => new { g, sv = Descendants(g).OfType<ScrollViewer>().FirstOrDefault() })
                        .Where(x => x.sv != null && x.sv.ScrollableWidth > 1).Select(x => $"WIDE grid{((x.g.Parent as TORRAVIO.Controls.DataGridView) is var p && p != null && p.Name != "" ? "#" + p.Name : "")}" + $" columns {x.sv.ExtentWidth:0} in {x.sv.ViewportWidth:0}"));
                    // The header count covers HEADER lines only, not WIDE. The first line reads
                    // "OK wxh clipped=n headers=m", followed by the findings and then
                    // MessageBox.SilentLog.
                    int cut2 = cut.Count(c => c.StartsWith("HEADER"));
                    File.WriteAllText(log, $"OK {pw}x{ph} clipped={clipped.Count} headers={cut2}{Environment.NewLine}" + string.Join(Environment.NewLine, clipped.Concat(cut)) + Environment.NewLine + string.Join(Environment.NewLine, MessageBox.SilentLog));
                    window.Close();
                }
                catch (Exception ex)
                {
                    // Any failure writes ERROR with the full exception and the silent message log
                    // instead of the normal report.
                    File.WriteAllText(log, "ERROR " + ex + Environment.NewLine + string.Join(Environment.NewLine, MessageBox.SilentLog));
                }
                // Shutdown runs on success and on failure alike, so the process always exits after
                // one attempt.
                app.Shutdown();
            }));
            return true;
        }
    }
}
