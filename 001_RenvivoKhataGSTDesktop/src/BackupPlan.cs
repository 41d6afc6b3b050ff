/*
 * Describes a planned backup, and Steps gives its progress total; for example, three items with
 * Whole set give 4.
 */
namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Whether a backup is needed, why, and the items it covers.
///
/// <para><see cref="Steps"/> counts every item, plus one more when
/// <see cref="Whole"/> is set.</para>
/// </summary>
public sealed partial record BackupPlan(
    bool Needed,
    string? Reason,
    IReadOnlyList<(string Path, string Where)> Items,
    bool Whole)
{
    public int Steps => Items.Count + (Whole ? 1 : 0);
}
