/*
 * Describes one backup: header fields, the files it holds with their size, SHA-256 hash and role,
 * table row counts, and a bill summary. Strings and collections start non-null, so a partly filled
 * instance has no null members.
 */
using System.Collections.Generic;

namespace Restaurant.Service.Backup
{
    public sealed class BackupManifest
    {
        /// <summary>
        /// New instances carry format 1 through FormatVersion's initializer. This lets readers tell
        /// which layout they hold.
        /// </summary>
        public const int CurrentFormat = 1;
        public const string ProductName = "TORRAVIO Restaurant POS";

        public int FormatVersion { get; set; } = CurrentFormat;
        public string Product { get; set; } = ProductName;
        public string BackupName { get; set; } = "";
        public string Kind { get; set; } = "";            // automatic | manual
        public string AppVersion { get; set; } = "";
        public string DatabaseType { get; set; } = "Microsoft Jet 4.0 (.mdb)";
        public System.DateTime CreatedLocal { get; set; }
        public System.DateTime CreatedUtc { get; set; }
        public string CreatedBy { get; set; } = "";
        public string Machine { get; set; } = "";
        public List<ManifestFile> Files { get; set; } = new();
        public Dictionary<string, int> RowCounts { get; set; } = new();
        public int SchemaVersion { get; set; }
        public int Bills { get; set; }
        public System.DateTime? LastBillDate { get; set; }
        public string LastBill { get; set; } = "";
    }

    public sealed class ManifestFile
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        /// <summary>
        /// The hash is kept together with Size, so a file can be checked against both.
        /// </summary>
        public string Sha256 { get; set; } = "";
        public string Role { get; set; } = "";
    }
}
