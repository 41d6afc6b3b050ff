/*
 * Copies a backup onto a removable drive, into a KhataGST-Backups folder there (the folder the
 * backup list looks in), checks the copy's size, and records when and where the last copy went in
 * offsite-backup.json. StateJson turns that record into the nudge the screen shows, worked out the
 * same way as the mail backup's: due when no copy was ever made or a week has passed.
 */
using System.Text.Json;

namespace Renvivo.KhataGST.Desktop;

internal static class OffsiteBackup
{
    public const string FolderName = "KhataGST-Backups";
    private const string StateFile = "offsite-backup.json";
    public const int EveryDays = 7;

    public sealed record Drive(string Root, string Label);

    private sealed record State(string At, string Drive, string Path);

    /// <summary>The removable drives that are ready to be written to.</summary>
    public static List<Drive> Drives()
    {
        var drives = new List<Drive>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType == DriveType.Removable && d.IsReady)
                        drives.Add(new Drive(d.RootDirectory.FullName, d.VolumeLabel));
                }
                catch (IOException) { /* a drive pulled out while being asked is simply not there */ }
            }
        }
        catch (IOException) { }
        return drives;
    }

    /// <summary>Copies the file onto the drive and records it; the copy's path, or a plain error thrown.</summary>
    public static string CopyTo(string driveRoot, string localFile, string configDir)
    {
        if (string.IsNullOrWhiteSpace(driveRoot) || !Directory.Exists(driveRoot))
            throw new IOException("That drive is not there any more. Put the pen drive back in and try again.");
        var folder = Path.Combine(driveRoot, FolderName);
        var target = Path.Combine(folder, Path.GetFileName(localFile));
        try
        {
            Directory.CreateDirectory(folder);
            File.Copy(localFile, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException("The backup could not be written to the pen drive. Check it is not full or locked. (" + ex.Message + ")");
        }
        if (new FileInfo(target).Length != new FileInfo(localFile).Length)
            throw new IOException("The copy on the pen drive is not complete. Try again, or use another pen drive.");

        Directory.CreateDirectory(configDir);
        File.WriteAllText(Path.Combine(configDir, StateFile),
            JsonSerializer.Serialize(new State(DateTime.Now.ToString("o"), driveRoot, target)));
        return target;
    }

    /// <summary>{at, drive, path, days, due}: days since the last copy (-1 for never).</summary>
    public static string StateJson(string configDir)
    {
        State? state = null;
        try
        {
            var path = Path.Combine(configDir, StateFile);
            if (File.Exists(path)) state = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        int days = -1;
        if (state is not null && DateTime.TryParse(state.At, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
            days = (int)Math.Floor((DateTime.Now - at.ToLocalTime()).TotalDays);

        return JsonSerializer.Serialize(new
        {
            at = state?.At ?? "",
            drive = state?.Drive ?? "",
            path = state?.Path ?? "",
            days,
            due = days < 0 || days >= EveryDays,
        });
    }
}
