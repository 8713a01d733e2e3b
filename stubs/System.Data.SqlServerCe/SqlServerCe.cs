// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which can't be had here. It holds only the
// members Pyramid calls and hands on to SQLite through Mono.Data.Sqlite; the given SQL runs unchanged.
// A rowversion column is filled by the engine, as in SQL Server Compact: a trigger writes an 8-byte
// binary that rises with each insert.
using System.Data.Common;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : Exception
    {
        public SqlCeException(string message, int nativeError, Exception innerException = null)
            : base(message, innerException)
        {
            NativeError = nativeError;
        }

        public int NativeError { get; private set; }
    }

    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { return (string)this["Data Source"]; }
        }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite = new SqliteConnection();

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        internal string FilePath
        {
            get
            {
                var dataSource = new SqlCeConnectionStringBuilder(ConnectionString).DataSource;
                return dataSource.Replace("|DataDirectory|", AppDomain.CurrentDomain.GetData("DataDirectory").ToString());
            }
        }

        public void Open()
        {
            string path = FilePath;
            if (!File.Exists(path))
                throw new SqlCeException("The database file cannot be found: " + path, 25046);
            Sqlite.ConnectionString = "Data Source=" + path;
            try
            {
                Sqlite.Open();
            }
            catch (SqliteException e)
            {
                Sqlite.Close();
                throw new SqlCeException("The file is not a valid database file: " + path, 25104, e);
            }
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }

    public class SqlCeEngine : IDisposable
    {
        private readonly SqlCeConnection connection;

        public SqlCeEngine(string connectionString)
        {
            connection = new SqlCeConnection(connectionString);
        }

        public void CreateDatabase()
        {
            // This creates an empty file and replaces any file already at that path, whereas SQL
            // Server Compact raises an error when the database file already exists.
            SqliteConnection.CreateFile(connection.FilePath);
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            command = new SqliteCommand(commandText, connection.Sqlite);
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public SqlCeParameterCollection Parameters
        {
            get { return new SqlCeParameterCollection(command.Parameters); }
        }

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader(command.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            int result = command.ExecuteNonQuery();
            var rowversion = Regex.Match(CommandText, @"^\s*create\s+table\s+(\w+)\s*\(.*?(\w+)\s+rowversion\b",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (rowversion.Success)
            {
                // SQLite has no rowversion: the trigger sets it to the rowid's 8 bytes, most significant first.
                string table = rowversion.Groups[1].Value, column = rowversion.Groups[2].Value;
                string bytes = "X'" + string.Concat(Enumerable.Range(0, 256).Select(i => i.ToString("X2"))) + "'";
                string value = string.Join(" || ", Enumerable.Range(0, 8).Select(i =>
                    "substr(" + bytes + ", (new.rowid >> " + (56 - 8 * i) + " & 255) + 1, 1)"));
                // The trigger fires only after insert, so an update leaves the column unchanged,
                // whereas SQL Server Compact gives a row a new rowversion on every update too. The
                // value also follows this table's rowid rather than a counter for the whole
                // database.
                command.CommandText = "create trigger " + table + "_" + column + " after insert on " + table +
                    " begin update " + table + " set " + column + " = cast(" + value + " as blob) where rowid = new.rowid; end";
                command.ExecuteNonQuery();
            }
            return result;
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public void AddWithValue(string parameterName, object value)
        {
            parameters.AddWithValue(parameterName, value);
        }
    }

    public class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public bool IsDBNull(int ordinal)
        {
            return reader.IsDBNull(ordinal);
        }

        public DateTime GetDateTime(int ordinal)
        {
            return reader.GetDateTime(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            return reader.GetInt32(ordinal);
        }

        public string GetString(int ordinal)
        {
            return reader.GetString(ordinal);
        }

        public SqlBinary GetSqlBinary(int ordinal)
        {
            return reader.IsDBNull(ordinal) ? SqlBinary.Null : new SqlBinary((byte[])reader.GetValue(ordinal));
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
