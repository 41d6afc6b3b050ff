/*
 * Tests for book backups: the close-time automatic backup and its plan, whole-book restore,
 * company and year imports, email and pen-drive copies, and the vault. Each test works in fresh
 * temp folders, changes rows after a backup and reads back which rows came back and which were
 * left alone.
 */
using System.Text.Json;
using Renvivo.KhataGST.Desktop;

namespace KhataGST.Tests;

public class BackupTests
{
    const string YearA = "company:a:fy:2025-26:";
    const string YearB = "company:b:fy:2025-26:";

    /// <summary>
    /// Company a has a profile row and each company has one sales row in its 2025-26 year, so later
    /// changes show which company or year a backup covers.
    /// </summary>
    static LocalStore Books(out string root)
    {
        root = TestKit.TempDir();
        var store = new LocalStore(Path.Combine(root, "Data"));
        store.Set("meta", "{\"companies\":[{\"id\":\"a\",\"name\":\"A Stores\"},{\"id\":\"b\",\"name\":\"B Mart\"}]}");
        store.Set("company:a:profile", "{\"gstin\":\"1\"}");
        store.Set(YearA + "sales", "[1]");
        store.Set(YearB + "sales", "[2]");
        return store;
    }

    static bool Due(string json) => JsonDocument.Parse(json).RootElement.GetProperty("due").GetBoolean();

    [Fact]
    public void Close_time_backup_writes_the_whole_book_once_then_only_changed_years_and_copies_them_to_the_vault()
    {
        using var store = Books(out var root);
        var config = Path.Combine(root, "Config");
        var backup = new AutoBackupService(store, config, store.DataFolder, Path.Combine(root, "Logs", "backup.log"));

        // The first close backs up the whole book as one dated file; with no change since, the
        // plan is empty and the next close does not run.
        var first = backup.RunOnClose();
        Assert.True(first.Ran);
        var whole = Assert.Single(first.Files);
        Assert.Matches(@"khatagst-\d{4}-\d\d-\d\d\.anedsave$", whole);
        Assert.Equal("[2]", LocalStore.ReadArchive(whole)[YearB + "sales"]);
        Assert.True(File.Exists(first.Scopes.Single().Vault));
        Assert.False(backup.Plan().Needed);
        Assert.False(backup.RunOnClose().Ran);

        // Changing only a's year plans one step for that year, not a whole backup, and the year
        // file holds none of b's rows.
        store.Set(YearA + "sales", "[1,3]");
        var plan = backup.Plan();
        Assert.Equal((true, 1, false), (plan.Needed, plan.Steps, plan.Whole));
        Assert.Equal(("A Stores", "2025-26"), plan.Items.Single());
        var second = backup.RunOnClose();
        var yearFile = Assert.Single(second.Files);
        Assert.StartsWith(backup.YearBackupDir, yearFile);
        Assert.EndsWith(StorageNames.BackupExt, yearFile);
        var rows = LocalStore.ReadArchive(yearFile);
        Assert.Equal("[1,3]", rows[YearA + "sales"]);
        Assert.DoesNotContain(YearB + "sales", rows.Keys);
        Assert.True(File.Exists(second.Scopes.Single().Vault));
        Assert.Contains("\"ran\": true", AutoBackupService.LastRunJson(config));

        // A year whose copy fails stays due, though the other year was copied.
        store.Set(YearA + "sales", "[1,4]");
        store.Set(YearB + "sales", "[2,5]");
        // Directories under the names b's year file would take in each of the next ten seconds
        // block its write whatever second the run lands on, while a's year is still written.
        for (var s = 0; s < 10; s++)
            Directory.CreateDirectory(Path.Combine(backup.YearBackupDir, $"b-2025-26-{DateTime.Now.AddSeconds(s):yyyy-MM-dd-HHmmss}{StorageNames.BackupExt}"));
        // The run still reports Ran but carries an error, and b's year stays in the plan.
        var partial = backup.RunOnClose();
        Assert.True(partial.Ran);
        Assert.NotNull(partial.Error);
        Assert.Equal(("B Mart", "2025-26"), backup.Plan().Items.Single(i => i.Path == "B Mart"));
    }

    [Fact]
    public void A_whole_backup_restores_every_row_after_a_safety_copy_and_a_company_backup_is_refused()
    {
        using var store = Books(out var root);
        var file = Path.Combine(root, "all.anedsave");
        store.BackupTo(file);
        store.Set(YearA + "sales", "[9]");
        store.Set("company:c:profile", "{}");

        // The backup predates both changes; restoring replaces every row, so c's added profile is
        // gone, and one before-restore copy is left in Backups.
        store.RestoreFrom(file);
        Assert.Equal("[1]", store.Get(YearA + "sales"));
        Assert.Null(store.Get("company:c:profile"));
        Assert.Single(Directory.GetFiles(Path.Combine(store.DataFolder, "Backups"), "before-restore-*.anedsave"));

        var company = Path.Combine(root, "a.anedsave");
        store.ExportCompany("a", "{\"kind\":\"khatagst-company-backup\",\"company\":{\"id\":\"a\"}}", company);
        // A company backup is not a whole book, so RestoreFrom throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.RestoreFrom(company));
    }

