/*
 * Holds and persists whether this counter keeps the books or reads them from another counter,
 * along with the pairing code and port. Load always returns a usable object, falling back to an
 * owner with a fresh client id. PairAsClient and Unpair change the role only in memory, so Save
 * must follow for the change to last. The static helpers tidy what a person types: pairing codes
 * are normalised and then vetted by TokenProblem, and owner addresses become base URLs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Whether this computer is the one that keeps the books, or reads another computer's.
///
/// One counter holds the books and serves them on the local network. Every other counter pairs
/// with it and reads those books across the network.
///
/// Stored in counter.json in the given configuration folder.
/// </summary>
public sealed class CounterConfig
{
    public const string FileName = "counter.json";

    /// <summary>The port the counter serves on when nobody has chosen one.</summary>
    public const int DefaultPort = 8420;

    /// <summary>Six characters because shorter is guessable in a few thousand tries on a LAN.
    /// Thirty-two is more than anyone types by hand.</summary>
    public const int MinTokenLength = 6;
    public const int MaxTokenLength = 32;

    /// <summary>
    /// Compared case-insensitively; any value other than "client" is treated as owner.
    /// </summary>
    [JsonPropertyName("role")] public string Role { get; set; } = "owner";
    [JsonPropertyName("clientId")] public string ClientId { get; set; } = "";
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    /// <summary>The counter to read from, e.g. "http://192.168.1.20:8420".</summary>
    [JsonPropertyName("owner")] public string Owner { get; set; } = "";
    /// <summary>The port this counter serves its books on.</summary>
    [JsonPropertyName("port")] public int Port { get; set; } = DefaultPort;

    public CounterConfig() { }

    // ─── Who I serve ────────────────────────────────────────────────────────

    /// <summary>True when this computer is reading someone else's books.</summary>
    [JsonIgnore] public bool IsClient => string.Equals(Role, "client", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Owner) && !string.IsNullOrWhiteSpace(Token);
    /// <summary>
    /// A client role without an owner address or a token counts as owner, so Unpair clearing Owner
    /// is enough to make this true.
    /// </summary>
    [JsonIgnore] public bool IsOwner => !IsClient;

    private static string PathIn(string configDir) => Path.Combine(configDir, FileName);

    public static CounterConfig Load(string configDir)
    {
        try
        {
            var p = PathIn(configDir);
            if (File.Exists(p))
            {
                // A file holding a literal JSON null deserialises to null here and falls through
                // to the fresh owner config below.
                var c = JsonSerializer.Deserialize<CounterConfig>(File.ReadAllText(p));
                if (c != null)
                {
                    // A client with no id reads as the same station as every other one without, so a file
                    // without one gets one the first time it is loaded.
                    if (string.IsNullOrWhiteSpace(c.ClientId)) c.ClientId = NewClientId();
                    // Port 0, a negative port or 70000 all become 8420.
                    if (c.Port is <= 0 or > 65535) c.Port = DefaultPort;
                    return c;
                }
            }
        }
        catch { /* treat as owner */ }
        // Reached for a missing file, unreadable JSON or a null result.
        return new CounterConfig { Role = "owner", ClientId = NewClientId() };
    }

    public void Save(string configDir)
    {
        Directory.CreateDirectory(configDir);
        // Rewrites the whole file; IsClient and IsOwner are computed and never stored. Unlike
        // Load, failures here propagate to the caller.
        File.WriteAllText(PathIn(configDir), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Turn this counter into an end, reading the owner's books.</summary>
    public void PairAsClient(string owner, string token)
    {
        Role = "client";
        Owner = (owner ?? "").Trim().TrimEnd('/');
        Token = (token ?? "").Trim();
        if (string.IsNullOrWhiteSpace(ClientId)) ClientId = NewClientId();
    }

    /// <summary>Give this counter back to being the one that keeps its books.</summary>
    public void Unpair()
    {
        Role = "owner";
        Owner = "";
        // The token stays.
    }

    // ─── The pairing token ──────────────────────────────────────────────────

    /// <summary>A fresh id that tells this client apart from other clients of the same counter.</summary>
    public static string NewClientId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A fresh token of letters and digits the person can read out. Generated rather than chosen,
    /// because a chosen one is almost always "admin" with a different ending. Letters and digits that
    /// are easily confused are left out.
    /// </summary>
    public static string NewToken()
    {
        // Twenty random bytes give a twenty-character code, within MaxTokenLength and well above
        // MinTokenLength. Each byte picks one alphabet character by remainder.
        var bytes = new byte[20];
        RandomNumberGenerator.Fill(bytes);
        var sb = new char[bytes.Length];
        for (int i = 0; i < sb.Length; i++)
            sb[i] = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"[bytes[i] % "ABCDEFGHJKMNPQRSTUVWXYZ23456789".Length];
        return new string(sb);
    }

    /// <summary>"abc 12x-9f" → "ABC12X9F". Case and the spaces a person types do not belong to the code.</summary>
    public static string NormaliseToken(string? typed)
    {
        var sb = new StringBuilder((typed ?? "").Length);
        foreach (var c in typed ?? "")
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Null when the pairing code is acceptable, otherwise the sentence to show the person.
    /// </summary>
    public static string? TokenProblem(string? typed)
    {
        // The checks run on the normalised form, so "ab-cd-ef" counts as six characters.
        var t = NormaliseToken(typed);
        if (t.Length == 0) return "Type a pairing code.";
        if (t.Length < MinTokenLength)
            return $"A pairing code needs at least {MinTokenLength} letters or numbers. " +
                   "It is the only thing stopping another computer on your network from reading your books.";
        if (t.Length > MaxTokenLength) return $"A pairing code can be at most {MaxTokenLength} letters or numbers.";
        // Fewer than three distinct characters is refused: "ABABAB" has two.
        if (new HashSet<char>(t).Count < 3)
            return "Use at least three different letters or numbers — a code like 111111 is guessed in seconds.";
        if (IsStraightRun(t)) return "That is a straight run like 123456. Mix the letters and numbers up.";
        return null;
    }

    private static bool IsStraightRun(string t)
    {
        // The whole code must step by exactly one character code each time: "123456" and "FEDCBA"
        // are runs, "123457" is not.
        if (t.Length < 3) return false;
        bool up = true, down = true;
        for (int i = 1; i < t.Length; i++)
        {
            // Both directions are tracked at once, and one break clears a flag for good.
            if (t[i] != t[i - 1] + 1) up = false;
            if (t[i] != t[i - 1] - 1) down = false;
        }
        return up || down;
    }

    /// <summary>"192.168.1.20", "192.168.1.20:8421" or a full URL → a base URL the HTTP client will accept.</summary>
    public static string NormaliseOwner(string? typed, int port = DefaultPort)
    {
        var s = (typed ?? "").Trim();
        if (s.Length == 0) return "";
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "http://" + s;
        // Anything Uri cannot parse, or a result with no host, gives "", just as empty input does.
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || string.IsNullOrWhiteSpace(u.Host)) return "";
        // "http://host" names no port, and Uri.Port is then the SCHEME's default — 80 — so keeping
        // u.Port would overwrite the port the person chose. An authority that actually carries a
        // ":<digits>" is honoured; anything else takes the port the caller says.
        bool namesPort = Regex.IsMatch(s, @"^[a-z]+://[^/]+:\d+", RegexOptions.IgnoreCase);
        var chosenPort = namesPort ? u.Port : port;
        return $"{u.Scheme}://{u.Host}:{chosenPort}";
    }
}
