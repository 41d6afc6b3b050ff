/*
 * Decides at close whether the books need copying by comparing the store's last content write and
 * its in-session change flags with the time kept in a marker file. It then writes per-company-year
 * archives and, when asked, a whole-database file. Each written file is read back and copied to
 * the vault, and the whole-database file can also be mirrored to a second folder; old files in
 * every folder are then pruned. Plan and RunOnClose both call Decide, so a preview and the real
 * run take the same decision. Only a run that wrote a file restamps the marker and clears the
 * store's change flags, and every run, skipped or not, is recorded in a last-run file.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Backs up the books when the app closes, if anything was entered, edited or
/// deleted since the last backup. It writes one archive per changed company and
/// year. It writes a whole-database copy when the company or user list changed, an
/// earlier session was not closed cleanly, or no backup is on record. Each copy
/// also goes to the recovery vault and, when one is set, to a second folder.
/// </summary>
public sealed class AutoBackupService
{
    /// <summary>
    /// Holds the UTC time of the last backup and a time per company and year; Decide reads it, and
    /// it is rewritten only after a run that wrote a file.
    /// </summary>
    private const string MarkerFile = "backup-state.json";
    /// <summary>
    /// Overwritten on every run, skipped ones included, with the outcome as JSON; LastRunJson reads
    /// it back.
    /// </summary>
    private const string LastRunFile = "last-backup.json";

    private readonly LocalStore _store;
    private readonly string _configDir;
    private readonly string _booksDir;
    private readonly string _logPath;
    private readonly Func<string> _secondFolder;
    private readonly BackupVault _vault;

    public AutoBackupService(LocalStore store, string configDir, string booksDir, string logPath,
                             Func<string>? secondFolder = null)
    {
        _store = store;
        _configDir = configDir;
        _booksDir = booksDir;
        _logPath = logPath;
        // The delegate is called on each use, so the second-folder setting in force at close is
        // the one used; the default empty string means no second copy.
        _secondFolder = secondFolder ?? (() => "");
        // Passing Log lets the vault write its problems to the same log file.
        _vault = new BackupVault(booksDir, AppPaths.AppRoot, Log);
    }

    /// <summary>
    /// Whole-database files sit directly in this folder, and the per-year files sit in the Years
    /// folder below it.
    /// </summary>
    public string BackupDir => Path.Combine(_booksDir, "Backups");

    /// The per-year recovery points.
    public string YearBackupDir => Path.Combine(BackupDir, "Years");

    // ---------------------------------------------------------------
    // Decide which years need a copy
    // ---------------------------------------------------------------

    // Keep at least this many recent recovery points per folder no matter how old
    // they are.
    private const int KeepAtLeast = 5;

    /// Recovery points are kept for a month.
    private const int KeepDays = 30;

    /// The per-year copies are kept for fourteen days.
    private const int KeepYearDays = 14;

    /// Which years have changes the last copy did not see, named by company.
    public BackupPlan Plan()
    {
        // Runs the same Decide as a close but writes nothing; ids become company names for
        // display, and any failure gives a plan that will not run.
        try
        {
            var (run, reason, years, stamp) = Decide();
            var done = run
                ? years.Select(y => (Name: CompanyName(y.Item1), y.Item2)).ToList()
                : [];
            return new BackupPlan(run, reason, done, run && stamp);
        }
        catch (Exception ex)
        {
            Log("could not plan the backup: " + ex.Message);
            return new BackupPlan(false, "could not be planned", [], false);
        }
    }

    // Whether a copy is wanted, why, which years changed, and whether the
    // whole-database file is written too.
    public (bool Run, string Reason, List<(string, string)> Years, bool Stamp) Decide()
    {
        // A missing or unreadable marker reads as empty, so last is null below and the run copies
        // the whole database.
        var marker = ReadMarker();
        var last = Parse(marker.LastBackupUtc);

        // No content write at all means nothing to back up, so a new, empty book never triggers a
        // copy even without a marker.
        var lastChange = _store.LastContentWriteUtc();
        if (lastChange is null)
            return (false, "no entries in the books yet", [], false);

        // With no backup on record the year list stays empty, so only the whole-database file is
        // written.
        if (last is null)
            return (true, "no previous backup on record", [], true);

        // A one-second allowance between the store's last write and the marker.
        if (lastChange > last.Value.AddSeconds(1) && !_store.HasChanges)
            return (true, "changes from an earlier session that was not closed cleanly",
                _store.CompanyYearsTouchedSince(last.Value).Select(x => (x.Item1, x.Item2)).ToList(),
                true);

        // A write newer than the marker by more than a second, such as 10:00:02 against a 10:00:00
        // stamp, with no in-session changes, was caught above as an unclean earlier session;
        // otherwise no in-session changes means nothing to copy.
        if (!_store.HasChanges)
            return (false, "no entries, edits or deletions since the last backup", [], false);

        // A company or user list change is not confined to one year, so the whole-database file is
        // added to the dirty years.
        if (_store.DirtyGlobal)
            return (true, "the company or user list changed",
                _store.DirtyYears().ToList(), true);

        // Ordinary entry changes copy only the years marked dirty, with no whole-database file.
        return (true, "entries changed",
            _store.DirtyYears().ToList(), false);
    }

    // ---------------------------------------------------------------
    // Write
    // ---------------------------------------------------------------

    public AutoBackupOutcome RunOnClose() => RunOnClose(null);

    /// <summary>
    /// Runs the backup, reporting progress as it goes when a reporter is given.
    /// </summary>
    public AutoBackupOutcome RunOnClose(IProgress<BackupProgress>? progress)
    {
        // Every failure below ends in an outcome and a recorded run rather than an exception, so
        // the close goes on whatever the backup does.
        try
        {
            var (run, reason, years, stamp) = Decide();
            if (!run)
            {
                Log("skipped - " + reason);
                var outcome = AutoBackupOutcome.Skipped(reason);
                // A skip is recorded too, so the last-run file always describes the latest close.
                RecordRun(outcome);
                return outcome;
            }

            var files = new List<string>();
            var scopes = new List<BackupScope>();
            var copied = new List<(string, string)>();
            // Only the first failure reaches the outcome; later ones go to the log alone.
            string? firstError = null;

            // Publish the books before the file is copied.
            try { _store.Checkpoint(); } catch { /* the copy still runs */ }

            // One step per year plus one for the whole-database file; with two years and a stamp,
            // progress runs from 0 of 3 to 3 of 3 when all succeed.
            var steps = years.Count() + (stamp ? 1 : 0);
            var done = 0;
            void Report(string company, string year, string file = "")
            {
                try
                {
                    // PlacesNow is recomputed for each report, so the listed folders follow the
                    // second-folder setting at that moment.
                    progress?.Report(new BackupProgress(done, steps, company, year, PlacesNow(), file));
                }
                catch { /* a window that has gone away cannot stop a backup */ }
            }

            foreach (var (company, year) in years)
            {
                // The name joins company id, year and local time to the second, each part passed
                // through Safe; company "Shop A" and year "2024" give Shop_A-2024- followed by the
                // time.
                var file = Path.Combine(YearBackupDir,
                    $"{Safe(company)}-{Safe(year)}-{DateTime.Now:yyyy-MM-dd-HHmmss}{StorageNames.BackupExt}");
                Report(CompanyName(company), year, Path.GetFileName(file));
                try
                {
                    // The manifest is built fresh for each year, so its createdAt matches this
                    // write.
                    _store.ExportCompanyYear(company, year, YearManifest(company, year), file);
                    // An archive that reads back empty throws here, so it is neither counted nor
                    // copied to the vault, and the next year still runs.
                    VerifyOrThrow(file);
                    files.Add(file);
                    var copy = CopyToVault(file, "Years");
                    scopes.Add(new BackupScope(CompanyName(company), year, file, copy));
                    copied.Add((company, year));
                    // Counted only after success, so a failed year leaves done short of steps.
                    done++;
                    Report(CompanyName(company), year, Path.GetFileName(file));
                }
                catch (Exception ex)
                {
                    firstError ??= ex.Message;
                    Log($"year backup failed for {company} {year}: {ex.Message}");
                }
            }

            if (stamp)
            {
                // Named by date only, so every whole-database backup made on one day shares this
                // file name.
                var db = Path.Combine(BackupDir, $"khatagst-{DateTime.Now:yyyy-MM-dd}{StorageNames.BackupExt}");
                Report("", "", Path.GetFileName(db));
                try
                {
                    // A failure here or in the read-back skips the vault copy and the second
                    // folder together.
                    _store.BackupTo(db);
                    VerifyOrThrow(db);
                    files.Add(db);
                    var copy = CopyToVault(db, null);
                    done++;
                    scopes.Add(new BackupScope("", "", db, copy));

                    // A failed second copy is not a failed backup: the local one
                    // stands either way.
                    var second = _secondFolder();
                    if (!string.IsNullOrWhiteSpace(second))
                    {
                        try
                        {
                            // The mirror keeps the local file name, and only the second folder is
                            // pruned inside this block.
                            var mirror = Path.Combine(second, Path.GetFileName(db));
                            _store.BackupTo(mirror);
                            files.Add(mirror);
                            Prune(second, WholeGlobs, KeepDays);
                        }
                        catch (Exception ex) { Log("second copy skipped: " + ex.Message); }
                    }
                }
                catch (Exception ex)
                {
                    firstError ??= ex.Message;
                    Log("whole-database backup failed: " + ex.Message);
                }
            }

            // Pruning runs even when nothing was written, so old files still age out after a run
            // whose every step failed.
            Prune(BackupDir, WholeGlobs, KeepDays);
            Prune(YearBackupDir, StorageNames.BackupGlobs, KeepYearDays);

            // The vault's older copies age out too.
            var vaultDir = _vault?.Folder;
            if (vaultDir is not null)
            {
                // The vault uses the same layout and limits as the local folders: whole files at
                // its top and year files under Years.
                Prune(vaultDir, WholeGlobs, KeepDays);
                Prune(Path.Combine(vaultDir, "Years"), StorageNames.BackupGlobs, KeepYearDays);
            }

            // Only a file that was written restamps the marker: the whole book and
            // each year that was copied.
            if (files.Count > 0)
            {
                // Written in round-trip format, so Parse reads the same instant back on the next
                // close.
                var stampedUtc = DateTime.UtcNow.ToString("O");
                // Earlier per-year times are kept and only this run's copied years are
                // overwritten, under keys of company id and year joined by a space.
                var old = ReadMarker();
                var yearStamps = old.Years ?? new Dictionary<string, string>();
                foreach (var (company, year) in copied)
                    yearStamps[company + " " + year] = stampedUtc;
                // After a failed step the last backup time stays and the flags stay set, so the
                // next close copies what failed again.
                WriteMarker(new Marker(firstError is null ? stampedUtc : old.LastBackupUtc, yearStamps));
                // Flags are cleared after the marker is written, so the next close compares
                // against this run.
                if (firstError is null) _store.ClearChanges();
                Log("backed up (" + reason + "): " + string.Join(", ", files.Select(Path.GetFileName)));
            }

            // Ran is true when any file was written, so a partial run reports Ran with Error
            // holding the first failure.
            var result = new AutoBackupOutcome(files.Count > 0, reason, files, firstError)
            {
                Scopes = scopes,
                Locations = PlacesNow(),
            };
            RecordRun(result);
            return result;
        }
        catch (Exception ex)
        {
            // The full exception, stack included, goes to the log; the outcome carries only its
            // message.
            Log("auto-backup hit an unexpected problem: " + ex);
            var broad = new AutoBackupOutcome(false, "unexpected error", [], ex.Message);
            RecordRun(broad);
            return broad;
        }
    }

    // The places the books are saved to.
    private IReadOnlyList<string> PlacesNow()
    {
        // The two local folders come first, then the vault and the second folder when set; blanks
        // and duplicates are dropped.
        var places = new List<string> { YearBackupDir, BackupDir };
        var vault = _vault?.Folder;
        if (!string.IsNullOrWhiteSpace(vault)) places.Add(vault);
        var second = _secondFolder();
        if (!string.IsNullOrWhiteSpace(second)) places.Add(second);
        return places.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
    }

    private void RecordRun(AutoBackupOutcome o)
    {
        try
        {
            // Creating the config folder first lets the record be written on a first run.
            Directory.CreateDirectory(_configDir);
            var json = JsonSerializer.Serialize(new
            {
                at = DateTime.UtcNow.ToString("O"),
                atLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ran = o.Ran,
                reason = o.Reason,
                error = o.Error,
                scopes = o.Scopes.Select(x => new { company = x.Company, year = x.Year, file = x.File, vault = x.Vault }),
                locations = o.Locations,
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(_configDir, LastRunFile), json);
        }
        catch (Exception ex) { Log("could not record the last backup: " + ex.Message); }
    }

    public string LastRunJson() => LastRunJson(_configDir);
    public static string LastRunJson(string configDir)
    {
        try
        {
            var p = Path.Combine(configDir, LastRunFile);
            // A missing or unreadable record reads as an empty JSON object, so a caller can always
            // parse the result.
            return File.Exists(p) ? File.ReadAllText(p) : "{}";
        }
        catch { return "{}"; }
    }

    /// One year's recovery manifest.
    private string YearManifest(string companyId, string year) => JsonSerializer.Serialize(new
    {
        kind = "khatagst-company-backup",
        schema = 1,
        scope = "year",
        createdAt = DateTime.UtcNow.ToString("O"),
        source = "auto-on-close",
        company = new { id = companyId, name = CompanyName(companyId) },
        year,
    });

    private string CompanyName(string companyId)
    {
        try
        {
            // Names come from the store's meta entry, a JSON object with a companies array of id
            // and name; any missing part or an empty name falls back to the id.
            var meta = _store.Get("meta");
            if (string.IsNullOrWhiteSpace(meta)) return companyId;
            using var doc = JsonDocument.Parse(meta);
            if (!doc.RootElement.TryGetProperty("companies", out var cs)) return companyId;
            foreach (var c in cs.EnumerateArray())
            {
                if (c.TryGetProperty("id", out var id) && id.GetString() == companyId
                    && c.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } name)
                    return name;
            }
        }
        catch { /* a missing name only means the file is named by its id */ }
        return companyId;
    }

    private static void VerifyOrThrow(string path)
    {
        // Only zero rows counts as failure; any row count above zero passes.
        var rows = LocalStore.ReadArchive(path);
        if (rows.Count == 0) throw new InvalidDataException("the backup was written but read back empty: " + Path.GetFileName(path));
    }

    /// Copies one file into the recovery vault and returns the copy's path, or
    /// null when the vault is not available.
    private string? CopyToVault(string source, string? subFolder)
    {
        try
        {
            // EnsureReady gives the vault folder or null; with null the file stays local and the
            // scope's Vault is null.
            var target = _vault?.EnsureReady();
            if (target is null) return null;
            var dir = subFolder is null ? target : Path.Combine(target, subFolder);
            Directory.CreateDirectory(dir);
            var to = Path.Combine(dir, Path.GetFileName(source));
            // Overwriting lets a same-named file, such as a second whole-database file made the
            // same day, replace the earlier vault copy.
            File.Copy(source, to, overwrite: true);
            return to;
        }
        catch (Exception ex) { Log("vault copy skipped: " + ex.Message); return null; }
    }

    private static string Safe(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and spaces become underscores, then underscores at both
        // ends are trimmed; "Shop A" gives Shop_A, and a name that trims to nothing gives x.
        var clean = new string((s ?? "").Select(c => Array.IndexOf(bad, c) >= 0 || c == ' ' ? '_' : c).ToArray()).Trim('_');
        return clean.Length > 0 ? clean : "x";
    }

    /// <summary>
    /// Matches files starting with khatagst- and ending in either extension, so both kinds age out
    /// together.
    /// </summary>
    private static readonly string[] WholeGlobs =
        StorageNames.GlobsFor("khatagst-*", new[] { StorageNames.BackupExt, StorageNames.LegacyExt });

    internal static void Prune(string dir, string[] patterns, int keepDays)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // The newest KeepAtLeast files are always kept; older ones go once
            // they are past keepDays.
            var all = StorageNames.Files(dir, patterns); // newest first
            // Starting at index KeepAtLeast skips the five newest; with eight files only the three
            // oldest can go, each only once its local write time is more than keepDays old.
            for (var i = KeepAtLeast; i < all.Count; i++)
            {
                var f = all[i];
                if ((DateTime.Now - f.LastWriteTime).TotalDays > keepDays) f.Delete();
            }
        }
        catch { /* cleaning up old recovery points never breaks the close */ }
    }

    // ---- marker, log ----

    private Marker ReadMarker()
    {
        try
        {
            var marker = Path.Combine(_configDir, MarkerFile);
            return File.Exists(marker)
                ? JsonSerializer.Deserialize<Marker>(File.ReadAllText(marker)) ?? new Marker(null, null)
                : new Marker(null, null);
        }
        catch { return new Marker(null, null); }
    }

    private void WriteMarker(Marker m)
    {
        try
        {
            Directory.CreateDirectory(_configDir);
            File.WriteAllText(Path.Combine(_configDir, MarkerFile),
                JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log("could not write the backup marker: " + ex.Message); }
    }

    /// <summary>
    /// RoundtripKind keeps the UTC marking of the O format; null, empty or unparsable text gives
    /// null, which Decide treats as no backup on record.
    /// </summary>
    private static DateTime? Parse(string? iso) =>
        DateTime.TryParse(iso, (IFormatProvider?)null, DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;

    private void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            // Each line starts with a sortable local timestamp.
            File.AppendAllText(_logPath, $"{DateTime.Now:u}  {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { /* logging never breaks the close */ }
    }

    /// <summary>
    /// Years maps company id and year, joined by a space, to the UTC time that year was last
    /// copied.
    /// </summary>
    private sealed record Marker(string? LastBackupUtc, Dictionary<string, string>? Years);
}
