// Stand-in for System.Data.OleDb.OleDbException, OleDbError and OleDbErrorCollection (Windows-only OLE DB
// provider): the errors the Jet engine reports, with its native error numbers.
using System.Collections;
using System.Data.Common;

namespace System.Data.OleDb;

public sealed class OleDbError
{
    internal OleDbError(int nativeError) => NativeError = nativeError;

    public int NativeError { get; }
}

public sealed class OleDbErrorCollection : IEnumerable
{
    private readonly List<OleDbError> _errors;

    internal OleDbErrorCollection(List<OleDbError> errors) => _errors = errors;

    public OleDbError this[int index] => _errors[index];
    public IEnumerator GetEnumerator() => _errors.GetEnumerator();
}

public sealed class OleDbException : DbException
{
    internal OleDbException(string message, int nativeError, Exception? inner = null)
        : base(message, inner)
    {
        Errors = new OleDbErrorCollection(new List<OleDbError> { new(nativeError) });
        HResult = unchecked((int)0x80004005);
    }

    public OleDbErrorCollection Errors { get; }
}
