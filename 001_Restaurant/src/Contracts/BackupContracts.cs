/*
 * Plain data-contract classes, serialized in one shared contract namespace, that carry backup
 * listings, history, operation results, file checks and destination checks. String and array
 * members start as empty values, so a freshly built or partly filled object has no null strings or
 * arrays; only the members marked nullable can be absent.
 */
using System.Runtime.Serialization;

namespace Restaurant.Contracts;

/// <summary>
/// The contract namespace is part of the serialized element names, so every class here and both
/// ends of the exchange must use the same value for a payload to deserialize.
/// </summary>
[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class BackupHistoryItem
{
    [DataMember] public DateTime Time { get; set; }
    [DataMember] public string Operation { get; set; } = "";
    [DataMember] public string Kind { get; set; } = "";
    [DataMember] public string FileName { get; set; } = "";
    [DataMember] public string Destination { get; set; } = "";
    /// <summary>
    /// A long keeps sizes above the 2 GB limit of an int.
    /// </summary>
    [DataMember] public long SizeBytes { get; set; }
    [DataMember] public bool Success { get; set; }
    [DataMember] public string Verification { get; set; } = "";
    [DataMember] public string Error { get; set; } = "";
    [DataMember] public string User { get; set; } = "";
    [DataMember] public string AppVersion { get; set; } = "";
}

[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class BackupOverview
{
    [DataMember] public BackupSettings Settings { get; set; } = new();
    /// <summary>
    /// The empty-array default means a client can enumerate Backups without a null check even when
    /// none are listed.
    /// </summary>
    [DataMember] public BackupEntry[] Backups { get; set; } = Array.Empty<BackupEntry>();
    [DataMember] public BackupHistoryItem[] History { get; set; } = Array.Empty<BackupHistoryItem>();
    /// <summary>
    /// Nullable so that "no value" can be sent, rather than the default DateTime standing in for a
    /// real time.
    /// </summary>
    [DataMember] public DateTime? LastSuccess { get; set; }
    [DataMember] public DateTime? NextAutomatic { get; set; }
    /// <summary>
    /// Reuses the history record type, so the same fields that describe a history row are available
    /// for the latest failure.
    /// </summary>
    [DataMember] public BackupHistoryItem? LastFailure { get; set; }
    [DataMember] public string PrimaryFolder { get; set; } = "";
    [DataMember] public string ServerMachine { get; set; } = "";
    [DataMember] public string[] Warnings { get; set; } = Array.Empty<string>();
}

[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class BackupResult
{
    [DataMember] public bool Success { get; set; }
    [DataMember] public string Message { get; set; } = "";
    [DataMember] public BackupEntry? Backup { get; set; }
    [DataMember] public string[] Warnings { get; set; } = Array.Empty<string>();
    /// <summary>Path of the automatic safety copy taken before a restore, if any.</summary>
    [DataMember] public string SafetyCopy { get; set; } = "";
}

[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class BackupCheck
{
    [DataMember] public bool Valid { get; set; }
    [DataMember] public string Message { get; set; } = "";
    [DataMember] public BackupEntry? Backup { get; set; }
    [DataMember] public string[] Problems { get; set; } = Array.Empty<string>();
    [DataMember] public int CurrentBills { get; set; }
    /// <summary>
    /// Nullable so that a missing date is not sent as the default DateTime.
    /// </summary>
    [DataMember] public DateTime? CurrentLastBillDate { get; set; }
    [DataMember] public string CurrentLastBill { get; set; } = "";
}

[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class DestinationStatus
{
    [DataMember] public bool Ok { get; set; }
    [DataMember] public string Message { get; set; } = "";
    /// <summary>
    /// A long, for the same reason as the file sizes.
    /// </summary>
    [DataMember] public long FreeBytes { get; set; }
    [DataMember] public bool SameDiskAsDatabase { get; set; }
    [DataMember] public string DriveType { get; set; } = "";
}

[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class BackupInfo
{
    [DataMember] public string FileName { get; set; } = "";
    [DataMember] public string Folder { get; set; } = "";
    [DataMember] public long SizeBytes { get; set; }
    [DataMember] public DateTime Created { get; set; }
    [DataMember] public string Kind { get; set; } = "";
    [DataMember] public string SafetyCopy { get; set; } = "";
}