    [Fact]
    public void Company_and_year_backups_import_back_over_only_their_own_scope()
    {
        using var store = Books(out var root);
        var year = Path.Combine(root, "a-year.anedsave");
        store.ExportCompanyYear("a", "2025-26",
            "{\"kind\":\"khatagst-company-backup\",\"scope\":\"year\",\"year\":\"2025-26\",\"company\":{\"id\":\"a\"}}", year);
        var company = Path.Combine(root, "a.anedsave");
        store.ExportCompany("a", "{\"kind\":\"khatagst-company-backup\",\"company\":{\"id\":\"a\"}}", company);

        store.Set(YearA + "sales", "[7]");
        store.Set(YearA + "extra", "{}");
        store.Set("company:a:profile", "{\"gstin\":\"2\"}");
        store.Set(YearB + "sales", "[8]");

        // Only a's year sales row comes back and a's newer extra row is dropped, while a's profile
        // and b's year, outside that scope, keep their new values.
        store.ImportCompany(year, out var rows);
        Assert.Equal(1, rows);
        Assert.Equal(("[1]", null, "{\"gstin\":\"2\"}", "[8]"),
            (store.Get(YearA + "sales"), store.Get(YearA + "extra"), store.Get("company:a:profile"), store.Get(YearB + "sales")));

        // The company import restores a's profile but leaves b alone; a whole backup is refused.
        store.ImportCompany(company, out rows);
        Assert.Equal(("{\"gstin\":\"1\"}", "[8]"), (store.Get("company:a:profile"), store.Get(YearB + "sales")));
        var whole = Path.Combine(root, "all.anedsave");
        store.BackupTo(whole);
        Assert.Throws<InvalidDataException>(() => store.ImportCompany(whole, out _));
    }

    [Fact]
    public void Mail_backup_refuses_what_is_not_set_up_and_stamps_a_failed_send()
    {
        var config = TestKit.TempDir();
        // Refusals come in order: no settings, a blank server, then an empty password after
        // Forget.
        Assert.Equal("Email backup is not set up yet.", MailBackup.Send(config, null, true));
        MailBackup.Save(config, " ", 587, false, "u", "pw", "shop@example.com", "owner@example.com", true, 7);
        Assert.Equal("No mail server is set.", MailBackup.Send(config, null, true));
        MailBackup.Forget(config);
        MailBackup.Save(config, "127.0.0.1", TestKit.ClosedPort(), false, "u", "", "shop@example.com", "owner@example.com", true, 7);
        Assert.StartsWith("The saved password could not be read", MailBackup.Send(config, null, true));

        MailBackup.Save(config, "127.0.0.1", TestKit.ClosedPort(), false, "u", "pw", "shop@example.com", "owner@example.com", true, 0);
        // The settings say a password is held, yet the saved file does not hold it as plain text.
        Assert.Contains("\"hasPassword\":true", MailBackup.SettingsJson(config));
        Assert.DoesNotContain("pw", File.ReadAllText(Path.Combine(config, "mail-backup.json")));
        Assert.Equal("There is no backup file to send.", MailBackup.Send(config, Path.Combine(config, "none.anedsave"), false));
        // A send to a closed port returns a reason, records ok false and leaves the email backup
        // due.
        Assert.NotEqual("", MailBackup.Send(config, null, true));
        var state = JsonDocument.Parse(MailBackup.StateJson(config)).RootElement;
        Assert.False(state.GetProperty("ok").GetBoolean());
        Assert.True(MailBackup.IsDue(config));
    }

    [Fact]
    public void Pen_drive_copy_lands_in_its_folder_and_is_no_longer_due()
    {
        var config = TestKit.TempDir();
        Assert.True(Due(OffsiteBackup.StateJson(config)));
        var local = Path.Combine(TestKit.TempDir(), "khatagst-2026-01-01.anedsave");
        File.WriteAllText(local, "backup");
        var drive = TestKit.TempDir();

        // The copy keeps its name inside FolderName on the drive and clears due; a drive folder
        // that does not exist throws IOException.
        var copy = OffsiteBackup.CopyTo(drive, local, config);
        Assert.Equal(Path.Combine(drive, OffsiteBackup.FolderName, "khatagst-2026-01-01.anedsave"), copy);
        Assert.Equal("backup", File.ReadAllText(copy));
        Assert.False(Due(OffsiteBackup.StateJson(config)));
        Assert.Throws<IOException>(() => OffsiteBackup.CopyTo(Path.Combine(drive, "gone"), local, config));
    }

    [Fact]
    public void Vault_is_made_beside_the_books_lists_its_snapshots_and_unlocks()
    {
        var root = TestKit.TempDir();
        var vault = new BackupVault(Path.Combine(root, "Data"), root, _ => { });
        // The vault sits under the second argument beside Data, and Unlock is false until
        // EnsureReady has made it.
        Assert.Equal(Path.Combine(root, "Vault"), vault.Folder);
        Assert.False(vault.Unlock());
        var dir = vault.EnsureReady()!;
        File.WriteAllText(Path.Combine(dir, "khatagst-old.anedsave"), "1");
        File.SetLastWriteTime(Path.Combine(dir, "khatagst-old.anedsave"), DateTime.Now.AddDays(-2));
        Directory.CreateDirectory(Path.Combine(dir, "Years"));
        File.WriteAllText(Path.Combine(dir, "Years", "a-2025.anedsave"), "2");
        // Snapshots take in the Years subfolder; the expected order puts that file, written now,
        // ahead of the one back-dated two days.
        Assert.Equal(new[] { "a-2025.anedsave", "khatagst-old.anedsave" }, vault.Snapshots().Select(f => f.Name));
        Assert.True(vault.Unlock());
    }
}
