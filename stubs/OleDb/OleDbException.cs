// Stand-in for System.Data.OleDb.OleDbException, OleDbError and OleDbErrorCollection (Windows-only OLE DB
// provider): the errors the Jet engine reports, with its native error numbers.
using System.Collections;
using System.Data.Common;

namespace System.Data.OleDb;

public sealed class OleDbError
{
    internal OleDbError(string message, int nativeError, string sqlState)
    {
        Message = message;
        NativeError = nativeError;
        SQLState = sqlState;
    }

    public string Message { get; }
    public int NativeError { get; }
    public string Source => "Microsoft JET Database Engine";
    public string SQLState { get; }

    public override string ToString() => Message;
}

public sealed class OleDbErrorCollection : ICollection
{
    private readonly List<OleDbError> _errors;

    internal OleDbErrorCollection(List<OleDbError> errors) => _errors = errors;

    public OleDbError this[int index] => _errors[index];
    public int Count => _errors.Count;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;
    public void CopyTo(Array array, int index) => ((ICollection)_errors).CopyTo(array, index);
    public void CopyTo(OleDbError[] array, int index) => _errors.CopyTo(array, index);
    public IEnumerator GetEnumerator() => _errors.GetEnumerator();
}

public sealed class OleDbException : DbException
{
    internal OleDbException(string message, int nativeError, Exception? inner = null)
        : base(message, inner)
    {
        Errors = new OleDbErrorCollection(new List<OleDbError> { new(message, nativeError, "3000") });
        HResult = unchecked((int)0x80004005);
    }

    public OleDbErrorCollection Errors { get; }

    public override int ErrorCode => HResult;
}
