/*
 * Guesses from the connection string alone whether the database is SQLite or SQL Server, and runs
 * raw SQL against it. The result of IsSqlite chooses the connection type in CreateConnection. It
 * also decides whether ExecuteQuery and ExecuteScalar first rewrite SQL Server syntax into SQLite
 * syntax. Each call opens and disposes its own connection, so no state is shared between calls.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace Syridor.Chameleon.Umbraco
{
    public static class UmbracoDbAccess
    {
        public static bool IsSqlite(string connectionString)
        {
            // Null, empty or whitespace strings fall through to SqlConnection in CreateConnection.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            string normalized = connectionString.Trim();
            // A string that ends in ".db", such as "Data Source=umbraco.db", matches here.
            if (normalized.EndsWith(".db", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized.IndexOf("|DataDirectory|", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (normalized.IndexOf(":memory:", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // A Data Source with no Initial Catalog or Server is ambiguous, so only its value
            // decides.
            if (normalized.IndexOf("Data Source=", System.StringComparison.OrdinalIgnoreCase) >= 0
                && normalized.IndexOf("Initial Catalog=", System.StringComparison.OrdinalIgnoreCase) < 0
                && normalized.IndexOf("Server=", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                int dataSourceIndex = normalized.IndexOf("Data Source=", System.StringComparison.OrdinalIgnoreCase);
                // The offset 12 is the length of "Data Source=". For "Data
                // Source=app.db;Cache=Shared", the remainder is "app.db;Cache=Shared" and
                // dataSource becomes "app.db".
                string remainder = normalized.Substring(dataSourceIndex + 12);
                int termIndex = remainder.IndexOf(';');
                string dataSource = termIndex >= 0 ? remainder.Substring(0, termIndex).Trim() : remainder.Trim();
                if (dataSource.EndsWith(".db", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (dataSource.IndexOf(":memory:", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            // Anything else, such as "Server=.;Initial Catalog=x", is treated as SQL Server.
            return false;
        }

        public static IDbConnection CreateConnection(string connectionString)
        {
            if (IsSqlite(connectionString))
            {
                return new SqliteConnection(connectionString);
            }

            return new SqlConnection(connectionString);
        }

        public static DataTable ExecuteQuery(string connectionString, string sql)
        {
            if (IsSqlite(connectionString))
            {
                sql = NormalizeSqlForSqlite(sql);
            }

            using (IDbConnection connection = CreateConnection(connectionString))
            {
                connection.Open();
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;

                    DataSet ds = new DataSet();
                    // Turning constraints off keeps Load from throwing when rows break keys or
                    // nullability taken from the reader's schema.
                    ds.EnforceConstraints = false;
                    DataTable table = new DataTable();
                    ds.Tables.Add(table);

                    using (IDataReader reader = command.ExecuteReader())
                    {
                        table.Load(reader);
                    }

                    // Load has already copied every row, so the table stays usable after the
                    // connection is disposed.
                    return table;
                }
            }
        }

        public static object ExecuteScalar(string connectionString, string sql)
        {
            if (IsSqlite(connectionString))
            {
                sql = NormalizeSqlForSqlite(sql);
            }

            using (IDbConnection connection = CreateConnection(connectionString))
            {
                connection.Open();
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Returns the first column of the first row, or null when there are no rows.
                    return command.ExecuteScalar();
                }
            }
        }

        private static string NormalizeSqlForSqlite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return sql;
            }

            // Only the exact bracketed name [current] is rewritten as an SQLite quoted identifier;
            // other bracketed names are left as they are.
            sql = sql.Replace("[current]", "\"current\"");

            // For example, "NVARCHAR(MAX)" or "varchar ( max )" becomes TEXT.
            return Regex.Replace(sql, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "TEXT", RegexOptions.IgnoreCase);
        }
    }
}
