/*
 * Lists the built-in skins and the restaurant's own themes together and edits the selected own
 * theme on the right. Choosing an entry drives the editor through Edit, which keeps the theme
 * being edited in _theme and disables the editor for a built-in skin. Saving copies the fields
 * back into that theme, checks it and stores it, then reloads the list with it selected. Using a
 * look applies it and stores its key in the settings that start-up reads. Import, export and
 * delete act on the entry selected in the list.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// The look of this PC: one of the built-in skins or a theme of the restaurant's own. A theme is
/// made from a look, changed here (colours, light or dark, a picture behind, card opacity, type
/// size) and can be sent to another till as one file.
/// </summary>
public sealed class AppearanceWindow : InvWindow
{
    /// <summary>
    /// Each entry pairs a look's key, used to apply or find it, with the text shown through
    /// DisplayMemberPath.
    /// </summary>
    readonly ListBox _looks = new() { MinHeight = 300, DisplayMemberPath = "Value" };

    readonly TextBox _name = new() { MaxLength = 40 };
    readonly TextBox _accent = new();
    readonly TextBox _sidebar = new();
    readonly CheckBox _dark = new() { Content = "Dark (light text on dark surfaces)", Margin = new Thickness(2, 10, 0, 0) };
    readonly ComboBox _background = Combo(CustomTheme.Backgrounds);
    readonly TextBox _opacity = new();
    readonly ComboBox _font = Combo("Normal", "Large");
    readonly TextBlock _notes = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0) };
    /// <summary>
    /// Holds every editing control, so one IsEnabled switch locks them all while a built-in skin is
    /// selected.
    /// </summary>
    readonly StackPanel _editor = new();

    /// <summary>The theme on the editor; null when a built-in skin is selected.</summary>
    CustomTheme _theme;

    public AppearanceWindow() : base("APPEARANCE", "The look of this PC's screens", "\uE790", 980, 720)
    {
        var left = new DockPanel();
        var head = new StackPanel();
        head.Children.Add(H2("Looks"));
        DockPanel.SetDock(head, Dock.Top);
        var buttons = new StackPanel();
        buttons.Children.Add(Bar(Btn("_Use this look", UseLook, "PrimaryButton", 150), Btn("New theme from this", NewTheme, null, 170)));
        buttons.Children.Add(Bar(Btn("_Import...", Import, null, 110), Btn("_Export...", Export, null, 110), Btn("_Delete theme", Delete, "DangerButton", 130)));
        buttons.Children.Add(Bar(Btn("_Close", Close, null, 110)));
        DockPanel.SetDock(buttons, Dock.Bottom);
        left.Children.Add(head);
        left.Children.Add(buttons);
        // Added last, so the list fills the room left between the heading docked on top and the
        // buttons docked at the bottom.
        left.Children.Add(_looks);
        // Every change of selection, including those made by LoadLooks and NewTheme, puts the
        // found theme on the editor, or disables the editor when none is found.
        _looks.SelectionChanged += (_, _) => Edit(CustomThemes.Find(SelectedKey));

        _editor.Children.Add(H2("Theme"));
        _editor.Children.Add(Label("NAME"));
        _editor.Children.Add(_name);
        _editor.Children.Add(Label("ACCENT COLOUR (#RRGGBB)"));
        _editor.Children.Add(_accent);
        _editor.Children.Add(Label("SIDEBAR COLOUR (#RRGGBB)"));
        _editor.Children.Add(_sidebar);
        _editor.Children.Add(_dark);
        _editor.Children.Add(Label("BACKGROUND"));
        _editor.Children.Add(_background);
        _editor.Children.Add(Bar(Btn("Choose _picture...", ChoosePicture, null, 160)));
        _editor.Children.Add(Label("CARD OPACITY OVER A PICTURE (60 TO 100 %)"));
        _editor.Children.Add(_opacity);
        _editor.Children.Add(Label("TYPE SIZE"));
        _editor.Children.Add(_font);
        _editor.Children.Add(Bar(Btn("_Save theme", SaveTheme, "PrimaryButton", 130)));
        _editor.Children.Add(_notes);
        var right = new ScrollViewer { Content = _editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        Layout(left, right, 440);
        // The editor stays disabled until one of the own themes is selected.
        Edit(null);
    }

    /// <summary>
    /// The list opens with the look now in use selected.
    /// </summary>
    protected override void OnLoad() => LoadLooks(ThemeManager.Current);

    string SelectedKey => _looks.SelectedItem is KeyValuePair<string, string> look ? look.Key : null;

    void LoadLooks(string select)
    {
        // Built-in skins come first, then the own themes with "(own theme)" after their names, so
        // the two kinds can be told apart in the one list.
        var looks = ThemeManager.Skins.Select(s => new KeyValuePair<string, string>(s.Key, s.Name))
            .Concat(CustomThemes.List().Select(t => new KeyValuePair<string, string>(CustomThemes.Key(t), t.Name + " (own theme)")))
            .ToList();
        _looks.ItemsSource = looks;
        // Setting the selection fires the selection handler, so after every reload the editor
        // shows the look with the given key.
        _looks.SelectedItem = looks.FirstOrDefault(l => l.Key == select);
    }

    /// <summary>Shows a theme on the editor; a built-in skin has nothing to edit.</summary>
    void Edit(CustomTheme t)
    {
        _theme = t;
        _editor.IsEnabled = t != null;
        _notes.Text = t == null ? "A built-in look cannot be changed: make a theme from it." : "";
        if (t == null) return;
        _name.Text = t.Name;
        _accent.Text = t.Accent;
        _sidebar.Text = t.Sidebar;
        _dark.IsChecked = t.Dark;
        _background.SelectedItem = t.Background;
        _opacity.Text = t.CardOpacity.ToString(CultureInfo.InvariantCulture);
        _font.SelectedItem = t.FontSize;
    }

    void UseLook()
    {
        if (SelectedKey is not { } key) { MessageBox.Show(this, "Select a look first.", Title); return; }
        Run(() =>
        {
            ThemeManager.Apply(key);
            // The key ThemeManager reports after applying is what gets stored, and App applies
            // that stored skin again at the next start.
            GatewayClient.Settings.Skin = ThemeManager.Current;
            GatewayClient.Settings.Save();
        });
    }

    void NewTheme()
    {
        if (SelectedKey is not { } key) { MessageBox.Show(this, "Select the look the theme starts from.", Title); return; }
        // The selection is cleared before the new theme goes on the editor. Clearing it fires
        // Edit(null), which would otherwise disable the editor over the new theme.
        _looks.SelectedItem = null;
        Edit(CustomThemes.FromSkin(key));
    }

    void ChoosePicture()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp" };
        if (dialog.ShowDialog(this) != true) return;
        Run(() =>
        {
            _theme.Picture = CustomThemes.PictureFromFile(dialog.FileName);
            // The background choice moves to Picture to match the picture just taken in.
            _background.SelectedItem = "Picture";
        });
    }

    void SaveTheme() => Run(() =>
    {
        _theme.Name = _name.Text;
        _theme.Accent = _accent.Text.Trim();
        _theme.Sidebar = _sidebar.Text.Trim();
        _theme.Dark = _dark.IsChecked == true;
        // When nothing is chosen in a combo, the background falls back to None and the type size,
        // below, falls back to Normal.
        _theme.Background = _background.SelectedItem as string ?? "None";
        _theme.CardOpacity = (int)Num(_opacity, "Card opacity");
        _theme.FontSize = _font.SelectedItem as string ?? "Normal";
        // Throwing here stops before Save, so a theme that fails the check is never written; the
        // message carries Validate's reason.
        if (!CustomThemes.Validate(_theme, out string problem)) throw new InventoryException(problem);
        CustomThemes.Save(_theme);
        string key = CustomThemes.Key(_theme);
        // The look in use is drawn again with the saved colours.
        if (ThemeManager.Current == key) ThemeManager.Apply(key);
        // Any notes from building the theme are added after "Theme saved.", separated by spaces.
        var notes = ThemeBuilder.Build(_theme).Notes;
        // Reloading selects the saved theme, so it stays on the editor and its new name shows in
        // the list.
        LoadLooks(key);
        _notes.Text = notes.Count == 0 ? "Theme saved." : "Theme saved. " + string.Join(" ", notes);
    });

    void Import()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "RetailKey Dine theme|*" + CustomThemes.Extension };
        if (dialog.ShowDialog(this) != true) return;
        // The imported theme comes out selected in the reloaded list.
        Run(() => LoadLooks(CustomThemes.Key(CustomThemes.Import(dialog.FileName))));
    }

    void Export()
    {
        if (CustomThemes.Find(SelectedKey) is not { } t) { MessageBox.Show(this, "Select one of your own themes first.", Title); return; }
        // The theme's name is offered as the file name.
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "RetailKey Dine theme|*" + CustomThemes.Extension, FileName = t.Name + CustomThemes.Extension };
        if (dialog.ShowDialog(this) != true) return;
        Run(() => CustomThemes.Export(t, dialog.FileName), "Theme exported.");
    }

    void Delete()
    {
        // When no own theme is found for the selection, the user is told to pick one and nothing
        // is deleted.
        if (CustomThemes.Find(SelectedKey) is not { } t) { MessageBox.Show(this, "Select one of your own themes first.", Title); return; }
        if (!Confirm("Delete the theme " + t.Name + "?")) return;
        // The key is taken before the theme is deleted, so it can be compared with the look in
        // use.
        string key = CustomThemes.Key(t);
        Run(() =>
        {
            // The look in use goes back to the default before its file goes.
            if (ThemeManager.Current == key)
            {
                ThemeManager.Apply("ModernLight");
                GatewayClient.Settings.Skin = ThemeManager.Current;
                GatewayClient.Settings.Save();
            }
            CustomThemes.Delete(t.Id);
            // The list is rebuilt with the look now in use selected; that is the default when the
            // deleted theme was the one in use.
            LoadLooks(ThemeManager.Current);
        });
    }
}
