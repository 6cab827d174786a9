/*
 * Data-contract types for the service's messages: sign-in and terminal pairing results, update
 * settings, status and history, licence status, and backup settings and entries. Each class is a
 * plain property bag. Each class uses the same DataContract namespace, and every property is a
 * DataMember, so a client must use that namespace to read the messages. The property initializers
 * only give defaults to objects built in code. DataContractSerializer runs no constructors or
 * initializers when it reads a message, so a missing member arrives as null or zero, not as the
 * default shown here.
 */
using System.Runtime.Serialization;

namespace Restaurant.Contracts;

/// <summary>Result of signing in.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class LoginResult
{
    [DataMember] public bool Ok { get; set; }
    [DataMember] public int UserAutoID { get; set; }
    [DataMember] public string UserName { get; set; } = "";
    [DataMember] public string UserType { get; set; } = "";
    /// <summary>Issued at sign-in.</summary>
    [DataMember] public string SessionToken { get; set; } = "";
}

/// <summary>Whether a PC is paired with this server.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class TerminalAccessInfo
{
    [DataMember] public bool Paired { get; set; }
    /// <summary>
    /// Nullable, so a status without a grace period carries no date rather than a default one.
    /// </summary>
    [DataMember] public System.DateTime? GraceUntil { get; set; }
}

