-- The accounting projection of one financial year, kept in that year's book file and rebuilt
-- wholesale from the page's own numbers (LocalStore.AccRebuild). It runs on every first open of a
-- year file, so every statement is safe to run again.

-- The chart of groups. Each group names its root; the roots are what the reports sort by.
CREATE TABLE IF NOT EXISTS acc_group(
    id             TEXT PRIMARY KEY,
    name           TEXT NOT NULL,
    root_id        TEXT NOT NULL,
    nature         TEXT NOT NULL CHECK (nature IN ('asset','liability','equity','income','expense')),
    statement_slot TEXT CHECK (statement_slot IN ('trading_dr','trading_cr'))
);

INSERT OR IGNORE INTO acc_group(id, name, root_id, nature, statement_slot) VALUES
    ('assets',          'Assets',                'assets',          'asset',     NULL),
    ('liabilities',     'Liabilities',           'liabilities',     'liability', NULL),
    ('equity',          'Capital and reserves',  'equity',          'equity',    NULL),
    ('salesAcc',        'Sales accounts',        'salesAcc',        'income',    'trading_cr'),
    ('purchaseAcc',     'Purchase accounts',     'purchaseAcc',     'expense',   'trading_dr'),
    ('directIncome',    'Direct income',         'directIncome',    'income',    'trading_cr'),
    ('directExpense',   'Direct expenses',       'directExpense',   'expense',   'trading_dr'),
    ('indirectIncome',  'Indirect income',       'indirectIncome',  'income',    NULL),
    ('indirectExpense', 'Indirect expenses',     'indirectExpense', 'expense',   NULL),
    ('debtors',         'Sundry debtors',        'assets',          'asset',     NULL),
    ('cash',            'Cash in hand',          'assets',          'asset',     NULL),
    ('bank',            'Bank accounts',         'assets',          'asset',     NULL),
    ('stock',           'Stock in hand',         'assets',          'asset',     NULL),
    ('fixedAssets',     'Fixed assets',          'assets',          'asset',     NULL),
    ('creditors',       'Sundry creditors',      'liabilities',     'liability', NULL),
    ('dutiesTaxes',     'Duties and taxes',      'liabilities',     'liability', NULL),
    ('loans',           'Loans',                 'liabilities',     'liability', NULL),
    ('capital',         'Capital account',       'equity',          'equity',    NULL),
    ('suspense',        'Suspense account',      'suspense',        'asset',     NULL);

CREATE TABLE IF NOT EXISTS acc_ledger(
    id          TEXT PRIMARY KEY,
    name        TEXT NOT NULL,
    group_id    TEXT NOT NULL,
    source_kind TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS acc_voucher(
    id           TEXT PRIMARY KEY,
    kind         TEXT NOT NULL,
    doc_id       TEXT NOT NULL,
    voucher_no   TEXT NOT NULL,
    posting_date TEXT NOT NULL,
    narration    TEXT NOT NULL,
    party_ledger TEXT REFERENCES acc_ledger(id),
    amount_paise INTEGER NOT NULL,
    is_derived   INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS acc_posting(
    voucher_id   TEXT NOT NULL REFERENCES acc_voucher(id),
    seq          INTEGER NOT NULL,
    ledger_id    TEXT NOT NULL REFERENCES acc_ledger(id),
    dr_paise     INTEGER NOT NULL CHECK (dr_paise >= 0),
    cr_paise     INTEGER NOT NULL CHECK (cr_paise >= 0),
    posting_date TEXT NOT NULL,
    group_id     TEXT NOT NULL,
    PRIMARY KEY (voucher_id, seq)
);
CREATE INDEX IF NOT EXISTS acc_posting_ledger ON acc_posting(ledger_id, posting_date);

-- One row per company-year: the stamp of the books the projection was built from.
CREATE TABLE IF NOT EXISTS acc_projection(
    scope          TEXT PRIMARY KEY,
    source_stamp   TEXT NOT NULL,
    engine_version INTEGER NOT NULL,
    built_at       TEXT NOT NULL,
    voucher_count  INTEGER NOT NULL,
    build_ms       INTEGER NOT NULL
);

-- Every posting with its voucher, ledger, group and root, as the reports read them.
CREATE VIEW IF NOT EXISTS v_posting AS
SELECT p.voucher_id, p.seq, p.ledger_id, l.name AS ledger_name, p.dr_paise, p.cr_paise, p.posting_date,
       p.group_id, g.name AS group_name, g.root_id, r.name AS root_name, g.nature, g.statement_slot,
       v.kind, v.voucher_no, v.doc_id
FROM acc_posting p
JOIN acc_voucher v ON v.id = p.voucher_id
JOIN acc_ledger l ON l.id = p.ledger_id
LEFT JOIN acc_group g ON g.id = p.group_id
LEFT JOIN acc_group r ON r.id = g.root_id;

-- Vouchers whose debits and credits differ; a rebuild that leaves any here is rolled back.
CREATE VIEW IF NOT EXISTS v_unbalanced_voucher AS
SELECT v.id, COALESCE(SUM(p.dr_paise), 0) AS dr_paise, COALESCE(SUM(p.cr_paise), 0) AS cr_paise
FROM acc_voucher v LEFT JOIN acc_posting p ON p.voucher_id = v.id
GROUP BY v.id
HAVING COALESCE(SUM(p.dr_paise), 0) <> COALESCE(SUM(p.cr_paise), 0);
