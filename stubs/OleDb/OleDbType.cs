// Stand-in for System.Data.OleDb.OleDbType (Windows-only OLE DB provider): the type codes parameters are bound with.
namespace System.Data.OleDb;

public enum OleDbType
{
    Date = 7,
    VarWChar = 202,
}
