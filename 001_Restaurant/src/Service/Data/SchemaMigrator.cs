using System.Data;
using System.Data.OleDb;
using Microsoft.Extensions.Logging;

namespace Restaurant.Service.Data;

/// <summary>
/// Versioned schema updates, in place.
///
/// Existing customers update a database they are already running, with their data in it, so every
/// version is reached with the ALTERs themselves, one version at a time in order, after the backup the
/// update makes first. Any failure aborts the whole run and the backup is restored.
/// </summary>
public static class SchemaMigrator
{
    /// <summary>
    /// One released version of this product's schema. Append only: never edit or reorder past entries —
    /// a database that claims a version has to have applied these exact statements.
    /// </summary>
    public sealed record Migration(int Version, string Name, string[] Statements);

    /// <summary>Every version, in order. The same statement always carries the same version number.</summary>
    public static readonly Migration[] Migrations =
    {
        new(1, "S6 schema version tracking",
            new[]
            {
                "CREATE TABLE [tblSchemaVersion] ([Version] LONG, [Name] TEXT(100), [AppliedAt] DATETIME, "
              + "[BackupFile] TEXT(255), CONSTRAINT [PK_tblSchemaVersion] PRIMARY KEY ([Version]))"
            }),
        new(2, "S1 floor plan: areas, capacity and table positions",
            new[]
            {
                "CREATE TABLE [tblArea] ([ID] COUNTER, [AreaName] TEXT(50), [SortOrder] LONG DEFAULT 0, "
              + "CONSTRAINT [PK_tblArea] PRIMARY KEY ([ID]))",
                "INSERT INTO [tblArea] ([AreaName], [SortOrder]) VALUES ('Main hall', 1)",
                "ALTER TABLE [tblTableName] ADD COLUMN [Capacity] LONG DEFAULT 4",
                // AreaID starts 0 on every existing table.
                "ALTER TABLE [tblTableName] ADD COLUMN [AreaID] LONG DEFAULT 0",
                // Coordinates unset (-1).
                "ALTER TABLE [tblTableName] ADD COLUMN [PosX] LONG DEFAULT -1",
                "ALTER TABLE [tblTableName] ADD COLUMN [PosY] LONG DEFAULT -1",
                "ALTER TABLE [tblTableName] ADD COLUMN [Shape] TEXT(10) DEFAULT 'Square'",
                "UPDATE [tblTableName] SET [Capacity]=4, [AreaID]=0, [PosX]=-1, [PosY]=-1, [Shape]='Square'"
            }),
        new(3, "S2 order type and order timestamps", S2()),
        new(4, "S4 settings, VAT tax and VAT bill series (R8)",
            new[]
            {
                "CREATE TABLE [tblSettings] ([SettingKey] TEXT(50), [SettingValue] TEXT(255), "
              + "CONSTRAINT [PK_tblSettings] PRIMARY KEY ([SettingKey]))",
                "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) VALUES ('VatTin', '')",
                // VAT beside GST, added only where it is not there yet.
                "INSERT INTO [tblGSTTax] ([TaxName], [TaxCode], [Status]) "
              + "SELECT 'VAT', 'VAT', 1 FROM [tblBillNo] WHERE [Type]=1 "
              + "AND NOT EXISTS (SELECT 1 FROM [tblGSTTax] WHERE [TaxName]='VAT')",
                "INSERT INTO [tblBillNo] ([Type], [BillNo]) SELECT 4, 0 FROM [tblBillNo] WHERE [Type]=1 "
              + "AND NOT EXISTS (SELECT 1 FROM [tblBillNo] WHERE [Type]=4)"
            }),
        new(5, "S7 restaurant inventory: units, recipes, suppliers, purchases, stock and supplier ledgers, audit log",
            S7()),
        new(6, "S8 item taxes (several taxes and cess per item), prices including tax", S8()),
        new(7, "S9 customers, credit collection, loyalty, split payment, refunds, users, bill changes",
            S9()),
        new(8, "S10 split bills, several customers' loyalty, credit part of a payment, loyalty limits",
            S10()),
        new(9, "S11 printers, kitchen routing by category, print log", S11()),
        new(10, "S12 refund parts, payment references and methods, credit limits", S12()),
        new(11, "S13 partial returns and refunds, refund method and provider status", S13()),
        new(12, "S14 combos, finished stock, production, stock approval limit", S14()),
        new(13, "S15 table reservations (90 min slot, 15 min no-show grace)", S15()),
        new(14, "S16 add-ons / options: groups, options, items that ask them, the choices per unit sold",
            S16()),
        new(15, "S17 sizes / variants of a product (each size its own item)", S17()),
        new(16, "S18 price lists by date, day and time; the list stamped on each line", S18()),
        new(17, "S19 shifts with cash handover; each bill linked to its shift", S19()),
        new(18, "S20 manager PIN (hashed, checked by the service); actions a PIN may approve", S20()),
        new(19, "S21 stock: par levels, purchase orders received against, batches and expiry", S21()),
        new(20, "S22 kitchen display, courses with hold and fire, cooking notes, menu hours", S22()),
        new(21, "S23 coupons, birthdays and anniversaries, message outbox (WhatsApp / SMS)", S23())
    };

    /// <summary>The newest version this build knows.</summary>
    public static int LatestVersion => Migrations[^1].Version;

