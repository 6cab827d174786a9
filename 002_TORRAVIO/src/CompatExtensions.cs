using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace TORRAVIO;

/// <summary>KeyPressEventArgs for the text filters that windows attach to
/// numeric text boxes.</summary>
public class KeyPressEventArgs : EventArgs
{
	public KeyPressEventArgs(char keyChar) { KeyChar = keyChar; }
	public char KeyChar { get; set; }
	public bool Handled { get; set; }
}

public static class AppPaths
{
	/// <summary>The folder the .exe sits in, without a trailing separator.</summary>
	public static string StartupPath => AppContext.BaseDirectory.TrimEnd('\\', '/');

	/// <summary>The writeable folder for databases, config, images and logs
	/// (Program Files is read-only for a normal account).</summary>
	public static string DataPath
	{
		get
		{
			var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORRAVIO Restaurant");
			// Runs on every read; creating an existing folder does nothing.
			System.IO.Directory.CreateDirectory(dir);
			return dir;
		}
	}
}

public static class Compat
{
	/// <summary>Adapts the old key-press handler shape: KeyChar arrives
	/// per typed character, Enter, Backspace and Escape are delivered as their
	/// ASCII controls, and Handled suppresses the control's own handling.</summary>
	public static void KeyPress(this UIElement element, KeyPressEventHandler handler)
	{
		element.PreviewTextInput += (s, a) =>
		{
			// Only the first character of the input reaches the handler.
			if (string.IsNullOrEmpty(a.Text)) return;
			var args = new KeyPressEventArgs(a.Text[0]);
			handler(s, args);
			if (args.Handled) a.Handled = true;
		};
		// Enter, Backspace and Escape are passed on from the key-down event. Other keys are
		// ignored here.
		element.PreviewKeyDown += (s, a) =>
		{
			char keyChar = a.Key switch
			{
				Key.Enter => '\r',
				Key.Back => '\b',
				Key.Escape => (char)27,
				_ => '\0'
			};
			if (keyChar == '\0') return;
			var args = new KeyPressEventArgs(keyChar);
			handler(s, args);
			// Handled is never applied to Enter, so the control still gets its own Enter handling.
			if (args.Handled && keyChar != '\r') a.Handled = true;
		};
	}

	/// <summary>A WinForms Color as a WPF solid brush (frozen, so it is free
	/// for the app to share).</summary>
	public static Brush ToBrush(this Color color)
	{
		// An empty colour gives a null brush, and ToDrawingColor maps any non-solid brush back to
		// Empty.
		if (color.IsEmpty) return null!;
		var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
		// A frozen brush cannot change and can be used from any thread.
		brush.Freeze();
		return brush;
	}

	/// <summary>A solid WPF brush back to a WinForms Color.</summary>
	public static Color ToDrawingColor(this Brush brush)
	{
		if (brush is not SolidColorBrush solid) return Color.Empty;
		return Color.FromArgb(solid.Color.A, solid.Color.R, solid.Color.G, solid.Color.B);
	}

	internal static string GetLegacyText(ContentControl c)
	{
		// A value the code put there beats the rendered content.
		var stored = c.GetValue(LegacyTextProperty) as string;
		// A stored value is returned exactly as set, '&' markers included.
		if (stored != null) return stored;
		string text = c.Content switch
		{
			string s => s,
			AccessText accessText => accessText.Text,
			TextBlock block => block.Text,
			Panel panel => string.Join("\r\n", panel.Children.OfType<TextBlock>().Select(t => t.Text)),
			_ => c.Content?.ToString() ?? ""
		};
		// The first '_' is the access-key marker; it reads back as '&'.
		int marker = text.IndexOf('_');
		// Only the first underscore is converted: "_Save" reads back as "&Save".
		return marker < 0 ? text : text.Remove(marker, 1).Insert(marker, "&");
	}

	/// <summary>Stores the value as given and renders it with WPF's access-key
	/// marker: "&amp;&amp;" is a literal ampersand, a lone "&amp;" becomes '_'.</summary>
	internal static void SetLegacyText(ContentControl c, string value)
	{
		c.SetValue(LegacyTextProperty, value);
		// "\x01" holds the doubled ampersands aside so they are not turned into '_': "Fish &&
		// &Chips" renders "Fish & _Chips". A null value stores null, so a later read falls back to
		// the empty content.
		c.Content = (value ?? "").Replace("&&", "\x01").Replace("&", "_").Replace("\x01", "&");
	}

	public static readonly System.Windows.DependencyProperty LegacyTextProperty =
		System.Windows.DependencyProperty.RegisterAttached("LegacyText", typeof(string), typeof(Compat));
}

/// <summary>The legacy control surface on top of the WPF port: the old code
/// uses WinForms property names (Visible/Enabled/Text/BackColor/...), which
/// these members map onto the WPF equivalents so call sites stay untouched.</summary>
public static class WinFormsMemberExtensions
{
	extension(UIElement element)
	{
		// Visible
		/// <summary>
		/// Collapsed rather than Hidden, so a hidden control takes no layout space.
		/// </summary>
		public bool Visible
		{
			get => element.Visibility == Visibility.Visible;
			set => element.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
		}

		// Enabled
		public bool Enabled { get => element.IsEnabled; set => element.IsEnabled = value; }
	}

	// Text for buttons and labels
	extension(ButtonBase control)
	{
		public string Text { get => Compat.GetLegacyText(control); set => Compat.SetLegacyText(control, value); }
	}
	extension(Label control)
	{
		public string Text { get => Compat.GetLegacyText(control); set => Compat.SetLegacyText(control, value); }
	}

	// BackColor / ForeColor go through ThemeColors.

	extension(Control control)
	{
		public Color BackColor
		{
			get => ThemeColors.GetBack(control, control.Background);
			set => ThemeColors.SetBack(control, Control.BackgroundProperty, Control.ForegroundProperty, value);
		}
		public Color ForeColor
		{
			get => ThemeColors.GetFore(control, control.Foreground);
			set => ThemeColors.SetFore(control, Control.ForegroundProperty, value);
		}
	}

	extension(TextBlock block)
	{
		public Color ForeColor
		{
			get => ThemeColors.GetFore(block, block.Foreground);
			set => ThemeColors.SetFore(block, TextBlock.ForegroundProperty, value);
		}
		public Color BackColor
		{
			get => ThemeColors.GetBack(block, block.Background);
			set => ThemeColors.SetBack(block, TextBlock.BackgroundProperty, TextBlock.ForegroundProperty, value);
		}
	}

	extension(TextBoxBase box)
	{
		public bool ReadOnly { get => box.IsReadOnly; set => box.IsReadOnly = value; }
	}

	extension(ToggleButton toggle)
	{
		/// <summary>
		/// The indeterminate state reads as false.
		/// </summary>
		public bool Checked { get => toggle.IsChecked ?? false; set => toggle.IsChecked = value; }
	}
}
