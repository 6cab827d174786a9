using System;
using System.ServiceModel;

namespace Restaurant.Contracts;

public static class GatewayInfo
{
    /// <summary>
    /// The namespace is part of the contract's identity on the wire, so both ends must use the same
    /// value.
    /// </summary>
    public const string Namespace = "http://norrotec.in/restaurant/2026";
    /// <summary>
    /// The client and server must agree on this port and the path below to reach each other.
    /// </summary>
    public const int DefaultPort = 8765;
    public const string EndpointPath = "/RestaurantGateway";
}

/// <summary>
/// The same contract both ends obey. The client translates the database
/// calls its forms make into these; the server is the only process that
/// opens the database file itself.
/// </summary>
[ServiceContract(Namespace = GatewayInfo.Namespace)]
public interface IDataGateway
{
    /// <summary>
    /// This operation declares no fault contract, so a server error reaches the client as an
    /// untyped fault rather than a GatewayFault. WCF also rejects overloaded operation names on one
    /// contract.
    /// </summary>
    [OperationContract] ServerInfo GetServerInfo();

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    Guid OpenConnection();

    /// <summary>
    /// Also declares no fault contract, so a failure here does not arrive as a GatewayFault.
    /// </summary>
    [OperationContract]
    void CloseConnection(Guid connection);

    /// <summary>
    /// The transaction belongs to the connection named by the Guid. Commit and rollback need the
    /// same Guid.
    /// </summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void BeginTransaction(Guid connection);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void CommitTransaction(Guid connection);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void RollbackTransaction(Guid connection);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    int ExecuteNonQuery(Guid connection, string sql, GatewayParameter[] parameters);

    /// <summary>First column of the first row.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    GatewayValue ExecuteScalar(Guid connection, string sql, GatewayParameter[] parameters);

    /// <summary>The whole result set, as text.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    string Fill(Guid connection, string sql, GatewayParameter[] parameters);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupInfo CreateBackup();

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupInfo[] ListBackups();

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupInfo RestoreBackup(string fileName);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupOverview GetBackupOverview();

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupResult RunBackup(string user);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupCheck VerifyBackup(string path);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupResult RestoreFromBackup(string path, string user, string password);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void DeleteBackup(string path, string user, string password);

    /// <summary>Saves the backup schedule and where copies go.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    BackupSettings SaveBackupSettings(BackupSettings settings, string user, string password);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    DestinationStatus TestBackupDestination(string folder);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    LicenceStatus GetLicenceStatus();

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    LicenceStatus ActivateLicence(string key);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    SoftwareUpdateStatus GetUpdateStatus(bool busy);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    SoftwareUpdateStatus CheckForUpdates(string user);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    SoftwareUpdateStatus ScheduleUpdate(string action, string user, string password);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    SoftwareUpdateStatus SaveUpdateSettings(UpdateSettings settings, string user, string password);

    /// <summary>The update package, one chunk at a time.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    byte[] GetUpdatePackage(string version, long offset, int count);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    TerminalAccessInfo GetTerminalAccess();

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    PairingCodeInfo CreatePairingCode(string user, string password);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    PairResult PairTerminal(string code, string pcName);

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    TerminalInfo[] ListTerminals();

    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void RemoveTerminal(string id, string user, string password);

    /// <summary>The login form's one question: is this user and password a live
    /// account right now.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    LoginResult VerifyLogin(string user, string password);

    /// <summary>Whether a password is the ADMIN account's.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    bool CheckAdminPassword(string password);

    /// <summary>Whether ADMIN is still on its factory password.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    bool AdminHasFactoryPassword();

    /// <summary>A signed-in user's own change: the current password plus the
    /// new one.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void ChangeOwnPassword(string user, string currentPassword, string newPassword);

    /// <summary>Set a user's password without knowing theirs.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void SetUserPassword(int userId, string newPassword);

    /// <summary>Set a user's manager PIN.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    void SetUserPin(int userId, string pin);

    /// <summary>Who a manager PIN belongs to.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    string CheckManagerPin(string pin);

    /// <summary>The users with a manager PIN set.</summary>
    [OperationContract] [FaultContract(typeof(GatewayFault))]
    string[] ManagerPinHolders();
}
