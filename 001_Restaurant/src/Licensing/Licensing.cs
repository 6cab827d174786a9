/*
 * Turns a licence payload into a pasteable key and back again. Sign serialises LicencePayload to
 * compact JSON and signs those exact bytes with ECDSA over SHA-256. It then joins the prefix, body
 * and signature using padding-free URL-safe Base64. Verify undoes each step and parses the JSON
 * only after the signature matches. InstallationCode derives a short, typeable code from a machine
 * identifier.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Restaurant.Licensing;

/// <summary>What a licence key says.</summary>
public sealed class LicencePayload
{
    /// <summary>
    /// Verify rejects every payload whose v is not 1.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; set; } = 1;
    [JsonPropertyName("c")] public string InstallationCode { get; set; } = "";
    [JsonPropertyName("n")] public string LicensedTo { get; set; } = "";
    [JsonPropertyName("e")] public string Edition { get; set; } = "S";
    /// <summary>Number of PCs covered.</summary>
    [JsonPropertyName("p")] public int Pcs { get; set; } = 1;
    /// <summary>AMC expiry.</summary>
    [JsonPropertyName("a")] public string? AmcUntil { get; set; }
    [JsonPropertyName("i")] public string Issued { get; set; } = "";
    [JsonPropertyName("id")] public string KeyId { get; set; } = "";
}

/// <summary>Signs and checks a licence string: "BSDR1." + Base64 payload + "." + Base64 signature.</summary>
public static class LicenceFormat
{
    public const string Prefix = "BSDR1";

    public static string Sign(LicencePayload payload, ECDsa privateKey)
    {
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        byte[] sig = privateKey.SignData(body, HashAlgorithmName.SHA256);
        return Prefix + "." + B64(body) + "." + B64(sig);
    }

    /// <summary>Checks a pasted key against a public key carried in the product.</summary>
    public static LicencePayload? Verify(string key, string publicKeyBase64, out string reason)
    {
        reason = "";
        // Spaces and line breaks are removed so that a key wrapped while being copied still
        // parses; B64 output never contains them.
        key = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
        string[] parts = key.Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            reason = "This is not a RetailKey Dine licence key. Copy the whole key from our email.";
            return null;
        }

        byte[] body, sig;
        try
        {
            body = UnB64(parts[1]);
            sig = UnB64(parts[2]);
        }
        catch (FormatException)
        {
            reason = "The licence key is incomplete. Copy the whole key from our email.";
            return null;
        }

        using ECDsa ecdsa = ECDsa.Create();
        // The signature is checked over the raw body bytes before any JSON is parsed, so an
        // altered payload is never read.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
        {
            reason = "The licence key is not valid (it was changed or not issued by TORRAVIO Infotech).";
            return null;
        }

        LicencePayload? payload;
        try { payload = JsonSerializer.Deserialize<LicencePayload>(body); }
        catch (JsonException) { reason = "The licence key cannot be read."; return null; }
        if (payload is null || payload.Version != 1)
        {
            reason = "This licence key is for a newer version of the program. Update the program first.";
            return null;
        }
        return payload;
    }

    /// <summary>
    /// URL-safe Base64: + becomes -, / becomes _, and the trailing = padding is dropped.
    /// </summary>
    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length. Ten characters get (4 - 2) % 4 = 2 '=' and eight
        // get none. A remainder of 1 cannot be valid Base64, so it throws FormatException.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>Installation code from a hardware key: 80 bits of SHA-256 in Crockford Base32, TORRAVIO-XXXX-XXXX-XXXX-XXXX.</summary>
    public static string InstallationCode(string machineId)
    {
        // The identifier is trimmed and upper-cased before hashing, so case and surrounding spaces
        // do not change the code.
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes("TORRAVIO Restaurant POS|" + machineId.Trim().ToUpperInvariant()));
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var sb = new StringBuilder("TORRAVIO");
        for (int i = 0; i < 16; i++)
        {
            if (i % 4 == 0) sb.Append('-');
            int bit = i * 5, v = 0;
            // Sixteen five-bit groups are read most significant bit first. At i = 0 the group is
            // the top five bits of byte 0. At i = 1 it is the low three bits of byte 0 plus the
            // top two of byte 1, and so on through byte 9. Each value from 0 to 31 picks an
            // alphabet character, and a dash comes before every fourth one.
            for (int k = 0; k < 5; k++, bit++) v = (v << 1) | ((h[bit / 8] >> (7 - bit % 8)) & 1);
            sb.Append(alphabet[v]);
        }
        return sb.ToString();
    }

    /// <summary>Normalises a code a person typed: the letters O, I and L are read as 0, 1 and 1.</summary>
    public static string NormalizeCode(string? code)
        => (code ?? "").Trim().ToUpperInvariant().Replace(" ", "")
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');
}
