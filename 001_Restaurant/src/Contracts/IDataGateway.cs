/*
 * Defines the service contract that clients call over CoreWCF. Shared constants give the
 * contract's XML namespace, a default port and an endpoint path. Data calls work on a Guid handle:
 * OpenConnection returns it, the transaction and SQL calls take it, and CloseConnection releases
 * it. Other operations cover backups, licence, software updates, terminal pairing and login
 * checks. Every operation except GetServerInfo and CloseConnection declares GatewayFault as its
 * typed fault.
 */
using System;
using CoreWCF;

namespace Restaurant.Contracts
{
    /// <summary>
    /// Constants referenced by the contract attribute below, so the host and clients read one
    /// shared definition.
    /// </summary>
    public static class GatewayInfo
    {
        public const string Namespace = "http://norrotec.in/restaurant/2026";
        public const int DefaultPort = 8765;
        public const string EndpointPath = "/RestaurantGateway";
    }

    /// <summary>
    /// The contract namespace is part of every message on the wire, so changing
    /// GatewayInfo.Namespace breaks clients built against the old value.
    /// </summary>
    [ServiceContract(Namespace = GatewayInfo.Namespace)]
    public interface IDataGateway
    {
        [OperationContract]
        ServerInfo GetServerInfo();

        /// <summary>
        /// The returned Guid is the handle that each transaction and SQL operation below must
        /// receive.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        Guid OpenConnection();

        /// <summary>
        /// This operation declares no fault contract, so a failure here does not reach the client
        /// as a typed GatewayFault.
        /// </summary>
        [OperationContract]
        void CloseConnection(Guid connection);

        /// <summary>
        /// Begin, commit and rollback are keyed only by the connection handle, so a transaction
        /// belongs to the connection that opened it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void BeginTransaction(Guid connection);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void CommitTransaction(Guid connection);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void RollbackTransaction(Guid connection);

        /// <summary>
        /// The SQL text and its parameter array travel separately, so values reach the server as
        /// GatewayParameter items and are not spliced into the SQL string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        int ExecuteNonQuery(Guid connection, string sql, GatewayParameter[] parameters);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        GatewayValue ExecuteScalar(Guid connection, string sql, GatewayParameter[] parameters);

        /// <summary>
        /// Unlike ExecuteScalar, the result comes back as a single string, so the caller must parse
        /// it into rows.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        string Fill(Guid connection, string sql, GatewayParameter[] parameters);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupInfo CreateBackup();

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupInfo[] ListBackups();

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupInfo RestoreBackup(string fileName);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupOverview GetBackupOverview();

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupResult RunBackup(string user);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupCheck VerifyBackup(string path);

        /// <summary>
        /// Restore, delete and settings changes carry a user and a password on each call. The
        /// earlier backup operations take at most a user name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupResult RestoreFromBackup(string path, string user, string password);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void DeleteBackup(string path, string user, string password);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        BackupSettings SaveBackupSettings(BackupSettings settings, string user, string password);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        DestinationStatus TestBackupDestination(string folder);

        // Licence
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        LicenceStatus GetLicenceStatus();

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        LicenceStatus ActivateLicence(string key);

        // Update system
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        SoftwareUpdateStatus GetUpdateStatus(bool busy);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        SoftwareUpdateStatus CheckForUpdates(string user);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        SoftwareUpdateStatus ScheduleUpdate(string action, string user, string password);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        SoftwareUpdateStatus SaveUpdateSettings(UpdateSettings settings, string user, string password);

        /// <summary>
        /// The offset and count let a client download a package in pieces: for example, offset 0
        /// and count 65536, then offset 65536, and so on until a call returns fewer bytes.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        byte[] GetUpdatePackage(string version, long offset, int count);

        // Terminals
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        TerminalAccessInfo GetTerminalAccess();

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        PairingCodeInfo CreatePairingCode(string user, string password);

        /// <summary>
        /// Pairing takes only the code from CreatePairingCode and a PC name, with no password.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        PairResult PairTerminal(string code, string pcName);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        TerminalInfo[] ListTerminals();

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void RemoveTerminal(string id, string user, string password);

        // Auth gateway
        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        LoginResult VerifyLogin(string user, string password);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        bool CheckAdminPassword(string password);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        bool AdminHasFactoryPassword();

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void ChangeOwnPassword(string user, string currentPassword, string newPassword);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void SetUserPassword(int userId, string newPassword);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        void SetUserPin(int userId, string pin);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        string CheckManagerPin(string pin);

        [OperationContract]
        [FaultContract(typeof(GatewayFault))]
        string[] ManagerPinHolders();
    }
}
