using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Restaurant.Service.Security;

/// <summary>
/// Who may use the server. Every call into the service carries the caller's relationship to
/// it ("local" for this machine); a call from another PC needs that PC's own key, which only
/// gets handed over at pairing (a one-time code shown on the main PC).
///
/// This class decides whether a machine may use the service at all. It never blocks this
/// machine, and it never blocks a PC that is already paired.
///
/// When the access state is first created on an install that is already in use, unpaired PCs
/// are let through for a grace period and each one is logged once. That window is what lets
/// the operator pair the branch PCs without a day of lost operation.
/// </summary>
public sealed class TerminalAccess
{
    public const string HeaderName = "RetailKeyTerminal";
    private readonly string _folder;
    private readonly ILogger _log;
    private readonly int _graceDays;
    private readonly object _sync = new();
    private string _localKey = "";
    private List<Terminal> _terminals = new();
    private State _state = new();
    private (string Code, DateTime Expires)? _pairing;
    private int _wrongCodes;
    private DateTime _lockedUntil = DateTime.MinValue;
    private readonly HashSet<string> _warned = new();
    private string LocalFile => Path.Combine(_folder, "local.key");
    private string TerminalsFile => Path.Combine(_folder, "terminals.json");
    private string StateFile => Path.Combine(_folder, "access.json");

    public TerminalAccess(IConfiguration config, ILogger<TerminalAccess> log)
    {
        _log = log;
        _folder = Environment.ExpandEnvironmentVariables(config["Gateway:KeyFolder"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "TORRAVIO Restaurant", "Gateway"));
        _graceDays = config.GetValue("Gateway:PairingGraceDays", 14);
    }

    /// <param name="siteInUse">Asked only when this is the first run, to decide between an open
    /// grace window and strict mode.</param>
    public void Start(Func<bool> siteInUse)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(_folder);

