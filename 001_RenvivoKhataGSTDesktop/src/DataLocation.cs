/*
 * Picks the folder that holds the books and, once, takes over a database named by an older pointer
 * file. Resolve always tries that takeover into the default folder first. It then falls back to a
 * Data folder under the app root when the default cannot be written. The takeover copies the
 * database with its SQLite side files only when the default has none, then renames the pointer so
 * it never runs again.
 */
using System;
using System.IO;

namespace Renvivo.KhataGST.Desktop;

public static class DataLocation
{
    const string PointerFile = "datapath.txt";
    const string RetiredPointerFile = "datapath.txt.migrated";

    public static string DefaultFolder => AppPaths.DefaultDataDir;

    public static string Resolve(string configDir)
    {
        var folder = DefaultFolder;
        AdoptLegacyBooks(configDir, folder);
        if (AppPaths.IsWritable(folder)) return folder;
        return Path.Combine(AppPaths.AppRoot, "Data");
    }

    static void AdoptLegacyBooks(string configDir, string books)
    {
        try
        {
            var pointerFile = Path.Combine(configDir, PointerFile);
            if (!File.Exists(pointerFile)) return;

            var legacyDir = ReadPointer(pointerFile);
            var legacyDb = legacyDir.Length > 0
                ? Path.Combine(legacyDir, "khatagst.db") : "";
            var defaultDb = Path.Combine(books, "khatagst.db");

            // Copies only when the old database exists, the default has none yet, the two folders
            // differ, and the default is writable, so existing books are never overwritten. The
            // folders are compared ignoring case and trailing separators.
            if (legacyDb.Length > 0 && File.Exists(legacyDb)
                && !File.Exists(defaultDb)
                && !string.Equals(
                    Path.GetFullPath(legacyDir).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(books).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)
                && AppPaths.IsWritable(books))
            {
                // The -wal and -shm side files are copied too, so SQLite changes not yet folded
                // into the main file move with it.
                File.Copy(legacyDb, defaultDb);
                foreach (var side in new[] { "-wal", "-shm" })
                {
                    var extra = legacyDb + side;
                    if (File.Exists(extra)) File.Copy(extra, defaultDb + side, true);
                }
            }

            // The pointer is retired whether or not a copy happened, replacing any older retired
            // file. Any failure is swallowed and leaves the pointer to be tried on a later start.
            var retired = Path.Combine(configDir, RetiredPointerFile);
            if (File.Exists(retired)) File.Delete(retired);
            File.Move(pointerFile, retired);
        }
        catch { }
    }

    static string ReadPointer(string path)
    {
        try
        {
            var value = File.ReadAllText(path).Trim();
            // Strips a leading U+FEFF mark if one is still there after reading.
            if (value.Length > 0 && value[0] == '\uFEFF') value = value[1..].Trim();
            return value;
        }
        catch { return ""; }
    }

    public static bool IsWritable(string folder) => AppPaths.IsWritable(folder);
}
