namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// One report from a backup that a person is waiting on, counted as done/total.
/// </summary>
public sealed record BackupProgress(
    int Done, int Total, string? Company, string? Year, IReadOnlyList<string> Locations, string? File)
{
    /// <summary>True once there is nothing left to copy.</summary>
    public bool Finished => Total > 0 && Done >= Total;
}
