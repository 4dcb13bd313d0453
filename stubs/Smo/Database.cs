// Stand-in for SMO's Database and its scripted objects, read from a MariaDB schema (see Server.cs).
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Database
    {
        readonly Server _server;
        readonly string _name;

        internal Database(Server server, string name)
        {
            _server = server;
            _name = name;
        }

        /// <summary>
        /// The schema that this database is, so its objects are all in the default schema.
        /// </summary>
        public string DefaultSchema
        {
            get { return _name; }
        }

        /// <summary>
        /// CREATE_TIME, which MariaDB renews on ALTER TABLE.
        /// </summary>
        public List<Table> Tables
        {
            get { return Load<Table>("SELECT TABLE_SCHEMA, TABLE_NAME, CREATE_TIME FROM information_schema.TABLES WHERE TABLE_SCHEMA = @schema AND TABLE_TYPE = 'BASE TABLE'"); }
        }

        public List<View> Views
        {
            get { return Load<View>("SELECT TABLE_SCHEMA, TABLE_NAME, NULL FROM information_schema.VIEWS WHERE TABLE_SCHEMA = @schema"); }
        }

        public List<StoredProcedure> StoredProcedures
        {
            get { return Load<StoredProcedure>("SELECT ROUTINE_SCHEMA, ROUTINE_NAME, LAST_ALTERED FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @schema AND ROUTINE_TYPE = 'PROCEDURE'"); }
        }

        public List<UserDefinedFunction> UserDefinedFunctions
        {
            get
            {
                return Load<UserDefinedFunction>("SELECT ROUTINE_SCHEMA, ROUTINE_NAME, LAST_ALTERED FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @schema AND ROUTINE_TYPE = 'FUNCTION'"
                    + " AND ROUTINE_NAME NOT IN (SELECT name FROM mysql.proc WHERE db = @schema AND type = 'FUNCTION' AND aggregate = 'GROUP')");
            }
        }

        public List<UserDefinedAggregate> UserDefinedAggregates
        {
            get { return Load<UserDefinedAggregate>("SELECT db, name, modified FROM mysql.proc WHERE db = @schema AND type = 'FUNCTION' AND aggregate = 'GROUP'"); }
        }

        /// <summary>
        /// MariaDB has no database-level DDL triggers; its triggers belong to the schema.
        /// </summary>
        public List<DatabaseDdlTrigger> Triggers
        {
            get { return Load<DatabaseDdlTrigger>("SELECT TRIGGER_SCHEMA, TRIGGER_NAME, CREATED FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = @schema"); }
        }

        List<T> Load<T>(string sql) where T : SqlSmoObject, new()
        {
            return _server.Load<T>(sql, new MySqlParameter("@schema", _name));
        }
    }

    /// <summary>
    /// A scriptable object: its schema, name, modification time, and the Urn that Scripter finds it by.
    /// </summary>
    public abstract class SqlSmoObject
    {
        static readonly HashSet<string> SystemSchemas = new HashSet<string> { "mysql", "sys", "information_schema", "performance_schema" };

        public string Schema { get; internal set; }

        public string Name { get; internal set; }

        public DateTime DateLastModified { get; internal set; }

        public bool IsSystemObject
        {
            get { return SystemSchemas.Contains(Schema); }
        }

        public Urn Urn
        {
            get { return new Urn(GetType().Name, Schema, Name); }
        }
    }

    public class Table : SqlSmoObject { }

    public class View : SqlSmoObject { }

    public class StoredProcedure : SqlSmoObject { }

    public class UserDefinedFunction : SqlSmoObject { }

    public class UserDefinedAggregate : SqlSmoObject { }

    public class DatabaseDdlTrigger : SqlSmoObject { }

    /// <summary>
    /// Names an object by its kind (the class name), schema and name.
    /// </summary>
    public class Urn
    {
        internal Urn(string type, string schema, string name)
        {
            Type = type;
            Schema = schema;
            Name = name;
        }

        public string Type { get; }

        public string Schema { get; }

        public string Name { get; }
    }
}
