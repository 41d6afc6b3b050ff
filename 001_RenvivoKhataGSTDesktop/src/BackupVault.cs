/*
 * The protected folder that keeps a second copy of every backup: a hidden Vault folder beside the
 * books folder. On Windows the folder itself is also protected from deletion by anyone (the files
 * inside can still be replaced and pruned), so a careless clean-up of the books folder does not
 * take the backups with it. The owner can lift both protections. Every problem is logged, never
 * thrown, because a backup must not fail for want of its second copy.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Renvivo.KhataGST.Desktop;

public sealed class BackupVault
{
    private const string FolderName = "Vault";

    private readonly Action<string> _log;

    public BackupVault(string booksDir, string appRoot, Action<string> log)
    {
        _log = log ?? (_ => { });
        try
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(booksDir).TrimEnd(Path.DirectorySeparatorChar));
            if (string.IsNullOrEmpty(parent)) parent = appRoot;
            Folder = string.IsNullOrWhiteSpace(parent) ? null : Path.Combine(parent, FolderName);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Folder = null;
        }
    }

    /// <summary>Where the vault is, or null when no folder can be named for it.</summary>
    public string? Folder { get; }

    /// <summary>Creates and protects the vault; its path, or null with the reason logged.</summary>
    public string? EnsureReady()
    {
        if (Folder is null) { _log("no folder can be named for the protected backups"); return null; }
        try
        {
            var dir = Directory.CreateDirectory(Folder);
            dir.Attributes |= FileAttributes.Hidden;
            if (OperatingSystem.IsWindows())
            {
                var acl = dir.GetAccessControl();
                acl.AddAccessRule(DenyDelete());
                dir.SetAccessControl(acl);
            }
            return Folder;
        }
        catch (Exception ex)
        {
            _log("the protected backup folder could not be made ready: " + ex.Message);
            return null;
        }
    }

    /// <summary>The backups in the vault and its Years folder, newest first.</summary>
    public List<FileInfo> Snapshots()
    {
        if (Folder is null) return new List<FileInfo>();
        var all = StorageNames.Files(Folder, StorageNames.BackupGlobs);
        all.AddRange(StorageNames.Files(Path.Combine(Folder, "Years"), StorageNames.BackupGlobs));
        all.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
        return all;
    }

    /// <summary>Unhides the vault and lifts the deletion guard; whether that worked.</summary>
    public bool Unlock()
    {
        if (Folder is null || !Directory.Exists(Folder)) return false;
        try
        {
            var dir = new DirectoryInfo(Folder);
            dir.Attributes &= ~FileAttributes.Hidden;
            if (OperatingSystem.IsWindows())
            {
                var acl = dir.GetAccessControl();
                acl.RemoveAccessRule(DenyDelete());
                dir.SetAccessControl(acl);
            }
            return true;
        }
        catch (Exception ex)
        {
            _log("the protected backup folder could not be unlocked: " + ex.Message);
            return false;
        }
    }

    /// <summary>Everyone is denied deleting the folder itself; nothing is inherited by its files.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static FileSystemAccessRule DenyDelete()
        => new(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Delete,
               InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny);
}
