// Part of the stand-in for the Windows-only Jet OLE DB provider: Jet's built-in functions (UCase, IIf's
// companions, Nz, CStr, DateDiff, Format …) and its LIKE as SQLite functions, registered on each connection.
// Dates are the stand-in's stored text (yyyy-MM-dd HH:mm:ss); Jet's True is -1.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

internal static class JetFunctions
{
    /// <summary>Day 0 of Jet's calendar: a time without a date lies on it.</summary>
    internal static readonly DateTime ZeroDate = new(1899, 12, 30);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static string Store(DateTime d) => d.ToString(Jet.DateFormat, Inv);

    internal static void Register(SqliteConnection c)
    {
        F0(c, "now", () => Store(Trim(DateTime.Now)));
        F0(c, "date", () => Store(DateTime.Today));
        F0(c, "time", () => Store(ZeroDate + Trim(DateTime.Now).TimeOfDay));
        F1(c, "ucase", a => Text(a)?.ToUpperInvariant());
        F1(c, "lcase", a => Text(a)?.ToLowerInvariant());
        F1(c, "cstr", a => Text(a));
        F1(c, "str", a => Number(a) is double d ? (d >= 0 ? " " : "") + d.ToString("G15", Inv) : null);
        F1(c, "nz", a => IsNull(a) ? 0L : a);
        F2(c, "nz", (a, b) => IsNull(a) ? b : a);
        F1(c, "jetisnull", a => IsNull(a) ? Jet.True : 0L);
        F2(c, "like", (pattern, value) => Text(pattern) is string p && Text(value) is string v ? (Like(v, p) ? Jet.True : 0L) : null);
        F1(c, "isnumeric", a => !IsNull(a) && Number(a) != null ? Jet.True : 0L);
        F1(c, "isdate", a => !IsNull(a) && a is string && Date(a) != null ? Jet.True : 0L);
        F1(c, "int", a => Rounded(a, Math.Floor));
        F1(c, "fix", a => Rounded(a, Math.Truncate));
        F1(c, "round", a => Round(a, 0));
        F2(c, "round", (a, b) => Round(a, IsNull(b) ? 0 : Whole(b)));
        F1(c, "val", a => Val(Text(a)));
        F1(c, "len", a => Text(a) is string s ? (long)s.Length : null);
        F2(c, "mid", (a, b) => Mid(a, b, null));
        F3(c, "mid", Mid);
        F2(c, "jetleft", (a, b) => Text(a) is string s ? s[..Math.Min(s.Length, Whole(b))] : null);
        F2(c, "jetright", (a, b) => Text(a) is string s ? s[Math.Max(0, s.Length - Whole(b))..] : null);
        F2(c, "instr", (a, b) => InStr(1L, a, b));
        F3(c, "instr", InStr);
        // The fourth argument, Jet's compare mode, is ignored, so the search is always
        // case-insensitive. In Jet, a compare mode of 0 (binary) makes InStr case-sensitive.
        F4(c, "instr", (a, b, d, _) => InStr(a, b, d));
        F1(c, "space", a => new string(' ', Whole(a)));
        F2(c, "string", (a, b) => Text(b) is string s && s.Length > 0 ? new string(s[0], Whole(a)) : null);
        F1(c, "chr", a => ((char)Whole(a)).ToString());
        F1(c, "asc", a => Text(a) is string s && s.Length > 0 ? (long)s[0] : null);
        F1(c, "sgn", a => Number(a) is double d ? (long)Math.Sign(d) : null);
        F1(c, "sqr", a => Number(a) is double d ? Math.Sqrt(d) : null);
        // There is no range check here. A value outside -32768..32767 comes back as a long, where
        // Jet's CInt raises an overflow error.
        F1(c, "cint", a => Cast(a, v => (long)Math.Round(v, MidpointRounding.ToEven)));
        F1(c, "clng", a => Cast(a, v => (long)Math.Round(v, MidpointRounding.ToEven)));
        // There is no 0..255 check either. Jet's CByte raises an overflow error for such a value,
        // but this stub returns it as a long.
        F1(c, "cbyte", a => Cast(a, v => (long)Math.Round(v, MidpointRounding.ToEven)));
        F1(c, "cdbl", a => Cast(a, v => v));
        F1(c, "csng", a => Cast(a, v => (double)(float)v));
        F1(c, "ccur", a => Cast(a, v => Math.Round(v, 4, MidpointRounding.ToEven)));
        F1(c, "cdec", a => Cast(a, v => v));
        // Text such as "True" or "False" is not a number to Number, so here it raises the
        // data-type-mismatch error. VBA's CBool accepts those words.
        F1(c, "cbool", a => Cast(a, v => v != 0 ? Jet.True : 0L));
        F1(c, "jetdate", a => a is not string s ? a : Jet.TextDate(s) is DateTime d ? Store(d) : throw new InvalidOperationException("Data type mismatch in criteria expression."));
        F1(c, "cdate", a => Date(a) is DateTime d ? Store(d) : null);
        F1(c, "datevalue", a => Date(a) is DateTime d ? Store(d.Date) : null);
        F1(c, "timevalue", a => Date(a) is DateTime d ? Store(ZeroDate + d.TimeOfDay) : null);
        F3(c, "dateserial", (y, m, d) => Store(new DateTime(Whole(y), 1, 1).AddMonths(Whole(m) - 1).AddDays(Whole(d) - 1)));
        F3(c, "timeserial", (h, m, s) => Store(ZeroDate.AddHours(Whole(h)).AddMinutes(Whole(m)).AddSeconds(Whole(s))));
        F1(c, "year", a => Date(a)?.Year);
        F1(c, "month", a => Date(a)?.Month);
        F1(c, "day", a => Date(a)?.Day);
        F1(c, "hour", a => Date(a)?.Hour);
        F1(c, "minute", a => Date(a)?.Minute);
        F1(c, "second", a => Date(a)?.Second);
        F1(c, "weekday", a => Date(a) is DateTime d ? (long)d.DayOfWeek + 1 : null);
        F2(c, "weekday", (a, f) => Date(a) is DateTime d ? ((long)d.DayOfWeek + 7 - (Whole(f) - 1)) % 7 + 1 : null);
        F1(c, "monthname", a => Inv.DateTimeFormat.GetMonthName(Whole(a)));
        F2(c, "monthname", (a, b) => Number(b) is double d && d != 0 ? Inv.DateTimeFormat.GetAbbreviatedMonthName(Whole(a)) : Inv.DateTimeFormat.GetMonthName(Whole(a)));
        F3(c, "dateadd", DateAdd);
        F3(c, "datediff", DateDiff);
        // The first-day-of-week argument is dropped here, as is the first-week-of-year argument in
        // the five-argument form. So "ww" always counts Sunday boundaries, while in Jet that
        // argument chooses which weekday's boundaries are counted.
        F4(c, "datediff", (i, a, b, _) => DateDiff(i, a, b));
        F5(c, "datediff", (i, a, b, _, _) => DateDiff(i, a, b));
        F2(c, "datepart", DatePart);
        // The first-day-of-week argument is dropped, so "w" always numbers Sunday as 1 and "ww"
        // always starts weeks on Sunday. Jet shifts both by that argument.
        F3(c, "datepart", (i, a, _) => DatePart(i, a));
        F1(c, "format", a => Text(a));
        F2(c, "format", Format);
        c.CreateFunction("switch", (object?[] args) =>
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (Truth(args[i])) return args[i + 1];
            return null;
        }, isDeterministic: true);
        c.CreateFunction("choose", (object?[] args) =>
        {
            int i = args.Length > 0 ? Whole(args[0]) : 0;
            return i >= 1 && i < args.Length ? args[i] : null;
        }, isDeterministic: true);
        c.CreateAggregate("first", (First: false, Value: (object?)null), ((bool First, object? Value) acc, object? v) => acc.First ? acc : (true, v), acc => acc.Value);
        c.CreateAggregate("last", (object?)null, (object? acc, object? v) => v, acc => acc);
    }

    private static void F0(SqliteConnection c, string name, Func<object?> f) => c.CreateFunction(name, f);
    private static void F1(SqliteConnection c, string name, Func<object?, object?> f) => c.CreateFunction(name, (object? a) => f(Clean(a)), isDeterministic: name != "now");
    private static void F2(SqliteConnection c, string name, Func<object?, object?, object?> f) => c.CreateFunction(name, (object? a, object? b) => f(Clean(a), Clean(b)), isDeterministic: true);
    private static void F3(SqliteConnection c, string name, Func<object?, object?, object?, object?> f) => c.CreateFunction(name, (object? a, object? b, object? d) => f(Clean(a), Clean(b), Clean(d)), isDeterministic: true);
    private static void F4(SqliteConnection c, string name, Func<object?, object?, object?, object?, object?> f) => c.CreateFunction(name, (object? a, object? b, object? d, object? e) => f(Clean(a), Clean(b), Clean(d), Clean(e)), isDeterministic: true);
    private static void F5(SqliteConnection c, string name, Func<object?, object?, object?, object?, object?, object?> f) => c.CreateFunction(name, (object? a, object? b, object? d, object? e, object? g) => f(Clean(a), Clean(b), Clean(d), Clean(e), Clean(g)), isDeterministic: true);

    private static object? Clean(object? v) => v is DBNull ? null : v;
    private static bool IsNull(object? v) => v == null || v is DBNull;
    private static DateTime Trim(DateTime d) => new(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second);
    private static bool Truth(object? v) => Number(v) is double d && d != 0;
    private static int Whole(object? v) => (int)Math.Round(Number(v) ?? 0, MidpointRounding.ToEven);

    /// <summary>A value as a number, as Jet converts text that holds one; null when it holds none.</summary>
    private static double? Number(object? v) => v switch
    {
        null => null,
        long l => l,
        double d => d,
        string s when double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, Inv, out var d) => d,
        string s when Date(s) is DateTime dt => dt.ToOADate(),
        _ => null,
    };

    /// <summary>A value as a date: the stored text, a date in words Jet reads, or a day number.</summary>
    internal static DateTime? Date(object? v)
    {
        switch (v)
        {
            case null: return null;
            case long l: return DateTime.FromOADate(l);
            case double d: return DateTime.FromOADate(d);
            case string s:
                if (DateTime.TryParseExact(s, Jet.DateFormat, Inv, DateTimeStyles.None, out var stored)) return stored;
                try { return JetSql.ParseDateLiteral(s); }
                catch (OleDbException)
                {
                    return DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var any) ? any : null;
                }
            default: return null;
        }
    }

    /// <summary>CStr: numbers as written, dates in the short date / long time form Jet gives.</summary>
    private static string? Text(object? v)
    {
        switch (v)
        {
            case null: return null;
            case string s when s.Length == Jet.DateFormat.Length && DateTime.TryParseExact(s, Jet.DateFormat, Inv, DateTimeStyles.None, out var d):
                if (d.Date == ZeroDate) return d.ToString("T", CultureInfo.CurrentCulture);
                return d.TimeOfDay == TimeSpan.Zero ? d.ToString("d", CultureInfo.CurrentCulture) : d.ToString("G", CultureInfo.CurrentCulture);
            case string s: return s;
            case long l: return l.ToString(Inv);
            case double x: return x.ToString("G15", CultureInfo.CurrentCulture);
            case byte[] b: return Encoding.UTF8.GetString(b);
            default: return System.Convert.ToString(v, Inv);
        }
    }

    private static object? Cast(object? v, Func<double, object> f)
    {
        if (IsNull(v)) return null;
        return Number(v) is double d ? f(d) : throw new InvalidOperationException("Data type mismatch in criteria expression.");
    }

    private static object? Rounded(object? v, Func<double, double> f)
    {
        if (v is long) return v;
        if (v is string s && s.Length == Jet.DateFormat.Length && Date(s) is DateTime d) return Store(d.Date);
        if (Number(v) is not double x) return null;
        double r = f(x);
        return Math.Abs(r) < long.MaxValue ? (long)r : (object)r;
    }

    private static object? Round(object? v, int digits)
    {
        if (v is long) return v;
        if (Number(v) is not double x) return null;
        return (double)Math.Round((decimal)x, Math.Clamp(digits, 0, 28), MidpointRounding.ToEven);
    }

    /// <summary>Jet's LIKE (SQLite's x LIKE y calls like(y, x)): % and _ as wildcards, [list] and [!list] of
    /// characters, without regard to case.</summary>
    private static bool Like(string value, string pattern)
    {
        var sb = new StringBuilder(@"\A");
        for (int i = 0; i < pattern.Length; i++)
        {
            char ch = pattern[i];
            if (ch == '%') sb.Append(".*");
            else if (ch == '_') sb.Append('.');
            else if (ch == '[' && pattern.IndexOf(']', i + 1) is int close and > 0)
            {
                bool not = close > i + 1 && pattern[i + 1] == '!';
                string list = pattern[(i + (not ? 2 : 1))..close];
                if (list.Length > 0) sb.Append(not ? "[^" : "[").Append(list.Replace(@"\", @"\\").Replace("^", @"\^").Replace("[", @"\[")).Append(']');
                i = close;
            }
            else sb.Append(Regex.Escape(ch.ToString()));
        }
        return Regex.IsMatch(value, sb.Append(@"\z").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    /// <summary>Val: the number at the start of the text, spaces ignored; 0 when there is none.</summary>
    private static object? Val(string? s)
    {
        // Unlike VBA's Val, the &H and &O radix prefixes are not read. For "&HFF", the '&' ends
        // the loop with nothing collected, the empty text fails to parse, and the result is 0
        // instead of 255.
        if (s == null) return null;
        var sb = new StringBuilder();
        bool dot = false, exp = false;
        foreach (char ch in s)
        {
            if (ch is ' ' or '\t' or '\n' or '\r') continue;
            if (char.IsDigit(ch)) sb.Append(ch);
            else if ((ch == '-' || ch == '+') && (sb.Length == 0 || sb[^1] is 'E')) sb.Append(ch);
            else if (ch == '.' && !dot && !exp) { dot = true; sb.Append(ch); }
            else if ((ch == 'e' || ch == 'E') && !exp && sb.Length > 0 && char.IsDigit(sb[^1])) { exp = true; sb.Append('E'); }
            else break;
        }
        var t = sb.ToString().TrimEnd('E', '+', '-');
        return double.TryParse(t, NumberStyles.Float, Inv, out var d) ? d : 0d;
    }

    private static object? Mid(object? a, object? start, object? length)
    {
        if (Text(a) is not string s) return null;
        // A start below 1 is raised to 1 here, for example Mid("abc", 0) gives "abc". Jet's Mid
        // raises an invalid-procedure-call error for such a start.
        int from = Math.Max(1, Whole(start)) - 1;
        if (from >= s.Length) return "";
        int n = length == null ? s.Length - from : Math.Min(Whole(length), s.Length - from);
        return s.Substring(from, Math.Max(0, n));
    }

    private static object? InStr(object? start, object? a, object? b)
    {
        if (Text(a) is not string s || Text(b) is not string find) return null;
        // As in Mid, a start below 1 is raised to 1 instead of raising the invalid-procedure-call
        // error that Jet's InStr gives.
        int from = Math.Max(1, Whole(start)) - 1;
        if (from > s.Length) return 0L;
        return (long)(s.IndexOf(find, from, StringComparison.OrdinalIgnoreCase) + 1);
    }

    private static object? DateAdd(object? interval, object? n, object? date)
    {
        if (Date(date) is not DateTime d || Number(n) is not double k) return null;
        int w = (int)Math.Truncate(k);
        var r = (Text(interval) ?? "").ToLowerInvariant() switch
        {
            "yyyy" => d.AddYears(w),
            "q" => d.AddMonths(3 * w),
            "m" => d.AddMonths(w),
            "y" or "d" or "w" => d.AddDays(w),
            "ww" => d.AddDays(7 * w),
            "h" => d.AddHours(w),
            "n" => d.AddMinutes(w),
            "s" => d.AddSeconds(w),
            _ => throw new InvalidOperationException("Invalid procedure call"),
        };
        return Store(r);
    }

    /// <summary>DateDiff counts the interval boundaries crossed between the two dates, as Jet does.</summary>
    private static object? DateDiff(object? interval, object? first, object? second)
    {
        if (Date(first) is not DateTime a || Date(second) is not DateTime b) return null;
        static long Floor(double x) => (long)Math.Floor(x);
        return (Text(interval) ?? "").ToLowerInvariant() switch
        {
            "yyyy" => (long)(b.Year - a.Year),
            "q" => (long)((b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3)),
            "m" => (long)((b.Year * 12 + b.Month) - (a.Year * 12 + a.Month)),
            "y" or "d" => (long)(b.Date - a.Date).TotalDays,
            "w" => (long)((b.Date - a.Date).TotalDays / 7),
            "ww" => Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7),
            "h" => Floor((b.Ticks / TimeSpan.TicksPerHour) - (double)(a.Ticks / TimeSpan.TicksPerHour)),
            "n" => Floor((b.Ticks / TimeSpan.TicksPerMinute) - (double)(a.Ticks / TimeSpan.TicksPerMinute)),
            "s" => Floor((b.Ticks / TimeSpan.TicksPerSecond) - (double)(a.Ticks / TimeSpan.TicksPerSecond)),
            _ => throw new InvalidOperationException("Invalid procedure call"),
        };
    }

    private static object? DatePart(object? interval, object? date)
    {
        if (Date(date) is not DateTime d) return null;
        return (Text(interval) ?? "").ToLowerInvariant() switch
        {
            "yyyy" => (long)d.Year,
            "q" => (long)((d.Month - 1) / 3 + 1),
            "m" => (long)d.Month,
            "y" => (long)d.DayOfYear,
            "d" => (long)d.Day,
            "w" => (long)d.DayOfWeek + 1,
            "ww" => (long)CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
            "h" => (long)d.Hour,
            "n" => (long)d.Minute,
            "s" => (long)d.Second,
            _ => throw new InvalidOperationException("Invalid procedure call"),
        };
    }

    /// <summary>Format(value, format): the named formats and the usual date and number pictures.</summary>
    private static object? Format(object? value, object? format)
    {
        if (IsNull(value)) return null;
        string f = Text(format) ?? "";
        var culture = CultureInfo.CurrentCulture;
        DateTime? date = value is string s && s.Length == Jet.DateFormat.Length ? Date(s) : null;
        if (date is DateTime d)
        {
            return f.ToLowerInvariant() switch
            {
                "" or "general date" => Text(value),
                "long date" => d.ToString("D", culture),
                "medium date" => d.ToString("dd-MMM-yy", culture),
                "short date" => d.ToString("d", culture),
                "long time" => d.ToString("T", culture),
                "medium time" => d.ToString("hh:mm tt", culture),
                "short time" => d.ToString("HH:mm", culture),
                _ => d.ToString(DatePicture(f), culture),
            };
        }
        if (Number(value) is not double x) return Text(value);
        return f.ToLowerInvariant() switch
        {
            "" or "general number" => x.ToString("G15", culture),
            "currency" => x.ToString("C", culture),
            "fixed" => x.ToString("0.00", culture),
            "standard" => x.ToString("#,##0.00", culture),
            "percent" => (x * 100).ToString("0.00", culture) + "%",
            "scientific" => x.ToString("0.00E+00", culture),
            "yes/no" => x != 0 ? "Yes" : "No",
            "true/false" => x != 0 ? "True" : "False",
            "on/off" => x != 0 ? "On" : "Off",
            _ => x.ToString(f, culture),
        };
    }

    /// <summary>A VBA date picture (dd/mm/yyyy hh:nn:ss AM/PM) as a .NET one.</summary>
    private static string DatePicture(string f)
    {
        var sb = new StringBuilder();
        bool twelve = f.Contains("AM/PM", StringComparison.OrdinalIgnoreCase) || f.Contains("A/P", StringComparison.OrdinalIgnoreCase);
        bool afterHour = false;
        for (int i = 0; i < f.Length;)
        {
            char ch = char.ToLowerInvariant(f[i]);
            int run = 1;
            while (i + run < f.Length && char.ToLowerInvariant(f[i + run]) == ch) run++;
            if (f[i] == '"')
            {
                int end = f.IndexOf('"', i + 1);
                if (end < 0) end = f.Length - 1;
                sb.Append('\'').Append(f, i + 1, end - i - 1).Append('\'');
                i = end + 1;
                continue;
            }
            if (string.Compare(f, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0) { sb.Append("tt"); i += 5; continue; }
            if (string.Compare(f, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0) { sb.Append('t'); i += 3; continue; }
            switch (ch)
            {
                case 'y': sb.Append(run >= 3 ? "yyyy" : "yy"); break;
                case 'm':
                    bool minutes = afterHour && run <= 2 || NextIsSecond(f, i + run);
                    sb.Append(minutes ? new string('m', run) : new string('M', Math.Min(run, 4)));
                    break;
                case 'n': sb.Append(new string('m', Math.Min(run, 2))); break;
                case 'd': sb.Append(new string('d', Math.Min(run, 4))); break;
                case 'h': sb.Append(new string(twelve ? 'h' : 'H', Math.Min(run, 2))); afterHour = true; i += run; continue;
                case 's': sb.Append(new string('s', Math.Min(run, 2))); break;
                case '/': sb.Append('/'); break;
                case ':': sb.Append(':'); break;
                default:
                    if (char.IsLetter(ch)) sb.Append('\'').Append(f, i, run).Append('\'');
                    else sb.Append(f, i, run);
                    break;
            }
            if (ch is not (' ' or ':')) afterHour = false;
            i += run;
        }
        return sb.ToString();
    }

    private static bool NextIsSecond(string f, int i)
    {
        while (i < f.Length && !char.IsLetter(f[i])) i++;
        return i < f.Length && char.ToLowerInvariant(f[i]) == 's';
    }
}
