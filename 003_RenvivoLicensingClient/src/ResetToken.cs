/*
 * Checks a PIN reset file: a signed file under the header "AKR" that the maker issues for one
 * machine and a few days. Verify takes the trusted keys as a parameter and checks, in this order,
 * the header, the format, the signature, the kind, the machine code and the expiry, so the first
 * thing that is wrong is the one the shop is told about. Nothing is cleared here; the bridge shows
 * the verdict and the page acts on it.
 */
using System.Text.Json;

namespace Renvivo.Licensing.Client;

public enum ResetTokenResult { Valid, WrongToken, TooNew, Tampered, WrongMachine, Expired, Unreadable }

/// <summary>What a reset file says.</summary>
public sealed record ResetPayload
{
    /// <summary>"pin-reset" for the only kind this build acts on.</summary>
    public string Kind { get; init; } = "";
    public string MachineCode { get; init; } = "";
    public DateOnly IssuedOn { get; init; }
    public string? IssuedTo { get; init; }
    /// <summary>The last day the file may be used, inclusive.</summary>
    public DateOnly ExpiresOn { get; init; }
    public string Nonce { get; init; } = "";
}

public sealed class ResetToken : SignedFile
{
    public const string Header = "AKR";
    public const int SupportedFormat = 1;
    public const string PinResetKind = "pin-reset";

    private ResetToken(string kind, int format, byte[] payload, byte[] signature) : base(kind, format, payload, signature) { }

    /// <summary>The three parts of the text, whatever its header, or null when it has not that shape.</summary>
    public static ResetToken? FromFileText(string? text)
        => Split(text) is { } p ? new ResetToken(p.Kind, p.Format, p.Payload, p.Signature) : null;

    public static ResetTokenResult Verify(ResetToken? token, IEnumerable<string> trustedKeys, string machineCode,
        DateOnly today, out ResetPayload? payload)
    {
        payload = null;
        if (token is null) return ResetTokenResult.Unreadable;
        if (token.Kind != Header) return ResetTokenResult.WrongToken;
        if (token.Format > SupportedFormat) return ResetTokenResult.TooNew;
        if (!token.SignedByAnyOf(trustedKeys)) return ResetTokenResult.Tampered;

        ResetPayload? read;
        try { read = JsonSerializer.Deserialize<ResetPayload>(token.Payload, LicenceService.Json); }
        catch (JsonException) { return ResetTokenResult.Unreadable; }
        if (read is null) return ResetTokenResult.Unreadable;
        if (read.Kind != PinResetKind) return ResetTokenResult.WrongToken;
        if (!string.Equals(Plain(read.MachineCode), Plain(machineCode), StringComparison.OrdinalIgnoreCase))
            return ResetTokenResult.WrongMachine;
        if (today > read.ExpiresOn) return ResetTokenResult.Expired;

        payload = read;
        return ResetTokenResult.Valid;
    }

    private static string Plain(string? code) => (code ?? "").Replace("-", "").Trim();
}
