/*
 * Routes ADO.NET-style database work to a remote gateway service over net.tcp instead of opening a
 * local database. GatewayClient keeps one shared, lazily rebuilt channel guarded by a lock,
 * retries a dropped connection once, and turns service faults into GatewayException. The
 * connection, command, transaction and adapter classes copy the familiar OleDb surface, but each
 * holds a server-issued Guid handle and sends SQL text plus converted parameters to the gateway,
 * with query results coming back as schema-bearing XML. On every outgoing message, an endpoint
 * behavior adds a terminal identity header, taken from a paired key stored under Windows data
 * protection or from a local key file, and an optional session token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using Restaurant.Contracts;

namespace TORRAVIO.Data
{
    /// <summary>
    /// Each call goes through either the cached shared channel (Call) or a throwaway factory with a
    /// longer timeout (CallLong). Reconfigure and the Channel getter both hold Sync while they
    /// touch _factory and _channel.
    /// </summary>
    public static class GatewayClient
    {
        /// <summary>
        /// Lock for _factory, _channel and Settings replacement. Reset assumes its caller already
        /// holds it.
        /// </summary>
        private static readonly object Sync = new object();
        private static ChannelFactory<Restaurant.Contracts.IDataGateway> _factory;
        private static Restaurant.Contracts.IDataGateway _channel;

        /// <summary>
        /// Loaded once when the type is first used. Replaced only through Reconfigure, which also
        /// drops the cached channel so the next call connects with the new server and port.
        /// </summary>
        public static ClientSettings Settings { get; private set; } = ClientSettings.Load();

        /// <summary>
        /// Sent as a message header by TerminalKeyBehavior whenever it is non-empty.
        /// </summary>
        public static string SessionToken { get; set; } = "";

        /// <summary>
        /// Built from Settings each time it is read, so after Reconfigure any new factory targets
        /// the new address.
        /// </summary>
        public static string EndpointAddress => $"net.tcp://{Settings.Server}:{Settings.Port}/RestaurantGateway";

        public static void Reconfigure(ClientSettings settings)
        {
            lock (Sync)
            {
                Settings = settings;
                Reset();
            }
        }

        /// <summary>
        /// Abort rather than Close: the channel may already be faulted, and Close on a faulted
        /// object throws. Any error from the abort itself is ignored so the fields are always
        /// cleared.
        /// </summary>
        private static void Reset()
        {
            try { (_channel as ICommunicationObject)?.Abort(); } catch { }
            try { _factory?.Abort(); } catch { }
            _channel = null;
            _factory = null;
        }

        private static NetTcpBinding CreateBinding(TimeSpan operationTimeout)
        {
            // Raises the message, buffer and reader quota limits to int.MaxValue so that large XML
            // result sets from Fill are not rejected by the default size quotas.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue
            };
            // Connecting is capped at 10 seconds. Only send and receive take the per-operation
            // timeout, which is 5 minutes for the shared channel and 30 for CallLong.
            binding.OpenTimeout = TimeSpan.FromSeconds(10);
            binding.SendTimeout = operationTimeout;
            binding.ReceiveTimeout = operationTimeout;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            return binding;
        }

        private static ChannelFactory<Restaurant.Contracts.IDataGateway> CreateFactory(TimeSpan operationTimeout)
        {
            // The factory is bound to EndpointAddress as it reads at this moment.
            ChannelFactory<Restaurant.Contracts.IDataGateway> factory = new ChannelFactory<Restaurant.Contracts.IDataGateway>(
                CreateBinding(operationTimeout), new System.ServiceModel.EndpointAddress(EndpointAddress));
            // Installs the inspector that stamps the terminal and session headers onto every
            // request from this factory.
            factory.Endpoint.EndpointBehaviors.Add(new TerminalKeyBehavior());
            return factory;
        }

        /// <summary>
        /// Returns the shared channel. If it has faulted or closed, it first discards it and builds
        /// a fresh factory and channel with a 5-minute operation timeout.
        /// </summary>
        private static Restaurant.Contracts.IDataGateway Channel
        {
            get
            {
                lock (Sync)
                {
                    // A faulted channel cannot be reused, so it is replaced here before it is
                    // handed out again.
                    if (_channel is ICommunicationObject current &&
                        (current.State == CommunicationState.Faulted || current.State == CommunicationState.Closed))
                        Reset();

                    if (_channel == null)
                    {
                        _factory = CreateFactory(TimeSpan.FromMinutes(5));
                        _channel = _factory.CreateChannel();
                    }
                    return _channel;
                }
            }
        }

        /// <summary>
        /// Runs a gateway operation on the shared channel. Faults the server reports become
        /// GatewayException straight away. Connection-level errors reset the channel and retry
        /// exactly once. Example: a CommunicationException on attempt 0 resets and loops, and a
        /// second failure on attempt 1 throws. A TimeoutException throws on the first attempt
        /// without a retry.
        /// </summary>
        public static T Call<T>(Func<Restaurant.Contracts.IDataGateway, T> call)
        {
            for (int attempt = 0; ; attempt++)
            {
                // The channel is fetched fresh on each pass, so a retry gets the new channel that
                // the Reset in the catch block allowed to be built.
                Restaurant.Contracts.IDataGateway channel = Channel;
                try
                {
                    return call(channel);
                }
                catch (FaultException<Restaurant.Contracts.GatewayFault> fault)
                {
                    // The typed fault is caught first. Its Detail message is preferred, falling
                    // back to the fault text when Detail or its message is null.
                    throw new GatewayException(fault.Detail?.Message ?? fault.Message);
                }
                catch (FaultException fault)
                {
                    // FaultException derives from CommunicationException, so these fault catches
                    // must come before the communication catch below, or server faults would be
                    // treated as lost connections and retried.
                    throw new GatewayException(fault.Message);
                }
                catch (Exception error) when (error is CommunicationException || error is TimeoutException)
                {
                    // Reset needs the lock held, because other threads may be reading the Channel
                    // property at the same time.
                    lock (Sync) { Reset(); }
                    if (attempt == 0 && error is not TimeoutException)
                        continue;
                    throw new GatewayException("Cannot reach the RetailKey Dine server at " + EndpointAddress + ". " + error.Message, error);
                }
            }
        }

        /// <summary>
        /// Void wrapper that reuses the retry and fault handling by returning a dummy 0.
        /// </summary>
        public static void Call(Action<Restaurant.Contracts.IDataGateway> call)
        {
            Call(g => { call(g); return 0; });
        }

        /// <summary>
        /// For long operations. Uses its own factory with a 30-minute send and receive timeout, so
        /// the shared channel's 5-minute limit does not apply. Unlike Call, there is no retry, and
        /// the factory and channel are closed afterwards whether or not the call succeeds.
        /// </summary>
        public static T CallLong<T>(Func<Restaurant.Contracts.IDataGateway, T> call)
        {
            ChannelFactory<Restaurant.Contracts.IDataGateway> factory = CreateFactory(TimeSpan.FromMinutes(30));
            try
            {
                // This channel is private to the one call and is never cached in _channel.
                Restaurant.Contracts.IDataGateway channel = factory.CreateChannel();
                try
                {
                    return call(channel);
                }
                finally
                {
                    // A graceful Close can throw if the channel faulted during the call. In that
                    // case it falls back to Abort so resources are still released.
                    try { ((ICommunicationObject)channel).Close(); }
                    catch { ((ICommunicationObject)channel).Abort(); }
                }
            }
            catch (FaultException<Restaurant.Contracts.GatewayFault> fault)
            {
                throw new GatewayException(fault.Detail?.Message ?? fault.Message);
            }
            catch (FaultException fault)
            {
                throw new GatewayException(fault.Message);
            }
            catch (Exception error) when (error is CommunicationException || error is TimeoutException)
            {
                // A lost connection here does not show whether the server finished the work. The
                // message tells the user to check the operation history instead of retrying
                // blindly.
                throw new GatewayException("Lost contact with the RetailKey Dine server at " + EndpointAddress + " while it was working (" + error.Message + "). Open BACKUP / RESTORE again and check the history to see whether it finished.", error);
            }
            finally
            {
                // Runs after the catch blocks, so the factory is released even when the error has
                // been rethrown as GatewayException.
                try { factory.Close(); }
                catch { factory.Abort(); }
            }
        }

        /// <summary>
        /// Health check. A GetServerInfo round trip through Call, including its single retry,
        /// reports success or failure without throwing. Any exception message is returned through
        /// error.
        /// </summary>
        public static bool TryPing(out Restaurant.Contracts.ServerInfo info, out string error)
        {
            try
            {
                info = Call(g => g.GetServerInfo());
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                info = null;
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Single exception type that callers catch for both server faults and lost connections. The
    /// original communication error is kept as InnerException when there is one.
    /// </summary>
    public class GatewayException : Exception
    {
        public GatewayException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Stands in for an OleDb connection. Open asks the gateway for a server-side handle, and the
    /// Guid.Empty value marks the local object as closed.
    /// </summary>
    public sealed class OleDbConnection : IDisposable
    {
        private Guid _handle = Guid.Empty;

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// State is worked out from the handle alone. No server round trip is made.
        /// </summary>
        public ConnectionState State => _handle == Guid.Empty ? ConnectionState.Closed : ConnectionState.Open;

        internal Guid Handle => _handle;
        internal OleDbTransaction ActiveTransaction { get; set; }

        public void Open()
        {
            if (_handle != Guid.Empty)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            // Opening twice without closing throws, as the check above shows. Otherwise the
            // server-issued handle becomes the connection's identity for every later command.
            _handle = GatewayClient.Call(g => g.OpenConnection());
        }

        /// <summary>
        /// Close is idempotent and never throws.
        /// </summary>
        public void Close()
        {
            if (_handle == Guid.Empty)
                return;
            Guid handle = _handle;
            // The handle is cleared before the server is contacted, so the object counts as closed
            // even if the CloseConnection call fails. That failure is swallowed.
            _handle = Guid.Empty;
            ActiveTransaction = null;
            try
            {
                GatewayClient.Call(g => g.CloseConnection(handle));
            }
            catch { }
        }

        public OleDbTransaction BeginTransaction()
        {
            EnsureOpen("BeginTransaction");
            // The server starts the transaction on this handle first. The local object is created
            // only if that call succeeds.
            GatewayClient.Call(g => g.BeginTransaction(_handle));
            // Tracked so that Complete can detach it once it is committed or rolled back. Close
            // also clears it.
            ActiveTransaction = new OleDbTransaction(this);
            return ActiveTransaction;
        }

        public OleDbTransaction BeginTransaction(IsolationLevel isolationLevel) => BeginTransaction();

        /// <summary>
        /// The new command is bound to this connection but has no transaction set.
        /// </summary>
        public OleDbCommand CreateCommand() => new OleDbCommand { Connection = this };

        /// <summary>
        /// Used by the command methods so a closed connection fails locally, with an OleDb-style
        /// message, before any network call is made.
        /// </summary>
        internal void EnsureOpen(string method)
        {
            if (_handle == Guid.Empty)
                throw new System.InvalidOperationException($"{method} requires an open and available Connection. The connection's current state is closed.");
        }

        public void Dispose() => Close();
    }

    /// <summary>
    /// Local marker for a transaction that lives on the server against the connection's handle.
    /// Once _completed is set, Commit and Rollback throw.
    /// </summary>
    public sealed class OleDbTransaction : IDisposable
    {
        private bool _completed;

        internal OleDbTransaction(OleDbConnection connection)
        {
            Connection = connection;
        }

        public OleDbConnection Connection { get; private set; }

        /// <summary>
        /// Marks the transaction completed only after the server confirms the commit. If the commit
        /// throws, it stays open, and Dispose will then try a rollback.
        /// </summary>
        public void Commit()
        {
            if (_completed)
                throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            OleDbConnection conn = Connection;
            GatewayClient.Call(g => g.CommitTransaction(conn.Handle));
            Complete();
        }

        /// <summary>
        /// Rollback is sent only while the connection is still open. The finally block marks it
        /// completed even when the server call fails, so a failed rollback cannot be retried on
        /// this object.
        /// </summary>
        public void Rollback()
        {
            if (_completed)
                throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            OleDbConnection conn = Connection;
            try
            {
                if (conn.State == ConnectionState.Open)
                    GatewayClient.Call(g => g.RollbackTransaction(conn.Handle));
            }
            finally
            {
                Complete();
            }
        }

        /// <summary>
        /// Detaches from the connection only if the connection still points at this instance, so it
        /// cannot clear a newer transaction begun on the same connection.
        /// </summary>
        private void Complete()
        {
            _completed = true;
            if (Connection != null && ReferenceEquals(Connection.ActiveTransaction, this))
                Connection.ActiveTransaction = null;
        }

        /// <summary>
        /// Disposing an open, uncommitted transaction rolls it back. Errors are swallowed so that a
        /// using block never throws while it unwinds.
        /// </summary>
        public void Dispose()
        {
            if (!_completed && Connection?.State == ConnectionState.Open)
            {
                try { Rollback(); } catch { }
            }
        }
    }

    /// <summary>
    /// Plain name and value pair. Nothing is converted until ToGateway runs.
    /// </summary>
    public sealed class OleDbParameter
    {
        public OleDbParameter() { }

        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Kept in the order the parameters were added. ToGateway sends them in that order.
    /// </summary>
    public sealed class OleDbParameterCollection : List<OleDbParameter>
    {
        /// <summary>
        /// Duplicate names are not checked, so adding the same name twice keeps both entries.
        /// </summary>
        public OleDbParameter AddWithValue(string name, object value)
        {
            OleDbParameter parameter = new OleDbParameter(name, value);
            Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Case-insensitive lookup that returns the first match, or null when no parameter has that
        /// name.
        /// </summary>
        public OleDbParameter this[string name] =>
            this.FirstOrDefault(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase));

        internal Restaurant.Contracts.GatewayParameter[] ToGateway()
        {
            // A null parameter name is sent as "?". Each value goes through GatewayValueConverter
            // so it can be sent over the service contract.
            return this.Select(p => new Restaurant.Contracts.GatewayParameter
            {
                Name = p.ParameterName ?? "?",
                Value = Restaurant.Contracts.GatewayValueConverter.From(p.Value)
            }).ToArray();
        }
    }

    /// <summary>
    /// Holds SQL text and parameters. Every execute method checks for an open connection locally,
    /// then sends a single request keyed by the connection's handle.
    /// </summary>
    public sealed class OleDbCommand : IDisposable
    {
        public OleDbCommand() { }

        public OleDbCommand(string commandText)
        {
            CommandText = commandText;
        }

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public OleDbCommand(string commandText, OleDbConnection connection, OleDbTransaction transaction)
        {
            CommandText = commandText;
            Connection = connection;
            Transaction = transaction;
        }

        public CommandType CommandType { get; set; } = CommandType.Text;
        /// <summary>
        /// Defaults to 30, as in ADO.NET. The methods shown here never read it.
        /// </summary>
        public int CommandTimeout { get; set; } = 30;
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();
        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }

        /// <summary>
        /// Returns the affected-row count reported by the server.
        /// </summary>
        public int ExecuteNonQuery()
        {
            OleDbConnection conn = RequireConnection("ExecuteNonQuery");
            conn.EnsureOpen("ExecuteNonQuery");
            string sql = CommandText;
            // The text and parameters are captured once, so a retry inside Call resends exactly
            // the same request.
            Restaurant.Contracts.GatewayParameter[] parameters = Parameters.ToGateway();
            // This goes through Call, so a dropped connection is retried once with the same
            // statement.
            return GatewayClient.Call(g => g.ExecuteNonQuery(conn.Handle, sql, parameters));
        }

        public object ExecuteScalar()
        {
            OleDbConnection conn = RequireConnection("ExecuteScalar");
            conn.EnsureOpen("ExecuteScalar");
            string sql = CommandText;
            Restaurant.Contracts.GatewayParameter[] parameters = Parameters.ToGateway();
            // The raw result is converted back from the gateway's value form into a .NET object.
            return Restaurant.Contracts.GatewayValueConverter.To(
                GatewayClient.Call(g => g.ExecuteScalar(conn.Handle, sql, parameters)));
        }

        /// <summary>
        /// Reads ahead rather than streaming. The whole result is fetched as a DataSet first, and
        /// the reader walks its first table.
        /// </summary>
        public IDataReader ExecuteReader()
        {
            OleDbConnection conn = RequireConnection("ExecuteReader");
            conn.EnsureOpen("ExecuteReader");
            // Uses the CommandText and Parameters as they are at this moment.
            DataSet result = DataSetXml.Fill(conn.Handle, CommandText, Parameters.ToGateway());
            // When the server returns no tables, the caller still gets a valid reader over an
            // empty table, never null.
            if (result.Tables.Count <= 0)
                return new DataTable().CreateDataReader();
            return result.Tables[0].CreateDataReader();
        }

        public void Cancel() { }

        public void Dispose() { }

        /// <summary>
        /// Guards against a null Connection before it is dereferenced, and throws with the calling
        /// method's name in the message.
        /// </summary>
        private OleDbConnection RequireConnection(string method)
        {
            if (Connection == null)
                throw new InvalidOperationException(method + ": Connection property has not been initialized.");
            return Connection;
        }
    }

    /// <summary>
    /// Fill-only adapter. Every Fill overload runs SelectCommand through the gateway and copies the
    /// first returned table into the caller's table.
    /// </summary>
    public sealed class OleDbDataAdapter : IDisposable
    {
        public OleDbDataAdapter() { }

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        {
            SelectCommand = new OleDbCommand(selectCommandText, connection);
        }

        public OleDbDataAdapter(string selectCommandText, string connectionString)
        {
            SelectCommand = new OleDbCommand(selectCommandText, new OleDbConnection(connectionString));
        }

        public OleDbCommand SelectCommand { get; set; }

        /// <summary>
        /// Unlike OleDbCommand, it does not require an open connection.
        /// </summary>
        private DataSet Query()
        {
            if (SelectCommand == null)
                throw new InvalidOperationException("The SelectCommand property has not been initialized before calling 'Fill'.");
            OleDbConnection conn = SelectCommand.Connection;
            // If the connection is null or closed, the closed-state handle value is sent instead
            // of throwing. What that means is decided by the gateway.
            Guid handle = conn != null && conn.State == ConnectionState.Open ? conn.Handle : Guid.Empty;
            return DataSetXml.Fill(handle, SelectCommand.CommandText, SelectCommand.Parameters.ToGateway());
        }

        /// <summary>
        /// Returns the number of rows appended. It is 0 when the server sends back no tables.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            DataSet result = Query();
            // With no result table, the target is left untouched: no columns are added and no rows
            // change.
            if (result.Tables.Count == 0)
                return 0;
            return DataSetXml.CopyInto(result.Tables[0], dataTable);
        }

        /// <summary>
        /// "Table" is the default source table name, matching the ADO.NET adapter convention.
        /// </summary>
        public int Fill(DataSet dataSet) => Fill(dataSet, "Table");

        public int Fill(DataSet dataSet, string srcTable)
        {
            DataSet result = Query();
            if (result.Tables.Count == 0)
                return 0;
            // Reuses an existing table of that name and appends to it, or adds a new empty table
            // to the DataSet.
            DataTable target = dataSet.Tables.Contains(srcTable) ? dataSet.Tables[srcTable] : dataSet.Tables.Add(srcTable);
            return DataSetXml.CopyInto(result.Tables[0], target);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Turns a gateway Fill response into a DataSet and merges result tables into the caller's
    /// tables.
    /// </summary>
    internal static class DataSetXml
    {
        /// <summary>
        /// Blocks until the gateway returns the whole result as one XML string, with the retry
        /// rules of Call.
        /// </summary>
        public static DataSet Fill(Guid handle, string sql, Restaurant.Contracts.GatewayParameter[] parameters)
        {
            string xml = GatewayClient.Call(g => g.Fill(handle, sql, parameters));
            DataSet dataSet = new DataSet();
            using (StringReader reader = new StringReader(xml))
            {
                // ReadSchema makes the DataSet take its tables and column types from the schema
                // embedded in the XML, so typed columns survive the trip.
                dataSet.ReadXml(reader, XmlReadMode.ReadSchema);
            }
            return dataSet;
        }

        /// <summary>
        /// Appends the source rows to the target and never removes any existing rows. Example: a
        /// target with column A gets a source with A and B and three rows, so B is added, three
        /// rows are appended, and 3 is returned.
        /// </summary>
        public static int CopyInto(DataTable source, DataTable target)
        {
            // Matching is by column name only. An existing target column keeps its own type, and
            // each value is assigned into it.
            foreach (DataColumn column in source.Columns)
            {
                // A missing column is created with the source column's data type.
                if (!target.Columns.Contains(column.ColumnName))
                    target.Columns.Add(column.ColumnName, column.DataType);
            }

            // BeginLoadData turns off notifications, index upkeep and constraint checks during the
            // bulk add. EndLoadData in the finally block restores them even if a row fails.
            target.BeginLoadData();
            try
            {
                // A target column with no matching source column keeps its default value in every
                // row appended here.
                foreach (DataRow sourceRow in source.Rows)
                {
                    DataRow row = target.NewRow();
                    foreach (DataColumn column in source.Columns)
                        row[column.ColumnName] = sourceRow[column];
                    target.Rows.Add(row);
                }
            }
            finally
            {
                target.EndLoadData();
            }
            // Marks the appended rows as Unchanged, so they look freshly loaded rather than
            // pending inserts.
            target.AcceptChanges();
            // The count comes from the source, so it equals the number of rows appended in the
            // loop above.
            return source.Rows.Count;
        }
    }

    /// <summary>
    /// Supplies the terminal identity sent in the request header, and stores the paired key
    /// encrypted with Windows DPAPI (CryptProtectData).
    /// </summary>
    public static class TerminalKey
    {
        public const string HeaderName = "RetailKeyTerminal";
        /// <summary>
        /// DPAPI local-machine scope: the protected key can be read by any account on this
        /// computer, not only the user who paired it.
        /// </summary>
        private const int LocalMachine = 4;
        /// <summary>
        /// DPAPI flag that forbids any user prompt, so protect and unprotect fail instead of
        /// showing UI.
        /// </summary>
        private const int UiForbidden = 1;

        /// <summary>
        /// The description string is stored alongside the encrypted data. No extra entropy is
        /// supplied.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);

        [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);

        /// <summary>
        /// Frees the output buffer that CryptProtectData or CryptUnprotectData allocated.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern nint LocalFree(nint p);

        /// <summary>
        /// An environment variable overrides the folder. If it is unset or empty, a fixed folder
        /// under the machine-wide application data path is used.
        /// </summary>
        public static string KeyFolder
        {
            get
            {
                // The double underscore matches the .NET configuration convention for a nested
                // "Gateway:KeyFolder" setting taken from the environment.
                string folder = Environment.GetEnvironmentVariable("Gateway__KeyFolder");
                if (string.IsNullOrEmpty(folder))
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORRAVIO Restaurant", "Gateway");
                return folder;
            }
        }

        /// <summary>
        /// A paired terminal ("id:key") takes priority. Next comes the local key file's trimmed
        /// contents prefixed with "local:". With neither, it returns null and no header is sent.
        /// This is called for every outgoing message, so it always reflects the current Settings.
        /// </summary>
        public static string Header()
        {
            ClientSettings settings = GatewayClient.Settings;
            // If the stored key cannot be decrypted, Unprotect returns null and it falls back to
            // the local key file rather than failing.
            if (!string.IsNullOrEmpty(settings.TerminalId))
            {
                string key = Unprotect(settings.TerminalKey);
                if (!string.IsNullOrEmpty(key))
                    return settings.TerminalId + ":" + key;
            }
            try
            {
                // Any I/O error while reading the local key is swallowed, and the request goes out
                // without a terminal header.
                string localKeyPath = Path.Combine(KeyFolder, "local.key");
                if (File.Exists(localKeyPath))
                    return "local:" + File.ReadAllText(localKeyPath).Trim();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The trimmed code and the machine name are sent to the gateway, which returns a terminal
        /// id and key. These are saved, with the key encrypted, into a copy of the settings, which
        /// then replaces the live settings.
        /// </summary>
        public static void Pair(string code)
        {
            // This call goes out before pairing, so its header still carries the old or local
            // identity.
            Restaurant.Contracts.PairResult result = GatewayClient.Call(g => g.PairTerminal((code ?? "").Trim(), Environment.MachineName));
            // Works on a clone, so the live Settings object is never changed in place before Save
            // succeeds.
            ClientSettings settings = GatewayClient.Settings.Clone();
            settings.TerminalId = result.TerminalId;
            settings.TerminalKey = Protect(result.TerminalKey);
            settings.Save();
            // Swaps in the new settings and resets the channel. Header reads the new id and key
            // starting with the next message.
            GatewayClient.Reconfigure(settings);
        }

        /// <summary>
        /// Sends bytes through DPAPI in either direction. The input buffer is unmanaged memory
        /// owned by this method, and the output buffer is allocated by Windows and released with
        /// LocalFree.
        /// </summary>
        private static byte[] Crypt(byte[] data, bool protect)
        {
            // At least one byte is allocated, so an empty key still passes a valid pointer, while
            // Size stays 0.
            Blob input = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
            Blob output = default(Blob);
            try
            {
                Marshal.Copy(data, 0, input.Data, data.Length);
                // Only protect passes the machine scope. Unprotect just forbids UI, and the scope
                // is taken from the protected data itself.
                bool ok = protect
                    ? CryptProtectData(ref input, "RetailKey terminal key", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, LocalMachine | UiForbidden, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
                // GetLastWin32Error works here only because the imports set SetLastError = true.
                if (!ok)
                    throw new InvalidOperationException("Windows could not " + (protect ? "protect" : "read") + " the terminal key (error " + Marshal.GetLastWin32Error() + ").");
                byte[] result = new byte[output.Size];
                // The result is copied into managed memory before the finally block frees the
                // native buffer.
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                // Both buffers are freed on success and on failure. The output is freed only if
                // DPAPI actually allocated it.
                Marshal.FreeHGlobal(input.Data);
                // If the call failed, output.Data is still zero from default(Blob), so the output
                // free is skipped.
                if (output.Data != IntPtr.Zero)
                    LocalFree(output.Data);
            }
        }

        /// <summary>
        /// UTF-8 text is encrypted, then stored as Base64 so it fits in the settings as a string.
        /// </summary>
        public static string Protect(string key)
        {
            return Convert.ToBase64String(Crypt(Encoding.UTF8.GetBytes(key), true));
        }

        /// <summary>
        /// Returns null for an empty value, bad Base64 or data this machine cannot decrypt. It
        /// never throws, which lets Header fall back quietly.
        /// </summary>
        private static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return null;
            try
            {
                // Reverses Protect: Base64 decode, DPAPI decrypt, then UTF-8 decode.
                return Encoding.UTF8.GetString(Crypt(Convert.FromBase64String(stored), false));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mirrors the Win32 DATA_BLOB layout, with the byte count first and then a pointer to the
        /// bytes.
        /// </summary>
        private struct Blob
        {
            public int Size;
            public nint Data;
        }
    }

    /// <summary>
    /// Client-only endpoint behavior. Its only effect is to register itself as a message inspector,
    /// and the other interface members do nothing.
    /// </summary>
    internal sealed class TerminalKeyBehavior : IEndpointBehavior, IClientMessageInspector
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        /// <summary>
        /// Registered once per factory, so every channel created from that factory passes through
        /// BeforeSendRequest.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.ClientMessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }

        public void Validate(ServiceEndpoint endpoint) { }

        /// <summary>
        /// Runs on every request, so header values are read at send time rather than when the
        /// channel was built.
        /// </summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // If there is no terminal identity, the request is sent without this header at all.
            string terminal = TerminalKey.Header();
            if (terminal != null)
                request.Headers.Add(MessageHeader.CreateHeader(TerminalKey.HeaderName, "http://norrotec.in/restaurant/2026", terminal));
            // The session header is added only when a token has been set, and both headers use the
            // same XML namespace.
            if (!string.IsNullOrEmpty(GatewayClient.SessionToken))
                request.Headers.Add(MessageHeader.CreateHeader("RetailKeySession", "http://norrotec.in/restaurant/2026", GatewayClient.SessionToken));
            // No correlation state is needed, because AfterReceiveReply does nothing.
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState) { }
    }
}
