/*
 * Keeps the book and backup file extensions in one place and converts old-format books, one way,
 * into the current encrypted format. StorageNames locates books and backups and decides which
 * files count, always accepting the old extension next to the new one so unconverted books stay
 * visible. StorageRename.RunOnce walks the books folder and, for each old book, encrypts it, folds
 * its write-ahead log into the file, copies it to the new extension, proves the copy opens, and
 * only then deletes the original and its sidecars. Each disk step logs or swallows its errors, so
 * one bad file or folder is skipped instead of stopping the run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Renvivo.KhataGST.Desktop
{
    /// <summary>
    /// What KhataGST's files are called, in one place, and every way one of them is
    /// reached.
    ///
    /// The book's extension was <c>.db</c>. It is now <c>.renvivo</c>. Files in the
    /// previous format still have to be found and opened, so every lookup here
    /// accepts both.
    /// </summary>
    internal static class StorageNames
    {
        public const string BookExt = ".renvivo";
        public const string BackupExt = ".anedsave";

        // The format until the books were encrypted.
        public const string LegacyExt = ".db";

        /// <summary>
        /// The search patterns for a book or a backup, current format first.
        /// </summary>
        public static readonly string[] BookGlobs = { "*" + BookExt, "*" + LegacyExt };
        /// <summary>
        /// Old-format files match both the book patterns and the backup patterns, so one .db file
        /// can show up in either listing.
        /// </summary>
        public static readonly string[] BackupGlobs = { "*" + BackupExt, "*" + LegacyExt };

        /// <summary>
        /// One filter per extension for <paramref name="stemPattern"/>, in the order
        /// the extensions are given.
        /// </summary>
        public static string[] GlobsFor(string stemPattern, params string[] extensions)
            => extensions.Select(e => stemPattern + e).ToArray();

        /// <summary>
        /// The book path for a stem like <c>instance</c> or <c>Company_{GSTIN}</c>:
        /// the current format if it exists, otherwise a file already written in the
        /// old one, otherwise the current format.
        /// </summary>
        public static string ResolveBook(string dir, string stem)
        {
            // Example: stem "instance" gives instance.renvivo if that exists, else instance.db if
            // that exists, else instance.renvivo, so a book that does not exist yet is always
            // created in the current format.
            string current = Path.Combine(dir, stem + BookExt);
            if (File.Exists(current)) return current;

            string legacy = Path.Combine(dir, stem + LegacyExt);
            if (File.Exists(legacy)) return legacy;

            return current;
        }

        /// <summary>
        /// Everything in <paramref name="dir"/> matching <paramref name="patterns"/>,
        /// newest first, without listing a file twice when two patterns overlap.
        ///
        /// Never throws: a folder that will not list - a drive that has dropped, a
        /// locked backup folder - is the same as one with nothing in it.
        /// </summary>
        public static List<FileInfo> Files(string dir, params string[] patterns)
        {
            var found = new List<FileInfo>();
            // A blank path, a missing folder or a path that will not parse all give an empty list.
            if (string.IsNullOrWhiteSpace(dir)) return found;

            DirectoryInfo folder;
            try
            {
                folder = new DirectoryInfo(dir);
                if (!folder.Exists) return found;
            }
            catch
            {
                return found;
            }

            // Duplicates are matched by full path ignoring case, so overlapping patterns such as
            // "*" and "*.db" list each file once.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string pattern in patterns)
            {
                FileInfo[] matches;
                // A pattern whose listing fails is skipped, and the other patterns still run.
                try { matches = folder.GetFiles(pattern); }
                catch { continue; }
                foreach (var f in matches)
                    if (seen.Add(f.FullName)) found.Add(f);
            }
            // Descending by last write time, so index 0 is the most recently written file.
            found.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
            return found;
        }

        /// <summary>
        /// Whether <paramref name="path"/> has one of KhataGST's own extensions.
        ///
        /// .db is included because a filter that turned away the only books a station
        /// has would present them as gone.
        /// </summary>
        public static bool IsOurs(string path)
        {
            // The match ignores case, so BOOK.RENVIVO and book.db both count.
            string ext = Path.GetExtension(path);
            return ext.Equals(BookExt, System.StringComparison.OrdinalIgnoreCase)
                || ext.Equals(BackupExt, System.StringComparison.OrdinalIgnoreCase)
                || ext.Equals(LegacyExt, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Moves books written in the old format to the new, encrypted one.
    /// </summary>
    internal static class StorageRename
    {
        // ------------------------------------------------------- rename run

        /// <summary>
        /// Converts everything in <paramref name="booksFolder"/> written in the old
        /// format to the new one, and returns how many books were converted.
        ///
        /// A book that fails is logged and left as it was, so the next launch tries
        /// it again.
        /// </summary>
        public static int RunOnce(string booksFolder, System.Action<string> log = null)
        {
            // Counts only books converted on this run; an old file whose converted copy already
            // verifies is deleted but not counted.
            int renamed = 0;
            try
            {
                if (string.IsNullOrWhiteSpace(booksFolder) || !Directory.Exists(booksFolder))
                    return 0;

                // LegacyBooks is lazy, so an error while it lists folders surfaces inside this
                // loop and falls to the outer catch, which ends the run with what was already
                // converted.
                foreach (string legacy in LegacyBooks(booksFolder))
                {
                    try
                    {
                        // A failing book is logged and skipped, left in the old format, and tried
                        // again on the next launch.
                        if (Convert(legacy, log)) renamed++;
                    }
                    catch (System.Exception ex)
                    {
                        log?.Invoke($"could not harden {Path.GetFileName(legacy)}: {ex.Message}");
                    }
                }
                if (renamed > 0)
                    log?.Invoke($"hardened {renamed} book file(s) to {StorageNames.BookExt}");
            }
            catch (System.Exception ex)
            {
                log?.Invoke("book hardening skipped: " + ex.Message);
            }
            return renamed;
        }

        private static IEnumerable<string> LegacyBooks(string booksFolder)
        {
            // The root instance book comes first, then each Company_* folder's old books; both are
            // sorted ignoring case, so every run takes them in the same order.
            string inbox = Path.Combine(booksFolder, "instance.db");
            if (File.Exists(inbox)) yield return inbox;

            string[] companies;
            // When the company folders cannot be listed, only the instance book is converted.
            try { companies = Directory.GetDirectories(booksFolder, "Company_*"); }
            catch { yield break; }

            foreach (var dir in companies.OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
            {
                string[] books;
                try { books = Directory.GetFiles(dir, "*" + StorageNames.LegacyExt); }
                catch { continue; }

                foreach (var book in books.OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
                    yield return book;
            }
        }

        /// <summary>
        /// Encrypts <paramref name="legacyPath"/>, copies it to where the new format
        /// looks, checks the copy opens, and only then removes the original.
        ///
        /// Returns false when a readable converted book was already there.
        /// </summary>
        private static bool Convert(string legacyPath, System.Action<string> log)
        {
            // The new book sits beside the old one: sales.db in a folder becomes sales.renvivo in
            // the same folder.
            string target = Path.ChangeExtension(legacyPath, StorageNames.BookExt);
            // A leftover target is trusted only if it opens; if it does, the conversion already
            // finished and only the old file remains to delete.
            if (File.Exists(target))
            {
                // Already converted: the new file is the one everyone reads.
                if (Verify(target))
                {
                    DeleteWithSidecars(legacyPath);
                    return false;
                }
                // A half-copy from a run that died before it was verified.
                try { File.Delete(target); }
                catch { }
                log?.Invoke("discarded an unverifiable half-copy of " + Path.GetFileName(legacyPath));
            }

            // The old file is processed in place before any copy exists, so the copy made below is
            // taken from the processed file.
            BookCrypto.EncryptInPlace(legacyPath);

            BookCrypto.RetirePlainOriginal(legacyPath, log);

            // Fold the write-ahead log into the file, so the copy is a database on
            // its own.
            Checkpoint(legacyPath);

            // Overwrite covers a leftover target whose earlier delete failed silently.
            File.Copy(legacyPath, target, overwrite: true);

            // A copy that just went to disk is not the same thing as a copy that reads
            // back: if the write did not take, the original keeps its name and the next
            // launch tries again.
            if (!Verify(target))
            {
                try { File.Delete(target); } catch { }
                // Throwing, not returning false, sends the failure to RunOnce's per-book log and
                // leaves the original where it is.
                throw new System.InvalidOperationException(
                    "the copy did not open with the books key");
            }

            // The original and its -wal and -shm files are removed only after the copy has been
            // verified.
            DeleteWithSidecars(legacyPath);
            return true;
        }

        /// <summary>
        /// Folds the write-ahead log into the file itself, so the file on its own is the
        /// book.
        /// </summary>
        private static void Checkpoint(string path)
        {
            try
            {
                // ReadWrite opens an existing file without creating one, and with pooling off the
                // connection really closes when it is disposed.
                var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = path,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite,
                    Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Private,
                    Pooling = false
                };
                using var link = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
                link.Open();
                BookCrypto.Unlock(link);

                using var cmd = link.CreateCommand();
                // TRUNCATE writes every log page into the main file and resets the log to empty,
                // so copying the main file alone carries all the data. A first column of 1 means a
                // reader or writer blocked it.
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                if (System.Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    throw new System.InvalidOperationException("the write-ahead log could not be folded in");
            }
            catch when (!File.Exists(path + "-wal") || new FileInfo(path + "-wal").Length == 0)
            {
                // No checkpoint is not failure when there is no log to fold in. A log that still
                // holds pages sends the failure on, and the original stays where it is.
            }
            // This runs even when the checkpoint failed, so no pooled connection holds the file
            // open during the copy.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Whether <paramref name="path"/> opens with this process's books key and its
        /// <c>kv</c> table can be read.
        /// </summary>
        private static bool Verify(string path)
        {
            try
            {
                var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = path,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                    Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Private,
                    Pooling = false
                };
                using var link = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
                link.Open();
                BookCrypto.Unlock(link);
                using var cmd = link.CreateCommand();
                // Reading kv proves that the file both opened with the key and holds a book table;
                // an empty kv table still passes.
                cmd.CommandText = "SELECT COUNT(*) FROM kv;";
                cmd.ExecuteScalar();
                return true;
            }
            catch
            {
                // Any failure to open, unlock or query counts as not verified.
                return false;
            }
            finally
            {
                // A pooled reader would hold the file open.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            }
        }

        private static void DeleteWithSidecars(string path)
        {
            // Taking the pools down first means no connection still holds the file or
            // its sidecars.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The sidecars are deleted first and the main file last, and each delete is tried
            // separately, so one locked file does not stop the others.
            foreach (string side in new[] { "-wal", "-shm", "" })
                try { if (File.Exists(path + side)) File.Delete(path + side); } catch { }
        }
    }
}
