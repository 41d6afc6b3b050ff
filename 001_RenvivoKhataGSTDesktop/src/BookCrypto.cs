/*
 * Encrypts the books through SQLite3 Multiple Ciphers with the one books key this program holds.
 * A book is unlocked with PRAGMA key right after it opens. A plaintext book (an older file, or one
 * copied in) is encrypted in place: its write-ahead log is folded in, the plaintext original is
 * kept beside it, and PRAGMA rekey encrypts it. The original is retired only once the encrypted
 * file has opened, so a failure half-way never leaves the books unreadable.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace Renvivo.KhataGST.Desktop;

internal static class BookCrypto
{
    /// <summary>The books key. A constant of the program, so it is written into PRAGMA text.</summary>
    private const string BooksKey = "KhataGST/books/v1";

    /// <summary>The suffix of the plaintext original kept until the encrypted file has opened.</summary>
    private const string PlainSuffix = ".unencrypted";

    private static readonly byte[] PlainHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>Sets the books key on an open connection, before anything is read.</summary>
    public static void Unlock(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA key = '{BooksKey}';";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Encrypts a plaintext SQLite file where it lies, keeping the original beside it. Nothing
    /// happens for a missing, empty or already encrypted file.
    /// </summary>
    public static void EncryptInPlace(string path)
    {
        if (!IsPlaintext(path)) return;

        SqliteConnection.ClearAllPools();
        using (var cn = Open(path))
        {
            // Rekeying is done in rollback-journal mode, so the log is folded in and switched off first.
            Exec(cn, "PRAGMA wal_checkpoint(TRUNCATE);");
            Exec(cn, "PRAGMA journal_mode=DELETE;");
        }
        SqliteConnection.ClearAllPools();
        File.Copy(path, path + PlainSuffix, overwrite: true);

        using (var cn = Open(path))
            Exec(cn, $"PRAGMA rekey = '{BooksKey}';");
        SqliteConnection.ClearAllPools();
    }

    /// <summary>Removes the plaintext original once the encrypted file has opened, and says so.</summary>
    public static void RetirePlainOriginal(string path, Action<string>? log)
    {
        var original = path + PlainSuffix;
        if (!File.Exists(original)) return;
        File.Delete(original);
        log?.Invoke("encrypted " + Path.GetFileName(path) + " and removed its plaintext original");
    }

    /// <summary>Attaches another encrypted book under <paramref name="alias"/> (a name of the program).</summary>
    public static void Attach(SqliteConnection connection, string file, string alias)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"ATTACH DATABASE $file AS {alias} KEY '{BooksKey}';";
        cmd.Parameters.AddWithValue("$file", file);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Encrypts the plaintext backups left under the data folder's Backups folder.</summary>
    public static void EncryptStrayBackups(string dataFolder, Action<string>? log)
    {
        var backups = Path.Combine(dataFolder, "Backups");
        if (!Directory.Exists(backups)) return;
        foreach (var file in Directory.EnumerateFiles(backups, "*", SearchOption.AllDirectories))
        {
            if (!StorageNames.IsOurs(file)) continue;
            try
            {
                EncryptInPlace(file);
                RetirePlainOriginal(file, log);
            }
            catch (Exception ex) { log?.Invoke($"could not encrypt {Path.GetFileName(file)}: {ex.Message}"); }
        }
    }

    private static bool IsPlaintext(string path)
    {
        if (!File.Exists(path)) return false;
        var head = new byte[PlainHeader.Length];
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return f.Read(head, 0, head.Length) == head.Length && head.AsSpan().SequenceEqual(PlainHeader);
    }

    private static SqliteConnection Open(string path)
    {
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false,
        }.ToString());
        cn.Open();
        return cn;
    }

    private static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
