/*
 * Chooses where company data lives. AppPaths resolves the data root once, on the first read of
 * Root, and each sub-folder property creates its folder under that root. IsPortable and
 * FallbackReason are set by that resolution, so they hold their defaults until Root has been read.
 */
using System.IO;
using System.Security.Cryptography;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Decides which folder this install keeps its company files in.
///
/// Running from next to the program is what lets a customer copy the whole folder
/// onto a memory card or another laptop and keep their books. Writability is
/// proven by creating and reading back a file, because creating a folder that
/// already exists succeeds even where nothing can be written.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Cached result of Resolve. It is null until Root is first read.
    /// </summary>
    private static string? _root;

    /// <summary>The folder the program runs from.</summary>
    public static string AppRoot
    {
        get
        {
            try
            {
                string? exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe))
                {
                    string? dir = Path.GetDirectoryName(exe);
                    if (!string.IsNullOrWhiteSpace(dir))
                        return dir;
                }
            }
            catch
            {
                // ProcessPath is unusable, so fall through to the managed base directory.
                // A failure here must never keep a customer out of the app.
            }

            // Trimming the trailing separator makes this match the form returned by the
            // ProcessPath branch.
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    /// <summary>The data folder containing company files.</summary>
    public static string Root
    {
        get
        {
            // The first read runs Resolve, which also sets IsPortable and FallbackReason. Later
            // reads return the cached folder, even if its writability has changed since.
            return _root ??= Resolve();
        }
    }

    /// <summary>Set when <see cref="IsPortable"/> is false — explain, don't hide.</summary>
    public static string? FallbackReason { get; private set; }

    /// <summary>
    /// True when the books sit next to the program, so copying that folder carries
    /// everything.
    /// </summary>
    public static bool IsPortable { get; private set; } = true;

    public static string ConfigDir => Sub("Config");
    public static string LogsDir => Sub("Logs");
    public static string CacheDir => Sub("Cache");

    /// <summary>
    /// WebView2's per-install user data folder, kept under the data folder so
    /// separate installs never share one.
    /// </summary>
    public static string WebViewDir => Sub(Path.Combine("Cache", "WebView2"));
    public static string DefaultDataDir => Sub("Data");

    /// <summary>
    /// Reading any sub-folder property resolves Root and creates the folder if it is missing.
    /// Creation errors are swallowed, and the path is returned anyway.
    /// </summary>
    private static string Sub(string name)
    {
        string path = Path.Combine(Root, name);
        try { Directory.CreateDirectory(path); } catch { }
        return path;
    }

    private static string Resolve()
    {
        // 1. Explicit override wins — support and tests.
        string? env = Environment.GetEnvironmentVariable("RENVIVO_DATA_DIR");
        // A working override is never counted as portable. An override that cannot be created is
        // ignored, and resolution continues with the program folder.
        if (!string.IsNullOrEmpty(env))
        {
            try
            {
                Directory.CreateDirectory(env);
                IsPortable = false;
                FallbackReason = null;
                return env;
            }
            catch { /* bad override — fall through rather than refuse to start */ }
        }

        // 2. Books sit next to the program, so copying that folder carries them.
        string beside = AppRoot;
        if (IsWritable(beside))
        {
            IsPortable = true;
            FallbackReason = null;
            return beside;
        }

        // 3. Installed somewhere this user can't write (e.g. C:\Program Files behind UAC).
        //    Keep the books in a per-install folder on the system drive instead.
        IsPortable = false;
        FallbackReason =
            $"KhataGST is installed in a folder it cannot write to ({beside}). Your books are being " +
            "kept in C:\\KhataGST instead, so copying the program folder on its own will NOT carry them. " +
            "Reinstall to a folder like C:\\KhataGST to make this copy portable.";

        // The system drive is the root of the System folder's path, with C:\ used when that root
        // is empty. The per-install tag keeps separate installs apart under the shared folder.
        string? systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
        string shared = Path.Combine(
            string.IsNullOrWhiteSpace(systemDrive) ? "C:\\" : systemDrive,
            "KhataGST", "Profiles", InstallTag(beside));
        if (IsWritable(shared)) return shared;

        // 4. Nothing writable was found; fall back to the program folder.
        return beside;
    }

    /// <summary>
    /// A short, stable tag for one install folder, so different installs can keep
    /// their books side by side in the shared fallback without stepping on each other.
    /// </summary>
    public static string InstallTag(string installDir)
    {
        // Trimming, dropping trailing separators and lower-casing make C:\Apps\X\ and c:\apps\x
        // give the same tag, and therefore the same mutex name and fallback folder.
        string normalised = (installDir ?? "").Trim().TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        byte[] hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalised));
        // Only the first 6 of the 32 hash bytes are used, which gives 12 upper-case hex
        // characters.
        return Convert.ToHexString(hash, 0, 6);
    }

    /// <summary>
    /// True only if a real file written here can be read back. Directory creation
    /// succeeds on a read-only folder that already exists, so creating one is not a
    /// test of anything.
    /// </summary>
    public static bool IsWritable(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            Directory.CreateDirectory(folder);
            // If the write succeeds but the delete throws, the catch still reports the folder as
            // not writable.
            string probe = Path.Combine(folder, ".write-probe");
            File.WriteAllText(probe, "ok");
            string back = File.ReadAllText(probe);
            File.Delete(probe);
            // The content is compared as well, so a folder that accepts the write but returns
            // different text fails the check.
            return back == "ok";
        }
        catch
        {
            return false;
        }
    }
}
