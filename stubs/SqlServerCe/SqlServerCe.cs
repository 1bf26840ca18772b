// Stand-in for SQL Server Compact (System.Data.SqlServerCe): the members this project calls, handing the work on to Microsoft.Data.Sqlite with SQLite3 Multiple Ciphers.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum ResultSetOptions
    {
        Updatable = 1
    }

    public class SqlCeEngine
    {
        private String connectionString;

        public SqlCeEngine(String connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Creates the empty database file; fails when the file exists.
        /// </summary>
        public void CreateDatabase()
        {
            SqliteConnectionStringBuilder builder = SqlCeConnection.Translate(connectionString);
            // An existing file raises IOException in this stub, where SQL Server Compact throws
            // SqlCeException.
            if (File.Exists(builder.DataSource))
                throw new IOException("The database file already exists: " + builder.DataSource);
            builder.Mode = SqliteOpenMode.ReadWriteCreate;
            using (SqliteConnection conn = new SqliteConnection(builder.ToString()))
            {
                conn.Open();
                // Writes the first page, so that the file is encrypted with the password from the start.
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA user_version = 1";
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }

    public class SqlCeConnection : SqliteConnection
    {
        public SqlCeConnection()
        {
        }

        public SqlCeConnection(String connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Takes SQL Server Compact's form (Data Source, Encrypt, Password). A password always
        /// encrypts the file, and a file that does not exist is not created.
        /// </summary>
        public override String ConnectionString
        {
            get { return base.ConnectionString; }
            // The value is rewritten into Microsoft.Data.Sqlite's form, so the getter returns that
            // translated string with pooling off and Encrypt dropped, not the text that was set.
            set { base.ConnectionString = String.IsNullOrEmpty(value) ? value : Translate(value).ToString(); }
        }

        internal static SqliteConnectionStringBuilder Translate(String connectionString)
        {
            DbConnectionStringBuilder ce = new DbConnectionStringBuilder { ConnectionString = connectionString };
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = (String)ce["Data Source"],
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            };
            if (ce.TryGetValue("Password", out Object password))
                builder.Password = (String)password;
            return builder;
        }

        public override SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand { Connection = this };
        }
    }

    public class SqlCeParameter : SqliteParameter
    {
        public SqlCeParameter(String name, Object value) : base(name, value)
        {
        }
    }

    public class SqlCeCommand : SqliteCommand
    {
        /// <summary>
        /// TableDirect names a table in CommandText, for ExecuteResultSet.
        /// </summary>
        public override CommandType CommandType { get; set; } = CommandType.Text;

        public new SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(base.ExecuteReader());
        }

        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            // The options and CommandType are ignored and CommandText is always taken as a table
            // name, whereas SQL Server Compact runs a Text command as a query.
            return new SqlCeResultSet(Connection, CommandText);
        }
    }

    public class SqlCeDataReader : IDisposable
    {
        private SqliteDataReader reader;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public Boolean Read()
        {
            return reader.Read();
        }

        public DateTime GetDateTime(Int32 ordinal)
        {
            return reader.GetDateTime(ordinal);
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    /// <summary>
    /// An updatable view of one table, that inserts records.
    /// </summary>
    public class SqlCeResultSet : IDisposable
    {
        private SqliteConnection connection;
        private String table;

        internal SqlCeResultSet(SqliteConnection connection, String table)
        {
            this.connection = connection;
            this.table = "\"" + table.Replace("\"", "\"\"") + "\"";
        }

        public SqlCeUpdatableRecord CreateRecord()
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM " + table + " LIMIT 0";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    return new SqlCeUpdatableRecord(reader.FieldCount);
            }
        }

        public void Insert(SqlCeUpdatableRecord record)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO " + table + " VALUES (" + String.Join(", ", record.Values.Select((v, i) => "@p" + i)) + ")";
                for (Int32 i = 0; i < record.Values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, record.Values[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Close and Dispose do nothing here; in SQL Server Compact they release the result set.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeUpdatableRecord
    {
        internal Object[] Values;

        internal SqlCeUpdatableRecord(Int32 fieldCount)
        {
            Values = new Object[fieldCount];
        }

        public void SetInt32(Int32 ordinal, Int32 value)
        {
            Values[ordinal] = value;
        }

        public void SetString(Int32 ordinal, String value)
        {
            Values[ordinal] = value;
        }
    }
}
