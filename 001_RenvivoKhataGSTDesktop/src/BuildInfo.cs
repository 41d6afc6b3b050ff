/*
 * Reads the build date once, lazily, from the assembly's "BuildDate" metadata. A missing or
 * malformed value becomes DateOnly.MinValue, which BuildDateKnown reports as unknown.
 */
using System.Reflection;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// When this copy of the software was built — read from the executable's "BuildDate" metadata.
/// </summary>
public static class BuildInfo
{
    private static readonly Lazy<DateOnly> _date = new(Read);

    public static DateOnly BuildDate => _date.Value;

    private static DateOnly Read()
    {
        var value = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        // Only the exact "yyyy-MM-dd" form is accepted; a null value simply fails the parse.
        return DateOnly.TryParseExact(value, "yyyy-MM-dd", out var d) ? d : DateOnly.MinValue;
    }

    public static bool BuildDateKnown => BuildDate != DateOnly.MinValue;
}
