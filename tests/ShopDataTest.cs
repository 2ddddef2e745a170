using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Tests
{
    /// <summary>
    /// A fresh shop data folder and database for each test, with the trial guard answered as
    /// licensed; the folder goes when the test ends.
    /// </summary>
    public abstract class ShopDataTest : IDisposable
    {
        protected readonly string Root;
        private readonly IDisposable _database, _licence;

        protected ShopDataTest(string name)
        {
            Root = Path.Combine(Path.GetTempPath(), "norvafen-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", Path.Combine(Root, "license"));
            _database = Database.InitializeAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath);
            _licence = DesktopEntitlement.UseQaLicensed();
        }

        public void Dispose()
        {
            _licence.Dispose(); _database.Dispose();
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", null);
            Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", null);
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>An active piece-counted product, with an opening stock in warehouse 1 at its cost when one is given.</summary>
        protected static long Product(string code, decimal cost, decimal retail, decimal stock = 0m)
        {
            long id = new ProductRepository().Save(new Product { InternalCode = code, Name = "Товар " + code, UnitName = "шт", PurchasePrice = cost, RetailPrice = retail, IsActive = true }, 1, "Test");
            if (stock != 0) Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + id + ",1,'Opening','" + stock + "','" + cost + "',1,'" + DateTime.UtcNow.AddMinutes(-1).ToString("o") + "')");
            return id;
        }

        protected static void Execute(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand()) { command.CommandText = sql; command.ExecuteNonQuery(); }
        }
    }
}
