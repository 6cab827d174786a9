/*
 * Publishes and consumes a signed release feed, and checks installer packages against it. Sign
 * serialises a ReleaseFeed once, signs those bytes and wraps both in a SignedFeed as Base64.
 * Verify reverses this: it checks the signature on the exact decoded bytes before it parses the
 * feed and tests the product id. Pick then narrows the feed to the single release one installation
 * should take, using status, channel, version bounds, a stable rollout bucket and a skip list.
 * MsiInfo calls Windows Installer through P/Invoke to find the installed product by upgrade code
 * and list its local features. It also reads a package's Property table, so Matches can confirm
 * that a downloaded file is this product at the expected version.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Restaurant.Contracts;

namespace Restaurant.Updates;

/// <summary>The signed release document for TORRAVIO Restaurant POS, signed by TORRAVIO Infotech.</summary>
public sealed class ReleaseFeed
{
    /// <summary>
    /// The default equals ProductId, so a feed built in code passes Verify's product check.
    /// </summary>
    [JsonPropertyName("product")] public string Product { get; set; } = UpdateFormat.ProductId;
    [JsonPropertyName("generated")] public string Generated { get; set; } = "";
    [JsonPropertyName("releases")] public List<Release> Releases { get; set; } = new();
}

public sealed class Release
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("channel")] public string Channel { get; set; } = "stable";
    /// <summary>
    /// Pick takes only "published" releases, or "testing" ones on the beta channel, so a release
    /// left at "draft" is never offered.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "draft";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>
    /// "0.0.0" as the minimum means every installed version qualifies.
    /// </summary>
    [JsonPropertyName("minimumVersion")] public string MinimumVersion { get; set; } = "0.0.0";
    [JsonPropertyName("minimumClientVersion")] public string MinimumClientVersion { get; set; } = "0.0.0";
    /// <summary>Percentage of installations to receive it, 0 to 100.</summary>
    [JsonPropertyName("rollout")] public int Rollout { get; set; } = 100;
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}

/// <summary>What is actually published: the feed payload and a signature over it.</summary>
public sealed class SignedFeed
{
    /// <summary>
    /// Base64 of the exact bytes that were signed, so re-serialising the feed cannot break the
    /// signature.
    /// </summary>
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
}

/// <summary>The publication format of a signed update.</summary>
public static class UpdateFormat
{
    public const string ProductId = "TORRAVIO-RESTAURANT-POS";
    public const string ProductName = "RetailKey Dine";
    public const string FormerProductName = "TORRAVIO Restaurant POS";
    /// <summary>
    /// MsiInfo.Installed uses this to find the installed product, and Matches uses it to identify a
    /// package.
    /// </summary>
    public const string UpgradeCode = "{6B1F7C2E-4D3A-4F0B-9C8E-2A51D7E3B9A4}";

    /// <summary>
    /// Base64 SubjectPublicKeyInfo in the form ImportSubjectPublicKeyInfo expects; used only when
    /// the assembly carries no UpdatePublicKey metadata.
    /// </summary>
    public const string TorravioPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqCDMYkrA1WPkmbt9eU7irnkja1SdlyCQtfHrtrm1sWuC5fCL7iSOcGFjQgAl9jZfn/yHtZfLsAlYvbaOOq6UUQ==";

    public const string TorravioFeedUrl = "https://www.norrotec.example/updates/restaurant-pos/releases.json";

    /// <summary>The key and address that ship inside the program.</summary>
    public static (string PublicKey, string FeedUrl) BuiltIn(Assembly assembly)
    {
        // An AssemblyMetadata value that is missing or empty falls back to the constant, so one
        // build can point at another key or feed without code changes.
        string? key = AssemblyMeta(assembly, "UpdatePublicKey");
        string? url = AssemblyMeta(assembly, "UpdateFeedUrl");
        return (key is { Length: > 0 } ? key : TorravioPublicKey,
                url is { Length: > 0 } ? url : TorravioFeedUrl);
    }

    /// <summary>Where a programme is allowed to be told to download an update from.</summary>
    public static bool AllowedUrl(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// <summary>Signs a feed. JSON is never byte-stable, so the exact text that was signed is what ships.</summary>
    public static string Sign(ReleaseFeed feed, ECDsa privateKey)
    {
        // The indented JSON is serialised once, and these same bytes are both signed and shipped.
        byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(feed, new JsonSerializerOptions { WriteIndented = true }));
        byte[] signature = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new SignedFeed
        {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(signature)
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Reads and verifies a signed feed. The signature covers the exact payload bytes.</summary>
    public static ReleaseFeed? Verify(string signedJson, string publicKeyBase64, out string reason)
    {
        reason = "";
        SignedFeed? signed;
        try { signed = JsonSerializer.Deserialize<SignedFeed>(signedJson); }
        catch (JsonException) { reason = "The update information is damaged."; return null; }
        // Only an empty Payload is checked here; an empty Signature simply fails verification
        // below.
        if (signed is null || signed.Payload.Length == 0) { reason = "The update information is empty."; return null; }

        byte[] payload, signature;
        try { payload = Convert.FromBase64String(signed.Payload); signature = Convert.FromBase64String(signed.Signature); }
        catch (FormatException) { reason = "The update information is damaged."; return null; }

        using ECDsa key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        // Verification runs on the decoded payload bytes, before they are parsed as JSON.
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            reason = "The update information is not signed by TORRAVIO Infotech; it was ignored.";
            return null;
        }

        ReleaseFeed? feed;
        try { feed = JsonSerializer.Deserialize<ReleaseFeed>(payload); }
        catch (JsonException) { reason = "The update information cannot be read."; return null; }
        // A correctly signed feed is still rejected when its product id differs, so a feed signed
        // for another product with the same key is refused.
        if (feed is null || feed.Product != ProductId) { reason = "The update information is for another product."; return null; }
        return feed;
    }

    /// <summary>Lenient version parsing: a bad value counts as 0.0.0.</summary>
    public static Version ParseVersion(string s) => Version.TryParse((s ?? "").Trim(), out Version? v) ? Normalize(v) : new Version(0, 0, 0);

    /// <summary>
    /// Turns an undefined component (-1) into 0 and drops the revision, so versions compare on
    /// exactly three parts.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>The installation's rollout bucket, 0 to 99: a fixed function of the installation
    /// and the version, so it never changes between checks.</summary>
    public static int RolloutBucket(string installationCode, string version)
        => (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(installationCode + "|" + version)), 0) % 100);

    /// <summary>The release an installation should move to now, if any.</summary>
    public static Release? Pick(ReleaseFeed feed, string installedVersion, string channel, string installationCode,
                                IEnumerable<string>? skipVersions = null)
    {
        // Example: installed 2.1.0, and the feed has 2.2.0 (published, stable, rollout 100) and
        // 2.3.0 (testing, beta). A stable installation gets 2.2.0. A beta installation gets 2.3.0
        // if it is inside that release's rollout, otherwise 2.2.0. If nothing passes every filter,
        // the result is null.
        Version installed = ParseVersion(installedVersion);
        // Skipped versions are matched as exact strings, so "2.2" does not skip a release written
        // as "2.2.0".
        HashSet<string> skip = new(skipVersions ?? Enumerable.Empty<string>());
        return feed.Releases
            .Where(r => r.Status == "published" || (channel == "beta" && r.Status == "testing"))
            .Where(r => r.Channel == "stable" || (channel == "beta" && r.Channel == "beta"))
            .Where(r => ParseVersion(r.Version) > installed)
            .Where(r => installed >= ParseVersion(r.MinimumVersion))
            .Where(r => RolloutBucket(installationCode, r.Version) < Math.Clamp(r.Rollout, 0, 100))
            .Where(r => !skip.Contains(r.Version))
            .OrderByDescending(r => ParseVersion(r.Version))
            .FirstOrDefault();
    }

    public static string Sha256File(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Convert.ToHexString writes uppercase hex digits without separators.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string? AssemblyMeta(Assembly assembly, string name)
        => assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == name)?.Value;
}

/// <summary>Reads an installer's own identity with Windows Installer, not by parsing the file.</summary>
public static class MsiInfo
{
    /// <summary>
    /// Each of these Windows Installer functions returns 0 on success, and every handle they open
    /// must be released with MsiCloseHandle.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiOpenDatabase(string path, IntPtr persist, out IntPtr handle);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiDatabaseOpenView(IntPtr db, string query, out IntPtr view);
    [DllImport("msi.dll")] private static extern int MsiViewExecute(IntPtr view, IntPtr record);
    [DllImport("msi.dll")] private static extern int MsiViewFetch(IntPtr view, out IntPtr record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiRecordGetString(IntPtr record, int field, StringBuilder value, ref int size);
    [DllImport("msi.dll")] private static extern int MsiCloseHandle(IntPtr handle);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder productCode);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryFeatureState(string product, string feature);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int size);

    /// <summary>The currently installed product sharing this product's upgrade code, if any.</summary>
    public static (string Code, string Version)? Installed()
    {
        // A braced product-code GUID is 38 characters, so 39 leaves room for the terminating null.
        StringBuilder code = new(39);
        // Index 0 asks for the first related product only; a nonzero result, for example when
        // nothing is installed, gives null.
        if (MsiEnumRelatedProducts(UpdateFormat.UpgradeCode, 0, 0, code) != 0) return null;
        int size = 64;
        StringBuilder version = new(size);
        MsiGetProductInfo(code.ToString(), "VersionString", version, ref size);
        return (code.ToString(), version.ToString());
    }

    /// <summary>Features actually present, as a comma-separated feature list.</summary>
    public static string? InstalledFeatures(string productCode)
    {
        const int Local = 3; /* INSTALLSTATE_LOCAL */
        // Only these four feature names are queried. A feature counts only when it is installed
        // locally, and if none is, the result is an empty string.
        var present = new[] { "Complete", "ServerFeature", "LanAccessFeature", "ClientFeature" }
            .Where(f => MsiQueryFeatureState(productCode, f) == Local);
        return string.Join(",", present);
    }

    /// <summary>The identifying properties of an MSI package, or null if it cannot be opened as one.</summary>
    public static Dictionary<string, string>? Read(string path)
    {
        if (MsiOpenDatabase(path, IntPtr.Zero, out IntPtr database) != 0) return null;
        try
        {
            // Keys compare without regard to case. A property that is absent or cannot be read is
            // simply missing from the result.
            Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
            foreach (string name in new[] { "ProductName", "ProductVersion", "UpgradeCode", "ProductCode" })
            {
                // The queried names come from the fixed list above.
                if (MsiDatabaseOpenView(database, $"SELECT `Value` FROM `Property` WHERE `Property`='{name}'", out IntPtr view) != 0) continue;
                try
                {
                    MsiViewExecute(view, IntPtr.Zero);
                    // When the property row is missing the fetch fails, and continue still runs
                    // the outer finally, which closes the view.
                    if (MsiViewFetch(view, out IntPtr record) != 0) continue;
                    try
                    {
                        int size = 512;
                        StringBuilder value = new(size);
                        // A value longer than the 512-character buffer makes the call return
                        // nonzero, so that property is left out.
                        if (MsiRecordGetString(record, 1, value, ref size) == 0) values[name] = value.ToString();
                    }
                    finally { MsiCloseHandle(record); }
                }
                finally { MsiCloseHandle(view); }
            }
            return values;
        }
        finally { MsiCloseHandle(database); }
    }

    /// <summary>True when the package is this product at exactly the expected version.</summary>
    public static bool Matches(string path, string expectedVersion, out string reason)
    {
        reason = "";
        Dictionary<string, string>? info = Read(path);
        if (info is null) { reason = "The package is not a valid installer."; return false; }
        // A missing UpgradeCode compares as null and fails. The product name must equal the
        // current or the former name exactly, with case counted.
        if (!string.Equals(info.GetValueOrDefault("UpgradeCode"), UpdateFormat.UpgradeCode, StringComparison.OrdinalIgnoreCase)
            || (info.GetValueOrDefault("ProductName") != UpdateFormat.ProductName
                && info.GetValueOrDefault("ProductName") != UpdateFormat.FormerProductName))
        {
            reason = "The package is not RetailKey Dine."; return false;
        }
        // Both sides go through ParseVersion, so "3.1" matches "3.1.0", and a package with no
        // ProductVersion counts as 0.0.0.
        if (UpdateFormat.ParseVersion(info.GetValueOrDefault("ProductVersion") ?? "") != UpdateFormat.ParseVersion(expectedVersion))
        {
            reason = $"The package is version {info.GetValueOrDefault("ProductVersion")}, not {expectedVersion}."; return false;
        }
        return true;
    }
}
