using System.Runtime.Serialization;

namespace Restaurant.Contracts;

/// <summary>Server identification, so a client can confirm which machine it reached.</summary>
[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class ServerInfo
{
    [DataMember] public string MachineName { get; set; } = "";
    [DataMember] public string DatabasePath { get; set; } = "";
    [DataMember] public string Version { get; set; } = "";
    [DataMember] public DateTime ServerTime { get; set; }
    [DataMember] public bool AllowRemote { get; set; }
    [DataMember] public string DatabaseStatus { get; set; } = "";
    [DataMember] public string DatabaseMessage { get; set; } = "";
}

/// <summary>Serializable fault details crossing the wire.</summary>
[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class GatewayFault
{
    [DataMember] public string Message { get; set; } = "";
    [DataMember] public string ExceptionType { get; set; } = "";
}

/// <summary>
/// A database value in transit.
/// The type is carried explicitly, so the value is converted back to the type it was sent as.
/// </summary>
[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class GatewayValue
{
    [DataMember] public bool IsNull { get; set; }
    [DataMember] public string TypeCode { get; set; } = "";
    [DataMember] public string Value { get; set; } = "";
}

[DataContract(Namespace = "http://contracts.example/restaurant/2026")]
public class GatewayParameter
{
    [DataMember] public string Name { get; set; } = "";
    /// <summary>
    /// The default is an explicit null, so a parameter built without a value reaches the database
    /// as DBNull.
    /// </summary>
    [DataMember] public GatewayValue Value { get; set; } = new() { IsNull = true };
}

/// <summary>
/// Encodes and decodes database values.
/// Values are written and read with the invariant culture, so dates and numbers survive
/// the wire exactly rather than be converted as the locale sees fit.
/// </summary>
public static class GatewayValueConverter
{
    public static GatewayValue From(object? value)
    {
        // Null and DBNull both travel as IsNull, so To always hands DBNull back for either, never
        // null.
        if (value == null || value is DBNull) return new GatewayValue { IsNull = true };

        var code = Type.GetTypeCode(value.GetType());
        string text;
        if (value is DateTime at)
        {
            // The round-trip "o" format keeps ticks and the Kind, so To's RoundtripKind parse
            // gives back the same instant and Utc, Local or Unspecified marking.
            text = at.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (value is Enum en)
        {
            // An enum travels as its underlying number, matching the numeric TypeCode it reports.
            text = en.ToString("D");
        }
        else if (value is byte[] bytes)
        {
            // Binary data travels as base64 under its own tag, so To gives back the bytes.
            return new GatewayValue { TypeCode = "ByteArray", Value = Convert.ToBase64String(bytes) };
        }
        else if (value is IFormattable fmt)
        {
            // Numbers, decimals and other formattable values are written with the invariant
            // culture, so a decimal comma on one machine never reaches the other.
            text = fmt.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            text = value.ToString() ?? "";
        }

        // Guid reports TypeCode.Object, and it is sent as String here, so the receiver gets the
        // text and not a Guid.
        if (value is Guid) code = TypeCode.String;

        return new GatewayValue { TypeCode = code.ToString(), Value = text };
    }

    public static object? To(GatewayValue? value)
    {
        if (value == null || value.IsNull) return DBNull.Value;
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        if (value.TypeCode == "ByteArray") return Convert.FromBase64String(value.Value);

        // An unknown or empty TypeCode is not an error; the raw text comes back as a string.
        if (!Enum.TryParse(value.TypeCode, out TypeCode code)) return value.Value;

        return code switch
        {
            TypeCode.DateTime => DateTime.Parse(value.Value, inv, System.Globalization.DateTimeStyles.RoundtripKind),
            TypeCode.String => value.Value,
            TypeCode.DBNull => value.Value,
            TypeCode.Empty => value.Value,
            TypeCode.Object => value.Value,
            TypeCode.Char => value.Value.Length > 0 ? value.Value[0] : '\0',
            _ => Convert.ChangeType(value.Value, code, inv)
        };
    }
}
