/*
 * Reads the manual's markdown from an application resource once, when the window is built, and
 * splits it into chapters at "# " lines. The chapter titles fill the list on the left, and picking
 * one rebuilds a FlowDocument for that chapter. The document understands a small subset of
 * markdown: "## " headings, whole-line images, numbered and bulleted lists and **bold** runs.
 * Colours and fonts are bound through resource references, so they follow the active theme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TORRAVIO.Controls;

namespace TORRAVIO;

/// <summary>The user manual: an illustrated, step-by-step guide to the
/// system. Chapters live in Assets/Manual/UserManual.md and the document is
/// built from that file.</summary>
public class UserManualWindow : FormWindow
{
	/// <summary>
	/// One "# " heading's title together with the raw lines that follow it, up to the next heading.
	/// </summary>
	internal sealed class Chapter
	{
		public string Title = "";
		public List<string> Lines = new List<string>();
	}

	private readonly ListBox _toc;
	private readonly FlowDocumentScrollViewer _view;

	public UserManualWindow()
	{
		Title = "USER MANUAL";
		Subtitle = "How to use RetailKey Dine - choose a chapter on the left";
		Glyph = "\uE82D";
		Width = 1200;
		Height = 760;

		// Chapters must be loaded before the list is filled, because list item i is chapter i;
		// Show and ShowChapter both rely on that match.
		Chapters = Load();

		_toc = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
		_toc.SetResourceReference(Control.ForegroundProperty, "TextBrush");
		foreach (var ch in Chapters)
		{
			var item = new ListBoxItem
				{ Content = ch.Title, Padding = new Thickness(14, 10, 14, 10), FontSize = 14, FontWeight = FontWeights.SemiBold };
			item.SetResourceReference(Control.ForegroundProperty, "TextBrush");
			_toc.Items.Add(item);
		}
		// A cleared selection gives -1, which Show ignores.
		_toc.SelectionChanged += (o, e) => Show(_toc.SelectedIndex);

		_view = new FlowDocumentScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			IsToolBarVisible = false
		};

		var tocBorder = new Border
		{
			Padding = new Thickness(6), Margin = new Thickness(16, 16, 8, 16),
			CornerRadius = new CornerRadius(12), Width = 270, Child = _toc
		};
		tocBorder.SetResourceReference(Border.BackgroundProperty, "CardBrush");
		tocBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
		tocBorder.BorderThickness = new Thickness(1);

		var viewBorder = new Border
			{ Margin = new Thickness(8, 16, 16, 16), CornerRadius = new CornerRadius(12), Child = _view, BorderThickness = new Thickness(1) };
		viewBorder.SetResourceReference(Border.BackgroundProperty, "CardBrush");
		viewBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The first column is Auto and so takes the 270-wide contents pane; this star column takes
		// the rest of the width.
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		Grid.SetColumn(viewBorder, 1);
		grid.Children.Add(tocBorder);
		grid.Children.Add(viewBorder);
		Content = grid;

		// Selecting the first chapter raises SelectionChanged, so the first chapter is shown on
		// open unless a chapter was already chosen; an empty manual shows nothing.
		Loaded += (o, e) => { if (_toc.Items.Count > 0 && _toc.SelectedIndex < 0) _toc.SelectedIndex = 0; };
	}

	internal List<Chapter> Chapters { get; }

	public void ShowChapter(string titlePart)
	{
		// The first chapter whose title contains the fragment, ignoring case, is selected. Setting
		// SelectedIndex displays it through SelectionChanged, and a fragment with no match leaves
		// the view as it was.
		int index = Chapters.FindIndex(c => c.Title.IndexOf(titlePart, StringComparison.OrdinalIgnoreCase) >= 0);
		if (index >= 0) _toc.SelectedIndex = index;
	}

	internal static List<Chapter> Load()
	{
		string text;
		using (var stream = new StreamReader(Application.GetResourceStream(
			new Uri("pack://application:,,,/Assets/Manual/UserManual.md")).Stream))
			text = stream.ReadToEnd();
		var list = new List<Chapter>();
		// Carriage returns are removed so CRLF and LF files split alike. Lines before the first "#
		// " are dropped, and "## " lines stay in the chapter because their second character is
		// '#'.
		foreach (var raw in text.Replace("\r", "").Split('\n'))
		{
			if (raw.StartsWith("# "))
				list.Add(new Chapter { Title = raw.Substring(2).Trim() });
			else if (list.Count > 0)
				list[list.Count - 1].Lines.Add(raw);
		}
		return list;
	}

	private void Show(int index)
	{
		if (index < 0 || index >= Chapters.Count) return;
		var doc = new FlowDocument
		{
			PagePadding = new Thickness(28, 20, 28, 28),
			FontSize = 14.5,
			LineHeight = 22,
			ColumnWidth = double.PositiveInfinity
		};
		doc.SetResourceReference(FlowDocument.FontFamilyProperty, "UiFont");
		doc.SetResourceReference(FlowDocument.ForegroundProperty, "TextBrush");
		doc.Blocks.Add(Heading(Chapters[index].Title, 24));

		// Holds the list block that consecutive list lines of the same kind keep adding to.
		List currentList = null;
		foreach (var raw in Chapters[index].Lines)
		{
			var line = raw.Trim();
			bool numbered = Regex.IsMatch(line, @"^\d+\.\s");
			bool bulleted = line.StartsWith("- ");
			// Any other line, blank ones included, ends the list. A blank line between "1." items
			// therefore starts a fresh list that numbers from 1 again.
			if (!numbered && !bulleted) currentList = null;
			if (line.Length == 0) continue;

			if (line.StartsWith("## "))
				doc.Blocks.Add(Heading(line.Substring(3), 18));
			else if (Regex.Match(line, @"^!\[(.+?)\]\((.+?)\)$") is { Success: true } img)
				doc.Blocks.AddRange(Image(img.Groups[2].Value, img.Groups[1].Value));
			else if (numbered || bulleted)
			{
				var marker = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc;
				// A switch between numbered and bulleted lines also starts a new list.
				if (currentList == null || currentList.MarkerStyle != marker)
				{
					currentList = new List { MarkerStyle = marker, Margin = new Thickness(0, 0, 0, 10) };
					doc.Blocks.Add(currentList);
				}
				currentList.ListItems.Add(new ListItem(Para(
					numbered ? Regex.Replace(line, @"^\d+\.\s", "") : line.Substring(2), 4)));
			}
			else
				doc.Blocks.Add(Para(line, 10));
		}
		// Each selection builds a whole new document, which replaces the previous one.
		_view.Document = doc;
	}

	private static Paragraph Heading(string text, double size)
	{
		var p = new Paragraph(new Run(text))
		{
			FontSize = size,
			FontWeight = FontWeights.Bold,
			Margin = new Thickness(0, size > 20 ? 0 : 14, 0, 8)
		};
		p.SetResourceReference(TextElement.FontFamilyProperty, "HeadFont");
		// Size picks the style. The 24-point chapter title has no top margin and uses TextBrush,
		// while an 18-point section heading gets 14 above it and AccentBrush.
		p.SetResourceReference(TextElement.ForegroundProperty, size > 20 ? "TextBrush" : "AccentBrush");
		return p;
	}

	/// <summary>Text with **bold** runs.</summary>
	private static Paragraph Para(string text, double after)
	{
		var p = new Paragraph { Margin = new Thickness(0, 0, 0, after) };
		// The capturing group keeps the delimiters in the split, so "Press **Save** now" gives
		// "Press ", "**Save**" and " now". Empty pieces are dropped, and Trim removes the
		// asterisks from the bold piece.
		foreach (var part in Regex.Split(text, @"(\*\*[^*]+\*\*)").Where(s => s.Length > 0))
			p.Inlines.Add(part.StartsWith("**")
				? (Inline)new Bold(new Run(part.Trim('*')))
				: new Run(part));
		return p;
	}

	private static IEnumerable<Block> Image(string file, string caption)
	{
		BitmapImage src = null;
		// A failed load leaves src null.
		try { src = new BitmapImage(new Uri("pack://application:,,,/Assets/Manual/" + file)); }
		catch { }
		// In that case the caption in brackets stands in for the picture.
		if (src == null) return new Block[] { Para("[" + caption + "]", 10) };
		// The width is capped at 760 and Uniform keeps the picture's aspect ratio.
		var img = new Image { Source = src, MaxWidth = 760, Stretch = Stretch.Uniform };
		var border = new Border
			{ BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = img, HorizontalAlignment = HorizontalAlignment.Left };
		border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
		var cap = new Paragraph(new Italic(new Run(caption))) { FontSize = 12.5, Margin = new Thickness(0, 4, 0, 16) };
		cap.SetResourceReference(TextElement.ForegroundProperty, "MutedTextBrush");
		// The picture sits in a BlockUIContainer, since a FlowDocument holds UI elements only
		// inside such a block, and the italic caption paragraph follows it.
		return new Block[] { new BlockUIContainer(border) { Margin = new Thickness(0, 6, 0, 0) }, cap };
	}
}
