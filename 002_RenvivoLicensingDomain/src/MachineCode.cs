/*
 * Turns the hardware signals of one machine into a short code a person can read out: one group of
 * four hex characters per signal, in the fixed order mb, disk, mac, cpu. Each group is the start of
 * a SHA-256 of the trimmed, upper-cased value, and a blank signal gives "0000". Because each part
 * has its own group, a licence issued for a code can be compared group by group, so replacing one
 * part of a machine changes one group only.
 */
using System.Security.Cryptography;
using System.Text;

namespace Renvivo.Licensing.Domain;

public static class MachineCode
{
    /// <summary>The signal keys, in the order their groups appear.</summary>
    public static readonly string[] Keys = { "mb", "disk", "mac", "cpu" };

    /// <summary>The group a blank signal gives; it never counts as a match.</summary>
    public const string Blank = "0000";

    /// <summary>Sixteen upper-case hex characters, four per key; a missing key is blank.</summary>
    public static string Build(IReadOnlyDictionary<string, string> signals)
    {
        var sb = new StringBuilder(16);
        foreach (var key in Keys)
        {
            var value = (signals.TryGetValue(key, out var v) ? v ?? "" : "").Trim().ToUpperInvariant();
            sb.Append(value.Length == 0
                ? Blank
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)), 0, 2));
        }
        return sb.ToString();
    }

    /// <summary>"XXXX-XXXX-XXXX-XXXX"; dashes already present are dropped first.</summary>
    public static string Format(string code)
        => string.Join("-", Groups(code));

    /// <summary>
    /// How many of the issued code's non-blank groups there are, and how many of those equal this
    /// machine's group in the same place.
    /// </summary>
    public static (int Matched, int Issued) Compare(string? issued, string? current)
    {
        var a = Groups(issued);
        var b = Groups(current);
        int matched = 0, count = 0;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] == Blank) continue;
            count++;
            if (i < b.Length && string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) matched++;
        }
        return (matched, count);
    }

    private static string[] Groups(string? code)
    {
        var plain = (code ?? "").Replace("-", "").Trim().ToUpperInvariant();
        return Enumerable.Range(0, plain.Length / 4).Select(i => plain.Substring(i * 4, 4)).ToArray();
    }
}
