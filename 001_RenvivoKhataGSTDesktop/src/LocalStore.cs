/*
 * Keeps string key/value rows in encrypted SQLite files: an instance store for app-wide keys, and
 * for each company a company file plus one file per financial year, with FileForUnlocked choosing
 * the file from the key alone. Every public member takes the single `_gate` lock and reaches a
 * database through Conn, which opens each file once, turns WAL on and creates its `kv` table. Set,
 * Upsert and Remove record which company years changed, so a backup knows what to re-copy. Backups
 * merge rows from every file into one database, and restores read rows back and route each one
 * through FileForUnlocked again. Each year file also holds an accounting projection of vouchers
 * and postings, which is rebuilt wholesale and answers a fixed set of report queries.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// One instance owns every open connection. Once Dispose has run, Conn throws
/// ObjectDisposedException, so every path that needs a database fails from then on, even where a
/// method does not check `_disposed` itself.
/// </summary>
public sealed class LocalStore : IBookStore, IDisposable
{
    /// <summary>
    /// The root for the instance store, the `Company_*` book folders and the `Backups` folder that
    /// safety copies are written into.
    /// </summary>
    public string DataFolder { get; }
    /// <summary>
    /// Filled on first use of DatabasePath and never changed after that.
    /// </summary>
    private string? _instancePath;

    // ---------------------------------------------------------------
    // Accounting projection — per-year derived analytics. Lives in the
    // YEAR database, reached through the company:<id>:fy:<year>:acc key.
    // ---------------------------------------------------------------
    public const int AccSchemaVersion = 2;
    /// <summary>
    /// Static, so every LocalStore in the process shares one copy of the schema text. Null means
    /// the resource has not been read yet.
    /// </summary>
    private static string? _accSchemaSql;
    /// <summary>
    /// Year-file paths whose projection schema has already been upgraded and applied by this
    /// instance. The first AccConnUnlocked call for a path does that work, and later calls skip it.
    /// </summary>
    private readonly HashSet<string> _accReady =
        new(StringComparer.Ordinal);

    // A projection written by an older schema version is dropped: it is
    // derived data and is rebuilt from the books.
    private static void AccUpgradeUnlocked(SqliteConnection cn)
    {
        // `user_version` is per database file, so this reads the projection's version for this
        // year file only. The `kv` rows in the same file are never touched here.
        int v;
        using (var vc = cn.CreateCommand()) { vc.CommandText = "PRAGMA user_version"; v = Convert.ToInt32(vc.ExecuteScalar() ?? 0); }
        // A file already at AccSchemaVersion needs nothing. A fresh file reads 0, so nothing is
        // dropped and the schema script creates everything afterwards.
        if (v == AccSchemaVersion) return;
        // Example: a file stamped 1 while AccSchemaVersion is 2 loses every projection view and
        // table, and AccConnUnlocked then runs the script and stamps 2. `acc_ledger` is not in the
        // list, so ledger rows survive an upgrade.
        if (v > 0)
        {
            // Views go first, then postings before vouchers, which the postings name by
            // `voucher_id`.
            foreach (var stmt in new[]
            {
                "DROP VIEW  IF EXISTS v_voucher_rule_breach", "DROP VIEW  IF EXISTS v_tie_out",
                "DROP VIEW  IF EXISTS v_balance_sheet",       "DROP VIEW  IF EXISTS v_profit_loss",
                "DROP VIEW  IF EXISTS v_trading_account",     "DROP VIEW  IF EXISTS v_trial_balance",
                "DROP VIEW  IF EXISTS v_posting",             "DROP VIEW  IF EXISTS v_unbalanced_voucher",
                "DROP TABLE IF EXISTS acc_posting",           "DROP TABLE IF EXISTS acc_voucher",
                "DROP TABLE IF EXISTS acc_projection"
            })
            { using var dc = cn.CreateCommand(); dc.CommandText = stmt; dc.ExecuteNonQuery(); }
        }
    }

    // The projection schema is an embedded resource, read once and cached.
    private static string AccSchemaSql()
    {
        // Only the first call reads the assembly. Later calls, from any instance, return the
        // cached text.
        if (_accSchemaSql != null) return _accSchemaSql;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // Matches on the name suffix so the assembly's resource-name prefix does not matter. The
        // first match wins, and no match throws at once rather than leaving a year file with no
        // projection tables.
        var name = asm.GetManifestResourceNames()
                      .FirstOrDefault(n => n.EndsWith("acc_schema.sql", StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException(
                        "acc_schema.sql is not embedded in the assembly. Check the EmbeddedResource entry in the csproj.");
        using var s = asm.GetManifestResourceStream(name)!;
        using var r = new StreamReader(s);
        return _accSchemaSql = r.ReadToEnd();
    }

    /// <summary>
    /// The `:acc` key is used only for routing: FileForUnlocked sees a company id and a year in it
    /// and so picks that year's file. Example: company `c1`, year `Y1` gives
    /// `company:c1:fy:Y1:acc`.
    /// </summary>
    private static string AccKeyFor(string companyId, string year) => "company:" + companyId + ":fy:" + year + ":acc";
    /// <summary>
    /// The scope is the row key in `acc_projection`, and it has no `:acc` suffix. For `c1`/`Y1` it
    /// is `company:c1:fy:Y1`.
    /// </summary>
    private static string AccScope(string companyId, string year) => "company:" + companyId + ":fy:" + year;

    // The year database for a projection read. `AccConnUnlocked` creates a
    // database as a side effect; a report against a year nobody ever saved in must NOT
    // — it must just say "no projection yet".
    private string? AccExistingPathUnlocked(string companyId, string year)
    {
        // A company with no assigned folder has never been written, and the check stops here so
        // FolderForUnlocked cannot create a folder for it.
        if (!_folderOf.TryGetValue(companyId, out var folder)) return null;
        var path = BookFiles.YearPath(Path.Combine(DataFolder, folder), year);
        // A path already open counts even when the file is not yet on disk, so a year that was
        // just created in this session still answers.
        return File.Exists(path) || _open.ContainsKey(path) ? path : null;
    }

    private SqliteConnection AccConnUnlocked(string companyId, string year)
    {
        // FileForUnlocked can assign a folder and write its marker, and Conn creates the file.
        // Callers that must not create anything check AccExistingPathUnlocked first.
        var akey = AccKeyFor(companyId, year);
        var path = FileForUnlocked(akey);
        var cn = Conn(path);
        // Add returns true only the first time for a path, so the upgrade, the schema script and
        // the version stamp run once per path for this instance.
        if (_accReady.Add(path))
        {
            AccUpgradeUnlocked(cn);
            using (var cmd = cn.CreateCommand()) { cmd.CommandText = AccSchemaSql(); cmd.ExecuteNonQuery(); }
            // The version is stamped only after the script ran without throwing, so a failed
            // script leaves the old number in place.
            using (var t = cn.CreateCommand()) { t.CommandText = "PRAGMA user_version = " + AccSchemaVersion; t.ExecuteNonQuery(); }
        }
        return cn;
    }

    /// Replace the projection for `companyId`/`year` wholesale from the
    /// engine-serialised payload. Everything goes inside one transaction,
    /// and the balance check runs INSIDE that same transaction: if any
    /// voucher does not balance the whole rebuild rolls back, so the
    /// projection — and its stamp — are never written unproved.
    /// Returns `{ok, vouchers, postings, ms}`; a failure returns
    /// `{ok:false, error}` with the message explaining why.
    public string AccRebuild(string companyId, string year, string payloadJson)
    {
        // Start time for `build_ms`; the figure stored therefore includes the parsing and all the
        // inserts.
        var started = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(year))
            return AccFail("a company and a year are required");

        // Parse FIRST, outside the transaction: a payload that does not
        // parse is the caller's fault, and it must surface as the parser
        // named it rather than as a constraint violation deep inside.
        JsonNode parsed;
        // A null payload becomes "", which the parser rejects and which is then reported as not
        // JSON. The literal `null` parses to a null node, which the next check catches.
        try { parsed = JsonNode.Parse(payloadJson ?? "")!; }
        catch (Exception ex) { return AccFail("the projection payload is not JSON: " + ex.Message); }
        if (parsed == null) return AccFail("the projection payload is empty");

        // A missing or non-array `vouchers` or `postings` counts as empty. A payload carrying only
        // a stamp therefore rebuilds an empty projection, which balances and gets stamped.
        var vouchers = parsed["vouchers"] as JsonArray ?? new JsonArray();
        var postings = parsed["postings"] as JsonArray ?? new JsonArray();
        var stamp    = parsed["stamp"]?.GetValue<string>() ?? "";
        var engineV  = parsed["engine"]?.GetValue<int>() ?? 0;
        // The stamp is what AccStamp hands back for staleness checks, so a payload without one is
        // refused before any database work.
        if (stamp.Length == 0) return AccFail("the projection carries no source stamp, so staleness could never be detected");

        // Everything from here on runs under the store lock, inside one transaction on the year
        // file.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var cn = AccConnUnlocked(companyId, year);
            using var tx = cn.BeginTransaction();
            try
            {
                var scope = AccScope(companyId, year);
                // Clears this scope's stamp row, then every posting and every voucher in the year
                // file. Postings go before vouchers because they refer to them.
                Exec(cn, tx, "DELETE FROM acc_projection WHERE scope = $s", ("$s", scope));
                Exec(cn, tx, "DELETE FROM acc_posting WHERE voucher_id IN (SELECT id FROM acc_voucher)");
                Exec(cn, tx, "DELETE FROM acc_voucher");
                // Every ledger a posting or voucher names is inserted if it
                // is not there yet, so the postings' foreign keys hold.
                using (var led = cn.CreateCommand())
                {
                    led.Transaction = tx;
                    // With OR IGNORE, a ledger that already exists keeps its first name and group;
                    // a later row naming a different group changes nothing.
                    led.CommandText = "INSERT OR IGNORE INTO acc_ledger(id,name,group_id,source_kind) VALUES ($id,$nm,$g,$sk);";
                    var lId = led.Parameters.Add("$id", SqliteType.Text);
                    var lNm = led.Parameters.Add("$nm", SqliteType.Text);
                    var lG  = led.Parameters.Add("$g",  SqliteType.Text);
                    var lSk = led.Parameters.Add("$sk", SqliteType.Text);
                    void Ledger(string g, string name, string group)
                    {
                        // An empty id is skipped. This is how a voucher with no party ledger adds
                        // nothing here.
                        if (g.Length == 0) return;
                        lId.Value = g;
                        // Fallbacks: the name defaults to the id, and the group defaults to
                        // `suspense`.
                        lNm.Value = name.Length > 0 ? name : g;
                        lG.Value  = group.Length > 0 ? group : "suspense";
                        // The source kind comes from the id prefix. `party:x` gives party, `exp:x`
                        // or `inc:x` gives head, and any other id gives system.
                        lSk.Value = g.StartsWith("party:", StringComparison.Ordinal) ? "party"
                                  : g.StartsWith("exp:", StringComparison.Ordinal)
                                 || g.StartsWith("inc:", StringComparison.Ordinal) ? "head" : "system";
                        led.ExecuteNonQuery();
                    }
                    // Posting ledgers go in before voucher party ledgers. Because of OR IGNORE, a
                    // party ledger that a posting also names keeps the posting's real group
                    // instead of `suspense`.
                    foreach (var p in postings.OfType<JsonNode>())
                    {
                        var g = Str(p, "ledger_id");
                        var gr = Str(p, "group_id");
                        // Every posting must carry both ids. The throw is caught below, the
                        // transaction rolls back, and the old projection stays.
                        if (g.Length == 0 || gr.Length == 0) throw new InvalidOperationException("a posting names no ledger or no group");
                        Ledger(g, Str(p, "ledger_name"), gr);
                    }
                    foreach (var v in vouchers.OfType<JsonNode>())
                        Ledger(Str(v, "party_ledger"), "", "");
                }

                using (var ins = cn.CreateCommand())
                {
                    ins.Transaction = tx;
                    // The command and its parameters are built once and rebound for each row. OR
                    // REPLACE means that of two vouchers sharing an id, the last one in the array
                    // is kept.
                    ins.CommandText = "INSERT OR REPLACE INTO acc_voucher(id,kind,doc_id,voucher_no,posting_date,narration,party_ledger,amount_paise,is_derived) VALUES ($id,$k,$d,$n,$dt,$nar,$p,$amt,$der);";
                    var pId = ins.Parameters.Add("$id", SqliteType.Text);
                    var pK = ins.Parameters.Add("$k", SqliteType.Text);
                    var pD = ins.Parameters.Add("$d", SqliteType.Text);
                    var pN = ins.Parameters.Add("$n", SqliteType.Text);
                    var pDt = ins.Parameters.Add("$dt", SqliteType.Text);
                    var pNar = ins.Parameters.Add("$nar", SqliteType.Text);
                    var pPl = ins.Parameters.Add("$p", SqliteType.Text);
                    var pA = ins.Parameters.Add("$amt", SqliteType.Integer);
                    var pDer = ins.Parameters.Add("$der", SqliteType.Integer);
                    foreach (var v in vouchers.OfType<JsonNode>())
                    {
                        pId.Value = Str(v, "id"); pK.Value = Str(v, "kind"); pD.Value = Str(v, "doc_id");
                        pN.Value = Str(v, "voucher_no"); pDt.Value = Str(v, "posting_date");
                        pNar.Value = Str(v, "narration"); var pt = Str(v, "party_ledger");
                        // An empty party ledger is stored as NULL, not as "".
                        pPl.Value = pt.Length > 0 ? pt : DBNull.Value;
                        // Int throws on a non-number or a fractional paise value, which fails the
                        // whole rebuild. Any non-zero `is_derived` is stored as 1.
                        pA.Value = Int(v, "amount_paise"); pDer.Value = Int(v, "is_derived") != 0 ? 1 : 0;
                        ins.ExecuteNonQuery();
                    }
                }
                using (var ins = cn.CreateCommand())
                {
                    ins.Transaction = tx;
                    // A plain INSERT rather than OR REPLACE, so any constraint the schema places
                    // on postings fails the rebuild instead of overwriting a row.
                    ins.CommandText = "INSERT INTO acc_posting(voucher_id,seq,ledger_id,dr_paise,cr_paise,posting_date,group_id) VALUES ($v,$s,$l,$dr,$cr,$dt,$g);";
                    var pV = ins.Parameters.Add("$v", SqliteType.Text);
                    var pS = ins.Parameters.Add("$s", SqliteType.Integer);
                    var pL = ins.Parameters.Add("$l", SqliteType.Text);
                    var pDr = ins.Parameters.Add("$dr", SqliteType.Integer);
                    var pCr = ins.Parameters.Add("$cr", SqliteType.Integer);
                    var pDt = ins.Parameters.Add("$dt", SqliteType.Text);
                    var pG = ins.Parameters.Add("$g", SqliteType.Text);
                    foreach (var p in postings.OfType<JsonNode>())
                    {
                        pV.Value = Str(p, "voucher_id"); pS.Value = Int(p, "seq"); pL.Value = Str(p, "ledger_id");
                        pDr.Value = Int(p, "dr_paise"); pCr.Value = Int(p, "cr_paise");
                        pDt.Value = Str(p, "posting_date"); pG.Value = Str(p, "group_id");
                        ins.ExecuteNonQuery();
                    }
                }

                // Balanced or no stamp. Any voucher with dr != cr fails the
                // rebuild, and the rollback below leaves the previous
                // projection — and its stamp — intact.
                using (var chk = cn.CreateCommand())
                {
                    chk.Transaction = tx;
                    // The view is read inside the same transaction, so it sees the rows just
                    // inserted even though they are not yet committed.
                    chk.CommandText = "SELECT COUNT(*) FROM v_unbalanced_voucher;";
                    var bad = Convert.ToInt64(chk.ExecuteScalar() ?? 0L);
                    // The exception carries the count to the catch below, which rolls back and
                    // returns it as the error text.
                    if (bad > 0) throw new InvalidOperationException(
                        bad + " projected voucher(s) do not balance — nothing has been stamped, " +
                        "so the reports will keep using the live engine");
                }

                var ms = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                // The stamp row is written last, after the balance check has passed. `built_at` is
                // UTC to the second with a literal Z.
                Exec(cn, tx, "INSERT OR REPLACE INTO acc_projection(scope,source_stamp,engine_version,built_at,voucher_count,build_ms) VALUES ($s,$st,$e,$b,$vc,$ms);",
                    ("$s", scope), ("$st", stamp), ("$e", engineV), ("$b", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")), ("$vc", vouchers.Count), ("$ms", ms));
                tx.Commit();
                return JsonSerializer.Serialize(new { ok = true, vouchers = vouchers.Count, postings = postings.Count, ms });
            }
            catch (Exception ex)
            {
                // Rollback is wrapped because it can itself throw. The caller gets the original
                // message either way, and the `using` on the transaction disposes it.
                try { tx.Rollback(); } catch { }
                return AccFail(ex.Message);
            }
        }
    }

    /// The projection's source stamp, or "" if there is none. The
    /// minting formula belongs to the caller; the store only reports
    /// what was last stamped.
    public string AccStamp(string companyId, string year)
    {
        // Blank ids read as "no stamp" instead of failing.
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(year)) return "";
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Do not create a database as a side effect of asking.
            if (AccExistingPathUnlocked(companyId, year) == null) return "";
            try {
                using var cmd = AccConnUnlocked(companyId, year).CreateCommand();
                cmd.CommandText = "SELECT source_stamp FROM acc_projection WHERE scope = $s AND engine_version >= 0;";
                cmd.Parameters.AddWithValue("$s", AccScope(companyId, year));
                // Any failure, such as a schema script that will not run, also reads as "", so
                // callers treat the projection as not built.
                return cmd.ExecuteScalar() as string ?? "";
            } catch { return ""; }
        }
    }

    // Report statements over the projection. `queryName` selects one of
    // these constant SQL bodies; the only values that reach them are the
    // bound as-at date and ledger id. A name that is not in the fixed set
    // never reaches SQL.
    private static readonly Dictionary<string, string> AccQueries = new(StringComparer.Ordinal)
    {
        ["trial_balance"] =
            "SELECT ledger_id, ledger_name, group_id, group_name, root_id, root_name, nature, " +
            "SUM(dr_paise) dr_paise, SUM(cr_paise) cr_paise, " +
            "SUM(dr_paise) - SUM(cr_paise) net_paise " +
            "FROM v_posting WHERE posting_date <= $as_at " +
            "GROUP BY ledger_id HAVING SUM(dr_paise) <> SUM(cr_paise) ORDER BY nature, ledger_name;",

        ["trading"] =
            "SELECT CASE WHEN statement_slot='trading_dr' THEN 'dr' WHEN statement_slot='trading_cr' THEN 'cr' " +
            "WHEN nature='expense' THEN 'dr' ELSE 'cr' END side, ledger_id, ledger_name, group_name, " +
            "CASE WHEN nature='expense' OR statement_slot='trading_dr' " +
            "     THEN SUM(dr_paise)-SUM(cr_paise) ELSE SUM(cr_paise)-SUM(dr_paise) END amount_paise " +
            "FROM v_posting WHERE posting_date <= $as_at AND (root_id IN ('salesAcc','purchaseAcc','directIncome','directExpense') " +
            "     OR statement_slot IN ('trading_dr','trading_cr')) GROUP BY ledger_id ORDER BY side, ledger_name;",

        ["pl"] =
            "SELECT CASE WHEN nature='expense' THEN 'dr' ELSE 'cr' END side, ledger_id, ledger_name, group_name, root_id, root_name, " +
            "CASE WHEN nature='expense' THEN SUM(dr_paise)-SUM(cr_paise) " +
            "     ELSE SUM(cr_paise)-SUM(dr_paise) END amount_paise " +
            "FROM v_posting WHERE posting_date <= $as_at AND root_id IN ('indirectIncome','indirectExpense') " +
            "GROUP BY ledger_id ORDER BY side, ledger_name;",

        ["balance_sheet"] =
            "SELECT CASE WHEN nature IN ('liability','equity') THEN 'liab' ELSE 'asset' END side, " +
            "root_id, root_name, group_id, group_name, ledger_id, ledger_name, SUM(dr_paise)-SUM(cr_paise) net_dr_paise " +
            "FROM v_posting WHERE posting_date <= $as_at AND nature IN ('asset','liability','equity') " +
            "GROUP BY ledger_id ORDER BY side, root_name, ledger_name;",

        ["ledger"] =
            "SELECT posting_date, voucher_id, kind, voucher_no, doc_id, dr_paise, cr_paise " +
            "FROM v_posting WHERE ledger_id = $ledger AND posting_date <= $as_at ORDER BY posting_date, voucher_id, seq;",

        ["daybook"] =
            "SELECT v.id, v.kind, v.voucher_no, v.posting_date, v.amount_paise, v.is_derived " +
            "FROM acc_voucher v WHERE v.posting_date <= $as_at ORDER BY v.posting_date DESC, v.id DESC LIMIT 500;",

        ["tie_out"] =
            "SELECT SUM(dr_paise) total_dr_paise, SUM(cr_paise) total_cr_paise, " +
            "SUM(dr_paise)-SUM(cr_paise) out_of_balance_paise FROM acc_posting;",
    };

    /// Run one named report over the projection. Returns a JSON array of
    /// row objects — named columns, JSON-typed values. Reports take a
    /// single as-at date; `asAt` defaults to the far future, which makes
    /// every column mean "to date". The caller's ledgerId is bound for
    /// every report; only the ledger statement uses it.
    public string AccQuery(string companyId, string year, string queryName, string asAt, string ledgerId)
    {
        // The name is checked before anything else, so an unknown report fails even when the ids
        // are blank. A null name is looked up as "".
        if (!AccQueries.TryGetValue(queryName ?? "", out var sql)) return AccFail("no such report: " + queryName);
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(year)) return AccFail("a company and a year are required");
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A year that was never saved gives an empty array, not an error.
            if (AccExistingPathUnlocked(companyId, year) == null) return "[]";
            try
            {
                using var cmd = AccConnUnlocked(companyId, year).CreateCommand();
                cmd.CommandText = sql;
                // The fallback is compared as text against `posting_date`, so any date in the same
                // text form sorts before it. `asAt` therefore has to use that same form.
                cmd.Parameters.AddWithValue("$as_at", string.IsNullOrWhiteSpace(asAt) ? "9999-12-31" : asAt);
                // Bound for every report; statements that do not mention `$ledger` leave it
                // unused.
                cmd.Parameters.AddWithValue("$ledger", ledgerId ?? "");
                using var rd = cmd.ExecuteReader();
                var rows = new JsonArray();
                while (rd.Read())
                {
                    var o = new JsonObject();
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        var name = rd.GetName(i);
                        // Integer columns become JSON numbers, NULL becomes JSON null, and every
                        // other value becomes its string form. A REAL sum would therefore arrive
                        // as a string.
                        o[name] = rd.IsDBNull(i) ? null
                            : rd.GetFieldType(i) == typeof(long) || rd.GetFieldType(i) == typeof(int)
                                ? (JsonNode)JsonValue.Create(rd.GetInt64(i))!
                                : JsonValue.Create(rd.GetValue(i)?.ToString())!;
                    }
                    rows.Add(o);
                }
                return rows.ToJsonString();
            }
            catch (Exception ex) { return AccFail(ex.Message); }
        }
    }

    public string AccDrop(string companyId, string year)
    {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A year that was never saved counts as already dropped, and no file is created.
            if (AccExistingPathUnlocked(companyId, year) == null) return "{\"ok\":true}";
            try
            {
                var cn = AccConnUnlocked(companyId, year);
                using var tx = cn.BeginTransaction();
                Exec(cn, tx, "DELETE FROM acc_projection WHERE scope = $s", ("$s", AccScope(companyId, year)));
                // Clears every posting and voucher in the year file, not only those of this scope.
                // If anything throws before Commit, disposing the transaction rolls it back.
                Exec(cn, tx, "DELETE FROM acc_posting"); Exec(cn, tx, "DELETE FROM acc_voucher");
                tx.Commit(); return "{\"ok\":true}";
            }
            catch (Exception ex) { return AccFail(ex.Message); }
        }
    }

    /// <summary>
    /// Binds each name/value pair by name onto one command inside the given transaction.
    /// </summary>
    private static void Exec(SqliteConnection cn, SqliteTransaction tx, string sql, params (string, object)[] args)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx; c.CommandText = sql;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing key gives "". A non-string value gives its JSON text, so the number 42 reads as
    /// "42".
    /// </summary>
    private static string Str(JsonNode n, string key) { var v = n[key]; if (v == null) return ""; try { return v.GetValue<string>(); } catch { return v.ToString(); } }
    private static long Int(JsonNode n, string key)
    {
        // A missing key counts as 0, so a posting without `cr_paise` posts nothing on that side.
        var v = n[key]; if (v == null) return 0;
        // Integers written plainly pass here. A value such as 12.0, or a string, fails this read
        // and goes on to the double attempt.
        try { return v.GetValue<long>(); } catch { }
        double d; try { d = v.GetValue<double>(); } catch { throw new InvalidOperationException("'" + key + "' is not a number"); }
        // A non-integral paise value is rejected by name rather than rounded;
        // exact integral doubles (12.0) are accepted.
        if (Math.Abs(d - Math.Round(d)) > 1e-6) throw new InvalidOperationException("'" + key + "' is " + d + ", which is not a whole number of paise");
        // Example: 12.0 passes the 1e-6 test and is stored as 12, while 12.5 throws, naming the
        // key.
        return (long)Math.Round(d);
    }

    /// <summary>
    /// Every failure result has the same `{ok:false, error}` shape.
    /// </summary>
    private static string AccFail(string message) => JsonSerializer.Serialize(new { ok = false, error = message });

    /// <summary>
    /// The single lock guarding `_open`, `_folderOf`, `_accReady`, the change counters and every
    /// connection. Methods named `...Unlocked` expect it to be held already.
    /// </summary>
    private readonly object _gate = new();

    /// File path -> open handle. Connections open lazily and stay open so
    /// the WAL pragmas apply per connection.
    private readonly Dictionary<string, SqliteConnection> _open = new(StringComparer.OrdinalIgnoreCase);

    /// Company id -> its folder name inside DataFolder. Mirrors the
    /// `folder:` entries in the instance store. There is deliberately NO
    /// inverse map keyed by the name: a name is a label and two companies
    /// can share one, so the id is the only key that may drive file access.
    private readonly Dictionary<string, string> _folderOf = new(StringComparer.Ordinal);

    /// The instance store — sign-in, licences, backup settings, the
    /// company list. Every key the app writes outside `company:` lives here.
    public string DatabasePath => _instancePath ??= BookFiles.InstancePath(DataFolder);

    public LocalStore(string dataFolder)
    {
        // The folder is created before any database is opened in it.
        DataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        Directory.CreateDirectory(DataFolder);

        lock (_gate)
        {
            // Open the instance store first: everything else hangs off it.
            Conn(DatabasePath);
            LoadFolderMapUnlocked();
            // Bring the folder markers' company names in line with the meta
            // list at open.
            NameFoldersFromMetaUnlocked();
            // Any leftover plaintext backup in the data folder is encrypted
            // once at startup.
            BookCrypto.EncryptStrayBackups(DataFolder, LogSecurityNote);
        }
    }

    /// Open (and memoise) a connection to `path`, turning WAL on and
    /// creating that database's `kv` table. Caller holds `_gate`.
    private SqliteConnection Conn(string path)
    {
        // Every route to a database passes through here, so this check covers the whole store
        // after Dispose.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_open.TryGetValue(path, out var existing)) return existing;

        // Creates, for example, a newly assigned company folder before the first file is made
        // inside it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Encrypt any leftover plaintext original FIRST so the open below
        // reads it through the envelope. Safe no-op when the file is new,
        // already encrypted, or empty. A failure here (locked file, disk
        // full) must not stop the book opening.
        try { BookCrypto.EncryptInPlace(path); }
        catch (Exception ex) { LogEncryptFailure(path, ex); }

        // A private cache per connection; one connection is kept per file for the life of the
        // store.
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode       = SqliteOpenMode.ReadWriteCreate,
            Cache      = SqliteCacheMode.Private
        }.ToString());
        cn.Open();
        BookCrypto.Unlock(cn);
        // Runs only once the encrypted open has succeeded.
        BookCrypto.RetirePlainOriginal(path, m => { LogSecurityNote(m); });

        // Applied on every open. With `synchronous=FULL`, each commit is synced to disk; the busy
        // timeout waits up to 5000 ms for a lock; and the WAL is checkpointed automatically every
        // 64 pages.
        Exec(cn, "PRAGMA journal_mode=WAL;");
        Exec(cn, "PRAGMA synchronous=FULL;");
        Exec(cn, "PRAGMA busy_timeout=5000;");
        Exec(cn, "PRAGMA wal_autocheckpoint=64;");
        // The same three-column table is created in every store file and in every backup, which is
        // what lets the merges copy rows straight across.
        Exec(cn, "CREATE TABLE IF NOT EXISTS kv(\n    key        TEXT PRIMARY KEY,\n    value      TEXT NOT NULL,\n    updated_at TEXT NOT NULL\n);");
        // Merge any -wal completely on every open, so the WAL stays bounded.
        try { Exec(cn, "PRAGMA wal_checkpoint(TRUNCATE);"); } catch { }

        // Memoised only after every step above succeeded; a throw earlier leaves no entry.
        _open[path] = cn;
        return cn;
    }

    private static void LogEncryptFailure(string path, Exception ex)
    {
        // No UI here - append to the security log and keep opening the book.
        LogSecurityNote($"could not encrypt {Path.GetFileName(path)}: {ex.Message}");
    }

    private static void LogSecurityNote(string message)
    {
        // A plain append that never throws.
        try
        {
            // Local time in the 'u' format, ASCII, one line per note. Every failure, including a
            // missing logs folder, is swallowed.
            File.AppendAllText(Path.Combine(AppPaths.LogsDir, "security.log"), $"{DateTime.Now:u}  {message}{Environment.NewLine}", Encoding.ASCII);
        }
        catch { }
    }

    private static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// Read the `folder:` map out of the instance store, then adopt any
    /// book folder that has a marker but no map row.
    private void LoadFolderMapUnlocked()
    {
        // The map is rebuilt from scratch on each load.
        _folderOf.Clear();

        using (var cmd = Conn(DatabasePath).CreateCommand())
        {
            cmd.CommandText = "SELECT key, value FROM kv WHERE key LIKE $p ESCAPE '\\';";
            // `folder:` has no LIKE wildcards, but it is still passed through LikePrefix to match
            // the `ESCAPE` clause. The id is whatever follows the prefix.
            cmd.Parameters.AddWithValue("$p", LikePrefix("folder:") + "%");
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var id = rd.GetString(0)["folder:".Length..];
                var folder = rd.GetString(1);
                // Rows with an empty id or an empty folder are ignored.
                if (id.Length > 0 && folder.Length > 0) _folderOf[id] = folder;
            }
        }

        // Self-heal: a book folder with a valid marker but no map row (a hand
        // copy of a folder between machines) is adopted as it stands. The
        // marker is the in-folder fact; the map is a cache of it.
        try
        {
            // Ids that are already mapped keep their map row, and the marker is used only for
            // folders the map does not know.
            foreach (var dir in Directory.GetDirectories(DataFolder, "Company_*"))
            {
                var id = BookFiles.ReadMarkerId(dir);
                if (string.IsNullOrEmpty(id) || _folderOf.ContainsKey(id)) continue;
                var folder = Path.GetFileName(dir);
                _folderOf[id] = folder;
                // Written with PutRawUnlocked, so the adoption is not counted as a change. Any IO
                // error ends the scan, keeping what was adopted up to that point.
                PutRawUnlocked(DatabasePath, "folder:" + id, folder, DateTime.UtcNow.ToString("O"));
            }
        }
        catch { }
    }

    /// Return (assigning if needed) the folder for a company. A newly
    /// assigned folder gets its marker written at once, so the link between
    /// name and id is readable from the filesystem from that point on.
    private string FolderForUnlocked(string companyId, string? nameHint = null)
    {
        // A directory listing that fails counts as no folders, rather than stopping the
        // assignment.
        IEnumerable<string> SafeDirNames()
        {
            try { return Directory.GetDirectories(DataFolder, "Company_*").Select(Path.GetFileName); }
            catch { return Array.Empty<string>(); }
        }

        // The common path: a known company returns its folder without touching the disk.
        if (_folderOf.TryGetValue(companyId, out var existing)) return existing;

        nameHint ??= NameFromMetaUnlocked(companyId);
        // The next number is computed over mapped folders and over folders on disk together, so an
        // unmapped folder already on disk is never handed out again.
        var folder = BookFiles.FolderName(BookFiles.NextSequence(_folderOf.Values.Concat(SafeDirNames())));
        var absolute = Path.Combine(DataFolder, folder);
        Directory.CreateDirectory(absolute);
        // The marker is written before the map row, so the folder already names its company if the
        // map write fails.
        BookFiles.WriteMarker(absolute, companyId, nameHint);
        _folderOf[companyId] = folder;
        PutRawUnlocked(DatabasePath, "folder:" + companyId, folder, DateTime.UtcNow.ToString("O"));
        return folder;
    }

    /// The ONLY function that decides which book file a key belongs in.
    private string FileForUnlocked(string key)
    {
        // A key with no company id belongs in the instance store.
        var id = BookFiles.CompanyIdOf(key);
        if (id == null) return DatabasePath;

        // Even a read resolves through here, so an unseen company id gets its folder and marker at
        // this point.
        var folder = Path.Combine(DataFolder, FolderForUnlocked(id));
        var year = BookFiles.YearOf(key);
        // Example: `company:c1:fy:Y1:x` goes to c1's file for year Y1, and `company:c1:name` goes
        // to c1's company file.
        return year != null ? BookFiles.YearPath(folder, year) : BookFiles.CompanyPath(folder);
    }

    /// Every store file that currently exists, instance store first. For
    /// the merging reads that the machinery asks in aggregate.
    private List<string> AllFilesUnlocked()
    {
        // The instance store always comes first, even if the folder scan fails.
        var files = new List<string> { DatabasePath };
        try
        {
            // Folders and the files in them are taken in case-insensitive name order. This fixes
            // which file's row wins when a merge meets the same key twice.
            foreach (var dir in Directory.GetDirectories(DataFolder, "Company_*")
                                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                foreach (var f in StorageNames.Files(dir, StorageNames.BookGlobs).Select(x => x.FullName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    files.Add(f);
        }
        catch { }
        // Each path returned is later opened through Conn, so an aggregate read opens, and keeps
        // open, every book file it lists.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ------------------------------------------------------------------
    // IBookStore
    // ------------------------------------------------------------------

    public string? Get(string key)
    {
        // A null or empty key reads as absent.
        if (string.IsNullOrEmpty(key)) return null;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var path = FileForUnlocked(key);
            // Conn would create the file; a read must not.
            if (!File.Exists(path) && !_open.ContainsKey(path)) return null;
            using var cmd = Conn(path).CreateCommand();
            cmd.CommandText = "SELECT value FROM kv WHERE key = $k;";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteScalar() as string;
        }
    }

    public bool Set(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return false;
        // A null value is stored as "".
        value ??= "";

        lock (_gate)
        {
            var file = FileForUnlocked(key);
            // Only an actual change dirties the backup snapshot and
            // advances the counters — otherwise an idle form autosave
            // would open a fresh backup window every time it saved the
            // unchanged values back.
            using (var cmd = Conn(file).CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM kv WHERE key = $k;";
                cmd.Parameters.AddWithValue("$k", key);
                var current = cmd.ExecuteScalar() as string;
                // Writing the value already stored returns true without writing anything or
                // counting a change. A missing row compared with "" still counts as a change.
                if (current != null && string.Equals(current, value, StringComparison.Ordinal))
                    return true;
            }

            var ok = PutRawUnlocked(file, key, value, DateTime.UtcNow.ToString("O"));
            if (ok)
            {
                // Machinery keys are filtered out inside NoteChange, so only content writes count.
                NoteChange(key);
                // A write of the company list refreshes the folder markers'
                // names at once, so a rename reaches the folder marker too.
                if (string.Equals(key, "meta", StringComparison.Ordinal)) NameFoldersFromMetaUnlocked();
            }
            return ok;
        }
    }

    /// <summary>
    /// Both delegate to Merge; Remove passes a null record, which means "drop the element".
    /// </summary>
    public bool Upsert(string key, string recordId, string recordJson) => Merge(key, recordId, recordJson);
    public bool Remove(string key, string recordId) => Merge(key, recordId, null);

    /// Replace (or, with null, drop) one element of a JSON array stored
    /// under <paramref name="key"/>, matching elements by their own `id`.
    private bool Merge(string key, string recordId, string? recordJson)
    {
        // Both a key and a record id are required.
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(recordId)) return false;

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var file = FileForUnlocked(key);

            string existing;
            using (var cmd = Conn(file).CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM kv WHERE key = $k;";
                cmd.Parameters.AddWithValue("$k", key);
                // A key that is not stored yet starts from an empty array.
                existing = cmd.ExecuteScalar() as string ?? "[]";
            }

            List<JsonNode?> items;
            try
            {
                // A stored value that is not JSON refuses the change and writes nothing. Valid
                // JSON that is not an array is treated as empty, so the first upsert replaces it
                // with a one-element array.
                items = (JsonNode.Parse(existing) as JsonArray)?.ToList() ?? new();
            }
            catch (JsonException) { return false; }

            // Only the first object whose `id` equals `recordId` exactly is matched.
            var index = items.FindIndex(n =>
                n is JsonObject o && o.TryGetPropertyValue("id", out var v)
                && string.Equals(v?.GetValue<string>(), recordId, StringComparison.Ordinal));

            if (recordJson == null)
            {
                // Removing an id that is not there succeeds without writing anything.
                if (index < 0) return true;
                items.RemoveAt(index);
            }
            else
            {
                JsonNode? parsedRecord;
                try { parsedRecord = JsonNode.Parse(recordJson); }
                catch (JsonException) { return false; }
                // A record must be a JSON object. A malformed record or an array fails without
                // writing.
                if (parsedRecord is not JsonObject) return false;

                if (index >= 0) items[index] = parsedRecord;
                else items.Add(parsedRecord);
            }

            // Re-serialise through a document we built — never by
            // concatenating caller text — so a malformed record cannot
            // corrupt the array.
            var rebuilt = new JsonArray(items.Select(n => n?.DeepClone()).ToArray()).ToJsonString();
            // Compared as text, so a stored value with different spacing is rewritten once in
            // compact form even if its content is unchanged.
            if (string.Equals(existing, rebuilt, StringComparison.Ordinal)) return true;

            var ok = PutRawUnlocked(file, key, rebuilt, DateTime.UtcNow.ToString("O"));
            if (ok) NoteChange(key);
            return ok;
        }
    }

    /// Unconditional write with no change tracking. Caller holds `_gate`.
    private bool PutRawUnlocked(string path, string key, string value, string updatedAt)
    {
        // An insert or an update of an existing key. Both report one affected row, so the result
        // is true in either case.
        using var cmd = Conn(path).CreateCommand();
        cmd.CommandText =
            "INSERT INTO kv(key, value, updated_at) VALUES($k, $v, $t)\n" +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value,\n" +
            "                               updated_at = excluded.updated_at;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$t", updatedAt);
        return cmd.ExecuteNonQuery() > 0;
    }

    // ------------------------------------------------------------------
    // Change tracking — drives what a backup re-copies.
    // ------------------------------------------------------------------

    private readonly HashSet<(string CompanyId, string Year)> _dirtyYears = new();
    /// <summary>
    /// Set by content writes whose key yields no year, such as the company list or a company's own
    /// fields.
    /// </summary>
    private bool _dirtyGlobal;
    /// <summary>
    /// The number of content writes since the last ClearChanges.
    /// </summary>
    private long _writeCount;

    /// <summary>
    /// Keys under these three prefixes belong to the store's own bookkeeping, and writing them
    /// never counts as a change.
    /// </summary>
    private static bool IsMachineryKey(string key)
        => key.StartsWith("renvivo:", StringComparison.Ordinal)
        || key.StartsWith("backup:", StringComparison.Ordinal)
        || key.StartsWith("folder:", StringComparison.Ordinal);

    private void NoteChange(string key)
    {
        if (IsMachineryKey(key)) return;

        _writeCount++;
        // Example: `company:c1:fy:Y1:sales` marks (c1, Y1) dirty, while `company:c1:name`, having
        // no year, marks the global flag.
        if (CompanyYearOf(key) is { } companyYear)
            _dirtyYears.Add(companyYear);
        else
            _dirtyGlobal = true;
    }

    public static (string CompanyId, string Year)? CompanyYearOf(string key)
    {
        // A year is reported only when the key carries both a company id and a year.
        var id = BookFiles.CompanyIdOf(key);
        if (id == null) return null;
        var year = BookFiles.YearOf(key);
        return year == null ? null : (id, year);
    }

    public IReadOnlyList<(string CompanyId, string Year)> DirtyYears()
    {
        // Returns a copy, so the caller can iterate while other writes go on.
        lock (_gate) return _dirtyYears.ToList();
    }

    public bool DirtyGlobal { get { lock (_gate) return _dirtyGlobal; } }
    public long WriteCount { get { lock (_gate) return _writeCount; } }
    public bool HasChanges { get { lock (_gate) return _dirtyGlobal || _dirtyYears.Count > 0; } }

    /// <summary>
    /// Resets all three together, so HasChanges is false until the next content write.
    /// </summary>
    public void ClearChanges()
    {
        lock (_gate)
        {
            _dirtyYears.Clear();
            _dirtyGlobal = false;
            _writeCount = 0;
        }
    }

    /// Latest content-key write across the whole store. Machinery keys are
    /// excluded for the same reason `NoteChange` excludes them: a backup
    /// happening cannot itself count as something to back up.
    public DateTime? LastContentWriteUtc()
    {
        lock (_gate)
        {
            DateTime? latest = null;
            // Every file is opened through Conn, including year files not yet opened in this
            // session.
            foreach (var file in AllFilesUnlocked())
            using (var cmd = Conn(file).CreateCommand())
            {
                // MAX is taken over the text. The round-trip 'O' stamps this class writes sort the
                // same way as the times they name.
                cmd.CommandText =
                    "SELECT MAX(updated_at) FROM kv WHERE key NOT LIKE 'renvivo:%' " +
                    "AND key NOT LIKE 'backup:%' AND key NOT LIKE 'folder:%';";
                var value = cmd.ExecuteScalar() as string;
                // An unparseable or empty result is skipped, and that file adds nothing.
                if (value == null || !DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts)) continue;
                ts = ts.ToUniversalTime();
                if (latest is not { } cur || ts > cur) latest = ts;
            }
            return latest;
        }
    }

    /// <summary>
    /// Every <c>company:*</c> row written after <paramref name="sinceUtc"/>, grouped into
    /// (companyId, year) with the latest write time of each. Machinery keys are never
    /// selected (the query is anchored on <c>company:</c>). A key yielding no (company, year)
    /// — e.g. <c>company:&lt;id&gt;:simulator:floor</c> — is skipped, not counted as a year.
    /// </summary>
    public IReadOnlyList<(string CompanyId, string Year, DateTime SavedAtUtc)> CompanyYearsTouchedSince(DateTime sinceUtc)
    {
        lock (_gate)
        {
            // Latest updated_at per (company, year) across every book file.
            var best = new Dictionary<(string Id, string Year), DateTime>();
            foreach (var file in AllFilesUnlocked())
                // The instance store holds no company rows.
                if (!string.Equals(file, DatabasePath, StringComparison.OrdinalIgnoreCase))
                using (var cmd = Conn(file).CreateCommand())
                {
                    cmd.CommandText = "SELECT key, updated_at FROM kv WHERE key LIKE 'company:%' AND updated_at > $t;";
                    // Compared as text against the same 'O' form the writes use. Example: rows for
                    // (c1, Y1) at T2 and T3, both after `sinceUtc`, give one entry at T3.
                    cmd.Parameters.AddWithValue("$t", sinceUtc.ToUniversalTime().ToString("O"));
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        // Keys without a year, such as a company's own fields, are skipped here.
                        if (CompanyYearOf(rd.GetString(0)) is not { } companyYear) continue;
                        var (id, year) = companyYear;
                        if (!DateTime.TryParse(rd.GetString(1), null,
                                System.Globalization.DateTimeStyles.RoundtripKind, out var ts)) continue;
                        ts = ts.ToUniversalTime();
                        if (!best.TryGetValue((id, year), out var cur) || ts > cur) best[(id, year)] = ts;
                    }
                }

            // Most-recently-saved first, so a UI that wants only the top few can take a prefix.
            return best.Select(kv => (kv.Key.Id, kv.Key.Year, kv.Value))
                       .OrderByDescending(x => x.Item3)
                       .ToList();
        }
    }

    public List<string> Keys()
    {
        lock (_gate)
        {
            var keys = new List<string>();
            foreach (var file in AllFilesUnlocked())
            using (var cmd = Conn(file).CreateCommand())
            {
                // Keys from every file are gathered, then sorted ordinally.
                cmd.CommandText = "SELECT key FROM kv;";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) keys.Add(rd.GetString(0));
            }
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }
    }

    public bool IsEmpty()
    {
        lock (_gate)
        {
            // `folder:` rows are an index the instance store keeps about
            // itself, not anything that has been "saved" to the data
            // folder. A fresh machine has them from the very first launch.
            foreach (var file in AllFilesUnlocked())
            using (var cmd = Conn(file).CreateCommand())
            {
                // Any row other than a `folder:` row in any file makes the store non-empty.
                cmd.CommandText = "SELECT COUNT(*) FROM kv WHERE key NOT LIKE 'folder:%';";
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) return false;
            }
            return true;
        }
    }

    public void Checkpoint()
    {
        // Reaches only the connections that are already open.
        lock (_gate) CheckpointUnlocked();
    }

    /// Fold every book's -wal back into its own database. Caller holds `_gate`.
    private void CheckpointUnlocked()
    {
        // Each failure is swallowed so that one busy book does not stop the others.
        foreach (var cn in _open.Values)
            try { Exec(cn, "PRAGMA wal_checkpoint(TRUNCATE);"); } catch { }
    }

    /// SQLite's LIKE treats `%` and `_` as wildcards, and `_` is a normal
    /// character inside a company id. Escape them so a key prefix matches
    /// itself literally.
    private static string LikePrefix(string raw)
        => raw.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    // ------------------------------------------------------------------
    // Backup / restore — a MERGE of every store file into one, not a
    // file copy.
    // ------------------------------------------------------------------

    private static SqliteConnection OpenFresh(string path, SqliteOpenMode mode)
        => new(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());

    /// Open an unpooled connection to a file this store writes, unlocked
    /// for its encryption.
    private static SqliteConnection OpenOurs(string path, SqliteOpenMode mode)
    {
        var cn = OpenFresh(path, mode);
        cn.Open();
        BookCrypto.Unlock(cn);
        return cn;
    }

    /// Open a backup file. If unlocking it fails, it is reopened without
    /// the key, so an older plain backup still reads; the pools are cleared
    /// first so the failed attempt leaves no lock behind.
    private static SqliteConnection OpenBackup(string path, SqliteOpenMode mode)
    {
        // The probe forces a read of the file, so a wrong key or a non-database shows up here as a
        // SqliteException.
        var cn = OpenFresh(path, mode);
        cn.Open();
        try
        {
            BookCrypto.Unlock(cn);
            using var probe = cn.CreateCommand();
            probe.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
            probe.ExecuteScalar();
            return cn;
        }
        catch (SqliteException) // SQLITE_NOTADB and kin
        {
            // The failed handle is released before the keyless reopen. If that file is not a
            // database either, the error surfaces on the caller's first query.
            cn.Dispose();
            SqliteConnection.ClearAllPools();
            var rejected = OpenFresh(path, mode);
            rejected.Open();
            return rejected;
        }
    }

    /// Copy every store file (or a filtered selection of their rows) into a
    /// fresh SQLite database at `destinationPath`. Caller holds `_gate`.
    private void MergeIntoUnlocked(string destinationPath, string? likePattern)
    {
        // Fold every -wal first so the backup body is complete.
        CheckpointUnlocked();

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // Any existing file at the destination is replaced rather than added to.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);

        using var dest = OpenOurs(destinationPath, SqliteOpenMode.ReadWriteCreate);
        Exec(dest, "CREATE TABLE IF NOT EXISTS kv(\n    key        TEXT PRIMARY KEY,\n    value      TEXT NOT NULL,\n    updated_at TEXT NOT NULL\n);");

        foreach (var source in AllFilesUnlocked())
        {
            if (!File.Exists(source)) continue;

            // Each source is attached under the same name, `src`, so the detach in the finally
            // block has to succeed before the next one can be attached.
            BookCrypto.Attach(dest, source, "src");
            try
            {
                using var cmd = dest.CreateCommand();
                // With no pattern, every row except `folder:` rows is copied. With a pattern, only
                // the matching rows are copied. OR REPLACE lets a later file in AllFilesUnlocked
                // order win a shared key.
                cmd.CommandText = likePattern == null
                    ? "INSERT OR REPLACE INTO main.kv(key, value, updated_at) SELECT key, value, updated_at FROM src.kv WHERE key NOT LIKE 'folder:%';"
                    : "INSERT OR REPLACE INTO main.kv(key, value, updated_at) SELECT key, value, updated_at FROM src.kv WHERE key LIKE $p ESCAPE '\\';";
                if (likePattern != null) cmd.Parameters.AddWithValue("$p", likePattern);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                try { Exec(dest, "DETACH DATABASE src;"); } catch { }
            }
        }
    }

    /// Back up every company's books into one file. The `folder:` index
    /// rows are left out.
    public void BackupTo(string destinationPath)
    {
        // A full backup carries no manifest, which is how RestoreFrom tells it apart from a
        // company backup.
        lock (_gate) MergeIntoUnlocked(destinationPath, null);
    }

    /// Back up exactly one company: its rows, plus a manifest naming the
    /// company so the file can be restored into a different one.
    public void ExportCompany(string companyId, string manifestJson, string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(companyId))
            throw new ArgumentException("A company must be chosen before it can be backed up.");
        // The trailing colon keeps `company:c1:` from also matching `company:c10:`.
        ExportPrefix("company:" + companyId + ":", manifestJson, destinationPath);
    }

    /// Back up one year of one company. Every company key has the shape
    /// `company:<id>:<fieldOrYearSection>`, and every year-section key begins
    /// `fy:<year>:`, so this is an exact prefix match.
    public void ExportCompanyYear(string companyId, string year, string manifestJson, string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(companyId))
            throw new ArgumentException("A company must be chosen before it can be backed up.");
        if (string.IsNullOrWhiteSpace(year))
            throw new ArgumentException("A financial year must be chosen before it can be backed up.");
        // Example: `company:c1:fy:Y1:` takes that year's rows only, leaving the company's own
        // fields out of the file.
        ExportPrefix($"company:{companyId}:fy:{year}:", manifestJson, destinationPath);
    }

    private void ExportPrefix(string keyPrefix, string manifestJson, string destinationPath)
    {
        lock (_gate)
        {
            // The merge takes only rows under the prefix, and `folder:` rows never match a company
            // prefix.
            MergeIntoUnlocked(destinationPath, LikePrefix(keyPrefix) + "%");

            using var cn = OpenOurs(destinationPath, SqliteOpenMode.ReadWrite);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO kv(key, value, updated_at) VALUES($k, $v, $t);";
            cmd.Parameters.AddWithValue("$k", ManifestKey);
            // A null manifest is saved as `{}`, which ManifestKeyPrefix rejects because it has no
            // `kind`, so ImportCompany would refuse that file.
            cmd.Parameters.AddWithValue("$v", manifestJson ?? "{}");
            cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
            cmd.ExecuteNonQuery();
        }
        // Release any pooled handle on the exported file.
        SqliteConnection.ClearAllPools();
    }

    /// What is saved with an archive: the single key it carries, and
    /// what that key is called in the file.
    public const string ManifestKey = "backup:manifest";
    /// <summary>
    /// The exact `kind` value that ManifestKeyPrefix requires before it trusts a manifest.
    /// </summary>
    public const string CompanyBackupKind = "khatagst-company-backup";

    /// Read the manifest out of a company backup without touching anything
    /// else -- not the current store, and not the archive's rows.
    ///
    /// Throws InvalidDataException for a file that is not one: a full-backup
    /// archive, a plain .db, or something that is not SQLite at all.
    public string ReadCompanyManifest(string sourcePath)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Backup file not found.", sourcePath);

        // Tries the store's key first, then a plain open; only the manifest row is read.
        using var cn = OpenBackup(sourcePath, SqliteOpenMode.ReadOnly);
        try
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT value FROM kv WHERE key = $k;";
            cmd.Parameters.AddWithValue("$k", ManifestKey);
            // A database without the row, or with an empty one, is not a company backup.
            if (cmd.ExecuteScalar() is not string json || string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException(NotCompanyBackup);
            return json;
        }
        catch (SqliteException)
        {
            // A file with no `kv` table, or one that is not a database at all, ends up here.
            throw new InvalidDataException(NotCompanyBackup);
        }
        finally
        {
            // Release the pooled handles so the file is not left locked.
            SqliteConnection.ClearAllPools();
        }
    }

    private const string NotCompanyBackup =
        "That file is not a single-company KhataGST backup. Choose a file saved by \"Back up this company\".";

    private const string NotOurBackup =
        "That file is not a KhataGST backup. Choose a file named khatagst-<date>.anedsave (or an older khatagst-<date>.db) from your backup folder.";

    /// Restore exactly one company, leaving every other company untouched.
    /// Returns the manifest that was in the file so the caller can say what
    /// it put back.
    ///
    /// The caller reboots afterwards. Unlike a full restore there is no need
    /// to, strictly -- but `AppState` holds the company list and simulator
    /// parameters in memory, and the simplest way to keep the window honest
    /// is to start it again.
    ///
    /// Restoring is giving a company back what it held when the backup was
    /// taken. The records the archive holds are exactly this company's, so
    /// that is what this restores and nothing else.
    public string ImportCompany(string sourcePath, out int rowsRestored)
    {
        // Read and checked before the lock is taken, so a bad file fails without a safety copy
        // being made.
        var manifestJson = ReadCompanyManifest(sourcePath);
        // The manifest alone decides how much is cleared: a whole company, or a single year of it.
        var prefix = ManifestKeyPrefix(manifestJson) ?? throw new InvalidDataException(NotCompanyBackup);

        lock (_gate)
        {
            // A full safety backup of the current store is taken before anything is deleted.
            MergeIntoUnlocked(SafetyPath(), null);

            var like = LikePrefix(prefix) + "%";
            // Only archive rows under the prefix are taken. A year backup's company fields and the
            // manifest row itself are left behind.
            var rows = ReadRows(sourcePath, like);
            // Checked before any deletion, so an empty archive changes nothing.
            if (rows.Count == 0) throw new InvalidDataException("That backup holds no records for the company it names.");

            foreach (var file in AllFilesUnlocked())
            {
                if (!File.Exists(file)) continue;
                using var cmd = Conn(file).CreateCommand();
                // Matching rows are cleared from every file, because a key could sit in more than
                // one of them.
                cmd.CommandText = "DELETE FROM kv WHERE key LIKE $p ESCAPE '\\';";
                cmd.Parameters.AddWithValue("$p", like);
                cmd.ExecuteNonQuery();
            }
            // Each row is routed afresh and keeps the archive's own `updated_at`. The import goes
            // through PutRawUnlocked, so it does not mark anything dirty.
            foreach (var (key, value, updatedAt) in rows)
                PutRawUnlocked(FileForUnlocked(key), key, value, updatedAt);

            rowsRestored = rows.Count;
        }
        return manifestJson;
    }

    private string SafetyPath()
        => Path.Combine(DataFolder, "Backups", $"before-restore-{DateTime.Now:yyyy-MM-dd-HHmmss}.anedsave");

    public static IReadOnlyDictionary<string, string> ReadArchive(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Backup file not found.", path);
        try
        {
            var rows = new Dictionary<string, string>(StringComparer.Ordinal);
            // Reads every row into memory. The `kv` primary key means each key appears once.
            foreach (var (key, value, _) in ReadRows(path, null)) rows[key] = value;
            return rows;
        }
        catch (SqliteException)
        {
            // Any SQLite failure while reading is reported as "not a backup".
            throw new InvalidDataException(NotOurBackup);
        }
        finally
        {
            // Release the pooled handles so the file can be read again or
            // another one chosen straight away.
            SqliteConnection.ClearAllPools();
        }
    }

    private static List<(string Key, string Value, string UpdatedAt)> ReadRows(string path, string? likePattern)
    {
        var rows = new List<(string, string, string)>();
        // OpenBackup lets both encrypted and plain archives be read.
        using var cn = OpenBackup(path, SqliteOpenMode.ReadOnly);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = likePattern == null
            ? "SELECT key, value, updated_at FROM kv;"
            : "SELECT key, value, updated_at FROM kv WHERE key LIKE $p ESCAPE '\\';";
        if (likePattern != null) cmd.Parameters.AddWithValue("$p", likePattern);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) rows.Add((rd.GetString(0), rd.GetString(1), rd.GetString(2)));
        return rows;
    }

    /// The key prefix a company-backup manifest says it carries, so the
    /// import can clear exactly that much and nothing more.
    private static string? ManifestKeyPrefix(string manifestJson)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(manifestJson);
            var root = doc.RootElement;
            // Examples: `{kind, company:{id:"c1"}}` gives `company:c1:`, and adding `scope:"year"`
            // with `year:"Y1"` gives `company:c1:fy:Y1:`.
            if (!root.TryGetProperty("kind", out var kind) || kind.GetString() != CompanyBackupKind) return null;
            if (!root.TryGetProperty("company", out var company)) return null;
            if (!company.TryGetProperty("id", out var id)) return null;
            var cid = id.GetString();
            if (string.IsNullOrWhiteSpace(cid)) return null;

            // Written before the file carried years, so a manifest with no
            // scope is a whole company.
            if (!(root.TryGetProperty("scope", out var scopeEl) && string.Equals(scopeEl.GetString(), "year", StringComparison.OrdinalIgnoreCase)))
                return "company:" + cid + ":";

            // A year backup also carries the company's fields, but replacing a
            // year must not erase them - the prefix has to close over the year.
            string? year = root.TryGetProperty("year", out var yearEl) ? yearEl.GetString() : null;
            // A year scope with no year gives null, and ImportCompany then refuses the file.
            if (string.IsNullOrWhiteSpace(year)) return null;
            return $"company:{cid}:fy:{year}:";
        }
        catch { return null; }
    }

    public void RestoreFrom(string sourcePath)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Backup file not found.", sourcePath);

        long rowCount;
        using (var source = OpenBackup(sourcePath, SqliteOpenMode.ReadOnly))
        {
            try
            {
                // OpenBackup has already opened this connection.
                source.Open();

                using (var cmd = source.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='kv';";
                    // A database with no `kv` table cannot be one of this store's backups.
                    if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) throw new InvalidDataException(NotOurBackup);
                }
                // A company backup carries the same kv table and would otherwise
                // slip through - and would wipe every book.
                using (var cmd = source.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM kv WHERE key = $k;";
                    cmd.Parameters.AddWithValue("$k", ManifestKey);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new InvalidDataException("That is a backup of one company, not of this computer. Use \"Restore one company\" to put it back.");
                }
                using (var cmd = source.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM kv;";
                    // Counted so that an empty archive is refused before anything is wiped.
                    rowCount = Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
            catch (SqliteException)
            {
                throw new InvalidDataException(NotOurBackup);
            }
        }
        // Releases the handles on the archive before the restore reads it again.
        SqliteConnection.ClearAllPools();
        if (rowCount == 0) throw new InvalidDataException("That backup is empty.");

        lock (_gate)
        {
            // The safety copy is taken while the current books still exist.
            MergeIntoUnlocked(SafetyPath(), null);

            // Every row is held in memory before the wipe, because after it there is nothing left
            // to fall back on.
            var rows = ReadRows(sourcePath, null);

            // Every handle must be closed before WipeBooksUnlocked can delete the files.
            CloseAllUnlocked();
            WipeBooksUnlocked();

            // Recreates the empty instance store, so the rows written next have a file to land in.
            Conn(DatabasePath);
            // Emptied so that every company gets a fresh folder as its first row is written.
            _folderOf.Clear();

            foreach (var (key, value, updatedAt) in rows)
            {
                // `folder:` entries reference folders that are about to
                // be wiped; importing them would hand out folder names
                // that point at nothing. Folders are assigned afresh as
                // the rows are written.
                if (key.StartsWith("folder:", StringComparison.Ordinal)) continue;
                PutRawUnlocked(FileForUnlocked(key), key, value, updatedAt);
            }

            // Rows can arrive before the `meta` row, so markers made while assigning folders may
            // lack a name. This pass sets each marker's name from `meta` once every row is in.
            NameFoldersFromMetaUnlocked();
        }
    }

    /// Remove every book file and its sidecars, and every book folder. The
    /// instance store itself is wiped as well and recreated by the caller.
    private void WipeBooksUnlocked()
    {
        var active = DatabasePath;
        // The database and its WAL and shared-memory sidecars are all deleted. A failure on any
        // one of them is skipped.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = active + suffix;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // Also remove an instance store under its plain name in the data folder.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            // The same three files under `instance.db` in the data folder are removed as well.
            var leg = Path.Combine(DataFolder, "instance.db") + suffix;
            try { if (File.Exists(leg)) File.Delete(leg); } catch { }
        }

        try
        {
            // Each book folder is removed with its contents. The first failure ends the loop.
            foreach (var dir in Directory.GetDirectories(DataFolder, "Company_*"))
                Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Adopting an old book file.
    // ------------------------------------------------------------------

    /// The company name the metadata list holds against `companyId`, or null.
    private string? NameFromMetaUnlocked(string companyId)
    {
        try
        {
            using var cmd = Conn(DatabasePath).CreateCommand();
            // Expects `meta` to be shaped like `{"companies":[{"id":...,"name":...}]}`. Any read
            // or parse failure gives null.
            cmd.CommandText = "SELECT value FROM kv WHERE key = 'meta';";
            if (cmd.ExecuteScalar() is not string meta) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(meta);
            if (!doc.RootElement.TryGetProperty("companies", out var list)) return null;
            foreach (var c in list.EnumerateArray())
            {
                // The first entry with a matching id wins, and an entry without a name gives null.
                if (c.TryGetProperty("id", out var id) && id.GetString() == companyId)
                    return c.TryGetProperty("name", out var name) ? name.GetString() : null;
            }
        }
        catch { }
        return null;
    }

    /// Rewrite the marker name of every company the metadata list holds
    /// whose folder marker carries a different name.
    private void NameFoldersFromMetaUnlocked()
    {
        try
        {
            using var cmd = Conn(DatabasePath).CreateCommand();
            cmd.CommandText = "SELECT value FROM kv WHERE key = 'meta';";
            // No `meta` row means there is nothing to name.
            if (cmd.ExecuteScalar() is not string meta) return;
            using var doc = System.Text.Json.JsonDocument.Parse(meta);
            if (!doc.RootElement.TryGetProperty("companies", out var list)) return;
            foreach (var c in list.EnumerateArray())
            {
                string? cid = c.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                string? cname = c.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                // Companies that have no folder yet are skipped; FolderForUnlocked names their
                // marker when the folder is assigned.
                if (!string.IsNullOrEmpty(cid) && _folderOf.TryGetValue(cid, out var folder))
                {
                    var abs = Path.Combine(DataFolder, folder);
                    // A marker is rewritten only when its name differs, with a null name treated
                    // as "". Any failure stops the whole pass silently.
                    if (!string.Equals(BookFiles.ReadMarkerName(abs), cname ?? "", StringComparison.Ordinal))
                        BookFiles.WriteMarker(abs, cid, cname);
                }
            }
        }
        catch { }
    }

    /// Adopt `legacyDbPath` (a single-file book store) if it exists:
    /// split it into company folders through the same PutRawUnlocked path a
    /// restore uses, refresh the marker names, and keep a rollback copy.
    public int AdoptLegacyFile(string legacyDbPath)
    {
        // A blank path, or a file that is not there, adopts nothing and returns 0.
        if (string.IsNullOrWhiteSpace(legacyDbPath) || !File.Exists(legacyDbPath)) return 0;

        lock (_gate)
        {
            List<(string Key, string Value, string UpdatedAt)> rows;
            try
            {
                // Fold the legacy -wal first so the copy and the rows are
                // complete. Any failure here is a silent adoption miss.
                using (var cn = OpenFresh(legacyDbPath, SqliteOpenMode.ReadWrite))
                {
                    // Opened without the key, since this step only checkpoints the WAL.
                    cn.Open();
                    try { Exec(cn, "PRAGMA wal_checkpoint(TRUNCATE);"); } catch { }
                }
                SqliteConnection.ClearAllPools();

                var copy = Path.Combine(DataFolder, "Backups", $"before-split-{DateTime.Now:yyyy-MM-dd-HHmmss}.anedsave");
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // The rollback copy is taken before any row is read or written.
                File.Copy(legacyDbPath, copy, overwrite: true);
                // Any failure up to here returns 0 and leaves the store unchanged.
                rows = ReadRows(legacyDbPath, null);
            }
            catch (Exception) { return 0; }

            foreach (var (key, value, updatedAt) in rows)
            {
                // Old `folder:` rows are skipped, and FileForUnlocked assigns folders afresh.
                if (key.StartsWith("folder:", StringComparison.Ordinal)) continue;
                // Rows keep their own `updated_at`. Written through PutRawUnlocked, they are not
                // counted as changes.
                PutRawUnlocked(FileForUnlocked(key), key, value, updatedAt);
            }

            NameFoldersFromMetaUnlocked();
            // Each book's WAL is folded back before the legacy file is renamed away.
            CheckpointUnlocked();

            // `.migrated` is only safe AFTER the Backups copy and every split
            // write committed (they are done above). A missing source is fine.
            try
            {
                var migrated = legacyDbPath + ".migrated";
                if (File.Exists(migrated)) File.Delete(migrated);
                // A previous `.migrated` file is replaced. If the rename fails, the legacy file
                // stays where it is.
                File.Move(legacyDbPath, migrated);
                foreach (var suffix in new[] { "-wal", "-shm" })
                    if (File.Exists(legacyDbPath + suffix)) File.Delete(legacyDbPath + suffix);
            }
            catch { }

            // The count includes the skipped `folder:` rows.
            return rows.Count;
        }
    }

    // ------------------------------------------------------------------
    // Lifetime
    // ------------------------------------------------------------------

    private void CloseAllUnlocked()
    {
        // A failure to dispose one connection does not stop the others from closing.
        foreach (var cn in _open.Values)
            try { cn.Dispose(); } catch { }
        _open.Clear();
        // Pooled handles are released too, so nothing keeps the files locked.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Set under the lock, and checked by ThrowIf on every entry.
    /// </summary>
    private bool _disposed;

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns without doing anything.
            if (_disposed) return;
            // Each WAL is folded back into its database before the connections close.
            CheckpointUnlocked();
            CloseAllUnlocked();
            _disposed = true;
        }
    }
}
