/*
 * Imports products from another shop's Firebird database. The caller lists tables and columns to
 * build a mapping. Import then checks that mapping against the source catalogue, reads every
 * mapped row into memory, makes a pre-import backup and writes all rows locally in one write
 * transaction. Each row is matched on internal code, then inserted or updated, given its barcode
 * if that barcode is unused, and has its warehouse 1 stock brought to the source quantity by a
 * difference movement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.ClientShopImport
{
    /// <summary>
    /// Which table of the other shop's database holds the catalogue, and which of its columns are
    /// the code, name, retail price, barcode and stock.
    /// </summary>
    public sealed class ClientShopImportMapping
    {
        /// <summary>
        /// Table and column names must match the source catalogue exactly, case included, because
        /// Import compares them ordinally.
        /// </summary>
        public string Table { get; set; }
        public string CodeColumn { get; set; }
        public string NameColumn { get; set; }
        /// <summary>
        /// Price, barcode and stock columns are optional. A blank one is selected as NULL, so its
        /// value is never taken from the source.
        /// </summary>
        public string PriceColumn { get; set; }
        public string BarcodeColumn { get; set; }
        public string StockColumn { get; set; }
    }

    public sealed class ClientShopImportResult
    {
        /// <summary>
        /// Counts every row read, skipped ones included, so after a successful import Read equals
        /// Created + Updated + Skipped.
        /// </summary>
        public int Read { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public string BackupFilePath { get; set; }
    }
}

namespace NorvaFen.Infrastructure
{
    using NorvaFen.Infrastructure.ClientShopImport;

    /// <summary>
    /// Moves the catalogue and stock of a Client-Shop Firebird database into NorvaFen: products
    /// are matched by code, created or updated, and their warehouse 1 stock is set to the other
    /// shop's quantity by an import movement; all in one transaction after a PRE_IMPORT backup.
    /// The database is opened with the portable Firebird in Tools\Firebird25 when it is there,
    /// else through the Firebird server on this PC.
    /// </summary>
    public sealed class ClientShopImportService
    {
        private static string Connection(string databasePath, string user, string password)
        {
            string embedded = Path.Combine(AppPaths.ClientShopFirebirdDirectory, "fbembed.dll");
            // Uses the SYSDBA account when no user is given. Pooling is off, so disposing a
            // connection closes it for real.
            var builder = new FbConnectionStringBuilder { Database = databasePath, UserID = string.IsNullOrWhiteSpace(user) ? "SYSDBA" : user, Password = password ?? string.Empty, Charset = "UTF8", Pooling = false };
            // The embedded engine is used only when its library file exists; otherwise the
            // connection goes to a server on localhost.
            if (File.Exists(embedded)) { builder.ServerType = FbServerType.Embedded; builder.ClientLibrary = embedded; }
            else builder.DataSource = "localhost";
            return builder.ToString();
        }

        public List<string> ListTables(string databasePath, string user, string password) =>
            Names(databasePath, user, password, "SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$VIEW_BLR IS NULL ORDER BY 1", null);

        public List<string> ListColumns(string databasePath, string user, string password, string table) =>
            Names(databasePath, user, password, "SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME=@t ORDER BY RDB$FIELD_POSITION", table);

        private static List<string> Names(string databasePath, string user, string password, string sql, string table)
        {
            var names = new List<string>();
            using (var connection = new FbConnection(Connection(databasePath, user, password)))
            {
                connection.Open();
                using (var command = new FbCommand(sql, connection))
                {
                    // Only ListColumns passes a table, and its name is bound as a parameter here,
                    // unlike in Import's SELECT.
                    if (table != null) command.Parameters.AddWithValue("@t", table);
                    using (var reader = command.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(0));
                }
            }
            return names;
        }

        public ClientShopImportResult Import(string databasePath, ClientShopImportMapping mapping, long userId, string user, string password, IProgress<string> progress)
        {
            DesktopEntitlement.DemandBusinessWrite();
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) throw new FileNotFoundException("Базу Client-Shop не знайдено.", databasePath);
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.Table) || string.IsNullOrWhiteSpace(mapping.CodeColumn) || string.IsNullOrWhiteSpace(mapping.NameColumn))
                throw new InvalidOperationException("Вкажіть таблицю товарів і стовпці коду та назви.");
            // Columns are fetched fresh for the check below. An unknown table yields no columns
            // and fails that check.
            var columns = new HashSet<string>(ListColumns(databasePath, user, password, mapping.Table), StringComparer.Ordinal);
            var chosen = new[] { mapping.CodeColumn, mapping.NameColumn, mapping.PriceColumn, mapping.BarcodeColumn, mapping.StockColumn };
            // Identifiers cannot be parameters; only names read from the database's own catalogue are put into the query.
            if (!columns.Any() || chosen.Any(x => !string.IsNullOrWhiteSpace(x) && !columns.Contains(x))) throw new InvalidOperationException("Таблиця або стовпець не належать цій базі.");
            // Quotes each name so its exact case is kept. A blank optional column becomes the
            // literal NULL, so every row still has five values in mapping order.
            string Column(string name) => string.IsNullOrWhiteSpace(name) ? "NULL" : "\"" + name + "\"";
            var rows = new List<object[]>();
            progress?.Report("Читання " + mapping.Table + "…");
            // The source connection is closed before the backup and the local writes begin.
            using (var connection = new FbConnection(Connection(databasePath, user, password)))
            {
                connection.Open();
                using (var command = new FbCommand("SELECT " + string.Join(",", chosen.Select(Column)) + " FROM \"" + mapping.Table + "\"", connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) { var values = new object[5]; reader.GetValues(values); rows.Add(values); }
            }
            var result = new ClientShopImportResult { Read = rows.Count };
            progress?.Report("Резервна копія перед імпортом…");
            // The backup comes after reading and before writing: a read failure leaves no backup,
            // and a write failure leaves one made just before it.
            result.BackupFilePath = new BackupService().CreatePreImportBackup().FilePath;
            string Text(object value) => value == null || value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            // A NULL becomes 0. A value that cannot be converted throws, which ends the import
            // before Commit.
            decimal Number(object value) => value == null || value is DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // One timestamp is shared by every row of this import.
                string now = Sql.Now();
                foreach (var row in rows)
                {
                    string code = Text(row[0]), name = Text(row[1]);
                    // Rows whose code or name is blank after trimming are counted as skipped and
                    // write nothing.
                    if (code.Length == 0 || name.Length == 0) { result.Skipped++; continue; }
                    // Matches on exact internal_code inside the transaction. A code repeated in
                    // the source is created once and then updated, counting one Created and one
                    // Updated.
                    object existing = Sql.Scalar(connection, tx, "SELECT id FROM products WHERE internal_code=@c", "@c", code);
                    long id;
                    if (existing == null)
                    {
                        // New products get the unit 'шт', purchase price 0 and the source price,
                        // or 0 when the price is NULL or unmapped.
                        id = Sql.Insert(connection, tx, "INSERT INTO products(internal_code,name,unit_name,purchase_price,retail_price,is_active,created_at,updated_at) VALUES(@c,@n,'шт',0,@p,1,@now,@now)", "@c", code, "@n", name, "@p", Number(row[2]), "@now", now);
                        result.Created++;
                    }
                    else
                    {
                        id = Convert.ToInt64(existing, CultureInfo.InvariantCulture);
                        // @hasPrice keeps the stored retail price when the source value is NULL or
                        // unmapped; otherwise the price is overwritten. The name is always
                        // replaced.
                        Sql.Execute(connection, tx, "UPDATE products SET name=@n,retail_price=CASE WHEN @hasPrice=1 THEN @p ELSE retail_price END,updated_at=@now WHERE id=@id", "@n", name, "@hasPrice", row[2] == null || row[2] is DBNull ? 0 : 1, "@p", Number(row[2]), "@now", now, "@id", id);
                        result.Updated++;
                    }
                    string barcode = Text(row[3]);
                    // A barcode already present for any product stays where it is; only unseen
                    // barcodes are attached to this product.
                    if (barcode.Length > 0 && Sql.Scalar(connection, tx, "SELECT id FROM product_barcodes WHERE barcode=@b", "@b", barcode) == null)
                        Sql.Execute(connection, tx, "INSERT INTO product_barcodes(product_id,barcode) VALUES(@id,@b)", "@id", id, "@b", barcode);
                    // A NULL or unmapped stock leaves the warehouse 1 balance untouched.
                    if (!(row[4] == null || row[4] is DBNull))
                    {
                        // The balance is the sum of every movement for this product in warehouse
                        // 1.
                        decimal current = Sql.Dec(Sql.Scalar(connection, tx, "SELECT COALESCE(SUM(quantity),0) FROM stock_movements WHERE product_id=@id AND warehouse_id=1", "@id", id));
                        // With a balance of 7, a source of 10 writes +3, a source of 4 writes −3,
                        // and a source of 7 writes nothing.
                        decimal difference = Number(row[4]) - current;
                        if (difference != 0)
                            Sql.Execute(connection, tx, "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,user_id,created_at) VALUES(@id,1,'Import',@q,0,'ClientShop',@u,@now)", "@id", id, "@q", difference, "@u", userId, "@now", now);
                    }
                }
                // If any row throws, Commit is never reached and none of this import's local
                // writes are committed.
                tx.Commit();
            }
            progress?.Report("Імпорт завершено.");
            return result;
        }
    }
}
