// Part of the stand-in for the Windows-only Jet OLE DB provider: translates a Jet SQL statement into SQLite
// SQL. Jet's DDL types, index names (per table in Jet, global in SQLite), #date# literals, "strings", TOP n,
// & concatenation, True/False, UPDATE … INNER JOIN, SELECT … INTO and positional ? parameters are rewritten
// here; Jet's functions are SQLite functions (JetFunctions).
using System.Globalization;
using System.Text;

namespace System.Data.OleDb;

internal enum JetStatementKind { Plain, Password, SelectInto }

internal sealed class JetStatement
{
    public JetStatementKind Kind = JetStatementKind.Plain;
    public List<string> Statements = new();
    public int ParameterCount;
    public string Target = "";
    public string? NewPassword;
    public string? OldPassword;

    /// <summary>For a plain t.column in the select list, "t.column": Jet's name for it when two columns share a name.</summary>
    public List<string?>? QualifiedNames;
}

internal static class JetSql
{
    private enum K { Word, Ident, Str, Num, Date, Param, Op, LParen, RParen, Comma, Raw }

    private sealed record Tok(K Kind, string Text)
    {
        public bool Is(string word) => Kind == K.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsOp(string op) => Kind == K.Op && Text == op;
    }

    /// <summary>Words after which a parenthesis does not open a function's arguments.</summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "EXISTS", "ON", "AS", "JOIN", "INNER", "LEFT", "RIGHT",
        "OUTER", "UNION", "ALL", "VALUES", "INTO", "SET", "BY", "HAVING", "IS", "NULL", "LIKE", "BETWEEN",
        "CASE", "WHEN", "THEN", "ELSE", "END", "DISTINCT", "ORDER", "GROUP", "TABLE", "INDEX", "UPDATE", "INSERT", "DELETE",
    };

    /// <summary>Functions whose result is text: a + beside one of them is Jet's string concatenation.</summary>
    private static readonly HashSet<string> TextFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "CSTR", "TRIM", "LTRIM", "RTRIM", "UCASE", "LCASE", "MID", "LEFT", "RIGHT", "FORMAT", "STR", "SPACE", "STRING", "REPLACE", "CHR",
    };

    internal static string Quote(string name) => "[" + name + "]";

    internal static JetStatement Translate(string sql)
    {
        var toks = Tokenize(sql);
        while (toks.Count > 0 && toks[^1].IsOp(";")) toks.RemoveAt(toks.Count - 1);
        var st = new JetStatement();
        int param = 0;
        if (toks.Count == 0) throw new OleDbException("Invalid SQL statement; expected 'DELETE', 'INSERT', 'PROCEDURE', 'SELECT', or 'UPDATE'.", -3500);
        if (toks.Any(t => t.IsOp(";"))) throw new OleDbException("Characters found after end of SQL statement.", -3511);
        if (toks.Any(t => t.Kind is K.Ident or K.Word && string.Equals(t.Text, OleDbConnection.MetaTable, StringComparison.OrdinalIgnoreCase)))
            throw new OleDbException($"Record(s) cannot be read; no read permission on '{OleDbConnection.MetaTable}'.", -1809);

        if (toks[0].Is("ALTER") && toks.Count > 2 && toks[1].Is("DATABASE") && toks[2].Is("PASSWORD"))
        {
            st.Kind = JetStatementKind.Password;
            st.NewPassword = toks.Count > 3 ? PasswordValue(toks[3]) : null;
            st.OldPassword = toks.Count > 4 ? PasswordValue(toks[4]) : null;
            return st;
        }
        if (toks[0].Is("CREATE") && toks.Count > 1 && toks[1].Is("TABLE"))
        {
            st.Statements.AddRange(CreateTable(toks, ref param));
        }
        else if (toks[0].Is("CREATE") && toks.Count > 1 && (toks[1].Is("INDEX") || toks[1].Is("UNIQUE")))
        {
            st.Statements.Add(CreateIndex(toks));
        }
        else if (toks[0].Is("DROP") && toks.Count > 4 && toks[1].Is("INDEX") && toks[3].Is("ON"))
        {
            st.Statements.Add("DROP INDEX " + Quote(IndexName(Name(toks[4]), Name(toks[2]))));
        }
        else if (toks[0].Is("ALTER") && toks.Count > 3 && toks[1].Is("TABLE"))
        {
            st.Statements.AddRange(AlterTable(toks, ref param));
        }
        else
        {
            int into = SelectIntoAt(toks);
            if (into > 0)
            {
                st.Kind = JetStatementKind.SelectInto;
                st.Target = Name(toks[into + 1]);
                toks.RemoveRange(into, 2);
            }
            else if (toks[0].Is("UPDATE")) toks = UpdateJoin(toks);
            else if (toks[0].Is("DELETE")) toks = Delete(toks);
            if (toks[0].Is("SELECT")) st.QualifiedNames = QualifiedNames(toks);
            st.Statements.Add(Emit(Expression(toks, ref param)));
        }
        st.ParameterCount = param;
        return st;
    }

    private static string? PasswordValue(Tok t) => t.Is("NULL") ? null : t.Text;

    private static string Name(Tok t) => t.Kind is K.Ident or K.Word ? t.Text : throw Syntax();

    private static OleDbException Syntax(string what = "Syntax error in SQL statement.") => new(what, -3500);

    /// <summary>SQLite's index names are global; Jet's belong to their table.</summary>
    private static string IndexName(string table, string index) => table + "$" + index;

    // ---- tokens ----

    private static List<Tok> Tokenize(string sql)
    {
        var list = new List<Tok>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '\'' || c == '"')
            {
                var sb = new StringBuilder();
                int j = i + 1;
                while (true)
                {
                    if (j >= n) throw Syntax("Syntax error in string in query expression '" + sql[i..] + "'.");
                    if (sql[j] == c)
                    {
                        if (j + 1 < n && sql[j + 1] == c) { sb.Append(c); j += 2; continue; }
                        break;
                    }
                    sb.Append(sql[j++]);
                }
                list.Add(new Tok(K.Str, sb.ToString()));
                i = j + 1;
            }
            else if (c == '[')
            {
                int j = sql.IndexOf(']', i + 1);
                if (j < 0) throw Syntax();
                list.Add(new Tok(K.Ident, sql[(i + 1)..j]));
                i = j + 1;
            }
            else if (c == '#')
            {
                int j = sql.IndexOf('#', i + 1);
                if (j < 0) throw Syntax("Syntax error in date in query expression '" + sql[i..] + "'.");
                list.Add(new Tok(K.Date, sql[(i + 1)..j].Trim()));
                i = j + 1;
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1]) && (list.Count == 0 || list[^1].Kind is K.Op or K.LParen or K.Comma)))
            {
                int j = i;
                while (j < n && (char.IsDigit(sql[j]) || sql[j] == '.')) j++;
                if (j < n && (sql[j] == 'e' || sql[j] == 'E') && j + 1 < n && (char.IsDigit(sql[j + 1]) || ((sql[j + 1] == '-' || sql[j + 1] == '+') && j + 2 < n && char.IsDigit(sql[j + 2]))))
                {
                    j += 2;
                    while (j < n && char.IsDigit(sql[j])) j++;
                }
                list.Add(new Tok(K.Num, sql[i..j]));
                i = j;
            }
            else if (char.IsLetter(c) || c == '_' || (c == '@' && i + 1 < n && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '@' || sql[i + 1] == '_')))
            {
                int j = i + 1;
                while (j < n && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_' || sql[j] == '@')) j++;
                string word = sql[i..j];
                list.Add(c == '@' && !word.StartsWith("@@", StringComparison.Ordinal) ? new Tok(K.Param, "$p" + (list.Count(t => t.Kind == K.Param) + 1)) : new Tok(K.Word, word));
                i = j;
            }
            else if (c == '?') { list.Add(new Tok(K.Param, "$p" + (list.Count(t => t.Kind == K.Param) + 1))); i++; }
            else if (c == '(') { list.Add(new Tok(K.LParen, "(")); i++; }
            else if (c == ')') { list.Add(new Tok(K.RParen, ")")); i++; }
            else if (c == ',') { list.Add(new Tok(K.Comma, ",")); i++; }
            else
            {
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two is "<=" or ">=" or "<>" or "!=" or "||") { list.Add(new Tok(K.Op, two)); i += 2; }
                else { list.Add(new Tok(K.Op, c.ToString())); i++; }
            }
        }
        return list;
    }

    private static string Emit(List<Tok> toks)
    {
        var sb = new StringBuilder();
        foreach (var t in toks)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(t.Kind switch
            {
                K.Str => "'" + t.Text.Replace("'", "''") + "'",
                K.Ident => "[" + t.Text + "]",
                _ => t.Text,
            });
        }
        return sb.ToString();
    }

    private static int Close(List<Tok> toks, int open)
    {
        int depth = 0;
        for (int i = open; i < toks.Count; i++)
        {
            if (toks[i].Kind == K.LParen) depth++;
            else if (toks[i].Kind == K.RParen && --depth == 0) return i;
        }
        throw Syntax();
    }

    private static int Open(List<Tok> toks, int close)
    {
        int depth = 0;
        for (int i = close; i >= 0; i--)
        {
            if (toks[i].Kind == K.RParen) depth++;
            else if (toks[i].Kind == K.LParen && --depth == 0) return i;
        }
        throw Syntax();
    }

    /// <summary>Splits a token range on its top-level commas.</summary>
    private static List<List<Tok>> SplitCommas(List<Tok> toks, int from, int to)
    {
        var parts = new List<List<Tok>> { new() };
        int depth = 0;
        for (int i = from; i < to; i++)
        {
            var t = toks[i];
            if (t.Kind == K.LParen) depth++;
            else if (t.Kind == K.RParen) depth--;
            if (t.Kind == K.Comma && depth == 0) { parts.Add(new()); continue; }
            parts[^1].Add(t);
        }
        return parts;
    }

    // ---- expressions ----

    /// <summary>Rewrites the Jet-only parts of an expression or query, token by token.</summary>
    private static List<Tok> Expression(List<Tok> toks, ref int param)
    {
        var o = new List<Tok>(toks.Count + 8);
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            bool call = i + 1 < toks.Count && toks[i + 1].Kind == K.LParen;
            bool qualified = i > 0 && toks[i - 1].IsOp(".");
            switch (t.Kind)
            {
                case K.Param:
                    param++;
                    o.Add(new Tok(K.Raw, t.Text));
                    continue;
                case K.Date:
                    o.Add(new Tok(K.Str, JetFunctions.Store(ParseDateLiteral(t.Text))));
                    continue;
                case K.Word when qualified:
                    o.Add(new Tok(K.Ident, t.Text));
                    continue;
                case K.Word when !call && t.Is("TRUE"):
                    o.Add(new Tok(K.Num, Jet.True.ToString(CultureInfo.InvariantCulture)));
                    continue;
                case K.Word when !call && t.Is("FALSE"):
                    o.Add(new Tok(K.Num, "0"));
                    continue;
                case K.Word when t.Is("@@IDENTITY"):
                    o.Add(new Tok(K.Raw, "last_insert_rowid()"));
                    continue;
                case K.Word when t.Is("DISTINCTROW"):
                    continue;
                case K.Word when t.Is("MOD") && o.Count > 0 && EndsOperand(o[^1]):
                    o.Add(new Tok(K.Op, "%"));
                    continue;
                case K.Word when call && (t.Is("LEFT") || t.Is("RIGHT") || t.Is("ISNULL")) && !(o.Count > 0 && EndsOperand(o[^1])):
                    o.Add(new Tok(K.Word, "Jet" + t.Text));
                    continue;
                case K.Op when t.Text == "/":
                    o.Add(new Tok(K.Op, "*"));
                    o.Add(new Tok(K.Num, "1.0"));
                    o.Add(t);
                    continue;
                case K.Op when t.Text == "\\":
                    o.Add(new Tok(K.Op, "/"));
                    continue;
            }
            o.Add(t);
        }
        Concatenation(o);
        Top(o);
        return o;
    }

    private static bool EndsOperand(Tok t) => t.Kind is K.Ident or K.Str or K.Num or K.Param or K.RParen or K.Raw || (t.Kind == K.Word && !Keywords.Contains(t.Text));

    /// <summary>Start of the operand that ends at index end.</summary>
    private static int OperandStart(List<Tok> o, int end)
    {
        int s = end;
        if (o[end].Kind == K.RParen)
        {
            s = Open(o, end);
            if (s > 0 && o[s - 1].Kind == K.Word && !Keywords.Contains(o[s - 1].Text)) s--;
        }
        while (s >= 2 && o[s - 1].IsOp(".") && o[s - 2].Kind is K.Ident or K.Word) s -= 2;
        return s;
    }

    /// <summary>End of the operand that starts at index start.</summary>
    private static int OperandEnd(List<Tok> o, int start)
    {
        int e = start;
        if (o[e].Kind == K.LParen) return Close(o, e);
        if (o[e].Kind == K.Word && e + 1 < o.Count && o[e + 1].Kind == K.LParen) return Close(o, e + 1);
        while (e + 2 < o.Count && o[e + 1].IsOp(".") && o[e + 2].Kind is K.Ident or K.Word) e += 2;
        return e;
    }

    private static bool IsText(List<Tok> o, int start, int end) =>
        (start == end && o[start].Kind == K.Str)
        || (o[start].Kind == K.Word && end > start && o[start + 1].Kind == K.LParen && TextFunctions.Contains(o[start].Text.StartsWith("Jet", StringComparison.Ordinal) ? o[start].Text[3..] : o[start].Text));

    /// <summary>Jet's &amp; joins text and treats Null as empty; a + beside text joins text too.</summary>
    private static void Concatenation(List<Tok> o)
    {
        for (int i = 1; i < o.Count - 1; i++)
        {
            if (!(o[i].IsOp("&") || o[i].IsOp("+")) || !EndsOperand(o[i - 1])) continue;
            if (o[i].IsOp("+"))
            {
                if (IsText(o, OperandStart(o, i - 1), i - 1) || IsText(o, i + 1, OperandEnd(o, i + 1))) o[i] = new Tok(K.Op, "||");
                continue;
            }
            o[i] = new Tok(K.Op, "||");
            int re = OperandEnd(o, i + 1);
            if (!(re == i + 1 && o[re].Kind == K.Str))
            {
                o.Insert(re + 1, new Tok(K.Raw, ", '')"));
                o.Insert(i + 1, new Tok(K.Raw, "ifnull("));
            }
            bool wrapped = o[i - 1].Kind == K.Raw && o[i - 1].Text == ", '')";
            if (!wrapped && o[i - 1].Kind != K.Str)
            {
                int ls = OperandStart(o, i - 1);
                o.Insert(i, new Tok(K.Raw, ", '')"));
                o.Insert(ls, new Tok(K.Raw, "ifnull("));
                i += 2;
            }
        }
    }

    /// <summary>SELECT TOP n … becomes SELECT … LIMIT n, inside each subquery too.</summary>
    private static void Top(List<Tok> o)
    {
        for (int s = 0; s < o.Count; s++)
        {
            if (!o[s].Is("SELECT")) continue;
            int t = s + 1;
            while (t < o.Count && (o[t].Is("DISTINCT") || o[t].Is("ALL"))) t++;
            if (t + 1 >= o.Count || !o[t].Is("TOP") || o[t + 1].Kind != K.Num) continue;
            string n = o[t + 1].Text;
            o.RemoveRange(t, 2);
            // PERCENT is removed, so TOP 10 PERCENT becomes LIMIT 10 and returns ten rows. Jet
            // returns ten percent of the rows instead.
            if (t < o.Count && o[t].Is("PERCENT")) o.RemoveAt(t);
            int depth = 0, end = s;
            for (; end < o.Count; end++)
            {
                if (o[end].Kind == K.LParen) depth++;
                else if (o[end].Kind == K.RParen && --depth < 0) break;
                else if (depth == 0 && o[end].Is("UNION")) break;
            }
            if (end < o.Count && o[end].Is("UNION"))
            {
                o.Insert(end, new Tok(K.Raw, "LIMIT " + n + ")"));
                o.Insert(s, new Tok(K.Raw, "SELECT * FROM ("));
            }
            else o.Insert(end, new Tok(K.Raw, "LIMIT " + n));
        }
    }

    /// <summary>A Jet date literal: US month/day order first, as Jet reads it.</summary>
    internal static DateTime ParseDateLiteral(string text)
    {
        var inv = CultureInfo.InvariantCulture;
        string[] times = { "h:mm tt", "hh:mm tt", "h:mm:ss tt", "hh:mm:ss tt", "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" };
        if (DateTime.TryParseExact(text, times, inv, DateTimeStyles.AllowWhiteSpaces, out var time))
            return JetFunctions.ZeroDate + time.TimeOfDay;
        string[] dates =
        {
            "M/d/yyyy", "M/d/yy", "M-d-yyyy", "yyyy-M-d", "yyyy/M/d", "d-MMM-yyyy", "d MMM yyyy", "MMM d, yyyy", "d/M/yyyy", "d-M-yyyy", "d.M.yyyy",
        };
        var withTimes = new List<string>(dates);
        foreach (var d in dates) foreach (var t in times) withTimes.Add(d + " " + t);
        if (DateTime.TryParseExact(text, withTimes.ToArray(), inv, DateTimeStyles.AllowWhiteSpaces, out var date)) return date;
        if (DateTime.TryParse(text, inv, DateTimeStyles.AllowWhiteSpaces, out date)) return date;
        throw Syntax($"Syntax error in date in query expression '#{text}#'.");
    }

    // ---- statements ----

    /// <summary>Index of INTO in SELECT … INTO t FROM …, or -1.</summary>
    private static int SelectIntoAt(List<Tok> toks)
    {
        if (!toks[0].Is("SELECT")) return -1;
        int depth = 0;
        for (int i = 1; i < toks.Count - 1; i++)
        {
            if (toks[i].Kind == K.LParen) depth++;
            else if (toks[i].Kind == K.RParen) depth--;
            else if (depth == 0 && toks[i].Is("FROM")) return -1;
            else if (depth == 0 && toks[i].Is("INTO")) return i;
        }
        return -1;
    }

    private static List<string?>? QualifiedNames(List<Tok> toks)
    {
        int from = -1, depth = 0;
        for (int i = 1; i < toks.Count && from < 0; i++)
        {
            if (toks[i].Kind == K.LParen) depth++;
            else if (toks[i].Kind == K.RParen) depth--;
            else if (depth == 0 && toks[i].Is("FROM")) from = i;
        }
        if (from < 0) return null;
        int start = 1;
        while (start < from && (toks[start].Is("DISTINCT") || toks[start].Is("DISTINCTROW") || toks[start].Is("ALL"))) start++;
        if (start + 1 < from && toks[start].Is("TOP")) start += toks[start + 2].Is("PERCENT") ? 3 : 2;
        var names = new List<string?>();
        foreach (var item in SplitCommas(toks, start, from))
        {
            if (item.Any(t => t.IsOp("*"))) return null;
            names.Add(item.Count == 3 && item[0].Kind is K.Word or K.Ident && item[1].IsOp(".") && item[2].Kind is K.Word or K.Ident
                ? item[0].Text + "." + item[2].Text : null);
        }
        return names;
    }

    /// <summary>UPDATE a INNER JOIN b ON c SET … [WHERE w] becomes UPDATE a SET … FROM b WHERE c [AND (w)].</summary>
    private static List<Tok> UpdateJoin(List<Tok> toks)
    {
        int set = -1, depth = 0;
        for (int i = 1; i < toks.Count; i++)
        {
            if (toks[i].Kind == K.LParen) depth++;
            else if (toks[i].Kind == K.RParen) depth--;
            else if (depth == 0 && toks[i].Is("SET")) { set = i; break; }
        }
        if (set < 0 || !toks.Take(set).Any(t => t.Is("JOIN"))) return toks;
        var head = toks.GetRange(1, set - 1);
        // Parentheses around a join group are dropped; those inside an ON condition stay.
        var skip = new HashSet<int>();
        for (int i = 0; i < head.Count; i++)
            if (head[i].Kind == K.LParen && (i == 0 || head[i - 1].Is("JOIN") || skip.Contains(i - 1)))
            {
                skip.Add(i);
                skip.Add(Close(head, i));
            }
        var tables = new List<List<Tok>> { new() };
        var conditions = new List<List<Tok>>();
        var current = tables[0];
        depth = 0;
        for (int i = 0; i < head.Count; i++)
        {
            var t = head[i];
            if (skip.Contains(i)) continue;
            if (t.Kind == K.LParen) depth++;
            else if (t.Kind == K.RParen) depth--;
            else if (depth == 0 && t.Is("INNER")) continue;
            else if (depth == 0 && t.Is("JOIN")) { tables.Add(new()); current = tables[^1]; continue; }
            else if (depth == 0 && t.Is("ON")) { conditions.Add(new()); current = conditions[^1]; continue; }
            current.Add(t);
        }
        int where = -1;
        depth = 0;
        for (int i = set + 1; i < toks.Count; i++)
        {
            if (toks[i].Kind == K.LParen) depth++;
            else if (toks[i].Kind == K.RParen) depth--;
            else if (depth == 0 && toks[i].Is("WHERE")) { where = i; break; }
        }
        int setEnd = where < 0 ? toks.Count : where;
        var o = new List<Tok> { toks[0] };
        o.AddRange(tables[0]);
        o.Add(new Tok(K.Word, "SET"));
        foreach (var a in SplitCommas(toks, set + 1, setEnd))
        {
            int eq = a.FindIndex(t => t.IsOp("="));
            if (eq < 1) throw Syntax();
            if (o[^1].Kind != K.Word || !o[^1].Is("SET")) o.Add(new Tok(K.Comma, ","));
            o.Add(a[eq - 1]);
            o.AddRange(a.Skip(eq));
        }
        o.Add(new Tok(K.Word, "FROM"));
        for (int i = 1; i < tables.Count; i++)
        {
            if (i > 1) o.Add(new Tok(K.Comma, ","));
            o.AddRange(tables[i]);
        }
        o.Add(new Tok(K.Word, "WHERE"));
        for (int i = 0; i < conditions.Count; i++)
        {
            if (i > 0) o.Add(new Tok(K.Word, "AND"));
            o.Add(new Tok(K.LParen, "("));
            o.AddRange(conditions[i]);
            o.Add(new Tok(K.RParen, ")"));
        }
        if (where >= 0)
        {
            o.Add(new Tok(K.Word, "AND"));
            o.Add(new Tok(K.LParen, "("));
            o.AddRange(toks.Skip(where + 1));
            o.Add(new Tok(K.RParen, ")"));
        }
        return o;
    }

    /// <summary>DELETE * FROM t / DELETE t.* FROM t … become DELETE FROM t …; with a join, the rows are picked by rowid.</summary>
    private static List<Tok> Delete(List<Tok> toks)
    {
        int from = toks.FindIndex(t => t.Is("FROM"));
        if (from < 0) throw Syntax();
        string? target = from >= 3 && toks[from - 1].IsOp("*") && toks[from - 2].IsOp(".") ? toks[from - 3].Text : null;
        var rest = toks.Skip(from + 1).ToList();
        if (!rest.Any(t => t.Is("JOIN")))
            return new List<Tok> { toks[0], toks[from] }.Concat(rest).ToList();
        target ??= rest[0].Text;
        var o = new List<Tok> { new(K.Word, "DELETE"), new(K.Word, "FROM"), new(K.Ident, Table(rest, target)), new(K.Word, "WHERE"), new(K.Word, "rowid"), new(K.Word, "IN"), new(K.LParen, "("), new(K.Word, "SELECT"), new(K.Ident, target), new(K.Op, "."), new(K.Word, "rowid"), new(K.Word, "FROM") };
        o.AddRange(rest);
        o.Add(new Tok(K.RParen, ")"));
        return o;
    }

    /// <summary>The table an alias in a FROM list stands for.</summary>
    private static string Table(List<Tok> from, string alias)
    {
        for (int i = 0; i < from.Count; i++)
        {
            if (from[i].Kind is not (K.Ident or K.Word) || Keywords.Contains(from[i].Text) && from[i].Kind == K.Word) continue;
            int a = i + 1 < from.Count && from[i + 1].Is("AS") ? i + 2 : i + 1;
            if (a < from.Count && from[a].Kind is K.Ident or K.Word && string.Equals(from[a].Text, alias, StringComparison.OrdinalIgnoreCase)) return from[i].Text;
        }
        return alias;
    }

    // ---- DDL ----

    /// <summary>Jet's type for a column: the SQLite declared type, and whether it is a COUNTER.</summary>
    private static (string Type, bool Counter) ColumnType(List<Tok> def, ref int at)
    {
        string word = def[at].Text.ToUpperInvariant();
        at++;
        string args = "";
        if (at < def.Count && def[at].Kind == K.LParen)
        {
            int close = Close(def, at);
            args = string.Concat(def.Skip(at + 1).Take(close - at - 1).Select(t => t.Text));
            at = close + 1;
        }
        // Two-word names: "DOUBLE PRECISION", "CHARACTER VARYING", "NATIONAL CHAR" …
        while (at < def.Count && def[at].Kind == K.Word && (def[at].Is("PRECISION") || def[at].Is("VARYING")))
            at++;
        // CURRENCY REAL and DECIMAL REAL both take SQLite's REAL affinity, so their values are
        // held as doubles, and any precision and scale given to DECIMAL are dropped. Jet stores
        // Currency and Decimal values exactly.
        string type = word switch
        {
            "COUNTER" or "AUTOINCREMENT" or "IDENTITY" => "INTEGER",
            "LONG" or "INTEGER" or "INT" or "INT4" or "INTEGER4" => "LONG",
            "SHORT" or "SMALLINT" or "INT2" or "INTEGER2" => "SMALLINT",
            "BYTE" or "TINYINT" or "INTEGER1" => "TINYINT",
            "TEXT" or "VARCHAR" or "CHAR" or "NVARCHAR" or "NCHAR" or "CHARACTER" or "STRING" or "ALPHANUMERIC" or "NATIONAL"
                => args.Length > 0 ? $"VARCHAR({args})" : word == "TEXT" ? "LONGTEXT" : "VARCHAR(255)",
            "MEMO" or "LONGTEXT" or "LONGCHAR" or "NOTE" or "NTEXT" => "LONGTEXT",
            "DATETIME" or "DATE" or "TIME" or "TIMESTAMP" => "DATETIME",
            "CURRENCY" or "MONEY" => "CURRENCY REAL",
            "DOUBLE" or "FLOAT" or "FLOAT8" or "NUMBER" or "IEEEDOUBLE" => "DOUBLE",
            "SINGLE" or "REAL" or "FLOAT4" or "IEEESINGLE" => "SINGLE",
            "BIT" or "YESNO" or "LOGICAL" or "LOGICAL1" or "BOOLEAN" => "BIT",
            "DECIMAL" or "NUMERIC" or "DEC" => "DECIMAL REAL",
            "GUID" or "UNIQUEIDENTIFIER" => "GUID",
            "LONGBINARY" or "OLEOBJECT" or "GENERAL" or "IMAGE" => "LONGBINARY",
            "BINARY" or "VARBINARY" => "BINARY",
            _ => throw Syntax("Syntax error in field definition."),
        };
        return (type, type == "INTEGER");
    }

    /// <summary>One column definition in SQLite terms; Counter says it numbers itself.</summary>
    private static (string Sql, string Name, bool Counter, bool PrimaryKey, bool Date) Column(List<Tok> def, ref int param)
    {
        string name = Name(def[0]);
        int at = 1;
        var (type, counter) = ColumnType(def, ref at);
        var sb = new StringBuilder(Quote(name)).Append(' ').Append(type);
        bool pk = false;
        while (at < def.Count)
        {
            var t = def[at];
            if (t.Is("NOT") && at + 1 < def.Count && def[at + 1].Is("NULL")) { sb.Append(" NOT NULL"); at += 2; }
            else if (t.Is("NULL")) at++;
            else if (t.Is("WITH") && at + 1 < def.Count && (def[at + 1].Is("COMPRESSION") || def[at + 1].Is("COMP"))) at += 2;
            else if (t.Is("CONSTRAINT")) at += 2;
            else if (t.Is("PRIMARY") && at + 1 < def.Count && def[at + 1].Is("KEY")) { pk = true; at += 2; }
            else if (t.Is("UNIQUE")) { sb.Append(" UNIQUE"); at++; }
            else if (t.Is("REFERENCES")) { at = def.Count; }
            else if (t.Is("DEFAULT"))
            {
                int end = at + 1;
                while (end < def.Count && !(def[end].Is("NOT") || def[end].Is("NULL") || def[end].Is("PRIMARY") || def[end].Is("UNIQUE")
                    || def[end].Is("CONSTRAINT") || def[end].Is("REFERENCES") || def[end].Is("WITH"))) end++;
                var value = def.GetRange(at + 1, end - at - 1)
                    .Select(v => v.Is("YES") || v.Is("ON") ? new Tok(K.Word, "TRUE") : v.Is("NO") || v.Is("OFF") ? new Tok(K.Word, "FALSE") : v).ToList();
                var expr = Expression(value, ref param);
                bool literal = expr.Count == 1 && expr[0].Kind is K.Num or K.Str || expr.Count == 2 && expr[0].IsOp("-") && expr[1].Kind == K.Num;
                sb.Append(" DEFAULT ").Append(literal ? Emit(expr) : "(" + Emit(expr) + ")");
                at = end;
            }
            else throw Syntax("Syntax error in field definition.");
        }
        if (Jet.IsText(type)) sb.Append(" COLLATE NOCASE");
        return (sb.ToString(), name, counter, pk, type == "DATETIME");
    }

    /// <summary>Jet turns text written into a date column into a date: these triggers keep it in the stored form.</summary>
    internal static IEnumerable<string> DateTriggers(string table, string column)
    {
        string t = Quote(table), c = Quote(column);
        string body = $" ON {t} WHEN NEW.{c} IS NOT jetdate(NEW.{c}) BEGIN UPDATE {t} SET {c} = jetdate(NEW.{c}) WHERE rowid = NEW.rowid; END";
        yield return $"CREATE TRIGGER {DateTrigger(table, column, "INSERT")} AFTER INSERT" + body;
        yield return $"CREATE TRIGGER {DateTrigger(table, column, "UPDATE")} AFTER UPDATE OF {c}" + body;
    }

    private static string DateTrigger(string table, string column, string verb) => Quote(table + "$" + column + "$" + verb);

    private static List<string> CreateTable(List<Tok> toks, ref int param)
    {
        string table = Name(toks[2]);
        if (toks.Count < 5 || toks[3].Kind != K.LParen) throw Syntax();
        int close = Close(toks, 3);
        var columns = new List<(string Sql, string Name, bool Counter, bool PrimaryKey, bool Date)>();
        var constraints = new List<(List<Tok> Tokens, List<string> PrimaryKey)>();
        foreach (var item in SplitCommas(toks, 4, close))
        {
            if (item.Count == 0) throw Syntax();
            int c = item[0].Is("CONSTRAINT") ? 2 : 0;
            if (c < item.Count && (item[c].Is("PRIMARY") || item[c].Is("UNIQUE") || item[c].Is("FOREIGN") || item[c].Is("CHECK")) && (item[0].Kind == K.Word || c == 2))
            {
                var keys = new List<string>();
                if (item[c].Is("PRIMARY"))
                {
                    int open = item.FindIndex(t => t.Kind == K.LParen);
                    keys.AddRange(item.Skip(open + 1).Take(Close(item, open) - open - 1).Where(t => t.Kind is K.Ident or K.Word).Select(t => t.Text));
                }
                constraints.Add((item, keys));
            }
            else columns.Add(Column(item, ref param));
        }
        var counter = columns.FindIndex(c => c.Counter);
        var sb = new StringBuilder("CREATE TABLE ").Append(Quote(table)).Append(" (");
        for (int i = 0; i < columns.Count; i++)
        {
            var col = columns[i];
            string sql = col.Sql;
            if (i == counter) sql = sql.Replace(" INTEGER", " INTEGER PRIMARY KEY AUTOINCREMENT");
            else if (col.PrimaryKey) sql += counter >= 0 ? " NOT NULL UNIQUE" : " PRIMARY KEY";
            sb.Append(i > 0 ? ", " : "").Append(sql);
        }
        foreach (var (tokens, keys) in constraints)
        {
            // A table-level FOREIGN KEY constraint is dropped here, so no referential integrity is
            // enforced between the tables. In Jet the constraint creates an enforced relationship.
            if (tokens.Any(t => t.Is("FOREIGN") || t.Is("CHECK"))) continue;
            int c = tokens[0].Is("CONSTRAINT") ? 2 : 0;
            var body = tokens.Skip(c).ToList();
            if (keys.Count > 0 && counter >= 0)
            {
                if (keys.Count == 1 && string.Equals(keys[0], columns[counter].Name, StringComparison.OrdinalIgnoreCase)) continue;
                body = new List<Tok> { new(K.Word, "UNIQUE") }.Concat(body.SkipWhile(t => t.Kind != K.LParen)).ToList();
            }
            sb.Append(", ").Append(Emit(body));
        }
        sb.Append(')');
        var o = new List<string> { sb.ToString() };
        foreach (var col in columns.Where(c => c.Date)) o.AddRange(DateTriggers(table, col.Name));
        return o;
    }

    private static string CreateIndex(List<Tok> toks)
    {
        int at = 1;
        bool unique = toks[at].Is("UNIQUE");
        if (unique) at++;
        if (!toks[at].Is("INDEX") || at + 3 >= toks.Count || !toks[at + 2].Is("ON")) throw Syntax();
        string index = Name(toks[at + 1]), table = Name(toks[at + 3]);
        int open = at + 4;
        if (open >= toks.Count || toks[open].Kind != K.LParen) throw Syntax();
        int close = Close(toks, open);
        var columns = toks.GetRange(open, close - open + 1);
        return (unique ? "CREATE UNIQUE INDEX " : "CREATE INDEX ") + Quote(IndexName(table, index)) + " ON " + Quote(table) + " " + Emit(columns);
    }

    private static List<string> AlterTable(List<Tok> toks, ref int param)
    {
        string table = Name(toks[2]);
        var verb = toks[3];
        int at = 4;
        var o = new List<string>();
        if (verb.Is("ADD") && at < toks.Count && toks[at].Is("CONSTRAINT"))
        {
            string name = Name(toks[at + 1]);
            int open = toks.FindIndex(at, t => t.Kind == K.LParen);
            if (open < 0) throw Syntax();
            // Every ADD CONSTRAINT becomes a unique index on the columns in its first parentheses,
            // whatever its kind. A FOREIGN KEY constraint therefore gives a unique index rather
            // than a relationship, as Jet would make. A PRIMARY KEY constraint gives a unique
            // index that still accepts nulls, while Jet requires a value in primary key fields.
            o.Add("CREATE UNIQUE INDEX " + Quote(IndexName(table, name)) + " ON " + Quote(table) + " " + Emit(toks.GetRange(open, Close(toks, open) - open + 1)));
            return o;
        }
        if (verb.Is("DROP") && at < toks.Count && toks[at].Is("CONSTRAINT"))
        {
            o.Add("DROP INDEX " + Quote(IndexName(table, Name(toks[at + 1]))));
            return o;
        }
        if (at < toks.Count && toks[at].Is("COLUMN")) at++;
        if (verb.Is("ADD"))
        {
            foreach (var def in SplitCommas(toks, at, toks.Count))
            {
                var col = Column(def, ref param);
                // Adding a COUNTER column to an existing table always fails in this stub. Jet
                // allows it and numbers the rows already in the table.
                if (col.Counter) throw new OleDbException("The stand-in cannot add a COUNTER column to an existing table.", -3500);
                o.Add("ALTER TABLE " + Quote(table) + " ADD COLUMN " + col.Sql.Replace(" UNIQUE", ""));
                if (col.Sql.Contains(" UNIQUE", StringComparison.Ordinal) || col.PrimaryKey)
                    o.Add("CREATE UNIQUE INDEX " + Quote(IndexName(table, col.Name)) + " ON " + Quote(table) + " (" + Quote(col.Name) + ")");
                if (col.Date) o.AddRange(DateTriggers(table, col.Name));
            }
            return o;
        }
        if (verb.Is("DROP"))
        {
            string column = Name(toks[at]);
            o.Add("DROP TRIGGER IF EXISTS " + DateTrigger(table, column, "INSERT"));
            o.Add("DROP TRIGGER IF EXISTS " + DateTrigger(table, column, "UPDATE"));
            o.Add("ALTER TABLE " + Quote(table) + " DROP COLUMN " + Quote(column));
            return o;
        }
        // Any other ALTER TABLE form fails here, including ALTER COLUMN, which Jet supports for
        // changing a column's type or size.
        throw new OleDbException("The stand-in does not support this ALTER TABLE statement.", -3500);
    }
}
