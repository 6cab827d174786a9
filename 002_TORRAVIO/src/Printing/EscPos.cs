using System.Globalization;
using System.IO;
using System.Text;

namespace TORRAVIO.Printing;

/// <summary>
/// Thermal receipt builder (ESC/POS command set). One builder produces the bytes for the
/// printer AND a text markup twin -- the on-screen "paper" renders that markup, so what is
/// printed is what you see.
/// </summary>
public sealed class EscPos
{
    private const byte ESC = 0x1B, GS = 0x1D;
    public int Columns { get; }
    private readonly MemoryStream _out = new();
    private readonly StringBuilder _markup = new();   // "cbhdS|text" lines + <CUT>/<QR/<DRAWER>
    private bool _center;
    private bool _bold;
    private byte _size;   // GS ! n : 0 normal, 1 double height, 0x11 double width and height

    public EscPos(int columns)
    {
        Columns = columns;
        Raw(ESC, (byte)'@');   // initialize printer
    }

    private void Raw(params byte[] b) => _out.Write(b, 0, b.Length);

    public EscPos Center(bool on = true)
    {
        // A command is sent only when the state changes, so the bytes and the markup tags stay in
        // step.
        if (_center != on) { _center = on; Raw(ESC, (byte)'a', (byte)(on ? 1 : 0)); }
        return this;
    }

    public EscPos Bold(bool on = true)
    {
        if (_bold != on) { _bold = on; Raw(ESC, (byte)'E', (byte)(on ? 1 : 0)); }
        return this;
    }

    /// <summary>0 = normal; 1 = double height; 0x11 = double width and height.</summary>
    public EscPos Size(byte size)
    {
        if (_size != size) { _size = size; Raw(GS, (byte)'!', size); }
        return this;
    }

    /// <summary>One text line. Pure ASCII is sent as ASCII; anything else goes out as UTF-8.</summary>
    public EscPos Text(string s)
    {
        s ??= "";
        var ascii = s.All(ch => ch < 128);
        var bytes = (ascii ? Encoding.ASCII : Encoding.UTF8).GetBytes(s + "\n");
        _out.Write(bytes, 0, bytes.Length);
        // The tag letters are c for centered, b for bold, d for size 0x11 and h for size 1. Other
        // sizes get no letter.
        var tag = (_center ? "c" : "") + (_bold ? "b" : "") + (_size == 0x11 ? "d" : _size == 1 ? "h" : "");
        _markup.Append(tag).Append('|').Append(s).Append('\n');
        return this;
    }

    /// <summary>One line cut to the printer width.</summary>
    public EscPos Line(string s) => Text(Fit(s, Width));

    /// <summary>Left column + right-aligned column on one line.</summary>
    public EscPos LR(string left, string right)
    {
        var w = Width;
        right ??= ""; left ??= "";
        // A right column as wide as the line or wider takes the whole line, and the left text is
        // dropped.
        if (right.Length >= w) return Text(Fit(right, w));
        // With a width of 32 and right "12.50", the left text is cut to 26 characters and padded
        // to 27, making 32 characters in total.
        return Text(Fit(left, w - right.Length - 1).PadRight(w - right.Length) + right);
    }

    public EscPos Rule() => Text(new string('-', Columns));

    /// <summary>Native QR code: model 2, module size 6, error level M.</summary>
    public EscPos Qr(string data)
    {
        var b = Encoding.UTF8.GetBytes(data ?? "");
        // The length counts the data plus three bytes ('1', 'P', '0'). It is sent low byte first,
        // so 300 data bytes give 303, sent as 47 and 1.
        var len = b.Length + 3;
        // The QR is always printed centered. The builder's own alignment is restored after it,
        // without changing _center.
        Raw(ESC, (byte)'a', 1);
        Raw(GS, (byte)'(', (byte)'k', 4, 0, (byte)'1', (byte)'A', 50, 0);   // model 2
        Raw(GS, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'C', 6);        // module size
        Raw(GS, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'E', 49);       // error M
        Raw(GS, (byte)'(', (byte)'k', (byte)(len % 256), (byte)(len / 256), (byte)'1', (byte)'P', (byte)'0');
        _out.Write(b, 0, b.Length);
        Raw(GS, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'Q', (byte)'0');
        Raw(ESC, (byte)'a', (byte)(_center ? 1 : 0));
        _markup.Append("<QR:").Append(data).Append(">\n");
        return this;
    }

    public EscPos Feed(int lines)
    {
        for (var i = 0; i < lines; i++) Text("");
        return this;
    }

    /// <summary>Partial cut after feed.</summary>
    public EscPos Cut()
    {
        Raw(GS, (byte)'V', (byte)'B', 0);
        _markup.Append("<CUT>\n");
        return this;
    }

