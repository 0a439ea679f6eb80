// Stand-in for the framework's PostgreSQL access, handing on to Npgsql.
using System.Data;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Npgsql;

namespace Braroro.Elvovia.TC.Libs.DataAccess
{
    [ConfigSection("Database")]
    public class DatabaseConfig
    {
        public string Host { get; set; }

        public int Port { get; set; } = 5432;

        public string Database { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataAccess.PostgreSQL
{
    public interface IPostgreSqlLink
    {
        DataTable ExecuteQuery(string sql);
    }

    public class DatabaseLink : IPostgreSqlLink
    {
        private readonly DatabaseConfig config;

        public DatabaseLink(ICrypter crypter, DatabaseConfig config)
        {
            this.config = config;
            Database = config.Database;
        }

        /// <summary>
        /// The database to connect to; starts as the configured one.
        /// </summary>
        public string Database { get; set; }

        public DataTable ExecuteQuery(string sql)
        {
            var connectionString = new NpgsqlConnectionStringBuilder
            {
                Host = config.Host,
                Port = config.Port,
                Database = Database,
                Username = config.Username,
                Password = config.Password,
            };
            using var connection = new NpgsqlConnection(connectionString.ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            using var reader = command.ExecuteReader();
            var table = new DataTable();
            table.Load(reader);
            return table;
        }
    }
}
