/*
 * Carries a close's result back to the caller, with scopes and folders set after construction, so
 * a skip needs only a reason.
 */
namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// What the auto-backup did at close, kept as a value so a caller can ask which
/// file was written and which scope it belonged to without reading the log.
/// </summary>
public sealed record AutoBackupOutcome(bool Ran, string Reason, IReadOnlyList<string> Files, string? Error)
{
    /// <summary>
    /// Empty unless set, as after a skip or an unexpected error.
    /// </summary>
    public IReadOnlyList<BackupScope> Scopes { get; init; } = Array.Empty<BackupScope>();
    public IReadOnlyList<string> Locations { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A skip carries no files and no error.
    /// </summary>
    public static AutoBackupOutcome Skipped(string reason) => new(false, reason, Array.Empty<string>(), null);
}
