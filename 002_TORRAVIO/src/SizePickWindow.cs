/*
 * Shows a modal picker with one button per size, each labelled with the size name and its price.
 * Clicking a button stores that size's item ID in Chosen, sets the dialog result to OK and closes.
 * Cancel only closes, so Chosen keeps its default of 0. Pick and Offered work on the same buttons
 * by size name, so the dialog can be driven and read from code.
 */
using System.Windows;
using System.Windows.Controls;

using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// The sizes a product is offered in; one button per size.
/// </summary>
public sealed class SizePickWindow : InvWindow
{
    /// <summary>The item the user picked, or 0 for Cancel.</summary>
    public int Chosen { get; private set; }

    /// <summary>
    /// Pairs each size with its button, in display order, so that Pick can find a button by size
    /// name and Offered can list them.
    /// </summary>
    private readonly List<(SizeItem Size, Button Button)> _buttons = [];

    public SizePickWindow(string product, List<SizeItem> sizes)
        : base(product.ToUpperInvariant(), "Choose the size", "", 560, 360)
    {
        SizeToContent = SizeToContent.Height;
        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        body.Children.Add(Label("SIZE"));
        var wrap = new WrapPanel();
        foreach (var size in sizes)
        {
            var button = new Button { MinWidth = 150, MinHeight = 64, Margin = new Thickness(0, 0, 12, 12), FontSize = 16 };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = size.Size, FontWeight = FontWeights.SemiBold, FontSize = 18,
                                                HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = $"Rs {size.Price:0.##}", HorizontalAlignment = HorizontalAlignment.Center });
            button.Content = stack;
            // The foreach variable is fresh in each iteration, so each handler keeps its own size
            // and returns that size's item ID.
            button.Click += (_, _) => { Chosen = size.ItemId; DialogResult = TORRAVIO.DialogResult.OK; Close(); };
            _buttons.Add((size, button));
            wrap.Children.Add(button);
        }
        body.Children.Add(wrap);
        body.Children.Add(Bar(Btn("_Cancel", Close, width: 110)));
        Content = body;
    }

    protected override void OnLoad()
    {
    }

    internal void Pick(string size)
    {
        // Raising ClickEvent runs the same handler as a real click. First throws if no size has
        // this exact name.
        _buttons.First(x => x.Size.Size == size).Button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// The 0.## format drops trailing zeros, so 420.50 is listed as "Small 250, Large 420.5".
    /// </summary>
    internal string Offered => string.Join(", ", _buttons.Select(x => $"{x.Size.Size} {x.Size.Price:0.##}"));
}
