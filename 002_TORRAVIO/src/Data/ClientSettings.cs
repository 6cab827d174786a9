/*
 * Holds one terminal's settings for its server connection, receipt printer and print mode, SMS
 * keys, skin, touch keyboard and terminal identity, stored as JSON. Load tries the machine-wide
 * file under the common application data folder first, then a copy beside the program. If neither
 * file exists, or every read or parse fails, Load returns the defaults. Save always writes to the
 * machine-wide path, never to the copy beside the program.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TORRAVIO.Data;

/// <summary>The settings of this terminal, kept in a JSON file shared by all users of the machine.</summary>
public sealed class ClientSettings
{
    /// <summary>
    /// Makes a shallow copy, which is independent here because every property is a string or an
    /// int.
    /// </summary>
    public ClientSettings Clone() => (ClientSettings)MemberwiseClone();

    public static string FilePath =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORRAVIO Restaurant"), "client.config.json");

    /// <summary>Reads the settings file, else the one beside the program, else the defaults.</summary>
    public static ClientSettings Load()
    {
        foreach (string path in new[] { FilePath, Path.Combine(AppContext.BaseDirectory, "client.config.json") })
        {
            try
            {
                // A file that exists but cannot be read or parsed is passed over and the next path
                // is tried; a file holding JSON null gives the defaults.
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path)) ?? new ClientSettings();
            }
            catch
            {
            }
        }
        return new ClientSettings();
    }

    public void Save()
    {
        // Creates the folder first, since the file cannot be written into a folder that does not
        // yet exist on a fresh machine.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// These initial values stay in force for any property missing from the JSON, so an older file
    /// still loads with sensible defaults.
    /// </summary>
    public string Server { get; set; } = "localhost";
    public int Port { get; set; } = 8765;
    public string ReceiptPrinter { get; set; } = "RETAIL POS-100";
    public string PrintMode { get; set; } = "Auto";
    public string SmsAuthKey { get; set; } = "";
    public string SmsSenderId { get; set; } = "";
    public string Skin { get; set; } = "ModernLight";
    public string TouchKeyboard { get; set; } = "Auto";
    public string TerminalId { get; set; } = "";
    public string TerminalKey { get; set; } = "";
}