    /// <summary>Cash-drawer kick: pulse pin2, 50 ms on / 500 ms off (Epson-compatible).</summary>
    public EscPos Drawer()
    {
        // Both timings are in 2 ms units, so 25 means 50 ms and 250 means 500 ms.
        Raw(ESC, (byte)'p', 0, 25, 250);
        _markup.Append("<DRAWER>\n");
        return this;
    }

    /// <summary>
    /// Double width halves the columns, and integer division drops the remainder, so 48 gives 24
    /// and 33 gives 16.
    /// </summary>
    private int Width => _size == 0x11 ? Columns / 2 : Columns;

    /// <summary>
    /// Text is cut, never wrapped. A null becomes an empty string.
    /// </summary>
    private static string Fit(string s, int w) => (s ?? "").Length <= w ? s ?? "" : s![..w];

    /// <summary>What gets sent to the printer.</summary>
    public byte[] Bytes() => _out.ToArray();
    /// <summary>The markup twin of the printed bytes; the on-screen paper renders this.</summary>
    public string Markup => _markup.ToString();
    /// <summary>Plain-text form of the markup.</summary>
    public string PlainText
    {
        get
        {
            var lines = _markup.ToString().Split('\n')
                .Where(l => l.Length > 0 && !l.StartsWith("<"))
                .Select(l => l[(l.IndexOf('|') + 1)..]);
            return string.Join("\n", lines);
        }
    }

    // ---- text kit for callers -------------------------------------------------------

    /// <summary>Money to 2 decimals, rounded half away from zero, invariant formatting --
    /// never a current-culture accident on a printed bill.</summary>
    public static string Money(decimal v)
        => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>Percentages print raw: 7.5 -> "7.5" (never 7.50), 10 -> "10".</summary>
    public static string Pct(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    public static string Qty(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>Privacy mask: XXXXXX + the last 4 characters.</summary>
    public static string MaskMobile(string? m)
        => string.IsNullOrWhiteSpace(m) ? "" : "XXXXXX" + (m.Trim().Length <= 4 ? m.Trim() : m.Trim()[^4..]);

    /// <summary>Decodes captured printer bytes into the same markup as <see cref="Markup"/>, so
    /// what printed can be compared with what the builder intended. Only the commands this
    /// builder emits are understood.</summary>
    public static string Decode(byte[] data)
    {
        var r = new StringBuilder();
        var line = new List<byte>();
        bool center = false, bold = false; byte size = 0;
        for (var i = 0; i < data.Length; i++)
        {
            byte bb = data[i];
            if (bb == 0x1B && i + 1 < data.Length)
            {
                char c = (char)data[i + 1];
                // ESC @ resets the state the same way the constructor does.
                if (c == '@') { i += 1; center = bold = false; size = 0; continue; }
                if (c == 'a' && i + 2 < data.Length) { center = data[i + 2] == 1; i += 2; continue; }
                if (c == 'E' && i + 2 < data.Length) { bold = data[i + 2] == 1; i += 2; continue; }
                if (c == 'p' && i + 4 < data.Length) { r.Append("<DRAWER>\n"); i += 4; continue; }
            }
            if (bb == 0x1D && i + 1 < data.Length)
            {
                char c = (char)data[i + 1];
                if (c == '!' && i + 2 < data.Length) { size = data[i + 2]; i += 2; continue; }
                if (c == 'V' && i + 3 < data.Length) { r.Append("<CUT>\n"); i += 3; continue; }
                if (c == '(' && i + 4 < data.Length && data[i + 2] == (byte)'k')
                {
                    int n = data[i + 3] + data[i + 4] * 256;
                    if (i + 4 + n < data.Length)
                    {
                        if (n >= 3 && data[i + 6] == (byte)'P')
                            r.Append("<QR:").Append(Encoding.UTF8.GetString(data, i + 8, n - 3)).Append(">\n");
                        i += 4 + n; continue;
                    }
                }
            }
            // DLE EOT status requests are three bytes and print nothing, so they are skipped.
            if (bb == 0x10 && i + 2 < data.Length && data[i + 1] == 0x04) { i += 2; continue; }  // DLE EOT
            if (bb == '\n')
            {
                var tag = (center ? "c" : "") + (bold ? "b" : "") + (size == 0x11 ? "d" : size == 1 ? "h" : "");
                // Lines are always decoded as UTF-8. The ASCII lines that Text sends decode the
                // same way.
                r.Append(tag).Append('|').Append(Encoding.UTF8.GetString(line.ToArray())).Append('\n');
                line.Clear();
            }
            else line.Add(bb);
        }
        return r.ToString();
    }
}