    /// <summary>The version a database has reached; 0 when it has never been updated.</summary>
    public static int CurrentVersion(OleDbConnection conn)
    {
        // A database with no tblSchemaVersion table counts as version 0, so every migration is
        // pending, including version 1, which creates that table. The name is matched without
        // regard to case.
        if (!conn.GetSchema("Tables").Rows.Cast<DataRow>()
                .Any(r => string.Equals((string)r["TABLE_NAME"], "tblSchemaVersion", StringComparison.OrdinalIgnoreCase)))
            return 0;
        // When tblSchemaVersion exists but is empty, MAX returns NULL, which the next lines turn
        // into 0.
        using var cmd = new OleDbCommand("SELECT MAX([Version]) FROM [tblSchemaVersion]", conn);
        var value = cmd.ExecuteScalar();
        // A database that applied versions 1 to 5 reads 5 here, even if rows were inserted out of
        // order.
        return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Applies every version the database has not reached yet. The backup is taken first (it returns the
    /// backup file, or null for a new database); on any failure the backup is restored and the error rethrown.
    /// </summary>
    public static string Apply(JetDatabase database, Func<int, string?> backup, Action<string> restore, ILogger? log = null)
    {
        // The current version is read on its own connection, which is closed before the backup, so
        // the database file is not held open while it is copied.
        int current;
        using (var conn = new OleDbConnection(database.ConnectionString))
        {
            conn.Open();
            current = CurrentVersion(conn);
        }
        // This depends on Migrations being in ascending version order. A database at version 9
        // gets versions 10 to 21, in array order. At 0 it gets all of them.
        var pending = Migrations.Where(m => m.Version > current).ToList();
        if (pending.Count == 0)
            return $"Schema is up to date (version {current}).";

        // The target is the last pending entry, which is also LatestVersion. It is passed to the
        // backup so the backup knows which version it precedes.
        var target = pending[^1].Version;
        // Pooled connections can keep the database file open after Dispose. Releasing the pool
        // before the backup lets the file be copied as it stands.
        OleDbConnection.ReleaseObjectPool();
        // A null return means there is nothing to restore. The failure path then skips the restore
        // and still rethrows.
        var backupFile = backup(target);
        log?.LogWarning("Updating database schema from version {From} to {To}. Backup: {Backup}",
            current, target, backupFile ?? "(new database)");
        // Statements are not run inside a transaction. Recovery from a failed run rests on
        // restoring this backup, not on a rollback.
        try
        {
            // The update uses a different connection string from the version read above.
            using (var conn = new OleDbConnection(database.BuildConnectionString(true, true)))
            {
                conn.Open();
                // Versions are applied one at a time in order. Each version's row is written only
                // after all of its statements have succeeded, so a recorded version was fully
                // applied on this run.
                foreach (var migration in pending)
                {
                    // Statements within a version run in array order. Later ones often depend on
                    // earlier ones: a column is added before it is filled, and an index is dropped
                    // before it is recreated.
                    foreach (var sql in migration.Statements)
                    {
                        using var cmd = new OleDbCommand(sql, conn);
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // The wrapper carries the version, its name and the exact SQL that
                            // failed, with the provider's exception as the inner one. The outer
                            // catch then restores the backup.
                            throw new InvalidOperationException(
                                $"Schema update {migration.Version} ({migration.Name}) failed: {ex.Message}{Environment.NewLine}{sql}", ex);
                        }
                    }
                    // For version 1 this insert works only because that version's own statement
                    // has just created tblSchemaVersion.
                    using var mark = new OleDbCommand(
                        "INSERT INTO [tblSchemaVersion] ([Version], [Name], [AppliedAt], [BackupFile]) VALUES (?, ?, ?, ?)", conn);
                    mark.Parameters.AddWithValue("@v", migration.Version);
                    // The Name column is TEXT(100), so longer names are cut to their first 100
                    // characters rather than failing the insert.
                    mark.Parameters.AddWithValue("@n", migration.Name.Length <= 100 ? migration.Name : migration.Name.Substring(0, 100));
                    // The type is set explicitly so the value is bound as a date. Its kind is then
                    // not left to AddWithValue's inference from DateTime.
                    mark.Parameters.Add("@a", OleDbType.Date).Value = DateTime.Now;
                    // With no backup, BackupFile is stored as an empty string. Only the file name
                    // is kept, not its folder.
                    mark.Parameters.AddWithValue("@b", Path.GetFileName(backupFile ?? ""));
                    mark.ExecuteNonQuery();
                    // This is logged once per version, after its row is written.
                    log?.LogInformation("Schema update {Version} applied: {Name}", migration.Version, migration.Name);
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged before the restore, so it is recorded even if the restore itself
            // throws.
            log?.LogError(ex, "Schema update failed; restoring the database from {Backup}", backupFile ?? "(none)");
            // The pool is released before the restore so that no pooled connection still holds the
            // file the backup replaces.
            OleDbConnection.ReleaseObjectPool();
            // A restore happens only when a backup file was returned. The versions already
            // recorded in this run are undone with the file, not row by row.
            if (backupFile != null)
                restore(backupFile);
            // A bare throw rethrows the original exception with its stack. The caller sees the
            // wrapped InvalidOperationException from the failing statement.
            throw;
        }
        finally
        {
            // This runs on success too, so the service's later connections open the updated file
            // fresh.
            OleDbConnection.ReleaseObjectPool();
        }
        // Example: from 9 to 21 with backup "db_21.bak" gives "Schema updated from version 9 to
        // 21; backup db_21.bak."
        return $"Schema updated from version {current} to {target}"
             + (backupFile != null ? "; backup " + Path.GetFileName(backupFile) + "." : ".");
    }

    /// <summary>
    /// Version 3 adds the same columns to tblTranMaster and to Backup_tblTranMaster, so rows can
    /// keep moving between the two tables with matching columns.
    /// </summary>
    private static string[] S2()
    {
        string[] columns =
        {
            "[OrderType] TEXT(10)", "[ParentOrderID] LONG", "[Guests] LONG",
            "[OpenedAt] DATETIME", "[BillRequestedAt] DATETIME", "[DocKind] TEXT(10)"
        };
        // The tables are the outer loop. Six columns times two tables gives 12 ALTER statements:
        // all of tblTranMaster's first, then all of Backup_tblTranMaster's.
        return new[] { "tblTranMaster", "Backup_tblTranMaster" }
            .SelectMany(t => columns.Select(c => $"ALTER TABLE [{t}] ADD COLUMN {c}")).ToArray();
    }

    /// <summary>A unit with its base unit and factor, unless a unit of that name is already there.</summary>
    private static string AddUnit(string name, string baseUnit, int factor) =>
        $"INSERT INTO [tblUnit] ([UnitName], [BaseUnit], [Factor]) SELECT '{name}', '{baseUnit}', {factor} FROM [tblBillNo] WHERE [Type]=1 "
      + $"AND NOT EXISTS (SELECT 1 FROM [tblUnit] WHERE UCASE([UnitName])='{name.ToUpperInvariant()}')";

    /// <summary>
    /// Version 5. The order matters here. BaseUnit and Factor are added first. Units that raw
    /// materials use are then copied in and trimmed, so the name matching below sees clean names.
    /// Known names get their base and factor before the standard units are added, so a unit the
    /// customer already had keeps its row. Each AddUnit, like the other "FROM [tblBillNo] WHERE
    /// [Type]=1" inserts, adds one row for each tblBillNo row of Type 1, and none where there is no
    /// such row. Example: a customer unit "KGS" becomes base "g" with factor 1000, so 2 KGS counts
    /// as 2000 g. Orphan detail rows are copied into tblOrphanTranDetail before they are deleted,
    /// so they stay readable. StockStartTranID is the highest tblTranMaster ID at update time, or
    /// '0' on an empty table. The statement has no FROM tblBillNo guard, so it runs once, as an
    /// aggregate.
    /// </summary>
    private static string[] S7()
    {
        string[] v =
        {
            // tblUnit learns the base unit and the factor of each unit.
            "ALTER TABLE [tblUnit] ADD COLUMN [BaseUnit] TEXT(10)",
            "ALTER TABLE [tblUnit] ADD COLUMN [Factor] DOUBLE",
            // Add the units raw materials already use, then trim the stray spaces.
            "INSERT INTO [tblUnit] ([UnitName]) SELECT DISTINCT TRIM([ItemUnit]) FROM [tblItem] WHERE [RawMaterial]=1 AND TRIM([ItemUnit])<>'' AND TRIM([ItemUnit]) NOT IN (SELECT TRIM([UnitName]) FROM [tblUnit] WHERE [UnitName] IS NOT NULL)",
            "UPDATE [tblItem] SET [ItemUnit]=TRIM([ItemUnit]) WHERE [ItemUnit] IS NOT NULL",
            "UPDATE [tblUnit] SET [UnitName]=TRIM([UnitName]) WHERE [UnitName] IS NOT NULL",
            // Read each unit as one of the base measures, with its factor. A unit that cannot be
            // decided stays NULL.
            "UPDATE [tblUnit] SET [BaseUnit]='g', [Factor]=1 WHERE UCASE([UnitName]) IN ('G','GM','GMS','GRAM','GRAMS')",
            "UPDATE [tblUnit] SET [BaseUnit]='g', [Factor]=1000 WHERE UCASE([UnitName]) IN ('KG','KGS','KILO','KILOGRAM','KILOGRAMS')",
            "UPDATE [tblUnit] SET [BaseUnit]='ml', [Factor]=1 WHERE UCASE([UnitName]) IN ('ML','MILLILITRE','MILLILITRES','MILLILITER')",
            "UPDATE [tblUnit] SET [BaseUnit]='ml', [Factor]=1000 WHERE UCASE([UnitName]) IN ('L','LTR','LITRE','LITRES','LITER','LITERS')",
            "UPDATE [tblUnit] SET [BaseUnit]='pcs', [Factor]=1 WHERE UCASE([UnitName]) IN ('PCS','PC','PIECE','PIECES','NOS','NO','PACKET','PACKETS','PKT')",
            // The units a recipe can measure an item in, present on every database. A unit a customer
            // already typed is left as theirs.
            AddUnit("pcs", "pcs", 1), AddUnit("g", "g", 1), AddUnit("kg", "g", 1000),
            AddUnit("ml", "ml", 1), AddUnit("L", "ml", 1000),
            // The category raw materials live in. Visibility 0 keeps it off the product screens.
            "INSERT INTO [tblGroup] ([GroupName], [Visibility]) SELECT 'RAW MATERIAL', 0 FROM [tblBillNo] WHERE [Type]=1 "
          + "AND NOT EXISTS (SELECT 1 FROM [tblGroup] WHERE UCASE([GroupName])='RAW MATERIAL')",
            // Recipes: one line per raw material of a menu item.
            "CREATE TABLE [tblRecipe] ([ID] COUNTER, [MenuItemID] LONG, [RawItemID] LONG, [Qty] DOUBLE, "
          + "[Unit] TEXT(30), [SortOrder] LONG DEFAULT 0, CONSTRAINT [PK_tblRecipe] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblRecipe_Line] ON [tblRecipe] ([MenuItemID], [RawItemID])",
            // Suppliers and their purchase invoices.
            "CREATE TABLE [tblSupplier] ([ID] COUNTER, [SupplierName] TEXT(100), [Phone] TEXT(30), "
          + "[Address] TEXT(255), [GSTIN] TEXT(20), [OpeningBalance] CURRENCY DEFAULT 0, [Active] LONG DEFAULT 1, "
          + "[CreatedAt] DATETIME, CONSTRAINT [PK_tblSupplier] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblSupplier_Name] ON [tblSupplier] ([SupplierName])",
            "CREATE TABLE [tblPurchaseInv] ([ID] COUNTER, [SupplierID] LONG, [InvoiceNo] TEXT(50), "
          + "[InvoiceDate] DATETIME, [Status] LONG DEFAULT 0, [Credit] LONG DEFAULT 1, "
          + "[SubTotal] CURRENCY DEFAULT 0, [TaxAmount] CURRENCY DEFAULT 0, [OtherCharges] CURRENCY DEFAULT 0, "
          + "[Total] CURRENCY DEFAULT 0, [Notes] TEXT(255), [CreatedUser] LONG, [CreatedAt] DATETIME, "
          + "[PostedUser] LONG, [PostedAt] DATETIME, [CancelledUser] LONG, [CancelledAt] DATETIME, "
          + "[CancelReason] TEXT(255), CONSTRAINT [PK_tblPurchaseInv] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblPurchaseInv_No] ON [tblPurchaseInv] ([SupplierID], [InvoiceNo])",
            "CREATE TABLE [tblPurchaseLine] ([ID] COUNTER, [PurchaseID] LONG, [LineNo] LONG, [ItemID] LONG, "
          + "[Qty] DOUBLE, [Unit] TEXT(30), [Rate] CURRENCY DEFAULT 0, [Amount] CURRENCY DEFAULT 0, "
          + "[TaxPercent] DOUBLE DEFAULT 0, [TaxAmount] CURRENCY DEFAULT 0, [BaseQty] DOUBLE DEFAULT 0, "
          + "CONSTRAINT [PK_tblPurchaseLine] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblPurchaseLine_Purchase] ON [tblPurchaseLine] ([PurchaseID])",
            // Stock movements; the unique Token keeps a posting from being written twice.
            "CREATE TABLE [tblStockLedger] ([ID] COUNTER, [ItemID] LONG, [EntryDate] DATETIME, "
          + "[Kind] TEXT(20), [RefType] TEXT(20), [RefID] LONG, [RefNo] TEXT(50), [QtyIn] DOUBLE DEFAULT 0, "
          + "[QtyOut] DOUBLE DEFAULT 0, [Rate] DOUBLE DEFAULT 0, [Amount] CURRENCY DEFAULT 0, [UserID] LONG, "
          + "[CreatedAt] DATETIME, [Note] TEXT(255), [Token] TEXT(80), "
          + "CONSTRAINT [PK_tblStockLedger] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblStockLedger_Token] ON [tblStockLedger] ([Token])",
            "CREATE INDEX [IX_tblStockLedger_Item] ON [tblStockLedger] ([ItemID], [EntryDate])",
            "CREATE INDEX [IX_tblStockLedger_Ref] ON [tblStockLedger] ([RefType], [RefID])",
            // Which bills have been posted to stock.
            "CREATE TABLE [tblBillStock] ([BillKey] TEXT(80), [TranID] LONG, [BillNo] TEXT(50), "
          + "[PostedAt] DATETIME, [ReversedAt] DATETIME, CONSTRAINT [PK_tblBillStock] PRIMARY KEY ([BillKey]))",
            // Supplier ledger.
            "CREATE TABLE [tblSupplierLedger] ([ID] COUNTER, [SupplierID] LONG, [EntryDate] DATETIME, "
          + "[Kind] TEXT(20), [RefID] LONG, [RefNo] TEXT(50), [Debit] CURRENCY DEFAULT 0, "
          + "[Credit] CURRENCY DEFAULT 0, [PayMode] TEXT(20), [Narration] TEXT(255), [UserID] LONG, "
          + "[CreatedAt] DATETIME, [Token] TEXT(80), CONSTRAINT [PK_tblSupplierLedger] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblSupplierLedger_Token] ON [tblSupplierLedger] ([Token])",
            "CREATE INDEX [IX_tblSupplierLedger_Supplier] ON [tblSupplierLedger] ([SupplierID], [EntryDate])",
            // Orphan detail rows are moved aside, and bills placed before stock posting started are
            // marked so they are not posted.
            "SELECT * INTO [tblOrphanTranDetail] FROM [tblTranDetail] WHERE [TranID] NOT IN (SELECT [ID] FROM [tblTranMaster])",
            "DELETE FROM [tblTranDetail] WHERE [TranID] NOT IN (SELECT [ID] FROM [tblTranMaster])",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'StockStartTranID', "
          + "CSTR(IIF(MAX([ID]) IS NULL, 0, MAX([ID]))) FROM [tblTranMaster]",
            "CREATE TABLE [tblDayClose] ([BusinessDate] DATETIME, [ClosedAt] DATETIME, [UserID] LONG, "
          + "[UserName] TEXT(50), [Bills] LONG, [NetSales] CURRENCY, [Tax] CURRENCY, [Total] CURRENCY, "
          + "[Cash] CURRENCY, [Upi] CURRENCY, [Card] CURRENCY, [OtherModes] CURRENCY, [OpeningCash] CURRENCY, "
          + "[CountedCash] CURRENCY, [Difference] CURRENCY, [Note] TEXT(255), "
          + "CONSTRAINT [PK_tblDayClose] PRIMARY KEY ([BusinessDate]))",
            "CREATE TABLE [tblAuditLog] ([ID] COUNTER, [At] DATETIME, [UserID] LONG, [UserName] TEXT(50), "
          + "[Action] TEXT(40), [RefType] TEXT(20), [RefID] LONG, [Details] TEXT(255), "
          + "CONSTRAINT [PK_tblAuditLog] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblAuditLog_At] ON [tblAuditLog] ([At])"
        };
        return v;
    }

    /// <summary>
    /// v6 — Several taxes per item, prices that include tax, and the other-tax columns on every
    /// sale-line table.
    /// </summary>
    private static string[] S8()
    {
        // Version 6. TaxInclusive is set to 0 on every existing item after the column is added, so
        // old rows are not left holding NULL. The setting is inserted only where no
        // PricesIncludeTax key exists yet.
        var v = new List<string>
        {
            "CREATE TABLE [tblItemTax] ([ID] COUNTER, [ItemID] LONG, [TaxID] LONG, [TaxPercent] DOUBLE DEFAULT 0, "
          + "[PerUnit] DOUBLE DEFAULT 0, [SortOrder] LONG DEFAULT 0, CONSTRAINT [PK_tblItemTax] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblItemTax_Line] ON [tblItemTax] ([ItemID], [TaxID])",
            "ALTER TABLE [tblItem] ADD COLUMN [TaxInclusive] LONG DEFAULT 0",
            "UPDATE [tblItem] SET [TaxInclusive]=0",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'PricesIncludeTax', '0' "
          + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='PricesIncludeTax')"
        };
        // The other-tax columns go on all three sale-line tables, so the tables keep matching
        // column sets.
        foreach (var t in new[] { "tblTranDetail", "Backup_tblTranDetail", "tblTranDetailp" })
        {
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [OtherTaxName] TEXT(50)");
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [OtherTaxPer] DOUBLE DEFAULT 0");
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [OtherTaxUnit] DOUBLE DEFAULT 0");
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [OtherTaxAmt] DOUBLE DEFAULT 0");
        }
        return v.ToArray();
    }

    /// <summary>
    /// v7 — Customers on the bill, payments per mode, customer credit ledger, loyalty ledger, refunds,
    /// active users and the bill change log.
    /// </summary>
    private static string[] S9()
    {
        // Version 7. The opening loyalty entries take the token 'OPENING|' followed by the
        // customer ID, which is unique per customer under UX_tblLoyalty_Token.
        var v = new List<string>();
        // The same four columns go on the live bill header table and on its backup copy.
        foreach (var t in new[] { "tblTranMaster", "Backup_tblTranMaster" })
        {
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [CustomerID] LONG");
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [PrintCount] LONG DEFAULT 0");
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [ModifiedAt] DATETIME");
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [ModifiedBy] TEXT(50)");
        }
        // In the loyalty settings, values taken from tblRoyalityPoint are inserted before the
        // defaults. Each default is inserted only where its key is still absent. Example:
        // NUMBER_OF_RUPEE 0.01 gives LoyaltySpendPerPoint ROUND(1/0.01, 2) = 100. A value of 0 or
        // below is skipped by the WHERE, which avoids dividing by zero, and the default '100'
        // applies instead. The repair updates only touch rows still NULL or 0 or below.
        // SalesStartTranID, like StockStartTranID, is the highest tblTranMaster ID at update time,
        // or '0' on an empty table.
        v.AddRange(new[]
        {
            "ALTER TABLE [tblUserLogin] ADD COLUMN [Active] LONG DEFAULT 1",
            "UPDATE [tblUserLogin] SET [Active]=1",
            "ALTER TABLE [tblClient] ADD COLUMN [CreatedAt] DATETIME",
            "ALTER TABLE [tblClient] ADD COLUMN [Notes] TEXT(255)",
            // One payment line per bill and pay mode.
            "CREATE TABLE [tblBillPayment] ([ID] COUNTER, [TranID] LONG, [BillKey] TEXT(80), [PayMode] LONG, "
            + "[Amount] CURRENCY DEFAULT 0, [Tendered] CURRENCY DEFAULT 0, [ChangeDue] CURRENCY DEFAULT 0, "
            + "[CreatedAt] DATETIME, [UserName] TEXT(50), CONSTRAINT [PK_tblBillPayment] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblBillPayment_Line] ON [tblBillPayment] ([BillKey], [PayMode])",
            "CREATE TABLE [tblCustomerLedger] ([ID] COUNTER, [CustomerID] LONG, [EntryDate] DATETIME, "
            + "[Kind] TEXT(20), [TranID] LONG, [RefNo] TEXT(50), [Debit] CURRENCY DEFAULT 0, "
            + "[Credit] CURRENCY DEFAULT 0, [PayMode] TEXT(20), [Narration] TEXT(255), [UserName] TEXT(50), "
            + "[CreatedAt] DATETIME, [Token] TEXT(80), CONSTRAINT [PK_tblCustomerLedger] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblCustomerLedger_Token] ON [tblCustomerLedger] ([Token])",
            "CREATE INDEX [IX_tblCustomerLedger_Customer] ON [tblCustomerLedger] ([CustomerID], [EntryDate])",
            "CREATE TABLE [tblLoyalty] ([ID] COUNTER, [CustomerID] LONG, [EntryDate] DATETIME, [Kind] TEXT(20), "
            + "[TranID] LONG, [RefNo] TEXT(50), [Points] DOUBLE DEFAULT 0, [Amount] CURRENCY DEFAULT 0, "
            + "[Narration] TEXT(255), [UserName] TEXT(50), [CreatedAt] DATETIME, [Token] TEXT(80), "
            + "CONSTRAINT [PK_tblLoyalty] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblLoyalty_Token] ON [tblLoyalty] ([Token])",
            "CREATE INDEX [IX_tblLoyalty_Customer] ON [tblLoyalty] ([CustomerID], [EntryDate])",
            // The points each customer held before the update become an opening entry.
            "INSERT INTO [tblLoyalty] ([CustomerID], [EntryDate], [Kind], [Points], [Narration], [UserName], [CreatedAt], [Token]) "
            + "SELECT [ID], NOW(), 'OPENING', [RedemPoint], 'Points before update 7', 'system', NOW(), 'OPENING|' & [ID] "
            + "FROM [tblClient] WHERE [RedemPoint] IS NOT NULL AND [RedemPoint]<>0",
            "CREATE TABLE [tblRefund] ([ID] COUNTER, [TranID] LONG, [BillKey] TEXT(80), [BillNo] TEXT(50), "
            + "[RefundDate] DATETIME, [Amount] CURRENCY DEFAULT 0, [PayMode] TEXT(20), [Reason] TEXT(255), "
            + "[UserName] TEXT(50), [CreatedAt] DATETIME, CONSTRAINT [PK_tblRefund] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblRefund_Bill] ON [tblRefund] ([BillKey])",
            "CREATE TABLE [tblBillPost] ([BillKey] TEXT(80), [TranID] LONG, [BillNo] TEXT(50), "
            + "[PostedAt] DATETIME, [ReversedAt] DATETIME, CONSTRAINT [PK_tblBillPost] PRIMARY KEY ([BillKey]))",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'SalesStartTranID', "
            + "CSTR(IIF(MAX([ID]) IS NULL, 0, MAX([ID]))) FROM [tblTranMaster]",
            "CREATE TABLE [tblBillChange] ([ID] COUNTER, [TranID] LONG, [BillNo] TEXT(50), [ChangedAt] DATETIME, "
            + "[UserName] TEXT(50), [Reason] TEXT(255), [Before] MEMO, [After] MEMO, "
            + "CONSTRAINT [PK_tblBillChange] PRIMARY KEY ([ID]))",
            // Loyalty settings taken from the existing points table where it has usable values,
            // otherwise the defaults.
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT TOP 1 'LoyaltySpendPerPoint', "
            + "CSTR(ROUND(1/[NUMBER_OF_RUPEE], 2)) FROM [tblRoyalityPoint] WHERE [NUMBER_OF_RUPEE]>0 "
            + "AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='LoyaltySpendPerPoint')",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT TOP 1 'LoyaltyPointValue', "
            + "CSTR([NUMBER_OF_POINT]) FROM [tblRoyalityPoint] WHERE [NUMBER_OF_POINT]>0 "
            + "AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='LoyaltyPointValue')",
            "INSERT INTO [tblRoyalityPoint] ([ID], [NUMBER_OF_POINT], [NUMBER_OF_RUPEE]) SELECT 1, 1, 0.01 "
            + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblRoyalityPoint])",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'LoyaltySpendPerPoint', '100' "
            + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='LoyaltySpendPerPoint')",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'LoyaltyPointValue', '1' "
            + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='LoyaltyPointValue')",
            "UPDATE [tblRoyalityPoint] SET [NUMBER_OF_POINT]=1 WHERE [NUMBER_OF_POINT] IS NULL OR [NUMBER_OF_POINT]<=0",
            "UPDATE [tblRoyalityPoint] SET [NUMBER_OF_RUPEE]=0.01 WHERE [NUMBER_OF_RUPEE] IS NULL OR [NUMBER_OF_RUPEE]<=0",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'LoyaltyOn', '1' "
            + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='LoyaltyOn')"
        });
        return v.ToArray();
    }

    /// <summary>
    /// v8 — Split bills: tblBillShare for the shares of a bill, tblBillLoyalty for points redeemed per
    /// share and customer, tblSplitRun for the run that made the split, and payment lines per share.
    /// </summary>
    private static string[] S10()
    {
        // Version 8. ShareNo is set to 0 on existing payments before UX_tblBillPayment_Line is
        // dropped and rebuilt with ShareNo in the key. Without that value, the rebuilt unique
        // index would see NULL where whole-bill payments should read share 0.
        var v = new List<string>();
        foreach (var t in new[] { "tblTranMaster", "Backup_tblTranMaster" })
        {
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [SplitMode] TEXT(10)");
            v.Add($"ALTER TABLE [{t}] ADD COLUMN [SplitToken] TEXT(80)");
        }
        // The old index has to be dropped before one of the same name can be created on the new
        // key.
        v.AddRange(new[]
        {
            // The shares of a split bill, keyed by BillKey and share number.
            "CREATE TABLE [tblBillShare] ([ID] COUNTER, [TranID] LONG, [BillKey] TEXT(80), [ShareNo] LONG, "
            + "[Amount] CURRENCY DEFAULT 0, [CustomerID] LONG, [PayMode] LONG, [CreatedAt] DATETIME, "
            + "[UserName] TEXT(50), CONSTRAINT [PK_tblBillShare] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblBillShare] ON [tblBillShare] ([BillKey], [ShareNo])",
            // Points redeemed per share and customer.
            "CREATE TABLE [tblBillLoyalty] ([ID] COUNTER, [TranID] LONG, [BillKey] TEXT(80), "
            + "[ShareNo] LONG DEFAULT 0, [CustomerID] LONG, [PointsUsed] DOUBLE DEFAULT 0, "
            + "[PointsValue] CURRENCY DEFAULT 0, [EarnBase] CURRENCY DEFAULT 0, "
            + "[CreatedAt] DATETIME, [UserName] TEXT(50), CONSTRAINT [PK_tblBillLoyalty] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblBillLoyalty] ON [tblBillLoyalty] ([BillKey], [ShareNo], [CustomerID])",
            // Payment lines per share and customer; ShareNo 0 on every whole-bill payment.
            "ALTER TABLE [tblBillPayment] ADD COLUMN [CustomerID] LONG",
            "ALTER TABLE [tblBillPayment] ADD COLUMN [ShareNo] LONG DEFAULT 0",
            "UPDATE [tblBillPayment] SET [ShareNo]=0",
            "DROP INDEX [UX_tblBillPayment_Line] ON [tblBillPayment]",
            "CREATE UNIQUE INDEX [UX_tblBillPayment_Line] ON [tblBillPayment] ([BillKey], [ShareNo], [PayMode])",
            // Durable run key of a split.
            "CREATE TABLE [tblSplitRun] ([Token] TEXT(80), [TableID] LONG, [SplitMode] TEXT(10), "
            + "[Bills] TEXT(255), [CreatedAt] DATETIME, [UserName] TEXT(50), "
            + "CONSTRAINT [PK_tblSplitRun] PRIMARY KEY ([Token]))",
            // Loyalty limits and bill change rules, with their defaults.
        });
        // Each setting is inserted only where its key is absent. A value the customer already has
        // is kept, and a rerun adds no duplicate key.
        foreach (var (k, v2) in new[]
         {
            ("LoyaltyMinPoints", "0"),
            ("LoyaltyMaxPercent", "100"),
            ("LoyaltyEarnBasis", "TOTAL"),
            ("LoyaltyEarnWhenRedeem", "1"),
            ("LoyaltyExpiryMonths", "0"),
            ("BillChangeRule", "SAMEDAY"),
            ("BillChangeHours", "0")
         })
            v.Add($"INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT '{k}', '{v2}' "
                + $"FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='{k}')");
        // Settings come after the table changes in the returned array.
        return v.ToArray();
    }

    /// <summary>
    /// v9 — Printers, routing of kitchen tickets by category, the print job log and the receipt settings.
    /// </summary>
    private static string[] S11()
    {
        // Version 9. tblPrinterRoute has GroupID as its primary key, so a category routes to at
        // most one printer.
        var v = new List<string>
        {
            "CREATE TABLE [tblPrintDevice] ([PrinterID] TEXT(36), [PrinterName] TEXT(60), [Purpose] TEXT(10), "
            + "[ConnType] TEXT(10), [Host] TEXT(100), [Port] LONG DEFAULT 9100, [QueueName] TEXT(255), "
            + "[RenderMode] TEXT(10), [PaperMM] LONG DEFAULT 80, [Copies] LONG DEFAULT 1, [CutPaper] BIT, "
            + "[OpenDrawer] BIT, [PrintLogo] BIT, [Terminal] TEXT(64), [Enabled] BIT, [IsDefaultKot] BIT, "
            + "[IsDefaultReceipt] BIT, [Deleted] BIT, [LastOkAt] DATETIME, [LastError] TEXT(255), "
            + "[LastErrorAt] DATETIME, [CreatedAt] DATETIME, [UpdatedAt] DATETIME, [UpdatedBy] TEXT(50), "
            + "CONSTRAINT [PK_tblPrintDevice] PRIMARY KEY ([PrinterID]))",
            // One routing row per category.
            "CREATE TABLE [tblPrinterRoute] ([GroupID] LONG, [PrinterID] TEXT(36), "
            + "[UpdatedAt] DATETIME, [UpdatedBy] TEXT(50), CONSTRAINT [PK_tblPrinterRoute] PRIMARY KEY ([GroupID]))",
            // Print jobs are a log with a status, not a queue.
            "CREATE TABLE [tblPrintJob] ([ID] COUNTER, [At] DATETIME, [Terminal] TEXT(64), "
            + "[UserName] TEXT(50), [PrinterID] TEXT(36), [PrinterName] TEXT(60), [Kind] TEXT(12), "
            + "[TranID] LONG, [RefNo] TEXT(50), [CopyNo] LONG DEFAULT 0, [Attempt] LONG DEFAULT 1, "
            + "[Status] TEXT(10), [Error] TEXT(255), CONSTRAINT [PK_tblPrintJob] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblPrintJob_Tran] ON [tblPrintJob] ([TranID], [Kind])"
        };
        // Fssai defaults to an empty string, not NULL.
        foreach (var (k, val) in new[]
                 {
                     ("KotOnCounterSale", "1"),
                     ("KotRouting", "1"),
                     ("ReceiptShowPayments", "1"),
                     ("ReceiptShowOwed", "1"),
                     ("Fssai", "")
                 })
            v.Add($"INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT '{k}', '{val}' "
                + $"FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='{k}')");
        // The tables are created before their settings.
        return v.ToArray();
    }

    /// <summary>
    /// v10 — Refund parts, payment references and methods, credit limits and receipt allocations.
    /// Every new column is additive.
    /// </summary>
    private static string[] S12() =>
        new[]
        {
            // Refunds, one row per payment mode of a bill.
            "CREATE TABLE [tblRefundPart] ([ID] COUNTER, [TranID] LONG, [BillKey] TEXT(80), [PayMode] TEXT(20), "
          + "[Amount] CURRENCY DEFAULT 0, [CreatedAt] DATETIME, [UserName] TEXT(50), CONSTRAINT [PK_tblRefundPart] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblRefundPart] ON [tblRefundPart] ([BillKey], [PayMode])",
            // Password storage, hashed.
            "ALTER TABLE [tblUserLogin] ADD COLUMN [PasswordHash] TEXT(120)",
            // Payment methods; Cheque is the one mode that needs a number on the slip.
            "CREATE TABLE [tblPaymentMethod] ([ID] COUNTER, [MethodName] TEXT(40), [Kind] TEXT(10), [PayMode] LONG, "
          + "[NeedsReference] BIT, [Active] BIT, [SortOrder] LONG DEFAULT 0, [CreatedAt] DATETIME, "
          + "CONSTRAINT [PK_tblPaymentMethod] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblPaymentMethod_Name] ON [tblPaymentMethod] ([MethodName])",
            "INSERT INTO [tblPaymentMethod] ([MethodName], [Kind], [PayMode], [NeedsReference], [Active], [SortOrder], [CreatedAt]) VALUES ('Cash', 'CASH', 0, False, True, 1, Now())",
            "INSERT INTO [tblPaymentMethod] ([MethodName], [Kind], [PayMode], [NeedsReference], [Active], [SortOrder], [CreatedAt]) VALUES ('UPI', 'UPI', 4, False, True, 2, Now())",
            "INSERT INTO [tblPaymentMethod] ([MethodName], [Kind], [PayMode], [NeedsReference], [Active], [SortOrder], [CreatedAt]) VALUES ('Card', 'CARD', 1, False, True, 3, Now())",
            "INSERT INTO [tblPaymentMethod] ([MethodName], [Kind], [PayMode], [NeedsReference], [Active], [SortOrder], [CreatedAt]) VALUES ('Credit', 'CREDIT', 2, False, True, 4, Now())",
            "INSERT INTO [tblPaymentMethod] ([MethodName], [Kind], [PayMode], [NeedsReference], [Active], [SortOrder], [CreatedAt]) VALUES ('Cheque', 'CHEQUE', 3, True, True, 5, Now())",
            // Payment detail: method, reference, status and terminal on every payment line.
            "ALTER TABLE [tblBillPayment] ADD COLUMN [MethodID] LONG",
            "ALTER TABLE [tblBillPayment] ADD COLUMN [Reference] TEXT(60)",
            "ALTER TABLE [tblBillPayment] ADD COLUMN [Status] TEXT(12)",
            "ALTER TABLE [tblBillPayment] ADD COLUMN [Terminal] TEXT(64)",
            // Two lines of the same mode on one bill must not share a row, so lines are numbered.
            "ALTER TABLE [tblBillPayment] ADD COLUMN [LineNo] LONG",
            "UPDATE [tblBillPayment] SET [LineNo]=[PayMode], [Status]='PAID'",
            "DROP INDEX [UX_tblBillPayment_Line] ON [tblBillPayment]",
            "CREATE UNIQUE INDEX [UX_tblBillPayment_Line] ON [tblBillPayment] ([BillKey], [ShareNo], [LineNo])",
            // Credit limits; NULL = none.
            "ALTER TABLE [tblClient] ADD COLUMN [CreditLimit] CURRENCY",
            // Collections allocated to the bills they pay, one row per token and bill.
            "CREATE TABLE [tblReceiptAlloc] ([ID] COUNTER, [Token] TEXT(80), [CustomerID] LONG, [TranID] LONG, "
          + "[BillKey] TEXT(80), [Amount] CURRENCY DEFAULT 0, [CreatedAt] DATETIME, [UserName] TEXT(50), "
          + "CONSTRAINT [PK_tblReceiptAlloc] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblReceiptAlloc] ON [tblReceiptAlloc] ([Token], [TranID])"
        };

    /// <summary>
    /// v11 — Partial returns, refund payment plan, provider status tracking. Every new column is additive.
    /// </summary>
    private static string[] S13()
    {
        // Version 11. The order carries old refunds forward. Each tblRefund row first becomes a
        // FULL return with Seq 1 and token 'OLD|' followed by its BillKey, which is unique because
        // UX_tblRefund_Bill made BillKey unique. A refund part is then added for bills that had
        // none. The join update gives every part its ReturnID, Status DONE, LineNo equal to its
        // own ID, and one attempt. Only after that can UX_tblRefundPart be rebuilt on (ReturnID,
        // LineNo). Because LineNo takes the unique ID, two parts of one return cannot collide
        // under the new key.
        var v = new List<string>
        {
            // Header of a sales-side return.
            "CREATE TABLE [tblReturn] ([ID] COUNTER, [TranID] LONG, [BillKey] TEXT(80), [BillNo] TEXT(50), "
          + "[Seq] LONG, [ReturnDate] DATETIME, [Kind] TEXT(10), [Amount] CURRENCY DEFAULT 0, "
          + "[Tax] CURRENCY DEFAULT 0, [CreditCancelled] CURRENCY DEFAULT 0, [Reason] TEXT(200), "
          + "[UserName] TEXT(50), [CreatedAt] DATETIME, [Token] TEXT(80), [Terminal] TEXT(64), "
          + "CONSTRAINT [PK_tblReturn] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblReturn_Token] ON [tblReturn] ([Token])",
            "CREATE UNIQUE INDEX [UX_tblReturn_Seq] ON [tblReturn] ([BillKey], [Seq])",
            "CREATE INDEX [IX_tblReturn_Tran] ON [tblReturn] ([TranID])",
            // Per-line rows of a return.
            "CREATE TABLE [tblReturnLine] ([ID] COUNTER, [ReturnID] LONG, [TranID] LONG, [DetailID] LONG, "
          + "[ItemID] LONG, [Qty] DOUBLE, [Amount] CURRENCY DEFAULT 0, [Tax] CURRENCY DEFAULT 0, "
          + "[Condition] TEXT(10), CONSTRAINT [PK_tblReturnLine] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblReturnLine_Tran] ON [tblReturnLine] ([TranID])",
            // Refund payment plan columns.
            "ALTER TABLE [tblRefundPart] ADD COLUMN [ReturnID] LONG",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [MethodID] LONG",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [Reference] TEXT(60)",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [Status] TEXT(12)",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [Error] TEXT(255)",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [LineNo] LONG",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [DoneDate] DATETIME",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [Attempts] LONG",
            "ALTER TABLE [tblRefundPart] ADD COLUMN [UpdatedAt] DATETIME",
            // Existing refunds carry forward as FULL returns with one DONE refund part each
            "INSERT INTO [tblReturn] ([TranID], [BillKey], [BillNo], [Seq], [ReturnDate], [Kind], [Amount], "
          + "[Tax], [CreditCancelled], [Reason], [UserName], [CreatedAt], [Token], [Terminal]) "
          + "SELECT [TranID], [BillKey], [BillNo], 1, [RefundDate], 'FULL', [Amount], 0, 0, [Reason], "
          + "[UserName], [CreatedAt], 'OLD|' & [BillKey], '' FROM [tblRefund]",
            "INSERT INTO [tblRefundPart] ([TranID], [BillKey], [PayMode], [Amount], [CreatedAt], [UserName]) "
          + "SELECT [TranID], [BillKey], [PayMode], [Amount], [CreatedAt], [UserName] FROM [tblRefund] "
          + "WHERE [BillKey] NOT IN (SELECT [BillKey] FROM [tblRefundPart])",
            "UPDATE [tblRefundPart] INNER JOIN [tblReturn] ON [tblRefundPart].[BillKey]=[tblReturn].[BillKey] "
          + "SET [tblRefundPart].[ReturnID]=[tblReturn].[ID], [tblRefundPart].[Status]='DONE', "
          + "[tblRefundPart].[LineNo]=[tblRefundPart].[ID], [tblRefundPart].[DoneDate]=[tblReturn].[ReturnDate], "
          + "[tblRefundPart].[Attempts]=1",
            "DROP INDEX [UX_tblRefundPart] ON [tblRefundPart]",
            "CREATE UNIQUE INDEX [UX_tblRefundPart] ON [tblRefundPart] ([ReturnID], [LineNo])",
            "CREATE INDEX [IX_tblRefundPart_Tran] ON [tblRefundPart] ([TranID])"
        };
        // The returned order is the order the statements run in.
        return v.ToArray();
    }

    /// <summary>
    /// v12 — Combos, production of finished stock, and the stock approval limit.
    /// Every new column is additive.
    /// </summary>
    private static string[] S14() =>
        new[]
        {
            // Explicit kind on every item
            "ALTER TABLE [tblItem] ADD COLUMN [ItemKind] TEXT(10)",
            "ALTER TABLE [tblItem] ADD COLUMN [StockMode] TEXT(10)",
            // Validity window and optional per-day time window; ItemID is the combo item.
            "CREATE TABLE [tblCombo] ([ItemID] LONG, [ValidFrom] DATETIME, [ValidTo] DATETIME, "
          + "[Days] TEXT(7), [TimeFrom] TEXT(5), [TimeTo] TEXT(5), [UpdatedAt] DATETIME, "
          + "[UpdatedBy] TEXT(50), CONSTRAINT [PK_tblCombo] PRIMARY KEY ([ItemID]))",
            // Components: optional ones, choice groups and upgrades.
            "CREATE TABLE [tblComboComponent] ([ID] COUNTER, [ComboItemID] LONG, [LineNo] LONG, "
          + "[ComponentItemID] LONG, [Qty] DOUBLE, [Optional] LONG DEFAULT 0, [ChoiceGroup] LONG DEFAULT 0, "
          + "[UpgradeItemID] LONG DEFAULT 0, [StdPrice] CURRENCY DEFAULT 0, "
          + "CONSTRAINT [PK_tblComboComponent] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblComboComponent_Combo] ON [tblComboComponent] ([ComboItemID])",
            // The components picked for each combo unit on an order.
            "CREATE TABLE [tblComboPick] ([ID] COUNTER, [TranID] LONG, [ItemID] LONG, [UnitNo] LONG, "
          + "[ComponentItemID] LONG, [Qty] DOUBLE, [CreatedAt] DATETIME, "
          + "CONSTRAINT [PK_tblComboPick] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblComboPick_Order] ON [tblComboPick] ([TranID], [ItemID])",
            // Revenue and cost of each combo component on a bill line; the Token makes one combo one row.
            "CREATE TABLE [tblBillCombo] ([ID] COUNTER, [BillKey] TEXT(80), [TranID] LONG, [DetailID] LONG, "
          + "[ComboItemID] LONG, [ComponentItemID] LONG, [Qty] DOUBLE, [Revenue] CURRENCY DEFAULT 0, "
          + "[Cost] CURRENCY DEFAULT 0, [Model] TEXT(10), [Token] TEXT(120), "
          + "CONSTRAINT [PK_tblBillCombo] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblBillCombo_Token] ON [tblBillCombo] ([Token])",
            "CREATE INDEX [IX_tblBillCombo_Detail] ON [tblBillCombo] ([DetailID])",
            "CREATE INDEX [IX_tblBillCombo_Tran] ON [tblBillCombo] ([TranID])",
            // Production of finished stock, with its create / approve / cancel state.
            "CREATE TABLE [tblProduction] ([ID] COUNTER, [ItemID] LONG, [Qty] DOUBLE, [ProdDate] DATETIME, "
          + "[Batch] TEXT(30), [Note] TEXT(200), [Value] CURRENCY DEFAULT 0, [Status] TEXT(10), "
          + "[UserName] TEXT(50), [CreatedAt] DATETIME, [Token] TEXT(80), [CancelReason] TEXT(200), "
          + "[CancelledAt] DATETIME, CONSTRAINT [PK_tblProduction] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblProduction_Token] ON [tblProduction] ([Token])",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'StockApprovalAbove', '500' "
          + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='StockApprovalAbove')"
        };

    /// <summary>
    /// Version 13. ResLock is set to 0 on existing tables after the column is added, so every table
    /// starts with no reservation lock.
    /// </summary>
    private static string[] S15()
    {
        var v = new List<string>
        {
            // Reservations live beside the tables, never inside them: a table can have several bookings.
            // Token is the idempotent landing key.
            "CREATE TABLE [tblReservation] ([ID] COUNTER, [StartAt] DATETIME, [Minutes] LONG DEFAULT 90, "
          + "[Party] LONG DEFAULT 1, [TableID] LONG, [GuestName] TEXT(60), [Mobile] TEXT(15), "
          + "[Status] TEXT(12), [Source] TEXT(10), [Notes] TEXT(200), [CreatedAt] DATETIME, "
          + "[CreatedBy] TEXT(50), [UpdatedAt] DATETIME, [UpdatedBy] TEXT(50), [SeatedAt] DATETIME, "
          + "[CompletedAt] DATETIME, [BillTranID] LONG, [CancelReason] TEXT(200), [Token] TEXT(80), "
          + "CONSTRAINT [PK_tblReservation] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblReservation_Token] ON [tblReservation] ([Token])",
            "CREATE INDEX [IX_tblReservation_Table] ON [tblReservation] ([TableID], [StartAt])",
            "CREATE INDEX [IX_tblReservation_Start] ON [tblReservation] ([StartAt])",
            // The table's reservation lock, 0 on every existing table.
            "ALTER TABLE [tblTableName] ADD COLUMN [ResLock] LONG DEFAULT 0",
            "UPDATE [tblTableName] SET [ResLock]=0"
        };
        // The 90-minute slot and 15-minute grace are inserted only where the keys are absent. They
        // match the defaults in the migration name and the Minutes column default of 90.
        foreach (var (k, val) in new[]
                 {
                     ("ReservationMinutes", "90"),
                     ("ReservationGraceMinutes", "15")
                 })
            v.Add($"INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT '{k}', '{val}' FROM [tblBillNo] WHERE [Type]=1 "
                + $"AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='{k}')");
        // The settings run after the table and index statements.
        return v.ToArray();
    }

    /// <summary>
    /// Version 14. The unique index on (ItemID, GroupID) lets a group be attached to an item only
    /// once. tblModPick rows are keyed by order, item and unit number, not by detail line.
    /// </summary>
    private static string[] S16() =>
        new[]
        {
            // Add-ons / options: groups ("choose one" / "extra cheese" / "size") and their options. An
            // option may name the menu item it charges for.
            "CREATE TABLE [tblModGroup] ([ID] COUNTER, [GroupName] TEXT(60), [MinPick] LONG DEFAULT 0, "
          + "[MaxPick] LONG DEFAULT 1, [SortNo] LONG DEFAULT 0, [Active] LONG DEFAULT 1, "
          + "[UpdatedAt] DATETIME, [UpdatedBy] TEXT(50), CONSTRAINT [PK_tblModGroup] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblModGroup_Name] ON [tblModGroup] ([GroupName])",
            "CREATE TABLE [tblModOption] ([ID] COUNTER, [GroupID] LONG, [OptionName] TEXT(60), "
          + "[AddonItemID] LONG DEFAULT 0, [IsDefault] LONG DEFAULT 0, [SortNo] LONG DEFAULT 0, "
          + "[Active] LONG DEFAULT 1, CONSTRAINT [PK_tblModOption] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblModOption_Group] ON [tblModOption] ([GroupID])",
            "CREATE TABLE [tblItemModGroup] ([ID] COUNTER, [ItemID] LONG, [GroupID] LONG, "
          + "[SortNo] LONG DEFAULT 0, CONSTRAINT [PK_tblItemModGroup] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblItemModGroup] ON [tblItemModGroup] ([ItemID], [GroupID])",
            // Which options one ordered unit carries, stored beside the line without touching it.
            // OptionName is a SNAPSHOT, so a report survives the option being renamed or deleted later.
            "CREATE TABLE [tblModPick] ([ID] COUNTER, [TranID] LONG, [ItemID] LONG, [UnitNo] LONG, "
          + "[GroupID] LONG, [OptionID] LONG, [OptionName] TEXT(60), [AddonItemID] LONG DEFAULT 0, "
          + "[Price] CURRENCY DEFAULT 0, [CreatedAt] DATETIME, "
          + "CONSTRAINT [PK_tblModPick] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblModPick_Order] ON [tblModPick] ([TranID], [ItemID])"
        };

    /// <summary>
    /// v15 — Sizes / variants: each size is its own tblItem row, linked to the item it is a size of.
    /// Stock stays per row.
    /// </summary>
    private static string[] S17() =>
        new[]
        {
            "ALTER TABLE [tblItem] ADD COLUMN [VariantOf] LONG DEFAULT 0",
            "ALTER TABLE [tblItem] ADD COLUMN [VariantName] TEXT(30)",
            "ALTER TABLE [tblItem] ADD COLUMN [VariantSort] LONG DEFAULT 0",
            "UPDATE [tblItem] SET [VariantOf]=0, [VariantSort]=0",
            "CREATE INDEX [IX_tblItem_VariantOf] ON [tblItem] ([VariantOf])"
        };

    /// <summary>
    /// v16 — Price lists: a named list holds a rate for any number of items, and a list may carry a date
    /// range, days of the week and a clock-time window. The list used is stamped on each sale line.
    /// </summary>
    private static string[] S18() =>
        new[]
        {
            "CREATE TABLE [tblPriceList] ([ID] COUNTER, [ListName] TEXT(60), [FromDate] DATETIME, "
          + "[ToDate] DATETIME, [Days] TEXT(7), [TimeFrom] TEXT(5), [TimeTo] TEXT(5), "
          + "[Priority] LONG DEFAULT 0, [Active] LONG DEFAULT 1, [CreatedAt] DATETIME, "
          + "[UpdatedAt] DATETIME, [UpdatedBy] TEXT(50), CONSTRAINT [PK_tblPriceList] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblPriceList_Name] ON [tblPriceList] ([ListName])",
            "CREATE TABLE [tblPriceListItem] ([ID] COUNTER, [ListID] LONG, [ItemID] LONG, "
          + "[Rate] CURRENCY DEFAULT 0, CONSTRAINT [PK_tblPriceListItem] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblPriceListItem] ON [tblPriceListItem] ([ListID], [ItemID])",
            "ALTER TABLE [tblTranDetail] ADD COLUMN [PriceListID] LONG DEFAULT 0",
            "ALTER TABLE [Backup_tblTranDetail] ADD COLUMN [PriceListID] LONG DEFAULT 0",
            "ALTER TABLE [tblTranDetailp] ADD COLUMN [PriceListID] LONG DEFAULT 0"
        };

    /// <summary>
    /// v17 — Shifts: one operating session at one terminal over one cash drawer, opened with an opening
    /// float and closed by counting what the drawer holds. A bill made while a shift is open is stamped
    /// to it on tblTranMaster and its copy in Backup_tblTranMaster.
    ///
    /// ShiftRequired is off by default.
    ///
    /// tblShiftCash holds cash taken out of and added to a drawer that nothing sold, separately from the
    /// sales, so the close still reconciles.
    /// </summary>
    private static string[] S19() =>
        new[]
        {
            "CREATE TABLE [tblShift] ([ID] COUNTER, [Terminal] TEXT(64), [UserID] LONG, [UserName] TEXT(50), "
          + "[OpenedAt] DATETIME, [BusinessDate] DATETIME, [OpeningFloat] CURRENCY DEFAULT 0, "
          + "[Status] TEXT(10), [ClosedAt] DATETIME, [ClosedBy] TEXT(50), "
          + "[ExpectedCash] CURRENCY DEFAULT 0, [CountedCash] CURRENCY DEFAULT 0, "
          + "[Difference] CURRENCY DEFAULT 0, [LeftInDrawer] CURRENCY DEFAULT 0, "
          + "[Denominations] TEXT(255), [CloseNote] TEXT(200), "
          + "[AcceptedBy] TEXT(50), [AcceptedAt] DATETIME, [AcceptedAmount] CURRENCY DEFAULT 0, "
          + "[AcceptNote] TEXT(200), [FromShiftID] LONG DEFAULT 0, [Note] TEXT(200), "
          + "CONSTRAINT [PK_tblShift] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblShift_Terminal] ON [tblShift] ([Terminal], [Status])",
            "CREATE TABLE [tblShiftCash] ([ID] COUNTER, [ShiftID] LONG, [Kind] TEXT(4), "
          + "[Amount] CURRENCY DEFAULT 0, [Reason] TEXT(200), [CreatedAt] DATETIME, [UserName] TEXT(50), "
          + "CONSTRAINT [PK_tblShiftCash] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblShiftCash_Shift] ON [tblShiftCash] ([ShiftID])",
            "ALTER TABLE [tblTranMaster] ADD COLUMN [ShiftID] LONG DEFAULT 0",
            "ALTER TABLE [Backup_tblTranMaster] ADD COLUMN [ShiftID] LONG DEFAULT 0",
            "ALTER TABLE [tblDayClose] ADD COLUMN [Shifts] LONG DEFAULT 0",
            "ALTER TABLE [tblDayClose] ADD COLUMN [ShiftDifference] CURRENCY DEFAULT 0",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'ShiftRequired', '0' "
          + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='ShiftRequired')"
        };

    /// <summary>
    /// v18 — A manager's PIN, stored hashed, and PinActions: the comma-separated list of what a PIN may
    /// approve.
    /// </summary>
    private static string[] S20() =>
        new[]
        {
            "ALTER TABLE [tblUserLogin] ADD COLUMN [PinHash] TEXT(120)",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'PinActions', "
          + "'REFUND,BILLCHANGE,DELETE,STOCK,CREDIT' "
          + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='PinActions')"
        };

    /// <summary>
    /// v19 — Stock discipline: par levels, purchase orders received against, and batches with expiry.
    ///
    /// tblPurchaseOrderReceipt links a purchase order to the purchase invoices that received it.
    /// </summary>
    private static string[] S21() =>
        new[]
        {
            // Also the reorder quantity and the preferred supplier per item, keyed by the item rather
            // than carried on tblItem.
            "CREATE TABLE [tblParLevel] ([ItemID] LONG, [MinQty] DOUBLE DEFAULT 0, "
          + "[ReorderQty] DOUBLE DEFAULT 0, [SupplierID] LONG DEFAULT 0, [UpdatedAt] DATETIME, "
          + "CONSTRAINT [PK_tblParLevel] PRIMARY KEY ([ItemID]))",
            "CREATE TABLE [tblPurchaseOrder] ([ID] COUNTER, [PONo] TEXT(20), [SupplierID] LONG, "
          + "[OrderDate] DATETIME, [ExpectedDate] DATETIME, [Status] TEXT(10), [Notes] TEXT(200), "
          + "[CreatedAt] DATETIME, [CreatedBy] TEXT(50), [UpdatedAt] DATETIME, "
          + "CONSTRAINT [PK_tblPurchaseOrder] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblPurchaseOrder_No] ON [tblPurchaseOrder] ([PONo])",
            "CREATE TABLE [tblPurchaseOrderLine] ([ID] COUNTER, [POID] LONG, [ItemID] LONG, "
          + "[Qty] DOUBLE DEFAULT 0, [Unit] TEXT(30), [Rate] CURRENCY DEFAULT 0, "
          + "[TaxPercent] DOUBLE DEFAULT 0, [ReceivedQty] DOUBLE DEFAULT 0, "
          + "CONSTRAINT [PK_tblPurchaseOrderLine] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblPurchaseOrderLine_PO] ON [tblPurchaseOrderLine] ([POID])",
            "CREATE TABLE [tblPurchaseOrderReceipt] ([ID] COUNTER, [POID] LONG, [PurchaseID] LONG, "
          + "[CreatedAt] DATETIME, CONSTRAINT [PK_tblPurchaseOrderReceipt] PRIMARY KEY ([ID]))",
            // A delivery, itemised, with its batch number and expiry.
            "CREATE TABLE [tblStockBatch] ([ID] COUNTER, [ItemID] LONG, [BatchNo] TEXT(30), "
          + "[ExpiryDate] DATETIME, [Qty] DOUBLE DEFAULT 0, [PurchaseID] LONG DEFAULT 0, "
          + "[ReceivedAt] DATETIME, [CreatedAt] DATETIME, [UserName] TEXT(50), "
          + "[WrittenOff] DOUBLE DEFAULT 0, CONSTRAINT [PK_tblStockBatch] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblStockBatch_Item] ON [tblStockBatch] ([ItemID])"
        };

    /// <summary>
    /// v20 — The kitchen display: courses with hold and fire, cooking notes, per-station status.
    ///
    /// These tables track what the kitchen is DOING and change nothing about what got sold. A line is
    /// keyed by the KOT transaction and DetailID, not by item id, so two lines of the same item on one
    /// bill are kept apart.
    /// </summary>
    private static string[] S22() =>
        new[]
        {
            "CREATE TABLE [tblKdsLine] ([ID] COUNTER, [KotTranID] LONG, [DetailID] LONG, [ItemID] LONG, "
          + "[Qty] DOUBLE DEFAULT 0, [Course] LONG DEFAULT 1, [Note] TEXT(200), [Station] TEXT(60), "
          + "[Status] TEXT(10), [CreatedAt] DATETIME, [FiredAt] DATETIME, [StartedAt] DATETIME, "
          + "[ReadyAt] DATETIME, [ServedAt] DATETIME, [UpdatedBy] TEXT(50), "
          + "CONSTRAINT [PK_tblKdsLine] PRIMARY KEY ([ID]))",
            "CREATE INDEX [IX_tblKdsLine_Kot] ON [tblKdsLine] ([KotTranID])",
            "CREATE INDEX [IX_tblKdsLine_Station] ON [tblKdsLine] ([Station], [Status])",
            // Which hours an item (or a whole menu group) may be SOLD in.
            "CREATE TABLE [tblMenuHours] ([ID] COUNTER, [GroupID] LONG DEFAULT 0, [ItemID] LONG DEFAULT 0, "
          + "[Days] TEXT(7), [TimeFrom] TEXT(5), [TimeTo] TEXT(5), [UpdatedAt] DATETIME, "
          + "[UpdatedBy] TEXT(50), CONSTRAINT [PK_tblMenuHours] PRIMARY KEY ([ID]))",
            "INSERT INTO [tblSettings] ([SettingKey], [SettingValue]) SELECT 'KdsHoldAndFire', '1' "
          + "FROM [tblBillNo] WHERE [Type]=1 AND NOT EXISTS (SELECT 1 FROM [tblSettings] WHERE [SettingKey]='KdsHoldAndFire')"
        };

    /// <summary>
    /// v21 — Coupons, and the base the birthday / anniversary offers ride on. tblCoupon.UsesLeft counts
    /// the uses left; a coupon can be pinned to one customer, and OncePerCustomer stops a code being used
    /// twice by the same customer.
    /// tblClient gains Birthday / Anniversary.
    /// Outbound messages are queued in tblMessageOutbox with a status, to be sent outside the till.
    /// </summary>
    private static string[] S23() =>
        new[]
        {
            "CREATE TABLE [tblCoupon] ([ID] COUNTER, [Code] TEXT(20), [PercentOff] LONG DEFAULT 0, "
          + "[MinBill] CURRENCY DEFAULT 0, [ValidFrom] DATETIME, [ValidTo] DATETIME, "
          + "[UsesLeft] LONG DEFAULT 0, [OncePerCustomer] LONG DEFAULT 0, [CustomerID] LONG DEFAULT 0, "
          + "[Active] LONG DEFAULT 1, [Note] TEXT(100), [CreatedAt] DATETIME, [CreatedBy] TEXT(50), "
          + "CONSTRAINT [PK_tblCoupon] PRIMARY KEY ([ID]))",
            "CREATE UNIQUE INDEX [UX_tblCoupon_Code] ON [tblCoupon] ([Code])",
            "CREATE TABLE [tblCouponUse] ([ID] COUNTER, [CouponID] LONG, [TranID] LONG, "
          + "[CustomerID] LONG DEFAULT 0, [Discount] CURRENCY DEFAULT 0, [UsedAt] DATETIME, "
          + "[UserName] TEXT(50), CONSTRAINT [PK_tblCouponUse] PRIMARY KEY ([ID]))",
            // One row per bill: the unique index is the fence.
            "CREATE UNIQUE INDEX [UX_tblCouponUse_Bill] ON [tblCouponUse] ([TranID])",
            "ALTER TABLE [tblClient] ADD COLUMN [Birthday] DATETIME",
            "ALTER TABLE [tblClient] ADD COLUMN [Anniversary] DATETIME",
            "CREATE TABLE [tblMessageOutbox] ([ID] COUNTER, [Kind] TEXT(20), [Mobile] TEXT(15), "
          + "[Text] TEXT(255), [Status] TEXT(16), [TranID] LONG DEFAULT 0, [CreatedAt] DATETIME, "
          + "[SentAt] DATETIME, [Error] TEXT(255), [Attempts] LONG DEFAULT 0, "
          + "CONSTRAINT [PK_tblMessageOutbox] PRIMARY KEY ([ID]))"
        };
}
