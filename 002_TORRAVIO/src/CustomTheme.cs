namespace TORRAVIO;

/// <summary>A member's own theme: the palette, the background picture, the
/// card opacity and the type size, saved as one file.</summary>
public sealed class CustomTheme
{
	public const string FileFormat = "RetailKey Dine theme";
	/// <summary>The file's own type, in case it ends up renamed.</summary>
	public string Format { get; set; } = FileFormat;
	public int Version { get; set; } = 1;
	public string Id { get; set; }
	public string Name { get; set; } = "My theme";
	/// <summary>The fixed theme it started from.</summary>
	public string BasedOn { get; set; } = "ModernLight";
	public bool Dark { get; set; }

	/// <summary>One of Backgrounds.</summary>
	public string Background { get; set; } = "None";
	public string Picture { get; set; }
	public int CardOpacity { get; set; } = 100;
	public string FontSize { get; set; } = "Normal";

	public string Accent { get; set; } = "#2563EB";
	public string Sidebar { get; set; } = "#1F2937";

	public static readonly string[] Backgrounds = { "None", "Photo", "Picture" };

	/// <summary>
	/// A shallow copy is enough: every member is a string, int or bool, so the clone shares nothing
	/// that can change.
	/// </summary>
	public CustomTheme Clone() => (CustomTheme)MemberwiseClone();
}
