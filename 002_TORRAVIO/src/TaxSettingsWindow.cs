/*
 * Edits one setting, Taxes.PricesIncludeTax, through two radio buttons. OnLoad checks the button
 * matching the stored value, and Save writes true when the include button is checked and false
 * otherwise, showing the confirmation through Run.
 */
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Whether item prices include their taxes. An item with its own price switch keeps it; every
/// other item follows this setting.
/// </summary>
public sealed class TaxSettingsWindow : InvWindow
{
    /// <summary>
    /// Both buttons sit in the same panel with no GroupName, so WPF keeps only one of them checked.
    /// </summary>
    readonly RadioButton _incl = new() { Content = "Prices include taxes (the price is what the guest pays)", Margin = new Thickness(2, 8, 0, 0) };
    readonly RadioButton _extra = new() { Content = "Taxes are extra (added to the price on the bill)", Margin = new Thickness(2, 8, 0, 0) };

    public TaxSettingsWindow() : base("TAX", "How item prices and their taxes go together", "\uE8EF", 560, 420)
    {
        SizeToContent = SizeToContent.Height;
        var page = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        page.Children.Add(Label("ITEM PRICES"));
        page.Children.Add(_incl);
        page.Children.Add(_extra);
        page.Children.Add(Caption("An item given its own taxes in the item master can say otherwise; the taxes themselves come from the item or its HSN code."));
        page.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("_Close", Close, null, 110)));
        Content = page;
    }

    protected override void OnLoad()
    {
        if (Taxes.PricesIncludeTax) _incl.IsChecked = true;
        else _extra.IsChecked = true;
    }

    /// <summary>
    /// IsChecked is nullable; comparing with true treats an unset state as taxes extra.
    /// </summary>
    void Save() => Run(() => Taxes.SavePricesIncludeTax(_incl.IsChecked == true), "Tax setting saved.");
}
