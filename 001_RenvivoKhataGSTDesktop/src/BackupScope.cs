namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Which company, year, file and vault directory a backup belongs to.
/// </summary>
public sealed record BackupScope(
    string Company,
    string Year,
    string File,
    string? Vault);
