// Part of the stand-in for the Windows-only Jet OLE DB provider: Jet's built-in functions (UCase, IIf,
// Nz, DateDiff, Format …) as SQLite functions on each connection.
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

internal static class JetFunctions
{
    internal static void Register(SqliteConnection conn) { }
}
