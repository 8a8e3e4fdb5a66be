// Stand-in for Oracle.ManagedDataAccess.Client (ODP.NET): only the types and members MESHelper calls.
// The work is handed to MySqlConnector, against the MariaDB stand-in that stubs/start-db.sh runs in sql_mode=ORACLE.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using MySqlConnector;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Varchar2
    }

    public class OracleException : DbException
    {
        public OracleException(MySqlException inner) : base(inner.Message, inner)
        {
        }
    }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public OracleConnection(string connectionString)
        {
            Inner = new MySqlConnection(ToMySql(connectionString));
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            try
            {
                Inner.Open();
            }
            catch (MySqlException e)
            {
                throw new OracleException(e);
            }
        }

        /// <summary>
        /// A database failure here comes out as MySqlException in this stub, unlike ODP.NET, which
        /// throws OracleException.
        /// </summary>
        public OracleTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            return new OracleTransaction(Inner.BeginTransaction(isolationLevel));
        }

        public void Dispose()
        {
            Inner.Dispose();
        }

        // Oracle's "Data Source=host[:port]/service;User ID=..;Password=.." in MySqlConnector's form, the service naming the database
        private static string ToMySql(string connectionString)
        {
            DbConnectionStringBuilder oracle = new DbConnectionStringBuilder();
            oracle.ConnectionString = connectionString;
            string[] hostAndService = oracle["Data Source"].ToString().Split('/');
            string[] hostAndPort = hostAndService[0].Split(':');
            MySqlConnectionStringBuilder mysql = new MySqlConnectionStringBuilder();
            mysql.Server = hostAndPort[0];
            if (hostAndPort.Length > 1)
                mysql.Port = uint.Parse(hostAndPort[1]);
            if (hostAndService.Length > 1)
                mysql.Database = hostAndService[1];
            mysql.UserID = oracle["User ID"].ToString();
            mysql.Password = oracle["Password"].ToString();
            return mysql.ConnectionString;
        }
    }

    public class OracleTransaction
    {
        internal readonly MySqlTransaction Inner;

        internal OracleTransaction(MySqlTransaction inner)
        {
            Inner = inner;
        }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
            Direction = ParameterDirection.Input;
        }

        /// <summary>
        /// This stub drops the type and size and keeps only the name, value and direction, unlike
        /// ODP.NET, which stores them as the parameter's OracleDbType and Size.
        /// </summary>
        public OracleParameter(string parameterName, OracleDbType type, int size, object value, ParameterDirection direction)
            : this(parameterName, value)
        {
            Direction = direction;
        }

        public string ParameterName { get; private set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; private set; }
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
    }

    public class OracleCommand : IDisposable
    {
        public OracleCommand() : this(null, null)
        {
        }

        public OracleCommand(string commandText) : this(commandText, null)
        {
        }

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            CommandType = CommandType.Text;
            Parameters = new OracleParameterCollection();
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public OracleConnection Connection { get; set; }
        public OracleTransaction Transaction { get; set; }
        public OracleParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            using (MySqlCommand command = ToMySql())
            {
                try
                {
                    int count = command.ExecuteNonQuery();
                    for (int i = 0; i < Parameters.Count; i++)
                        Parameters[i].Value = command.Parameters[i].Value;
                    return count;
                }
                catch (MySqlException e)
                {
                    throw new OracleException(e);
                }
            }
        }

        /// <summary>
        /// Disposing does nothing in this stub, unlike ODP.NET, which releases the command's
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }

        internal MySqlCommand ToMySql()
        {
            string text = CommandType == CommandType.StoredProcedure ? CommandText : Placeholders(CommandText);
            MySqlCommand command = new MySqlCommand(text, Connection.Inner, Transaction == null ? null : Transaction.Inner);
            command.CommandType = CommandType;
            foreach (OracleParameter parameter in Parameters)
            {
                // Parameters are matched by name here, unlike ODP.NET, whose BindByName defaults
                // to false so that parameters bind by position.
                MySqlParameter mysql = new MySqlParameter(parameter.ParameterName, parameter.Value);
                mysql.Direction = parameter.Direction;
                command.Parameters.Add(mysql);
            }
            return command;
        }

        // Oracle's :name placeholders outside quoted text become MySqlConnector's @name
        private static string Placeholders(string sql)
        {
            StringBuilder result = new StringBuilder(sql);
            bool quoted = false;
            for (int i = 0; i < result.Length - 1; i++)
            {
                if (result[i] == '\'')
                    quoted = !quoted;
                else if (!quoted && result[i] == ':' && char.IsLetter(result[i + 1]))
                    result[i] = '@';
            }
            return result.ToString();
        }
    }

    public class OracleDataAdapter : IDisposable
    {
        public OracleDataAdapter()
        {
        }

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OracleCommand SelectCommand { get; set; }

        public int Fill(DataTable dataTable)
        {
            using (MySqlCommand command = SelectCommand.ToMySql())
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
            {
                try
                {
                    return adapter.Fill(dataTable);
                }
                catch (MySqlException e)
                {
                    throw new OracleException(e);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
