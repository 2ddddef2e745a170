/*
 * Wraps Microsoft.Data.Sqlite commands for the repositories. Command builds a parameterised
 * command bound to the caller's transaction, and Execute, Scalar and Insert run it. The reader
 * helpers turn stored values back into decimals, longs, strings and times, with fallbacks for
 * NULL. Values go in through Value, so decimals and times are stored as invariant text and are
 * read back by parsing that text.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Data
{
    /// <summary>Parameter and value helpers the base repositories share; money and quantities travel as invariant text.</summary>
    internal static class Sql
    {
        internal static SqliteCommand Command(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] nameValues)
        {
            var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            // Arguments alternate name and value; a trailing name with no value is ignored, so
            // ("@a", 1, "@b") binds only @a.
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
                command.Parameters.AddWithValue((string)nameValues[i], Value(nameValues[i + 1]));
            return command;
        }

        internal static int Execute(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] nameValues)
        {
            using (var command = Command(connection, tx, sql, nameValues)) return command.ExecuteNonQuery();
        }

        internal static object Scalar(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] nameValues)
        {
            using (var command = Command(connection, tx, sql, nameValues))
            {
                object value = command.ExecuteScalar();
                // SQL NULL comes back as a plain C# null, so callers need to test for null only.
                return value is DBNull ? null : value;
            }
        }

        internal static long Insert(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] nameValues)
        {
            // The rowid query is appended to the same command, so it runs on the same connection
            // right after the insert and returns that row's id.
            return Convert.ToInt64(Scalar(connection, tx, sql + "; SELECT last_insert_rowid();", nameValues), CultureInfo.InvariantCulture);
        }

        internal static object Value(object value)
        {
            if (value == null) return DBNull.Value;
            // Decimals become invariant text, so 12.50 keeps its exact digits and a culture with a
            // comma decimal separator cannot change it.
            if (value is decimal number) return number.ToString(CultureInfo.InvariantCulture);
            // The round-trip "O" format keeps the kind and offset, which Time reads back with
            // RoundtripKind.
            if (value is DateTime time) return time.ToString("O", CultureInfo.InvariantCulture);
            if (value is bool flag) return flag ? 1 : 0;
            return value;
        }

        /// <summary>
        /// Local time with its offset, in round-trip format.
        /// </summary>
        internal static string Now() => DateTime.Now.ToString("O", CultureInfo.InvariantCulture);

        internal static decimal Dec(object value)
        {
            // NULL, DBNull and any text that does not parse as a number all give 0 rather than an
            // exception.
            if (value == null || value is DBNull) return 0m;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal result) ? result : 0m;
        }

        internal static decimal Dec(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? 0m : Dec(reader.GetValue(index));

        internal static long? LongOrNull(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? (long?)null : reader.GetInt64(index);

        internal static string Text(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);

        internal static DateTime Time(SqliteDataReader reader, int index)
        {
            // NULL reads as DateTime.MinValue; TimeOrNull keeps NULL as null instead.
            return reader.IsDBNull(index) ? DateTime.MinValue : DateTime.Parse(reader.GetString(index), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        internal static DateTime? TimeOrNull(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? (DateTime?)null : Time(reader, index);
    }
}
