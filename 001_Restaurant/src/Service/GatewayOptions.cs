using Microsoft.Win32;

namespace Restaurant.Service;

/// <summary>
/// Gateway settings: remote access is on when appsettings or the registry value AllowRemote (DWORD 1) says so.
/// </summary>
public sealed class GatewayOptions
{
    public const string RegistryPath = @"SOFTWARE\NorroTec\Restaurant POS";

    public bool AllowRemote { get; init; }

    public static GatewayOptions Load(Microsoft.Extensions.Configuration.IConfiguration config)
    {
        // Defaults to off when appsettings has no value.
        bool allowRemote = config.GetValue("Gateway:AllowRemote", false);

        try
        {
            using RegistryKey? hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(RegistryPath);
            // Only a DWORD of exactly 1 turns remote access on. The registry can add access but
            // cannot switch off what appsettings allows.
            if (key?.GetValue("AllowRemote") is int value)
            {
                allowRemote |= value == 1;
            }
        }
        catch
        {
            // No registry access — fall back to appsettings.
        }

        return new GatewayOptions { AllowRemote = allowRemote };
    }
}
