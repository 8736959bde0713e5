/*
 * Runs SQL against one SQLite file, opening a new connection for each Query or Execute and closing
 * it before returning, so no transaction spans two calls.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.IO;

namespace AccessLogic
{
    public class DataLayer
    {
        private string _connectionString;

        public DataLayer(string databaseFile)
        {
            _connectionString = "Data Source=" + databaseFile;

            // The embedded schema.sql runs on every construction, so its statements must succeed
            // on a database that already has the tables; a missing resource makes StreamReader
            // throw.
            using (StreamReader reader = new StreamReader(typeof(DataLayer).Assembly.GetManifestResourceStream("schema.sql")))
            {
                Execute(reader.ReadToEnd());
            }
        }

        public string ClientId { get { return new Param(this).GetValue("clientId"); } }

        /// <summary>
        /// Both properties query param on every read, and the flag is true only for the exact text
        /// "1".
        /// </summary>
        public bool KimaldiUdpCommunication { get { return new Param(this).GetValue("kimaldiUdpCommunication") == "1"; } }

        /// <summary>
        /// Runs a query, parameters are @0, @1...
        /// </summary>
        public DataTable Query(string sql, params object[] args)
        {
            using (SqliteConnection con = new SqliteConnection(_connectionString))
            {
                con.Open();
                DataTable dt = new DataTable();
                dt.Load(Command(con, sql, args).ExecuteReader());
                return dt;
            }
        }

        public int Execute(string sql, params object[] args)
        {
            using (SqliteConnection con = new SqliteConnection(_connectionString))
            {
                con.Open();
                return Command(con, sql, args).ExecuteNonQuery();
            }
        }

        private SqliteCommand Command(SqliteConnection con, string sql, object[] args)
        {
            SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                // dates are stored as text, so they compare in order
                object value = args[i] is DateTime ? ((DateTime)args[i]).ToString("yyyy-MM-dd HH:mm:ss") : args[i];
                // A null argument is bound as DBNull; "@" + i ties args[0] to @0, and one
                // parameter may appear twice in the SQL, as @3 does in GetCountPeople.
                cmd.Parameters.AddWithValue("@" + i, value ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
