namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// One step of a backup, reported as it completes. <c>Done</c> reaching
/// <c>Total</c> is how the end of the work is told apart from a hang.
/// </summary>
public sealed partial record BackupProgress(
    int Done,
    int Total,
    string Company,
    string Year,
    IReadOnlyList<string> Where,
    string File = "");
