// Stand-in for ODP.NET's client classes, not Oracle's code: the members src/ calls, run on
// PostgreSQL through Npgsql. It translates only the Oracle forms that src/ uses: SEQ.NEXTVAL,
// "AND ROWNUM = 1" and stored function/procedure calls; ":name" binds work in Npgsql as written.
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Blob,
        Char,
        Clob,
        Int32,
        Int64,
        Varchar2
    }

    public class OracleConnection : IDisposable
    {
        public OracleConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(connectionString);
        }

        internal NpgsqlConnection Inner { get; }

        public void Open()
        {
            Inner.Open();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(null, this);
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OracleParameter
    {
        /// <summary>
        /// The size is dropped here, unlike ODP.NET, which keeps it as the parameter's Size.
        /// </summary>
        public OracleParameter(string name, OracleDbType type, int size)
        {
            ParameterName = name;
            OracleDbType = type;
        }

        public OracleParameter(string name, OracleDbType type, ParameterDirection direction)
        {
            ParameterName = name;
            OracleDbType = type;
            Direction = direction;
        }

        public string ParameterName { get; }
        public OracleDbType OracleDbType { get; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public object Value { get; set; }

        /// <summary>
        /// The value converted by its type, as Oracle converts a bound value.
        /// </summary>
        internal NpgsqlParameter ToNpgsql()
        {
            var (type, value) = OracleDbType switch
            {
                OracleDbType.Int32 => (NpgsqlDbType.Integer, Value == null ? null : (object)Convert.ToInt32(Value)),
                OracleDbType.Int64 => (NpgsqlDbType.Bigint, Value == null ? null : Convert.ToInt64(Value)),
                OracleDbType.Blob => (NpgsqlDbType.Bytea, Value),
                _ => (NpgsqlDbType.Text, Value?.ToString())
            };
            return new NpgsqlParameter(ParameterName, type) { Value = value ?? DBNull.Value };
        }
    }

    public class OracleParameterCollection
    {
        private readonly List<OracleParameter> _parameters = new List<OracleParameter>();

        public OracleParameter this[string name] => _parameters.First(p => p.ParameterName == name);

        internal IEnumerable<OracleParameter> Of(ParameterDirection direction) => _parameters.Where(p => p.Direction == direction);

        public OracleParameter Add(OracleParameter parameter)
        {
            _parameters.Add(parameter);
            return parameter;
        }

        public OracleParameter Add(string name, OracleDbType type)
        {
            return Add(new OracleParameter(name, type, ParameterDirection.Input));
        }

        public OracleParameter Add(string name, OracleDbType type, ParameterDirection direction)
        {
            return Add(new OracleParameter(name, type, direction));
        }

        public void Clear()
        {
            _parameters.Clear();
        }
    }

    public class OracleCommand : IDisposable
    {
        private readonly OracleConnection _connection;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            _connection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public int ExecuteNonQuery()
        {
            using var command = ToNpgsql();
            if (CommandType != CommandType.StoredProcedure)
            {
                return command.ExecuteNonQuery();
            }

            var result = command.ExecuteScalar();
            // Only ReturnValue parameters receive the result; Output and InputOutput ones are
            // neither bound nor filled, whereas ODP.NET sets their Value after the call.
            foreach (var parameter in Parameters.Of(ParameterDirection.ReturnValue))
            {
                parameter.Value = result;
            }

            return -1;
        }

        public OracleDataReader ExecuteReader()
        {
            using var command = ToNpgsql();
            using var reader = command.ExecuteReader();
            return new OracleDataReader(reader);
        }

        public void Dispose()
        {
        }

        private NpgsqlCommand ToNpgsql()
        {
            var command = new NpgsqlCommand(Translate(), _connection.Inner);
            // Parameters bind by name here, while ODP.NET binds by position unless BindByName is
            // set, so parameters added out of order behave differently.
            foreach (var parameter in Parameters.Of(ParameterDirection.Input))
            {
                command.Parameters.Add(parameter.ToNpgsql());
            }

            return command;
        }

        /// <summary>
        /// A stored call becomes SELECT package.function(:p1, ...) with the inputs in the order they
        /// were added; an owner before the package is dropped, since the package is the schema here.
        /// </summary>
        private string Translate()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                var name = string.Join(".", CommandText.Split('.').TakeLast(2));
                return $"SELECT {name}({string.Join(", ", Parameters.Of(ParameterDirection.Input).Select(p => ":" + p.ParameterName))})";
            }

            var sql = Regex.Replace(CommandText, @"\b((?:\w+\.)?\w+)\.NEXTVAL\b", "nextval('$1')", RegexOptions.IgnoreCase);
            var rownum = new Regex(@"\s+AND\s+ROWNUM\s*=\s*1\b", RegexOptions.IgnoreCase);
            // Oracle applies ROWNUM before ORDER BY, whereas this LIMIT 1 applies after it, so a
            // sorted query can return a different row than on Oracle.
            return rownum.IsMatch(sql) ? rownum.Replace(sql, string.Empty) + " LIMIT 1" : sql;
        }
    }

    /// <summary>
    /// Holds the rows read at once, so that a command can run on the connection while it is open,
    /// as Oracle allows and PostgreSQL does not.
    /// </summary>
    public class OracleDataReader : IDisposable
    {
        private readonly List<object[]> _rows = new List<object[]>();
        private readonly List<string> _columns = new List<string>();
        private int _current = -1;

        internal OracleDataReader(NpgsqlDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                _columns.Add(reader.GetName(i));
            }

            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                // A DATE column reads as DateTime in Oracle; Npgsql gives a date as DateOnly.
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = row[i] is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : row[i];
                }

                _rows.Add(row);
            }
        }

        public bool HasRows => _rows.Count > 0;

        public object this[string name] =>
            _rows[_current][_columns.FindIndex(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase))];

        public bool Read()
        {
            return ++_current < _rows.Count;
        }

        public void Dispose()
        {
        }
    }
}
