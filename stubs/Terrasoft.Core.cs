// A stand-in for the host platform's data layer (Terrasoft.Core and Terrasoft.Core.DB), which no
// registry serves. It holds only the members that DataActualizationService calls, and runs their
// queries for real on SQLite through Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using Terrasoft.Core.DB;

namespace Terrasoft.Core
{
    public class UserConnection
    {
        private readonly string _connectionString;

        public UserConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DBExecutor EnsureDBConnection()
        {
            return new DBExecutor(_connectionString);
        }
    }
}

namespace Terrasoft.Core.DB
{
    public class DBExecutor : IDisposable
    {
        private readonly SqliteConnection _connection;

        public DBExecutor(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
            _connection.Open();
        }

        internal SqliteCommand CreateCommand(string sql, IEnumerable<object> values)
        {
            SqliteCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            int index = 0;
            foreach (object value in values)
            {
                command.Parameters.AddWithValue("$p" + index++, value);
            }
            return command;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    public class QueryParameter
    {
        public QueryParameter(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public static class Column
    {
        public static QueryParameter Parameter(object value)
        {
            return new QueryParameter(value);
        }
    }

    public class QueryCondition
    {
        private readonly Query _query;
        private readonly string _column;

        public QueryCondition(Query query, string column)
        {
            _query = query;
            _column = column;
        }

        public Query IsEqual(QueryParameter parameter)
        {
            return _query.AddCondition(_column, parameter.Value);
        }
    }

    public abstract class Query
    {
        private readonly UserConnection _userConnection;
        private string _whereColumn;
        private object _whereValue;

        protected Query(UserConnection userConnection)
        {
            _userConnection = userConnection;
        }

        public QueryCondition Where(string column)
        {
            return new QueryCondition(this, column);
        }

        /// <summary>
        /// The stub keeps one equality condition, and a second Where replaces the first; the
        /// platform's QueryCondition also offers And and Or for combining several conditions.
        /// </summary>
        internal Query AddCondition(string column, object value)
        {
            _whereColumn = column;
            _whereValue = value;
            return this;
        }

        public int Execute()
        {
            var values = new List<object>();
            string sql = BuildSql(values);
            if (_whereColumn != null)
            {
                sql += " WHERE " + Quote(_whereColumn) + " = " + Bind(values, _whereValue);
            }
            using (var dbExecutor = _userConnection.EnsureDBConnection())
            {
                using (var command = dbExecutor.CreateCommand(sql, values))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        protected abstract string BuildSql(List<object> values);

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        protected static string Bind(List<object> values, object value)
        {
            values.Add(value);
            return "$p" + (values.Count - 1);
        }
    }

    public class Update : Query
    {
        private readonly string _table;
        private readonly List<KeyValuePair<string, object>> _values = new List<KeyValuePair<string, object>>();

        public Update(UserConnection userConnection, string table) : base(userConnection)
        {
            _table = table;
        }

        public Update Set(string column, QueryParameter parameter)
        {
            _values.Add(new KeyValuePair<string, object>(column, parameter.Value));
            return this;
        }

        protected override string BuildSql(List<object> values)
        {
            return "UPDATE " + Quote(_table) + " SET "
                + string.Join(", ", _values.Select(v => Quote(v.Key) + " = " + Bind(values, v.Value)));
        }
    }

    public class Select
    {
        private readonly List<string> _columns = new List<string>();
        private string _table;

        /// <summary>
        /// The UserConnection argument is ignored in this stub, unlike the platform's Select, which
        /// keeps it for the query; here the connection comes only from the DBExecutor passed to
        /// ExecuteReader.
        /// </summary>
        public Select(UserConnection userConnection)
        {
        }

        public Select Column(string column)
        {
            _columns.Add(column);
            return this;
        }

        public Select From(string table)
        {
            _table = table;
            return this;
        }

        public IDataReader ExecuteReader(DBExecutor dbExecutor)
        {
            string sql = "SELECT " + string.Join(", ", _columns.Select(Query.Quote)) + " FROM " + Query.Quote(_table);
            return dbExecutor.CreateCommand(sql, Array.Empty<object>()).ExecuteReader();
        }
    }
}
