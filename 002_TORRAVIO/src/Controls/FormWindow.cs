using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace TORRAVIO.Controls
{
    /// <summary>
    /// Base window for in-app forms (maintenance, registration, etc). Styled continuation of
    /// FrmEditor/FrmMotherForm: themed chrome, OK/Cancel DialogResult support.
    /// Set Style="{StaticResource FormWindowStyle}" on XAML subclasses.
    /// </summary>
    public class FormWindow : Window, IDisposable
    {
        /// <summary>
        /// Checked by the window's own KeyDown handler; a child that marks Escape handled keeps the
        /// window open regardless of this flag.
        /// </summary>
        public bool CloseOnEscape { get; set; } = true;

        static FormWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FormWindow),
                new FrameworkPropertyMetadata(typeof(FormWindow)));
        }

        public FormWindow()
        {
            // A resource reference, so a theme swap restyles open forms, and a Style set in a
            // subclass's XAML still replaces it.
            SetResourceReference(StyleProperty, "FormWindowStyle");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            // The template's caption buttons raise these commands; without the bindings they would
            // do nothing on this chromeless window.
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (s, e) => Close()));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (s, e) => SystemCommands.MinimizeWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (s, e) =>
            {
                if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
                else SystemCommands.MaximizeWindow(this);
            }));

            // The glass frame is zeroed and Aero buttons are off so only the templated chrome
            // draws; the top 56 units act as the draggable caption.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 56,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            KeyDown += (o, e) =>
            {
                // Runs after bubbling from the focused control, so an open drop-down or editor
                // that consumed Escape is left alone.
                if (e.Key == Key.Escape && !e.Handled && CloseOnEscape)
                {
                    e.Handled = true;
                    Close();
                }
            };
        }

        /// <summary>
        /// Shown by OnClosing when data may be lost without the close button.
        /// null = nothing to lose (default). Good candidates: a HexEditor with
        /// unsaved changes, a grid with uncommitted rows.
        /// </summary>
        protected virtual string UnsavedWork => null;

        /// <summary>Subclass sets this when close was explicitly confirmed already.</summary>
        protected bool CloseWithoutAsking { get; set; }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // A cancel from a base handler or an already confirmed close skips the question, so
            // the user is never asked twice.
            if (e.Cancel || CloseWithoutAsking) return;

            // dirty checks must never prevent closing — a throwing file stream would
            // otherwise leave the window stuck open
            string dirty = null;
            // Any exception from UnsavedWork counts as nothing to lose, so the close always goes
            // ahead.
            try { dirty = UnsavedWork; } catch { /* treat as nothing to lose */ }

            // Only an explicit Yes lets the close continue; No or dismissing the box keeps the
            // window open.
            if (dirty != null && MessageBox.Show(this,
                    dirty + "\n\nClose without saving it?", "Not saved",
                    MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }

        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(FormWindow), new PropertyMetadata("\uE8A5"));
        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }

        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(FormWindow), new PropertyMetadata(""));
        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        public static readonly DependencyProperty HeaderContentProperty =
            DependencyProperty.Register(nameof(HeaderContent), typeof(object), typeof(FormWindow), new PropertyMetadata(null));
        public object HeaderContent
        {
            get => GetValue(HeaderContentProperty);
            set => SetValue(HeaderContentProperty, value);
        }

        /// <summary>Editor naming: sets Window.Title (shown in the caption bar).</summary>
        public string Text
        {
            get => Title;
            set => Title = value;
        }

        private DialogResult _dialogResult;
        private bool _isModal;

        /// <summary>
        /// Editor naming: assigning OK or Cancel closes a modal ShowDialog().
        /// </summary>
        public DialogResult DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                // Setting WPF's DialogResult closes the window and throws unless it is shown
                // modally, hence the _isModal and IsLoaded guards. Yes maps to true like OK; every
                // other value maps to false.
                if (_isModal && value != DialogResult.None && IsLoaded)
                    base.DialogResult = (value == DialogResult.OK || value == DialogResult.Yes);
            }
        }

        /// <summary>
        /// Editor naming returning TORRAVIO.DialogResult (WPF's DialogResult is a nullable bool).
        /// </summary>
        public new DialogResult ShowDialog()
        {
            // The owner falls back from the active window to the main window. An invisible owner
            // or the window itself would break CenterOwner, so those fall back to centring on the
            // screen.
            if (Owner == null)
            {
                var owner = Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w != this)
                    ?? Application.Current?.MainWindow;
                if (owner != null && owner != this && owner.IsVisible)
                    Owner = owner;
                else
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // dialogs the app opens during tests must not land on the operator's screen;
            // park before show so they never flash there
            if (E2E.Active) E2E.MoveOffScreen(this);

            // This is reset before every show, so a value left from an earlier showing never leaks
            // into this result.
            _dialogResult = DialogResult.None;
            _isModal = true;
            // The finally clears _isModal even if showing throws, so later DialogResult
            // assignments do not try to close a non-modal window.
            try { base.ShowDialog(); }
            finally { _isModal = false; }

            // A window closed without assigning a result, for example by Escape or the caption
            // close, reports Cancel rather than None.
            return _dialogResult != DialogResult.None ? _dialogResult : DialogResult.Cancel;
        }

        /// <summary>
        /// Window.CenterScreen positions use the primary screen's bounds, so a window opened
        /// on a side monitor still spans it (and reads as maximized). Pull it onto the
        /// work area of the screen it actually landed on.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // This runs once the window handle exists but before the first layout, so the size
            // limits already hold when the window first appears.
            FitToWorkArea(this);

            // the real (off-screen) position is known here, before the first layout
            // pass — moving later would show the window on the operator's screen
            if (E2E.Active) E2E.MoveOffScreen(this);

            base.OnSourceInitialized(e);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _keyboardToggle = GetTemplateChild("PART_Keyboard") as ToggleButton;

            // The handler is removed before it is added because a template can be applied more
            // than once; this keeps WireKeyboard from running twice per load.
            Loaded -= WireKeyboard;
            Loaded += WireKeyboard;
        }

        private ToggleButton _keyboardToggle;

        private void WireKeyboard(object sender, RoutedEventArgs e)
        {
            // The toggle appears only when the template has PART_Keyboard and the content names a
            // TouchKeyboard "keyboardcontrol1"; otherwise both stay as the template set them.
            if (_keyboardToggle == null || !(FindName("keyboardcontrol1") is TouchKeyboard kb))
                return;

            _keyboardToggle.Visibility = Visibility.Visible;
            // The shared ShowOnMasterScreens setting gives the initial state, and each toggle
            // writes it back, so the choice carries over to the next form.
            _keyboardToggle.IsChecked = TouchKeyboard.ShowOnMasterScreens;
            kb.Visibility = _keyboardToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            _keyboardToggle.Checked += (o, a) =>
            {
                kb.Visibility = Visibility.Visible;
                TouchKeyboard.ShowOnMasterScreens = true;
            };
            _keyboardToggle.Unchecked += (o, a) =>
            {
                kb.Visibility = Visibility.Collapsed;
                TouchKeyboard.ShowOnMasterScreens = false;
            };

            MakeScrollable(kb);
        }

        /// <summary>
        /// Windows on small screens can't show all their fields. Scroll the whole form
        /// instead, and let bounded lists give their space back: inside the scroller a
        /// list measures at "content height" (capped upward only), inflating the form
        /// until the window snaps back to its centered position. The cap is temporarily
        /// lifted while measuring, then every form row is restretched into whatever
        /// room the keyboard leaves free.
        /// </summary>
        private void MakeScrollable(TouchKeyboard kb)
        {
            var root = Content as FrameworkElement;
            // Content that is not a FrameworkElement, or is already a ScrollViewer, is left
            // unwrapped, so a second call does nothing.
            if (root == null || root is ScrollViewer) return;

            // The root is detached first because an element can have only one logical parent, and
            // it is about to become the ScrollViewer's content.
            Content = null;
            var sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Content = root,
            };

            void FitRoot()
            {
                // Before the first layout the viewport width is 0, and measuring at that width
                // would collapse the form.
                if (sv.ViewportWidth <= 0) return;

                var capped = Descendants(root).OfType<Control>()
                    .Where(c => (c is DataGrid || c is ListBox) && double.IsInfinity(c.MaxHeight) && c.IsVisible)
                    .ToList();

                // Only visible DataGrid/ListBox controls with no MaxHeight of their own are
                // capped; controls with an explicit MaxHeight keep it and are never reset
                // afterwards.
                foreach (var c in capped) c.MaxHeight = 220;
                root.Height = double.NaN;
                // The measure uses infinite height to get the form's natural height at the current
                // width, with the temporary list caps applied.
                root.Measure(new Size(sv.ViewportWidth, double.PositiveInfinity));

                double m = root.Margin.Top + root.Margin.Bottom;
                double natural = root.DesiredSize.Height - m;

                foreach (var c in capped) c.MaxHeight = double.PositiveInfinity;
                // The height is the larger of the natural height and the free viewport. For
                // example, with natural 500, viewport 700 and margin 20, it becomes 680 and rows
                // stretch; with natural 900 it stays 900 and the viewer scrolls.
                root.Height = Math.Max(natural, sv.ViewportHeight - m);
            }

            Content = sv;
            sv.SizeChanged += (o, a) => FitRoot();
            // Deferred to Loaded priority so the viewport has already shrunk or grown for the
            // keyboard before the root is refitted.
            kb.IsVisibleChanged += (o, a) => Dispatcher.BeginInvoke(new Action(FitRoot), DispatcherPriority.Loaded);
            Dispatcher.BeginInvoke(new Action(FitRoot), DispatcherPriority.Loaded);
        }

        private static System.Collections.Generic.IEnumerable<DependencyObject> Descendants(DependencyObject d)
        {
            // A depth-first walk over the visual tree, so it only sees elements whose templates
            // have already been applied.
            int n = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(d, i);
                yield return c;
                foreach (var g in Descendants(c)) yield return g;
            }
        }

        /// <summary>
        /// Screen.WorkingArea override (tests simulating the operator's modest screens on a
        /// big dev monitor). null = the real primary work area.
        /// </summary>
        public static Rect? WorkAreaOverride { get; set; }

        public static void FitToWorkArea(Window w)
        {
            Rect area = WorkAreaOverride ?? SystemParameters.WorkArea;
            // A minimum larger than the screen would keep the window from fitting, so it is
            // clamped to the work area first.
            if (w.MinWidth > area.Width) w.MinWidth = area.Width;
            if (w.MinHeight > area.Height) w.MinHeight = area.Height;
            // a min size wider/taller than the screen encodes wpf's own dpi rounding
            // (1366 px = 1023.7 dip floored UP to 1024) — that residue also blocks
            // user resizing, so clamp the cap beneath the minimum too
            if (w.SizeToContent != SizeToContent.Manual)
            {
                // The maximum is kept at or above the minimum, since WPF rejects Max < Min. It is
                // only capped for auto-sized windows, where content could otherwise grow past the
                // screen.
                w.MaxWidth = Math.Max(w.MinWidth, Math.Min(w.MaxWidth, area.Width));
                w.MaxHeight = Math.Max(w.MinHeight, Math.Min(w.MaxHeight, area.Height));
            }
            // NaN means automatic size, which the Max caps already govern; only an explicit size
            // is trimmed.
            if (!double.IsNaN(w.Width) && w.Width > area.Width) w.Width = area.Width;
            if (!double.IsNaN(w.Height) && w.Height > area.Height) w.Height = area.Height;
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // During tests the window is forced back to Normal, so minimizing or maximizing cannot
            // move it from its off-screen spot.
            if (E2E.Active && WindowState != WindowState.Normal)
                WindowState = WindowState.Normal;
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Nothing to release; this only lets callers wrap forms in using blocks.
        /// </summary>
        public void Dispose() { }
    }
}