            if (!File.Exists(LocalFile))
                File.WriteAllText(LocalFile, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            // Trim lets the file survive a trailing newline added by an editor. The generated key
            // is 64 hex characters.
            _localKey = File.ReadAllText(LocalFile).Trim();

            if (File.Exists(TerminalsFile))
                _terminals = JsonSerializer.Deserialize<List<Terminal>>(File.ReadAllText(TerminalsFile)) ?? new();

            if (File.Exists(StateFile))
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new();
            else
            {
                bool inUse;
                // If the probe throws, the site is treated as in use, so a failing check opens
                // grace instead of locking PCs out.
                try { inUse = siteInUse(); }
                catch (Exception ex) { _log.LogWarning("Could not tell if the site is in use ({Message}); grace period given", ex.Message); inUse = true; }
                // A fresh install, or one that has never been used, is locked down straight away.
                _state = inUse ? new State { Mode = "Grace", GraceUntil = DateTime.Today.AddDays(_graceDays + 1), CreatedAt = DateTime.Now }
                               : new State { Mode = "Required", CreatedAt = DateTime.Now };
                SaveState();
            }
            _log.LogInformation("Terminal access: {Mode}{Until}; {Count} paired PC(s)",
                _state.Mode, _state.Mode == "Grace" ? $" until {_state.GraceUntil:dd/MM/yyyy}" : "", _terminals.Count);
        }
    }

    /// <summary>
    /// Grace ends at midnight at the start of the stored GraceUntil day. Because Start stores today
    /// plus graceDays plus one, the whole last day is usable. For example, with 14 days the value
    /// stored is day 15 at 00:00, so calls are allowed through the end of day 14.
    /// </summary>
    public bool InGrace => _state.Mode == "Grace" && _state.GraceUntil.HasValue && DateTime.Now < _state.GraceUntil.Value;
    /// <summary>
    /// This subtracts the extra day added in Start, so a stored day 15 shows as day 14. It is null
    /// once grace is over or when the mode is Required.
    /// </summary>
    public DateTime? GraceUntil => InGrace ? _state.GraceUntil!.Value.AddDays(-1) : null;   // the last permitted day

    /// <summary>Null when the caller may proceed; otherwise what to say to it.</summary>
    public string? Check(string? header, string? caller)
    {
        header ??= "";
        var colon = header.IndexOf(':');
        // The id must come before the first colon and must not be empty. A header with no colon,
        // or one that starts with a colon, gives an empty id and key, and these match neither the
        // local key nor any terminal.
        var id = colon > 0 ? header[..colon] : "";
        var key = colon > 0 ? header[(colon + 1)..] : "";
        lock (_sync)
        {
            // The local key is accepted only together with the caller value "this-pc". The key
            // alone does not let another PC through as local.
            if (id == "local" && caller == "this-pc" && Same(key, _localKey)) return null;
            var terminal = _terminals.FirstOrDefault(x => x.Id == id);
            // Only the SHA-256 of each terminal key is stored, so the presented key is hashed
            // before it is compared.
            if (terminal != null && Same(Hash(key), terminal.Hash))
            {
                // LastSeen and Address are written at most once every 10 minutes per terminal.
                // This keeps repeated calls from rewriting terminals.json each time.
                if (terminal.LastSeen == null || (DateTime.Now - terminal.LastSeen.Value).TotalMinutes > 10)
                {
                    terminal.LastSeen = DateTime.Now;
                    terminal.Address = caller ?? "";
                    SaveTerminals();
                }
                return null;
            }
            if (InGrace)
            {
                // _warned lives only in memory, so each caller is logged once per process run. A
                // null caller shares the "?" entry.
                if (_warned.Add(caller ?? "?"))
                    _log.LogWarning("Unpaired PC {Caller} used the service (allowed until {Until:dd/MM/yyyy}; pair it in SETTINGS > TERMINALS)",
                        caller ?? "unknown", GraceUntil);
                return null;
            }
        }
        // This is reached only when the caller is neither local, nor paired, nor in grace.
        _log.LogWarning("Refused a call from an unpaired PC {Caller}", caller ?? "unknown");
        return "This PC is not paired with the main PC. Ask the administrator for a pairing code " +
               "(SETTINGS > TERMINALS on the main PC), then enter it on the login screen > Server connection.";
    }

    /// <summary>A short-lived code that lets one more PC pick up its key. Only a handful of
    /// wrong guesses are tolerated before the window closes.</summary>
    public (string Code, DateTime Expires) NewPairingCode()
    {
        lock (_sync)
        {
            // The code is always 8 digits, zero-padded; 42 becomes "00000042".
            var code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("00000000");
            _pairing = (code, DateTime.Now.AddMinutes(15));
            // A new code resets the wrong-guess count, but it does not lift a running lockout.
            _wrongCodes = 0;
            _log.LogInformation("Pairing code created (valid until {Until:HH:mm})", _pairing.Value.Expires);
            return _pairing.Value;
        }
    }

    public (string Id, string Key) Pair(string code, string? pcName, string? caller)
    {
        lock (_sync)
        {
            if (DateTime.Now < _lockedUntil) throw new UnauthorizedAccessException($"Too many wrong pairing codes. Try again after {_lockedUntil:HH:mm}.");
            // A missing or expired code counts as a wrong guess as well. Surrounding spaces in the
            // typed code are ignored.
            if (_pairing == null || DateTime.Now > _pairing.Value.Expires || !Same((code ?? "").Trim(), _pairing.Value.Code))
            {
                // On the fifth failure, pairing is locked for 10 minutes and the current code is
                // discarded, so a new code is needed afterwards.
                if (++_wrongCodes >= 5) { _lockedUntil = DateTime.Now.AddMinutes(10); _wrongCodes = 0; _pairing = null; }
                _log.LogWarning("Wrong or expired pairing code from {Caller}", caller ?? "unknown");
                throw new UnauthorizedAccessException("The pairing code is wrong or has expired. Make a new one on the main PC (SETTINGS > TERMINALS).");
            }
            // Each code pairs exactly one PC.
            _pairing = null;
            // The id is "T" followed by 12 hex characters.
            var id = "T" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var name = string.IsNullOrWhiteSpace(pcName) ? caller ?? "PC" : pcName.Trim();
            // Pairing again under the same name, ignoring case, replaces the old entry, and the
            // old key stops working.
            _terminals.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            // Only the stored name is cut to 64 characters; the log below still shows the full
            // name.
            _terminals.Add(new Terminal { Id = id, Name = name.Length > 64 ? name[..64] : name, Hash = Hash(key),
                                          PairedAt = DateTime.Now, Address = caller ?? "" });
            SaveTerminals();
            _log.LogInformation("PC {Name} ({Caller}) paired as {Id}", name, caller ?? "unknown", id);
            // The plain key is returned only here and is never written to disk.
            return (id, key);
        }
    }

    public IReadOnlyList<(string Id, string Name, DateTime PairedAt, DateTime? LastSeen, string Address)> List()
    { lock (_sync) return _terminals.Select(t => (t.Id, t.Name, t.PairedAt, t.LastSeen, t.Address)).ToList(); }

    public void Remove(string id)
    {
        lock (_sync)
        {
            if (_terminals.RemoveAll(t => t.Id == id) == 0) throw new InvalidOperationException("That PC is not paired.");
            SaveTerminals();
            _log.LogInformation("Paired PC {Id} removed", id);
        }
    }

    /// <summary>True when the caller is paired (or local).</summary>
    public bool IsPaired(string? header, string? caller)
    {
        header ??= "";
        var colon = header.IndexOf(':');
        var id = colon > 0 ? header[..colon] : "";
        var key = colon > 0 ? header[(colon + 1)..] : "";
        lock (_sync)
            return (id == "local" && caller == "this-pc" && Same(key, _localKey))
                || _terminals.Any(t => t.Id == id && Same(Hash(key), t.Hash));
    }

    private static string Hash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key ?? "")));
    /// <summary>
    /// FixedTimeEquals returns false when the lengths differ, so keys of different lengths never
    /// match.
    /// </summary>
    private static bool Same(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a ?? ""), Encoding.UTF8.GetBytes(b ?? ""));
    private void SaveTerminals() => File.WriteAllText(TerminalsFile, JsonSerializer.Serialize(_terminals, new JsonSerializerOptions { WriteIndented = true }));
    private void SaveState() => File.WriteAllText(StateFile, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));

    private sealed class Terminal
    {
        public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Hash { get; set; } = "";
        public DateTime PairedAt { get; set; }
        public DateTime? LastSeen { get; set; }
        public string Address { get; set; } = "";
    }
    private sealed class State
    {
        public string Mode { get; set; } = "Required";
        public DateTime? GraceUntil { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
