/*
 * Exercises the menu shell end to end, first with full rights (Ctrl+digit section switching, the
 * shortcut help overlay, the user manual's chapters and screenshots, and the search box), then
 * reopened as user id 2 to check that Settings, admin tiles and search hits are withheld. Both
 * shells are opened through E2E.Open and closed before the method returns. The local Press helper
 * always targets the first shell, m. The static user id is changed by reflection and restored in a
 * finally block, so later scenarios run under the user read from LoginAutoID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    public static async Task RoleGatesAndRights()
    {
        // ---- the shell with full rights ----
        var m = await E2E.Open<MenuTest>(new Window());
        await E2E.Idle(300);
        E2E.Check("admin: Settings section visible", E2E.C<RadioButton>(m, "btnSettings").IsVisible);
        E2E.Check("admin: admin-only tiles present (cash/credit register, delete bill, backup, appearance)",
            new[] { "button6", "button7", "btnTakeAway", "btnBackupRestore", "btnAppearance" }
                .All(n => E2E.Is<Control>(m, n)));

        // Home comes last so the shell is left on the Home section, which the search checks below
        // rely on when they expect pnlHome to reappear after Esc.
        var pages = new (Key key, string pnl, string ttl)[]
        {
            (Key.D2, "pnlMasters",  "Masters"),
            (Key.D3, "pnlsale",     "Transactions"),
            (Key.D4, "pnlReport",   "Reports"),
            (Key.D5, "pnlSettings", "Settings"),
            (Key.D1, "pnlHome",     "Home"),
        };
        foreach (var p in pages)
        {
            // Slicing from index 1 drops the leading "D" of the key name, so Key.D2 gives the
            // label "Ctrl+2".
            await Press(p.key, ModifierKeys.Control, $"Ctrl+{p.key.ToString()[1..]}");
            // Exactly one of the five panels must be Visible and every other one Collapsed; a
            // Hidden panel fails the check.
            E2E.Check($"Ctrl+{p.key.ToString()[1..]} shows {p.ttl} only",
                new[] { "pnlHome", "pnlsale", "pnlReport", "pnlMasters", "pnlSettings" }
                    .All(n => E2E.C<Panel>(m, n).Visibility ==
                              (n == p.pnl ? Visibility.Visible : Visibility.Collapsed)));
            E2E.CheckEq("page title", p.ttl, E2E.C<TextBlock>(m, "lblPage").Text);
        }
        // HandleShortcut returns whether it handled the key, so false means Ctrl-less letters fall
        // through.
        E2E.Check("plain letters are not shortcuts", !m.HandleShortcut(Key.K, ModifierKeys.None));

        await E2E.Do("shell: ? button", () => m.HandleShortcut(Key.OemQuestion, ModifierKeys.Shift));
        E2E.Check("? shows the shortcut list",
            E2E.C<Grid>(m, "pnlHelp").Visibility == Visibility.Visible &&
            E2E.C<Grid>(m, "helpGrid").Children.Count == MenuTest.Shortcuts.Length * 2);
        await Press(Key.Escape, ModifierKeys.None, "Esc");
        E2E.Check("Esc closes the shortcut list",
            E2E.C<Grid>(m, "pnlHelp").Visibility != Visibility.Visible);

        // ---- the operating guide ----
        var guide = await E2E.Open<UserManualWindow>();
        await E2E.Idle(300);
        // The message reports the actual chapter count when fewer than 8 are found.
        E2E.Check("user manual has its chapters", guide.Chapters.Count >= 8, $"chapters={guide.Chapters.Count}");
        var missing = new List<string>();
        foreach (var chapter in guide.Chapters)
            foreach (Match img in Regex.Matches(string.Join("\n", chapter.Lines), @"!\[(.+?)\]"))
            {
                // A resource lookup that throws is recorded by name, and the list is printed if
                // the check fails.
                try { Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Manual/"
                    + img.Groups[1].Value)); }
                catch { missing.Add(img.Groups[1].Value); }
            }
        E2E.Check("every manual screenshot is in the program", missing.Count == 0,
            string.Join(", ", missing));
        var toc = FindVisual<ListBox>(guide).First();
        for (var i = 0; i < toc.Items.Count; i++)
        {
            // The loop variable is copied so the lambda sees this iteration's index, not the value
            // i holds when the loop ends.
            var idx = i;
            await E2E.Do($"manual: chapter {idx + 1}", () => toc.SelectedIndex = idx);
        }
        // Only the viewer's state after the last chapter is selected is checked: its document must
        // exist and hold at least one block.
        E2E.Check("every manual chapter opens",
            FindVisual<FlowDocumentScrollViewer>(guide).First().Document?.Blocks.Count > 0);
        await E2E.Close(guide);

        // ---- the search ----
        var find = E2E.C<TextBox>(m, "txtFind");
        var results = E2E.C<WrapPanel>(m, "searchResults");
        await E2E.Do("shell: type 'daily'", () => find.Text = "daily");
        // Setting Text drives the search directly; the expected counts are tile counts for this
        // full-rights shell.
        E2E.CheckEq("search 'daily' finds the 4 visible daily reports", 4, results.Children.Count);
        E2E.Check("search results replace the section",
            E2E.C<StackPanel>(m, "pnlSearch").Visibility == Visibility.Visible &&
            E2E.C<StackPanel>(m, "pnlHome").Visibility != Visibility.Visible);
        await E2E.Do("shell: type 'gst'", () => find.Text = "gst");
        E2E.CheckEq("search 'gst' finds the GST report and the 4 GST masters", 5, results.Children.Count);
        await E2E.Do("shell: type 'sale register monthly'", () => find.Text = "sale register monthly");
        // Only one tile contains all three words, so a tile matching just "sale" or "monthly" must
        // not appear.
        E2E.CheckEq("all words must match", 1, results.Children.Count);
        await E2E.Do("shell: type 'zzz'", () => find.Text = "zzz");
        E2E.CheckEq("no match shows no tiles", 0, results.Children.Count);
        await Press(Key.Escape, ModifierKeys.None, "Esc");
        E2E.CheckEq("Esc clears the search", "", find.Text);
        E2E.Check("section is back after clearing",
            E2E.C<StackPanel>(m, "pnlHome").Visibility == Visibility.Visible &&
            E2E.C<StackPanel>(m, "pnlSearch").Visibility != Visibility.Visible);

        // ---- a cashier with limited rights ----
        typeof(MenuTest).GetField("exiting", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(m, true);
        // The shell's private exiting flag was set by reflection just above; after this Close,
        // Press must not be used because it still refers to m.
        await E2E.Close(m);

        var userIdField = typeof(ClsUtility).GetField("UserAutoID", BindingFlags.NonPublic | BindingFlags.Static);
        var realUser = ClsUtility.LoginAutoID;
        try
        {
            // The private static field is overwritten directly, and the new shell opened next
            // reads it as the current user.
            userIdField.SetValue(null, 2);
            var u = await E2E.Open<MenuTest>(new Window());
            await E2E.Idle(300);
            E2E.Check("user: Settings section hidden", !E2E.C<RadioButton>(u, "btnSettings").IsVisible);
            // For this user the Settings shortcut must be refused, so HandleShortcut returns
            // false.
            E2E.Check("user: Ctrl+5 does nothing", !u.HandleShortcut(Key.D5, ModifierKeys.Control));

            // the search never reveals what the cashier could not open
            await E2E.Do("shell: user types 'backup'", () => E2E.C<TextBox>(u, "txtFind").Text = "backup");
            E2E.CheckEq("user: search does not reveal admin-only screens",
                0, E2E.C<WrapPanel>(u, "searchResults").Children.Count);
            await E2E.Do("shell: user types 'monthly sale'", () => E2E.C<TextBox>(u, "txtFind").Text = "monthly sale");
            // With the monthly cash and credit registers withheld, exactly one tile is expected to
            // remain.
            E2E.CheckEq("user: monthly cash/credit registers stay hidden",
                1, E2E.C<WrapPanel>(u, "searchResults").Children.Count);

            // The Yes answer is queued before Ctrl+L, because the log-out confirmation appears
            // during that call.
            E2E.Answer(DialogResult.Yes);       // log-out asks first
            await E2E.Do("shell: Ctrl+L", () => u.HandleShortcut(Key.L, ModifierKeys.Control));
            await E2E.Idle(300);
            E2E.Check("log out closes the menu", !u.IsVisible);
        }
        finally { userIdField.SetValue(null, realUser); }

        // The local function captures m, so every Press acts on the first shell only.
        Task Press(Key key, ModifierKeys mods, string label) =>
            E2E.Do("shell: " + label, () => m.HandleShortcut(key, mods));
    }
}
