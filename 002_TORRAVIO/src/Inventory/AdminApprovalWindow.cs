/*
 * A modal dialog, built in code, that approves an action. It shows the action text and an
 * administrator password box, and also a manager PIN box when pinAllowed is true. Approve, also
 * triggered by Enter through IsDefault, runs Check. Check takes the PIN path only when the
 * password box is empty and a PIN is typed; otherwise it tests the administrator password. On
 * success it sets Approved, sets Manager on the PIN path, and sets the dialog result to OK. On
 * failure it shows a message and clears the box that was tried. Submit, SubmitPin, Error and
 * PinShown drive and read the same flow without clicks.
 */
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;

namespace TORRAVIO.Inventory;

/// <summary>Asks for the administrator password, or a manager's PIN where that is allowed, before an action goes ahead.</summary>
public sealed class AdminApprovalWindow : FormWindow
{
    readonly bool _pinAllowed;
    public bool Approved { get; private set; }
    readonly PasswordBox _pw = new() { MinHeight = 40 };
    readonly PasswordBox _pin = new() { MinHeight = 40, MaxLength = 6 };
    /// <summary>The manager whose PIN approved the action, empty when the administrator did.</summary>
    public string Manager { get; private set; } = "";
    readonly TextBlock _err = new() { Margin = new Thickness(2, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public AdminApprovalWindow(string action, bool pinAllowed = false)
    {
        _pinAllowed = pinAllowed;
        Title = "ADMINISTRATOR APPROVAL";
        Subtitle = "This action needs the administrator";
        Glyph = "\uE72E";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        panel.Children.Add(new TextBlock { Text = action, TextWrapping = TextWrapping.Wrap, FontSize = 16 });
        panel.Children.Add(FieldLabel("ADMINISTRATOR PASSWORD", 14));
        panel.Children.Add(_pw);
        if (_pinAllowed)
        {
            panel.Children.Add(FieldLabel("OR A MANAGER'S PIN", 12));
            panel.Children.Add(_pin);
            Subtitle = "This action needs the administrator or a manager";
        }
        panel.Children.Add(_err);

        var approve = new Button { Content = "_Approve", MinWidth = 120, MinHeight = 42, IsDefault = true, Margin = new Thickness(0, 14, 8, 0) };
        approve.SetResourceReference(StyleProperty, "PrimaryButton");
        approve.Click += (_, _) => Check();
        var cancel = new Button { Content = "_Cancel", MinWidth = 110, MinHeight = 42, IsCancel = true, Margin = new Thickness(0, 14, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(approve);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        Content = panel;
        // The password box takes focus on load, so typing goes straight into it.
        Loaded += (_, _) => _pw.Focus();
    }

    static TextBlock FieldLabel(string text, double top)
    {
        var label = new TextBlock { Text = text, Margin = new Thickness(2, top, 0, 4) };
        label.SetResourceReference(StyleProperty, "FieldLabel");
        return label;
    }

    internal void Submit(string password)
    {
        // Submit leaves any typed PIN in place, but a non-empty password sends Check to the
        // administrator test.
        _pw.Password = password;
        Check();
    }

    internal void SubmitPin(string pin)
    {
        // The password is cleared first because a leftover password would make Check skip the PIN
        // branch.
        _pw.Password = "";
        _pin.Password = pin;
        Check();
    }

    internal string Error => _err.Text;

    internal bool PinShown => _pinAllowed;

    void Check()
    {
        // When both boxes are filled, the password is checked and the PIN is ignored.
        if (_pinAllowed && _pw.Password == "" && _pin.Password != "")
        {
            try
            {
                // An empty name means no manager has this PIN; an InventoryException from the
                // lookup is shown as the error instead.
                string manager = Users.CheckPin(_pin.Password);
                if (manager != "")
                {
                    Manager = manager;
                    Approved = true;
                    this.DialogResult = TORRAVIO.DialogResult.OK;
                    return;
                }
                _err.Text = "That is not a manager's PIN.";
            }
            catch (InventoryException ex)
            {
                _err.Text = ex.Message;
            }
            // The PIN box is cleared after either failure, so a retry starts empty and Approved
            // stays false.
            _pin.Clear();
            return;
        }
        // This is reached whenever the PIN branch is not taken, including when PINs are not
        // allowed or both boxes are empty.
        if (Users.IsAdminPassword(_pw.Password))
        {
            Approved = true;
            this.DialogResult = TORRAVIO.DialogResult.OK;
            return;
        }
        _err.Text = "That is not the administrator password.";
        _pw.Clear();
    }
}
