using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using VallaLio.Stubs.SqlServer;
using Xunit;

namespace VallaLio.Business.Etl.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free port with a temporary folder, and points the app settings
    /// "Source" and "Target" at its databases of those names.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "etl-tests-" + Guid.NewGuid());
        private readonly TdsServer server;

        public StandInFixture()
        {
            server = new TdsServer(0, folder);
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var name in new[] { "Source", "Target" })
            {
                config.AppSettings.Settings.Remove(name);
                config.AppSettings.Settings.Add(name, ConnectionString(name));
            }
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        public string ConnectionString(string database)
        {
            return "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=" + database + ";User ID=any;Password=any;Encrypt=False";
        }

        /// <summary>
        /// Runs one statement whose values are the parameters @p0, @p1 and so on.
        /// </summary>
        public void Run(string database, string sql, params object[] values)
        {
            using (var conn = new SqlConnection(ConnectionString(database)))
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn);
                for (var i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A table (Id INTEGER PRIMARY KEY, Name TEXT) in the database, with the rows (id, "n" + id).
        /// </summary>
        public void People(string database, string table, params int[] ids)
        {
            Run(database, "CREATE TABLE " + table + " (Id INTEGER PRIMARY KEY, Name TEXT)");
            foreach (var id in ids)
                Run(database, "INSERT INTO " + table + " (Id, Name) VALUES (@p0, @p1)", id, "n" + id);
        }

        /// <summary>
        /// Each row of the query as its values joined by "|".
        /// </summary>
        public List<string> Rows(string database, string sql)
        {
            var rows = new List<string>();
            using (var conn = new SqlConnection(ConnectionString(database)))
            {
                conn.Open();
                using (var reader = new SqlCommand(sql, conn).ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i])));
                }
            }
            return rows;
        }

        public void Dispose()
        {
            server.Dispose();
            SqlConnection.ClearAllPools();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
