using System;
using System.Linq;
using System.Reflection;

namespace TORRAVIO;

/// <summary>The running build's version. One number for the whole product.</summary>
internal static class AppVersion
{
	private static readonly Assembly Asm = typeof(AppVersion).Assembly;

	public static string Informational
	{
		get
		{
			var attr = Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
			// Falls back to the assembly version's first three parts, then to "" when neither can
			// be read.
			return attr?.InformationalVersion ?? Asm.GetName().Version?.ToString(3) ?? "";
		}
	}

	/// <summary>The release number only - "25.12".</summary>
	public static string Number => Informational.Split('+')[0];

	/// <summary>The first seven characters of the build's commit.</summary>
	public static string Commit
	{
		get
		{
			var parts = Informational.Split('+');
			// The text after '+' is cut to at most seven characters; with no '+' the commit is "".
			return parts.Length > 1 ? parts[1].Substring(0, Math.Min(7, parts[1].Length)) : "";
		}
	}

	/// <summary>Release number AND commit, e.g. "25.12+g549fb3f" - what the
	/// version label shows.</summary>
	public static string Build => Commit == "" ? Number : Number + "+" + Commit;

	/// <summary>"Version 25.12 (build 25.12+g549fb3f)" - the About string.</summary>
	public static string Display => $"Version {Number} (build {Build})";

	public static string BuildDate =>
		Asm.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "";

	/// <summary>A warning when the connected server runs a different version;
	/// null when the versions match or either cannot be read.</summary>
	public static string Mismatch(string serviceVersion)
	{
		if (string.IsNullOrWhiteSpace(serviceVersion)) return null;
		// "25.12.1-beta+abc" reduces to "25.12.1" before parsing.
		var theirs = serviceVersion.Split('+')[0].Split('-')[0].Trim();
		if (!Version.TryParse(theirs, out var they)) return null;
		var mine = Number.Split('-')[0];
		if (!Version.TryParse(mine, out var me)) return null;
		// A missing third part reads as -1, so Max(0) makes "25.12" equal "25.12.0". The fourth
		// part is not compared.
		if (they.Major == me.Major && they.Minor == me.Minor && Math.Max(0, they.Build) == Math.Max(0, me.Build)) return null;
		return $"This PC has version {Number} but the server has version {they.Major}.{they.Minor}.{Math.Max(0, they.Build)}. " +
		       $"Install the same version on both (SETTINGS > SOFTWARE UPDATE, or the setup file) before billing.";
	}
}
