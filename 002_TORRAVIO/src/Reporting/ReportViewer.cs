/*
 * Builds a WPF report preview with zoom buttons, a printer list and a Print button docked above a
 * white page that sits on a padded desk border. Assigning ReportSource renders the report into the
 * scroll viewer and widens the page to fit it. When a render-only folder is set, it also renders
 * the report to files. PrintNow renders the report again and writes it through an XPS writer to
 * the chosen queue. ReportViewerWindow sizes a window around the report's page width and hands the
 * report to the viewer once the window has loaded.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;

namespace TORRAVIO.Reporting;

/// <summary>Displays a ReportDocument as an on-screen preview with a printer picker and zoom.
/// When a render-only folder is set, the report is also rendered to files.</summary>
public class ReportViewer : DockPanel
{
    private readonly FlowDocumentScrollViewer _viewer;
    private readonly ComboBox _printers;
    private ReportDocument? _report;

    public ReportViewer()
    {
        _viewer = new FlowDocumentScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsToolBarVisible = false,
            Zoom = 100
        };

        _printers = new ComboBox { MinWidth = 220, Margin = new Thickness(0, 0, 8, 0) };

        LastChildFill = true;
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

        var printBtn = new Button { Content = "\uE749  Print", MinWidth = 110 };
        printBtn.SetResourceReference(StyleProperty, "PrimaryButton");
        printBtn.FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Segoe MDL2 Assets");
        printBtn.Click += (s, e) => PrintNow();

        var zoomIn = new Button { Content = "+", Width = 40, Padding = new Thickness(4), Margin = new Thickness(0, 0, 6, 0) };
        var zoomOut = new Button { Content = "−", Width = 40, Padding = new Thickness(4), Margin = new Thickness(0, 0, 6, 0) };
        // Zoom moves in steps of 20 and is clamped to 40..400. For example, 390 plus 20 becomes
        // 400, and 50 minus 20 becomes 40.
        zoomIn.Click += (s, e) => _viewer.Zoom = System.Math.Min(400, _viewer.Zoom + 20);
        zoomOut.Click += (s, e) => _viewer.Zoom = System.Math.Max(40, _viewer.Zoom - 20);

        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // FindResource throws if the key cannot be resolved. MutedTextBrush, CardShadow and
        // PageBrush must therefore be reachable from this control when it is constructed.
        right.Children.Add(new TextBlock { Text = "Printer", Margin = new Thickness(0, 0, 8, 0),
            Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush") });
        right.Children.Add(_printers);
        right.Children.Add(printBtn);
        DockPanel.SetDock(right, Dock.Right);
        top.Children.Add(right);
        var zooms = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        zooms.Children.Add(zoomOut);
        zooms.Children.Add(zoomIn);
        top.Children.Add(zooms);
        DockPanel.SetDock(top, Dock.Top);

        Children.Add(top);

        var paper = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = _viewer,
            Effect = (System.Windows.Media.Effects.Effect)FindResource("CardShadow"),
            CornerRadius = new CornerRadius(4)
        };
        var desk = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("PageBrush"),
            Padding = new Thickness(12),
            Child = paper
        };
        Children.Add(desk);

        // If the print server cannot be reached, the list stays empty with nothing selected.
        // Printing then falls back to the default queue.
        try
        {
            using var server = new LocalPrintServer();
            var names = server.GetPrintQueues().Select(q => q.FullName).ToList();
            _printers.ItemsSource = names;
            var def = LocalPrintServer.GetDefaultPrintQueue()?.FullName;
            // Selects the system default printer by full name, otherwise the first listed queue.
            // An empty list leaves no selection.
            _printers.SelectedItem = names.FirstOrDefault(n => n == def) ?? names.FirstOrDefault();
        }
        catch { /* no print server available */ }
    }

    /// <summary>Prints the current report to the selected printer (XPS driver).</summary>
    private void PrintNow()
    {
        // Nothing prints until a report has been assigned through ReportSource.
        if (_report == null) return;
        try
        {
            using var server = new LocalPrintServer();
            // Matches the selected name against the queue full names. If nothing is selected or no
            // name matches, the default print queue is used.
            var target = server.GetPrintQueues().FirstOrDefault(q => q.FullName == _printers.SelectedItem as string)
                         ?? LocalPrintServer.GetDefaultPrintQueue();
            // Printing renders a new document instead of reusing the one shown in the preview.
            // PrepareForPrint then fits it to the report width and the target queue.
            var doc = _report.Render();
            ReportPrinter.PrepareForPrint(doc, _report.PageWidth, target);
            var writer = PrintQueue.CreateXpsDocumentWriter(target);
            writer.Write(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator);
        }
        catch (System.Exception ex)
        {
            // Errors are reported to the user and not rethrown, so a failed print leaves the
            // preview open.
            MessageBox.Show("Printing failed: " + ex.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public ReportDocument? ReportSource
    {
        get => _report;
        set
        {
            _report = value;
            if (value == null) { _viewer.Document = null; return; }
            // The page border is set to PageWidth + 40, so a 600-wide report gets a 640-wide page.
            // This relies on the viewer's parent being the paper Border built in the constructor.
            var doc = value.Render();
            // Size the page to the report width so the preview shows equal margins.
            ((Border)_viewer.Parent!).Width = value.PageWidth + 40;
            _viewer.Document = doc;
            // The files are tagged "viewer". They are written on every assignment, including each
            // RefreshReport.
            if (ReportPrinter.RenderOnlyFolder != null)
                ReportPrinter.RenderToFiles(value, "viewer");
        }
    }

    /// <summary>
    /// Re-renders the current report. If no report is set, the preview is cleared.
    /// </summary>
    public void RefreshReport() => ReportSource = _report;

    private void OnPrintClick(object s, RoutedEventArgs e) { PrintNow(); }
    private void OnZoomInClick(object s, RoutedEventArgs e) => _viewer.Zoom = System.Math.Min(400, _viewer.Zoom + 20);
    private void OnZoomOutClick(object s, RoutedEventArgs e) => _viewer.Zoom = System.Math.Max(40, _viewer.Zoom - 20);
}

/// <summary>A form window that previews a report.</summary>
public class ReportViewerWindow : TORRAVIO.Controls.FormWindow
{
    public ReportViewerWindow(ReportDocument report)
    {
        Title = report.ReportTitle;
        Subtitle = "Print preview";
        Glyph = "\uE749";
        // The width is at least 520, otherwise PageWidth + 140, and never more than the work area
        // minus 80. For example, PageWidth 600 gives 740, and PageWidth 300 gives 520.
        Width = System.Math.Min(SystemParameters.WorkArea.Width - 80, System.Math.Max(520, report.PageWidth + 140));
        Height = SystemParameters.WorkArea.Height - 80;
        ResizeMode = ResizeMode.CanResize;
        var viewer = new ReportViewer { Margin = new Thickness(16) };
        Content = viewer;
        // The report is assigned on Loaded, so rendering happens only after the window and its
        // resources are in place.
        Loaded += (s, e) => viewer.ReportSource = report;
    }
}
