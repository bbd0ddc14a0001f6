// Stand-in for the MySQLDriverCS driver, which no package registry serves: only the members
// that src/DBConfig.cs and src/MessageConfig.cs call, handing the work on to MySqlConnector.
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace MySQLDriverCS
{
    public class MySQLConnectionString
    {
        public MySQLConnectionString(string server, string database, string user, string password, int port)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = server;
            builder.Database = database;
            builder.UserID = user;
            builder.Password = password;
            builder.Port = (uint)port;
            AsString = builder.ConnectionString;
        }

        public string AsString { get; private set; }
    }

    public class MySQLConnection
    {
        public MySQLConnection(string connectionString)
        {
            connection = new MySqlConnection(connectionString);
        }

        public void Open()
        {
            connection.Open();
        }

        public void Close()
        {
            connection.Close();
        }

        public ConnectionState State
        {
            get { return connection.State; }
        }

        internal readonly MySqlConnection connection;
    }

    public class MySQLCommand
    {
        public MySQLCommand(string sql, MySQLConnection connection)
        {
            command = new MySqlCommand(sql, connection.connection);
        }

        // Reads every row before handing back the reader, as a buffering driver does,
        // so that the connection takes the next command while this reader is still open.
        public DbDataReader ExecuteReader()
        {
            DataTable table = new DataTable();
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                table.Load(reader);
            }
            return table.CreateDataReader();
        }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        private readonly MySqlCommand command;
    }
}
