namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// One report from a backup that a person is waiting on, counted as done/total.
/// </summary>
public sealed partial record BackupProgress
{
    /// <summary>True once there is nothing left to copy.</summary>
    public bool Finished => Total > 0 && Done >= Total;
}
