// Stand-in for System.Data.OleDb.OleDbDataReader (Windows-only OLE DB provider): reads SQLite rows and
// hands each value back as the Jet column type would (DATETIME as DateTime, BIT as bool, CURRENCY as
// decimal, LONG and COUNTER as int).
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

/// <summary>
/// GetSchemaTable is not overridden, so it throws NotSupportedException from DbDataReader, where
/// the public class returns the column schema.
/// </summary>
public sealed class OleDbDataReader : DbDataReader
{
    private readonly List<object?[]> _rows = new();
    private readonly Type[] _types;
    private readonly string[] _names;
    private readonly int _recordsAffected;
    private readonly OleDbConnection? _closeWith;
    private int _row = -1;
    private bool _closed;

    /// <summary>Reads every row at once, so the column types can follow all the values, as Jet types an expression.</summary>
    internal OleDbDataReader(SqliteDataReader? inner, OleDbConnection? closeWith = null, List<string?>? qualifiedNames = null)
    {
        _closeWith = closeWith;
        int n = inner?.FieldCount ?? 0;
        _types = new Type[n];
        _names = new string[n];
        if (inner == null)
        {
            _recordsAffected = -1;
            return;
        }
        var declared = new Type?[n];
        for (int i = 0; i < n; i++)
        {
            _names[i] = inner.GetName(i);
            declared[i] = Jet.ClrType(inner.GetDataTypeName(i));
        }
        // Two columns of one name are told apart as Jet does, by the table they come from: "T.ID", "TD.ID".
        if (qualifiedNames != null && qualifiedNames.Count == n)
            foreach (var same in Enumerable.Range(0, n).GroupBy(i => _names[i], StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (int i in same)
                    if (qualifiedNames[i] != null) _names[i] = qualifiedNames[i]!;
        while (inner.Read())
        {
            var row = new object?[n];
            for (int i = 0; i < n; i++) row[i] = inner.IsDBNull(i) ? null : inner.GetValue(i);
            _rows.Add(row);
        }
        _recordsAffected = inner.RecordsAffected;
        for (int i = 0; i < n; i++)
        {
            _types[i] = declared[i] ?? Jet.InferType(_rows.Select(r => r[i]));
            foreach (var row in _rows) row[i] = Jet.FromStorage(row[i], _types[i]);
        }
    }

    public override int Depth => 0;
    public override int FieldCount => _names.Length;
    public override bool HasRows => _rows.Count > 0;
    public override bool IsClosed => _closed;
    public override int RecordsAffected => _recordsAffected;

    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read()
    {
        if (_closed) throw new InvalidOperationException("Invalid attempt to call Read when reader is closed.");
        if (_row < _rows.Count) _row++;
        return _row < _rows.Count;
    }

    /// <summary>
    /// Always false, because only the last statement's rows reach the reader, while the public
    /// class can step through several result sets.
    /// </summary>
    public override bool NextResult() => false;

    public override string GetName(int ordinal) => _names[ordinal];

    public override int GetOrdinal(string name)
    {
        for (int i = 0; i < _names.Length; i++)
            if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        throw new IndexOutOfRangeException(name);
    }

    public override string GetDataTypeName(int ordinal) => Jet.OleDbTypeName(GetFieldType(ordinal));

    public override Type GetFieldType(int ordinal) => _types[ordinal];

    public override object GetValue(int ordinal)
    {
        if (ordinal < 0 || ordinal >= _names.Length) throw new IndexOutOfRangeException(ordinal.ToString());
        if (_row < 0 || _row >= _rows.Count) throw new InvalidOperationException("No data exists for the row/column.");
        return _rows[_row][ordinal] ?? DBNull.Value;
    }

    public override int GetValues(object[] values)
    {
        int n = Math.Min(values.Length, FieldCount);
        for (int i = 0; i < n; i++) values[i] = GetValue(i);
        return n;
    }

    public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;

    /// <summary>
    /// The typed getters go through Convert, so GetInt32 on a text column holding "12" gives 12,
    /// where the public class throws InvalidCastException when the column type differs.
    /// </summary>
    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
    public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal));
    public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal));
    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
    public override Guid GetGuid(int ordinal) => GetValue(ordinal) is Guid g ? g : Guid.Parse(GetString(ordinal));
    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
    public override string GetString(int ordinal) => (string)GetValue(ordinal);

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        var bytes = (byte[])GetValue(ordinal);
        if (buffer == null) return bytes.Length;
        int n = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
        Array.Copy(bytes, dataOffset, buffer, bufferOffset, n);
        return n;
    }

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        var text = GetString(ordinal);
        if (buffer == null) return text.Length;
        int n = (int)Math.Max(0, Math.Min(length, text.Length - dataOffset));
        text.CopyTo((int)dataOffset, buffer, bufferOffset, n);
        return n;
    }

    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

    public override void Close()
    {
        if (_closed) return;
        _closed = true;
        _closeWith?.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }
}
