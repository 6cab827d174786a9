// Stand-in for System.Data.OleDb.OleDbParameter and OleDbParameterCollection (Windows-only OLE DB
// provider): Jet binds parameters by position, whatever their names.
using System.Collections;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace System.Data.OleDb;

public sealed class OleDbParameter : DbParameter
{
    private OleDbType? _type;
    private string _name = "";
    private string _sourceColumn = "";

    public OleDbParameter() { }

    public OleDbParameter(string? name, object? value)
    {
        ParameterName = name;
        Value = value;
    }

    public OleDbParameter(string? name, OleDbType type)
    {
        ParameterName = name;
        _type = type;
    }

    public OleDbType OleDbType
    {
        get => _type ?? OleDbType.VarWChar;
        set => _type = value;
    }

    /// <summary>
    /// Maps only dates: any other DbType that is set becomes VarWChar and reads back as String,
    /// unlike the public class, which maps each DbType to its own OleDbType.
    /// </summary>
    public override DbType DbType
    {
        get => OleDbType == OleDbType.Date ? DbType.DateTime : DbType.String;
        set => _type = value is DbType.Date or DbType.DateTime or DbType.DateTime2 ? OleDbType.Date : OleDbType.VarWChar;
    }

    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }

    [AllowNull]
    public override string ParameterName { get => _name; set => _name = value ?? ""; }

    public override int Size { get; set; }

    [AllowNull]
    public override string SourceColumn { get => _sourceColumn; set => _sourceColumn = value ?? ""; }

    public override bool SourceColumnNullMapping { get; set; }
    public override object? Value { get; set; }

    public override void ResetDbType() => _type = null;
}

public sealed class OleDbParameterCollection : DbParameterCollection
{
    private readonly List<OleDbParameter> _items = new();

    public new OleDbParameter this[int index] { get => _items[index]; set => _items[index] = value; }

    public override int Count => _items.Count;
    public override object SyncRoot => this;

    /// <summary>
    /// There is no check that the parameter already sits in another collection, which the public
    /// class refuses with ArgumentException.
    /// </summary>
    public OleDbParameter Add(OleDbParameter parameter)
    {
        _items.Add(parameter);
        return parameter;
    }

    public OleDbParameter Add(string? name, OleDbType type) => Add(new OleDbParameter(name, type));

    public OleDbParameter AddWithValue(string? name, object? value) => Add(new OleDbParameter(name, value));

    public override int Add(object value)
    {
        _items.Add((OleDbParameter)value);
        return _items.Count - 1;
    }

    public override void AddRange(Array values)
    {
        foreach (var v in values) Add(v!);
    }

    public override void Clear() => _items.Clear();
    public override bool Contains(object value) => _items.Contains((OleDbParameter)value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _items.GetEnumerator();
    public override int IndexOf(object value) => _items.IndexOf((OleDbParameter)value);
    public override int IndexOf(string parameterName) => _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _items.Insert(index, (OleDbParameter)value);
    public override void Remove(object value) => _items.Remove((OleDbParameter)value);
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = (OleDbParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (OleDbParameter)value;
}