[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class PairingCodeInfo
{
    [DataMember] public string Code { get; set; } = "";
    /// <summary>
    /// Not nullable, so if it is never set it is sent as DateTime.MinValue.
    /// </summary>
    [DataMember] public System.DateTime ValidUntil { get; set; }
}

/// <summary>The result of pairing a new PC with this server.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class PairResult
{
    [DataMember] public string TerminalId { get; set; } = "";
    [DataMember] public string TerminalKey { get; set; } = "";
}

/// <summary>A PC that this server has paired.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class TerminalInfo
{
    [DataMember] public string Id { get; set; } = "";
    [DataMember] public string Name { get; set; } = "";
    [DataMember] public string Address { get; set; } = "";
    [DataMember] public System.DateTime PairedAt { get; set; }
    /// <summary>
    /// Nullable, unlike PairedAt, so a PC with no recorded contact can be sent without a date.
    /// </summary>
    [DataMember] public System.DateTime? LastSeen { get; set; }
}

/// <summary>What this PC does about updates.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class UpdateSettings
{
    [DataMember] public bool AutoCheck { get; set; } = true;
    /// <summary>
    /// UpdateFormat.Pick compares this text. "beta" also admits testing-status and beta-channel
    /// releases. Any other value, including the default "stable", sees only published stable
    /// releases.
    /// </summary>
    [DataMember] public string Channel { get; set; } = "stable";
    /// <summary>
    /// A time of day kept as hours-and-minutes text; nothing in this class parses or checks it.
    /// </summary>
    [DataMember] public string InstallTime { get; set; } = "01:00";
}

/// <summary>One entry in the update history.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class UpdateHistoryItem
{
    [DataMember] public System.DateTime Time { get; set; }
    [DataMember] public string Event { get; set; } = "";
    [DataMember] public string Version { get; set; } = "";
    [DataMember] public bool Success { get; set; }
    [DataMember] public string Message { get; set; } = "";
    [DataMember] public string User { get; set; } = "";
}

/// <summary>The update state of this installation, and what the service is doing about it.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class SoftwareUpdateStatus
{
    [DataMember] public bool FeedConfigured { get; set; }
    [DataMember] public string InstalledVersion { get; set; } = "";
    [DataMember] public System.DateTime? LastCheck { get; set; }
    [DataMember] public bool LastCheckOk { get; set; }
    [DataMember] public string LastCheckMessage { get; set; } = "";

    /// <summary>
    /// Free text that starts as "Idle"; this class enforces no set of allowed phases.
    /// </summary>
    [DataMember] public string Phase { get; set; } = "Idle";
    [DataMember] public string Message { get; set; } = "";

    [DataMember] public string AvailableVersion { get; set; } = "";
    [DataMember] public string AvailableDate { get; set; } = "";
    [DataMember] public string AvailableNotes { get; set; } = "";
    [DataMember] public bool Mandatory { get; set; }
    /// <summary>
    /// Progress can be worked out as DownloadedBytes over AvailableSize: for example, 5,000,000 of
    /// 20,000,000 bytes is 25 percent.
    /// </summary>
    [DataMember] public long AvailableSize { get; set; }
    [DataMember] public long DownloadedBytes { get; set; }
    [DataMember] public bool Ready { get; set; }
    [DataMember] public System.DateTime? ScheduledFor { get; set; }
    [DataMember] public System.DateTime? InstallStartsAt { get; set; }
    [DataMember] public System.DateTime? DeferredUntil { get; set; }
    [DataMember] public string MinimumClientVersion { get; set; } = "";
    [DataMember] public string PackageSha256 { get; set; } = "";
    [DataMember] public bool PackageForTerminals { get; set; }
    [DataMember] public long PackageSize { get; set; }

    /// <summary>
    /// Settings is the only reference-type member with no initializer, so it stays null until
    /// assigned, even on objects built in code.
    /// </summary>
    [DataMember] public UpdateSettings Settings { get; set; }
    /// <summary>
    /// Starts as a shared empty array rather than null, so new objects can be enumerated without a
    /// null check.
    /// </summary>
    [DataMember] public UpdateHistoryItem[] History { get; set; } = System.Array.Empty<UpdateHistoryItem>();

    /// <summary>The signed document.</summary>
    [DataMember] public string SignedFeed { get; set; } = "";
}

/// <summary>What the programme may do right now under its licence.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class LicenceStatus
{
    /// <summary>
    /// Several members share names with LicencePayload, but AmcUntil here is a nullable DateTime,
    /// while the key carries it as text.
    /// </summary>
    [DataMember] public string State { get; set; } = "";
    [DataMember] public bool BillingAllowed { get; set; }
    [DataMember] public int DaysLeft { get; set; }
    [DataMember] public System.DateTime? TrialEnds { get; set; }
    [DataMember] public string Message { get; set; } = "";
    [DataMember] public string InstallationCode { get; set; } = "";
    /// <summary>The customer the current key was issued to.</summary>
    [DataMember] public string LicensedTo { get; set; } = "";
    [DataMember] public int Pcs { get; set; }
    [DataMember] public string Edition { get; set; } = "";
    [DataMember] public System.DateTime? AmcUntil { get; set; }
    [DataMember] public bool AmcExpired { get; set; }
    [DataMember] public string KeyId { get; set; } = "";
    [DataMember] public bool ExistingCustomer { get; set; }
    [DataMember] public int ActivePcs { get; set; }
}

/// <summary>When and where backups are written.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class BackupSettings
{
    [DataMember] public bool AutoEnabled { get; set; } = true;
    /// <summary>
    /// Also a time of day stored as text. KeepAutomatic is a plain int with a default of 30 and no
    /// range check here.
    /// </summary>
    [DataMember] public string DailyTime { get; set; } = "23:30";
    [DataMember] public int KeepAutomatic { get; set; } = 30;
    [DataMember] public string SecondFolder { get; set; } = "";
}

/// <summary>One backup file.</summary>
[DataContract(Namespace = "http://norrotec.example/restaurant/2026")]
public class BackupEntry
{
    [DataMember] public string FileName { get; set; } = "";
    [DataMember] public string Folder { get; set; } = "";
    [DataMember] public string FullPath { get; set; } = "";
    [DataMember] public long SizeBytes { get; set; }
    [DataMember] public System.DateTime Created { get; set; }
    [DataMember] public string Kind { get; set; } = "";
    [DataMember] public string AppVersion { get; set; } = "";
    [DataMember] public string CreatedBy { get; set; } = "";
    [DataMember] public int SchemaVersion { get; set; }
    [DataMember] public int Bills { get; set; }
    [DataMember] public string LastBill { get; set; } = "";
    [DataMember] public System.DateTime? LastBillDate { get; set; }
    [DataMember] public bool HasPictures { get; set; }
    [DataMember] public bool SecondCopy { get; set; }
}
