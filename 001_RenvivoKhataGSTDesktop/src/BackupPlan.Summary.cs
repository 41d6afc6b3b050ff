namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// What a close is about to back up: whether anything changed since the last
/// copy, why, and which years by company name. This is the same decision
/// <see cref="AutoBackupService.RunOnClose()"/> then takes, computed without taking
/// it.
/// </summary>
public sealed partial record BackupPlan;
