// Stand-in for SQL Server Management Objects (SMO): the members that ScripterHelper calls, handed on
// to a MariaDB server through MySqlConnector. A SQL Server database is a MariaDB schema here.
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo.Agent;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        readonly string _connectionString;

        /// <summary>
        /// name is a host or a socket path. The login is the current OS user with no password, as
        /// SMO's default integrated login.
        /// </summary>
        public Server(string name)
        {
            _connectionString = new MySqlConnectionStringBuilder { Server = name, UserID = Environment.UserName }.ConnectionString;
        }

        /// <summary>
        /// The version that SELECT VERSION() gives, not the handshake's, which starts "5.5.5-".
        /// </summary>
        public ServerInformation Information
        {
            get { return new ServerInformation { Version = new Version(((string)Query("SELECT VERSION()")[0][0]).Split('-')[0]) }; }
        }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this); }
        }

        /// <summary>
        /// The server's events stand for SQL Server Agent's jobs.
        /// </summary>
        public JobServer JobServer
        {
            get { return new JobServer(this); }
        }

        internal List<object[]> Query(string sql, params MySqlParameter[] parameters)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                connection.Open();
                using (MySqlCommand command = new MySqlCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters);
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        return rows;
                    }
                }
            }
        }

        /// <summary>
        /// One object a row of schema, name and modification time. A row with no time (MariaDB keeps
        /// none for a view) gets the current time, so the object counts as changed on every run.
        /// </summary>
        internal List<T> Load<T>(string sql, params MySqlParameter[] parameters) where T : SqlSmoObject, new()
        {
            List<T> list = new List<T>();
            foreach (object[] row in Query(sql, parameters))
            {
                T item = new T();
                item.Schema = (string)row[0];
                item.Name = (string)row[1];
                item.DateLastModified = row[2] is DateTime time ? time : DateTime.Now;
                list.Add(item);
            }
            return list;
        }
    }

    public class ServerInformation
    {
        public Version Version { get; internal set; }
    }

    public class DatabaseCollection
    {
        readonly Server _server;

        internal DatabaseCollection(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// The schema of that name, or null where there is none.
        /// </summary>
        public Database this[string name]
        {
            get
            {
                List<object[]> rows = _server.Query("SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name",
                    new MySqlParameter("@name", name));
                return rows.Count == 0 ? null : new Database(_server, (string)rows[0][0]);
            }
        }
    }
}
