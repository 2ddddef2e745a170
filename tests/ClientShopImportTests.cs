/*
 * Tests the Client-Shop import end to end. A Firebird database with TOVAR and KLIENT tables is
 * created in the import folder. ClientShopImportService then lists its tables and columns and
 * imports TOVAR into the shop's SQLite database, which the test reads back with raw SQL. The first
 * test checks created and updated products, barcodes and stock movements, and that a second import
 * sets stock again without adding to it. The second test checks that a bad mapping or a missing
 * file is refused and nothing is stored. The shared collection keeps these tests from running in
 * parallel with others that use the same shop data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Infrastructure.ClientShopImport;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    /// <summary>
    /// The Client-Shop import as its window runs it: list the tables and columns of a Client-Shop
    /// Firebird database, then import the chosen catalogue table into the shop's database. The
    /// Client-Shop database is made here on the Firebird server on localhost (which .ci/run
    /// installs and starts), with the credentials from ISC_USER/ISC_PASSWORD; the shop's trial
    /// guard is answered as licensed.
    /// </summary>
    [Collection("Shop data directory")]
    public class ClientShopImportTests : ShopDataTest
    {
        /// <summary>
        /// The user falls back to SYSDBA. The password has no default, and ClientShopDatabase
        /// checks for it before it connects.
        /// </summary>
        private readonly string _user = Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA";
        private readonly string _password = Environment.GetEnvironmentVariable("ISC_PASSWORD");

        public ClientShopImportTests() : base("clientshop") { }

        /// <summary>Creates a Client-Shop database in the import folder with a goods table and the given rows (code, name, price, barcode, stock).</summary>
        private string ClientShopDatabase(params object[][] rows)
        {
            // Without a password the test stops here with setup instructions, not with a Firebird
            // login error.
            if (string.IsNullOrEmpty(_password))
                throw new InvalidOperationException("Firebird is not set up for this test: set ISC_USER/ISC_PASSWORD to the SYSDBA login of the Firebird server on localhost (.ci/run installs firebird3.0-server, starts it and reads them from /etc/firebird/3.0/SYSDBA.password).");
            string path = Path.Combine(AppPaths.ClientShopImportDirectory, "clientshop.fdb");
            // With Pooling off, disposing the connection closes it at the server instead of
            // keeping it open in a pool.
            var builder = new FbConnectionStringBuilder { DataSource = "localhost", Database = path, UserID = _user, Password = _password, Charset = "UTF8", Pooling = false };
            // Page size 16384, forced writes on, no overwrite: if clientshop.fdb already exists
            // the call fails, so each test creates the database once.
            try { FbConnection.CreateDatabase(builder.ToString(), 16384, true, false); }
            catch (FbException ex) { throw new InvalidOperationException("The Firebird server on localhost could not create " + path + " (is it installed and started, as .ci/run does?): " + ex.Message, ex); }
            using (var connection = new FbConnection(builder.ToString()))
            {
                connection.Open();
                using (var command = new FbCommand("CREATE TABLE TOVAR (KOD VARCHAR(20), NAZVA VARCHAR(100), CINA NUMERIC(12,2), SHTRIKHKOD VARCHAR(20), ZALYSHOK NUMERIC(12,3))", connection)) command.ExecuteNonQuery();
                // KLIENT is never imported. It is there so that ListTables has a second table to
                // return, in the order KLIENT, TOVAR.
                using (var command = new FbCommand("CREATE TABLE KLIENT (KOD INTEGER, PIB VARCHAR(100))", connection)) command.ExecuteNonQuery();
                foreach (var row in rows)
                    using (var command = new FbCommand("INSERT INTO TOVAR (KOD, NAZVA, CINA, SHTRIKHKOD, ZALYSHOK) VALUES (@k, @n, @c, @s, @z)", connection))
                    {
                        // A null cell is passed as DBNull.Value so that it is stored as SQL NULL.
                        // The first test uses this for A-2's price and A-3's barcode.
                        command.Parameters.AddWithValue("@k", row[0]); command.Parameters.AddWithValue("@n", row[1]); command.Parameters.AddWithValue("@c", row[2] ?? DBNull.Value);
                        command.Parameters.AddWithValue("@s", row[3] ?? DBNull.Value); command.Parameters.AddWithValue("@z", row[4] ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
            }
            return path;
        }

        /// <summary>
        /// Maps every TOVAR column to the import fields. Each test edits its own fresh copy.
        /// </summary>
        private static ClientShopImportMapping Goods() => new ClientShopImportMapping { Table = "TOVAR", CodeColumn = "KOD", NameColumn = "NAZVA", PriceColumn = "CINA", BarcodeColumn = "SHTRIKHKOD", StockColumn = "ZALYSHOK" };

        /// <summary>
        /// Runs any SQL on the shop database and returns every row as an object array. The tests
        /// also use it for an INSERT, which gives an empty list.
        /// </summary>
        private static List<object[]> Rows(string sql)
        {
            var rows = new List<object[]>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader()) while (reader.Read()) { var values = new object[reader.FieldCount]; reader.GetValues(values); rows.Add(values); }
            }
            return rows;
        }

        /// <summary>
        /// Stock is the sum of all movement quantities for the code in warehouse 1. Each value goes
        /// through an invariant-culture string to decimal, so integer and real SQLite values parse
        /// alike. Example: A-2's opening 3 and one import movement of 4 give 7.
        /// </summary>
        private static decimal Stock(string code) =>
            Rows("SELECT m.quantity FROM stock_movements m JOIN products p ON p.id=m.product_id WHERE m.warehouse_id=1 AND p.internal_code='" + code + "'")
                .Sum(x => decimal.Parse(Convert.ToString(x[0], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture));

        [Fact]
        public void ImportBringsTheClientShopCatalogueWithBarcodesAndStockIntoTheShop()
        {
            // A-2 exists before the import with retail price 30 and an opening stock of 3, so the
            // import has to update it, not create it.
            long milk = new ProductRepository().Save(new Product { InternalCode = "A-2", Name = "Молоко старе", UnitName = "шт", PurchasePrice = 20m, RetailPrice = 30m, IsActive = true }, 1, "Test");
            Rows("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + milk + ",1,'Opening',3,20,1,'" + DateTime.UtcNow.AddMinutes(-1).ToString("o") + "')");
            // A-1 is new, A-2 matches the existing product but has no price, and A-3 has an empty
            // name and no barcode.
            string path = ClientShopDatabase(
                new object[] { "A-1", "Хліб житній", 25.50m, "4820000000011", 12m },
                new object[] { "A-2", "Молоко 2,5%", null, "4820000000028", 7m },
                new object[] { "A-3", "", 10m, null, 1m });
            var service = new ClientShopImportService();

            // Tables come back in name order, and columns in the order the CREATE TABLE declared
            // them.
            Assert.Equal(new[] { "KLIENT", "TOVAR" }, service.ListTables(path, _user, _password));
            Assert.Equal(new[] { "KOD", "NAZVA", "CINA", "SHTRIKHKOD", "ZALYSHOK" }, service.ListColumns(path, _user, _password, "TOVAR"));
            var result = service.Import(path, Goods(), 1, _user, _password, null);

            // 3 rows read: A-1 created, A-2 updated, A-3 skipped. A-3 is absent from the products
            // query below.
            Assert.Equal(3, result.Read); Assert.Equal(1, result.Created); Assert.Equal(1, result.Updated); Assert.Equal(1, result.Skipped);
            Assert.True(File.Exists(result.BackupFilePath), result.BackupFilePath);
            var products = Rows("SELECT internal_code,name,retail_price FROM products WHERE internal_code LIKE 'A-%' ORDER BY internal_code");
            // A-2 takes the new name but keeps retail price 30, because its Client-Shop price is
            // NULL.
            Assert.Equal(new[] { "A-1|Хліб житній|25.5", "A-2|Молоко 2,5%|30" },
                products.Select(x => x[0] + "|" + x[1] + "|" + Convert.ToDecimal(x[2], System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Equal(new[] { "A-1|4820000000011", "A-2|4820000000028" },
                Rows("SELECT p.internal_code,b.barcode FROM product_barcodes b JOIN products p ON p.id=b.product_id ORDER BY p.internal_code").Select(x => x[0] + "|" + x[1]));
            Assert.Equal(12m, Stock("A-1"));
            Assert.Equal(7m, Stock("A-2"));
            // Only A-1 and A-2 get an Import movement. A-2's movement is 4, the difference between
            // 7 and its opening 3.
            Assert.Equal(2L, Rows("SELECT COUNT(*) FROM stock_movements WHERE movement_type='Import' AND reference_type='ClientShop' AND user_id=1")[0][0]);

            // Importing the same database again sets stock to Client-Shop's quantity, it does not add it twice.
            var again = service.Import(path, Goods(), 1, _user, _password, null);
            // The second import updates A-1 and A-2 again, and A-3 is still not created. A-1's
            // stock stays at 12 and its barcode is stored once.
            Assert.Equal(0, again.Created); Assert.Equal(2, again.Updated);
            Assert.Equal(12m, Stock("A-1"));
            Assert.Single(Rows("SELECT id FROM product_barcodes WHERE barcode='4820000000011'"));
        }

        [Fact]
        public void ImportRefusesNamesOutsideTheClientShopCatalogueAndWritesNothing()
        {
            string path = ClientShopDatabase(new object[] { "B-1", "Сир", 100m, null, 2m });
            var service = new ClientShopImportService();
            // A stock column name that carries a quote and a SQL tail is not a TOVAR column, so
            // the import refuses it.
            var foreign = Goods(); foreign.StockColumn = "ZALYSHOK\" FROM RDB$DATABASE --";
            Assert.Throws<InvalidOperationException>(() => service.Import(path, foreign, 1, _user, _password, null));
            var missingTable = Goods(); missingTable.Table = "TOVARY";
            Assert.Throws<InvalidOperationException>(() => service.Import(path, missingTable, 1, _user, _password, null));
            // A whitespace-only name column is refused like a missing one.
            var noName = Goods(); noName.NameColumn = " ";
            Assert.Throws<InvalidOperationException>(() => service.Import(path, noName, 1, _user, _password, null));
            // Root comes from ShopDataTest. A path to a file that does not exist throws
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => service.Import(Path.Combine(Root, "none.fdb"), Goods(), 1, _user, _password, null));
            // None of the refused imports stored B-1.
            Assert.Empty(Rows("SELECT id FROM products WHERE internal_code='B-1'"));
        }
    }
}
