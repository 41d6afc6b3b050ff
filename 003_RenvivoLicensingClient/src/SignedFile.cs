/*
 * Reads and checks the signed files the maker sends: licence files ("AKL") and reset files ("AKR").
 * Both are three lines of text: the header with its format digit, the payload JSON in base64, and
 * an ECDSA P-256 / SHA-256 signature of the payload bytes in base64. A file is only trusted once
 * its signature verifies against one of the keys the caller passes in.
 */
using System.Security.Cryptography;

namespace Renvivo.Licensing.Client;

/// <summary>The three parts of a signed file, as read; nothing here says it is genuine.</summary>
public class SignedFile
{
    public string Kind { get; }
    public int Format { get; }
    public byte[] Payload { get; }
    public byte[] Signature { get; }

    protected SignedFile(string kind, int format, byte[] payload, byte[] signature)
        => (Kind, Format, Payload, Signature) = (kind, format, payload, signature);

    /// <summary>The parts of a three-line signed file, or null when the text is not one.</summary>
    protected static (string Kind, int Format, byte[] Payload, byte[] Signature)? Split(string? text)
    {
        var lines = (text ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length != 3 || lines[0].Length != 4 || !char.IsAsciiDigit(lines[0][3])) return null;
        try
        {
            return (lines[0][..3], lines[0][3] - '0', Convert.FromBase64String(lines[1]), Convert.FromBase64String(lines[2]));
        }
        catch (FormatException) { return null; }
    }

    /// <summary>True when one of the base64 SubjectPublicKeyInfo keys signed the payload.</summary>
    public bool SignedByAnyOf(IEnumerable<string> trustedKeys)
    {
        foreach (var key in trustedKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                if (ecdsa.VerifyData(Payload, Signature, HashAlgorithmName.SHA256)) return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        return false;
    }
}

/// <summary>What checking a licence file found.</summary>
public enum LicenceVerifyResult { Ok, BadSignature, TooNewForApp, Unreadable }

/// <summary>A licence file ("AKL" and its format digit).</summary>
public sealed class LicenceEnvelope : SignedFile
{
    public const string Header = "AKL";
    /// <summary>The licence format this build reads; a later digit is for a newer build.</summary>
    public const int SupportedFormat = 1;

    private LicenceEnvelope(int format, byte[] payload, byte[] signature) : base(Header, format, payload, signature) { }

    /// <summary>The envelope in the text, or null for anything that is not a licence file.</summary>
    public static LicenceEnvelope? Parse(string? text)
        => Split(text) is { Kind: Header } p ? new LicenceEnvelope(p.Format, p.Payload, p.Signature) : null;

    /// <summary>The envelope in the file, or null when it cannot be read or is not a licence file.</summary>
    public static LicenceEnvelope? ReadFile(string path)
    {
        try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
