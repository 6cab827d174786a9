// Part of the stand-in for the Windows-only Jet OLE DB provider: translates Jet SQL into SQLite SQL.
namespace System.Data.OleDb;

internal enum JetStatementKind { Plain, Password, SelectInto }

internal sealed class JetStatement
{
    public JetStatementKind Kind;
    public List<string> Statements = new();
    public int ParameterCount;
    public string Target = "";
    public string? NewPassword;
    public string? OldPassword;
}

internal static class JetSql
{
    internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    internal static JetStatement Translate(string sql) => new() { Statements = { sql } };
}
