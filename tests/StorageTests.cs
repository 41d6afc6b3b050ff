/*
 * Runs LocalStore against real temporary folders: keys split into instance, company and year
 * files, change tracking, the accounting projection rebuilt from a JSON payload, encryption on
 * disk, conversion and splitting of older plaintext SQLite books, and a counter server that a
 * RemoteBookStore pairs with by token over loopback. PlainBook writes the old plaintext format and
 * IsPlainSqlite tells whether a file still starts with the SQLite header.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Renvivo.KhataGST.Desktop;
using Renvivo.Licensing.Domain;

namespace KhataGST.Tests;

public class StorageTests
{
    /// <summary>
    /// Prefix of year-scoped keys for company c1 and year 2025-26; a name such as sales is appended
    /// to it.
    /// </summary>
    const string Year = "company:c1:fy:2025-26:";

    /// <summary>
    /// Compares the first 15 characters of the SQLite file header; an encrypted book should not
    /// start with them.
    /// </summary>
    static bool IsPlainSqlite(string path)
        => Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15) == "SQLite format 3";

    /// <summary>A plaintext SQLite book with a kv table, as older builds wrote them.</summary>
    static void PlainBook(string path, params (string Key, string Value)[] rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling is off so disposing the connection closes the file, leaving it free to be
        // converted, moved or deleted.
        using (var cn = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "CREATE TABLE kv(key TEXT PRIMARY KEY, value TEXT NOT NULL, updated_at TEXT NOT NULL);";
            cmd.ExecuteNonQuery();
            foreach (var (k, v) in rows)
            {
                // One command is reused, so its parameters are cleared before each row is bound.
                cmd.CommandText = "INSERT INTO kv VALUES($k, $v, '2024-01-01T00:00:00.0000000Z');";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$k", k);
                cmd.Parameters.AddWithValue("$v", v);
                cmd.ExecuteNonQuery();
            }
        }
    }

    [Fact]
    public void Books_keep_keys_in_instance_company_and_year_files_and_count_only_real_changes()
    {
        var dir = TestKit.TempDir();
        using (var store = new LocalStore(dir))
        {
            Assert.True(store.IsEmpty());
            store.Set("meta", "{\"companies\":[{\"id\":\"c1\",\"name\":\"Sharma Traders\"}]}");
            store.Set("company:c1:profile", "{}");
            store.Set(Year + "sales", "[]");
            // The meta and profile writes mark the global part dirty, and the year key marks
            // exactly one company year.
            Assert.True(store.DirtyGlobal);
            Assert.Equal(new[] { ("c1", "2025-26") }, store.DirtyYears());

            store.ClearChanges();
            // Writing the value already held still returns true but records no change after
            // ClearChanges.
            Assert.True(store.Set(Year + "sales", "[]"));
            Assert.False(store.HasChanges);

            // Upsert edits an array value by item id: b1 is replaced, b2 added then removed, and
            // the value [1] is refused with false.
            Assert.True(store.Upsert(Year + "sales", "b1", "{\"id\":\"b1\",\"total\":100}"));
            Assert.True(store.Upsert(Year + "sales", "b1", "{\"id\":\"b1\",\"total\":120}"));
            Assert.True(store.Upsert(Year + "sales", "b2", "{\"id\":\"b2\"}"));
            Assert.True(store.Remove(Year + "sales", "b2"));
            Assert.False(store.Upsert(Year + "sales", "b3", "[1]"));
            // Keys come back in ordinal order with folder entries left out; the fy key sorts
            // before profile because f precedes p.
            Assert.Equal(new[] { Year + "sales", "company:c1:profile", "meta" }, store.Keys().Where(k => !k.StartsWith("folder:")));
            // The first company gets folder Company_001, whose marker carries the name from meta.
            Assert.Equal("Sharma Traders", BookFiles.ReadMarkerName(Path.Combine(dir, "Company_001")));
        }

        // Disposing the store leaves the year and company books on disk with the .renvivo
        // extension.
        Assert.True(File.Exists(Path.Combine(dir, "Company_001", "FY_2025_26.renvivo")));
        Assert.True(File.Exists(Path.Combine(dir, "Company_001", "company.renvivo")));
        using var again = new LocalStore(dir);
        // A fresh store over the same folder reads back only b1 with its updated total of 120.
        Assert.Equal("[{\"id\":\"b1\",\"total\":120}]", again.Get(Year + "sales"));
        Assert.Null(again.Get("company:c1:missing"));
        Assert.False(again.IsEmpty());
    }

    static JsonObject Posting(string voucher, int seq, string ledger, string group, long dr, long cr)
        => new() { ["voucher_id"] = voucher, ["seq"] = seq, ["ledger_id"] = ledger, ["group_id"] = group,
                   ["dr_paise"] = dr, ["cr_paise"] = cr, ["posting_date"] = "2025-04-02", ["ledger_name"] = ledger };

    /// <summary>
    /// Sale v1 debits the party 11800 and credits sales 10000 and GST 1800; receipt v2 debits cash
    /// 11800 and credits the party secondCredit, so only 11800 balances.
    /// </summary>
    static string Payload(string stamp, long secondCredit) => new JsonObject
    {
        ["stamp"] = stamp, ["engine"] = 1,
        ["vouchers"] = new JsonArray(
            new JsonObject { ["id"] = "v1", ["kind"] = "sale", ["posting_date"] = "2025-04-02", ["amount_paise"] = 11800, ["party_ledger"] = "party:p1" },
            new JsonObject { ["id"] = "v2", ["kind"] = "receipt", ["posting_date"] = "2025-04-02", ["amount_paise"] = 11800 }),
        ["postings"] = new JsonArray(
            Posting("v1", 1, "party:p1", "debtors", 11800, 0), Posting("v1", 2, "sales", "salesAcc", 0, 10000),
            Posting("v1", 3, "gst", "dutiesTaxes", 0, 1800),
            Posting("v2", 1, "cash", "cash", 11800, 0), Posting("v2", 2, "party:p1", "debtors", 0, secondCredit)),
    }.ToJsonString();

    [Fact]
    public void Accounting_projection_rebuilds_balanced_payloads_and_rolls_back_unbalanced_ones()
    {
        using var store = new LocalStore(TestKit.TempDir());
        Assert.Equal("[]", store.AccQuery("c1", "2025-26", "trial_balance", "", ""));

        var built = JsonNode.Parse(store.AccRebuild("c1", "2025-26", Payload("s1", 11800)))!;
        Assert.True((bool)built["ok"]!);
        Assert.Equal("s1", store.AccStamp("c1", "2025-26"));

        var tb = JsonNode.Parse(store.AccQuery("c1", "2025-26", "trial_balance", "", ""))!.AsArray();
        // The party ledger is absent because its 11800 debit and 11800 credit net to zero.
        Assert.Equal(new[] { "cash", "gst", "sales" }, tb.Select(r => (string)r!["ledger_id"]!).OrderBy(x => x));
        Assert.Equal("asset", (string)tb.Single(r => (string)r!["ledger_id"]! == "cash")!["nature"]!);
        var tie = JsonNode.Parse(store.AccQuery("c1", "2025-26", "tie_out", "", ""))![0]!;
        // Total debits are the two 11800 entries, 23600, with nothing out of balance.
        Assert.Equal((23600L, 0L), ((long)tie["total_dr_paise"]!, (long)tie["out_of_balance_paise"]!));
        var trading = JsonNode.Parse(store.AccQuery("c1", "2025-26", "trading", "", ""))!.AsArray();
        Assert.Equal(10000L, (long)trading.Single()!["amount_paise"]!);

        // With the receipt crediting only 10000, debits of 23600 meet credits of 21800; the
        // rebuild is refused and the stamp stays s1, so the earlier projection survives.
        var refused = JsonNode.Parse(store.AccRebuild("c1", "2025-26", Payload("s2", 10000)))!;
        Assert.False((bool)refused["ok"]!);
        Assert.Contains("do not balance", (string)refused["error"]!);
        Assert.Equal("s1", store.AccStamp("c1", "2025-26"));
        // A name that is not a known report gets an error text back.
        Assert.Contains("no such report", store.AccQuery("c1", "2025-26", "drop table", "", ""));
    }

    [Fact]
    public void Books_are_encrypted_on_disk_and_old_plaintext_books_are_converted()
    {
        var dir = TestKit.TempDir();
        var legacy = Path.Combine(dir, "Company_001", "FY_2024_25.db");
        PlainBook(legacy, ("company:c9:fy:2024-25:sales", "[1]"));
        BookFiles.WriteMarker(Path.GetDirectoryName(legacy)!, "c9", "Old Shop");
        // RunOnce reports one book converted; the .db is gone and the .renvivo copy no longer
        // starts with the SQLite header.
        Assert.Equal(1, StorageRename.RunOnce(dir));
        Assert.False(File.Exists(legacy));
        var converted = Path.Combine(dir, "Company_001", "FY_2024_25.renvivo");
        Assert.False(IsPlainSqlite(converted));

        using (var store = new LocalStore(dir)) store.Set("company:c9:fy:2024-25:note", "x");
        // Opening and writing also encrypts the instance file, and no file ending in .unencrypted
        // is left anywhere under the folder.
        Assert.False(IsPlainSqlite(Path.Combine(dir, "instance.renvivo")));
        Assert.Empty(Directory.GetFiles(dir, "*.unencrypted", SearchOption.AllDirectories));
        using var reopened = new LocalStore(dir);
        Assert.Equal("[1]", reopened.Get("company:c9:fy:2024-25:sales"));
    }

    [Fact]
    public void A_legacy_single_file_book_is_split_into_company_folders_and_its_pointer_taken_over_once()
    {
        var root = TestKit.TempDir();
        var config = Path.Combine(root, "Config");
        var oldDir = Path.Combine(root, "old");
        PlainBook(Path.Combine(oldDir, "khatagst.db"),
            ("meta", "{\"companies\":[{\"id\":\"a\",\"name\":\"A Stores\"},{\"id\":\"b\",\"name\":\"B Mart\"}]}"),
            ("company:a:fy:2024-25:sales", "[1]"), ("company:b:profile", "{}"));
        Directory.CreateDirectory(config);
        // The pointer file starts with a byte order mark, which must not stop Resolve from finding
        // the old folder.
        File.WriteAllText(Path.Combine(config, "datapath.txt"), "\uFEFF" + oldDir);

        var books = DataLocation.Resolve(config);
        // Resolve returns the default data folder, copies the old book there and renames the
        // pointer to .migrated.
        Assert.Equal(AppPaths.DefaultDataDir, books);
        var adopted = Path.Combine(books, "khatagst.db");
        Assert.True(File.Exists(adopted));
        Assert.True(File.Exists(Path.Combine(config, "datapath.txt.migrated")));
        File.Delete(adopted);
        // With the pointer renamed, a second Resolve copies nothing, so the deleted copy stays
        // gone.
        DataLocation.Resolve(config);
        Assert.False(File.Exists(adopted));

        var dir = TestKit.TempDir();
        File.Copy(Path.Combine(oldDir, "khatagst.db"), Path.Combine(dir, "khatagst.db"));
        using (var store = new LocalStore(dir))
        {
            // Three rows are adopted, meta plus two company keys, and each company gets its own
            // folder named by its marker.
            Assert.Equal(3, store.AdoptLegacyFile(Path.Combine(dir, "khatagst.db")));
            Assert.Equal("[1]", store.Get("company:a:fy:2024-25:sales"));
        }
        Assert.Equal(new[] { "A Stores", "B Mart" },
            Directory.GetDirectories(dir, "Company_*").Select(BookFiles.ReadMarkerName).Order());
        Assert.True(File.Exists(Path.Combine(dir, "khatagst.db.migrated")));
        // The plaintext rollback copy is encrypted the next time the books open.
        using (new LocalStore(dir)) { }
        Assert.False(IsPlainSqlite(Directory.GetFiles(Path.Combine(dir, "Backups"), "before-split-*").Single()));
    }

    [Fact]
    public void A_paired_counter_reads_and_writes_the_main_counters_books_and_takes_slots_up_to_the_limit()
    {
        using var store = new LocalStore(TestKit.TempDir());
        var port = TestKit.ClosedPort();
        // With the limit function returning 1 the asserts show one remote counter holding a slot
        // at a time; LicenceJson relays the last lambda's text.
        using var server = new CounterServer(store, new CounterSlots(), () => 1, "ABCDEFG2", port, () => "{\"licensed\":true}");
        Assert.Equal("", server.Start());
        var owner = CounterConfig.NormaliseOwner("127.0.0.1", port);

        using var remote = new RemoteBookStore(owner, "ABCDEFG2");
        // The same token pairs, and writes made through the remote store land in the main store.
        Assert.Equal((true, ""), remote.Hello());
        Assert.True(remote.IsEmpty());
        Assert.True(remote.Set(Year + "sales", "[]"));
        Assert.True(remote.Upsert(Year + "sales", "b1", "{\"id\":\"b1\"}"));
        Assert.Equal("[{\"id\":\"b1\"}]", store.Get(Year + "sales"));
        Assert.Equal("[{\"id\":\"b1\"}]", remote.Get(Year + "sales"));
        Assert.Contains(Year + "sales", remote.Keys());
        Assert.Contains("licensed", remote.LicenceJson());

        Assert.True(remote.AcquireSlot("pc-2", "PC-2").Ok);
        var third = remote.AcquireSlot("pc-3", "PC-3");
        Assert.False(third.Ok);
        Assert.Contains("in use", third.Error);
        remote.ReleaseSlot("pc-2");
        Assert.True(remote.AcquireSlot("pc-3", "PC-3").Ok);

        // A wrong token fails Hello with not paired, yet Online stays true because the server was
        // reached.
        using var stranger = new RemoteBookStore(owner, "WRONG1");
        Assert.False(stranger.Hello().Ok);
        Assert.Contains("not paired", stranger.LastError);
        Assert.True(stranger.Online);

        // An unpaired caller is turned away before any body it declares is waited for.
        using var raw = new System.Net.Sockets.TcpClient("127.0.0.1", port);
        var stream = raw.GetStream();
        // The request declares a 50,000,000 byte body and sends none of it.
        stream.Write(Encoding.ASCII.GetBytes("POST /v1/set HTTP/1.1\r\nContent-Length: 50000000\r\n\r\n"));
        // If the server waited for that body, this read would time out after five seconds and
        // throw, failing the test.
        stream.ReadTimeout = 5000;
        var status = new byte[12];
        stream.ReadExactly(status);
        Assert.Equal("HTTP/1.1 401", Encoding.ASCII.GetString(status));
    }
}
