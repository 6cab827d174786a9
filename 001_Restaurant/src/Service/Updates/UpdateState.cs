/*
 * Holds three plain data records for the update flow: the service's update status, the job handed
 * to the updater, and the result it writes back. Updater.Run deserializes UpdateJob from a JSON
 * file and serializes UpdateResult to update-result.json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Restaurant.Contracts;

namespace Restaurant.Service.Updates;

public sealed class UpdateState
{
    public string Phase { get; set; } = "Idle";
    public string Message { get; set; } = "";
    public DateTime? LastCheck { get; set; }
    public bool LastCheckOk { get; set; }
    public string LastCheckMessage { get; set; } = "";
    public string SignedFeed { get; set; } = "";
    public string FeedGenerated { get; set; } = "";
    public string AvailableVersion { get; set; } = "";
    public string ReadyFile { get; set; } = "";
    public string ScheduleKind { get; set; } = "";
    public DateTime? ScheduledFor { get; set; }
    public DateTime? InstallStartsAt { get; set; }
    public DateTime? DeferredUntil { get; set; }
    public string DeferredVersion { get; set; } = "";
    public List<string> SkipVersions { get; set; } = new();

    public UpdateState Copy()
    {
        // MemberwiseClone alone would leave both objects sharing one SkipVersions list, so the
        // list is copied; the other members are strings or value types.
        var clone = (UpdateState)MemberwiseClone();
        clone.SkipVersions = new List<string>(SkipVersions);
        return clone;
    }
}

/// <summary>The update job read by the updater.</summary>
public sealed class UpdateJob
{
    public string TargetVersion { get; set; } = "";
    public string Package { get; set; } = "";
    public string TargetProductCode { get; set; } = "";
    public string PreviousVersion { get; set; } = "";
    public string PreviousPackage { get; set; } = "";
    public string PreviousProductCode { get; set; } = "";
    /// <summary>
    /// When not empty, Updater passes this as ADDLOCAL while reinstalling the previous package
    /// during rollback.
    /// </summary>
    public string Features { get; set; } = "";
    public string BackupPath { get; set; } = "";
    public int HealthPort { get; set; }
    public string Folder { get; set; } = "";
    public DateTime Started { get; set; }
    public string LogFolder { get; set; } = "";
}

/// <summary>update-result.json: written by the updater.</summary>
public sealed class UpdateResult
{
    public string Version { get; set; } = "";
    /// <summary>
    /// Updater sets "Installed", "NotInstalled", "RolledBack" or "RollbackFailed"; only "Installed"
    /// gives exit code 0.
    /// </summary>
    public string Outcome { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Set when msiexec returns 1641 or 3010; the install then still counts as successful.
    /// </summary>
    public bool RestartNeeded { get; set; }
    public DateTime Time { get; set; }
}
