// STAND-IN: SQL Server, which cannot be had here. These System.Data.SqlClient classes hand the same commands
// on to PostgreSQL through Npgsql 10.0.3, which does the work. The connection string goes to Npgsql as it is
// (Server, Database, User Id and Password read alike); `SELECT TOP n ...` becomes `SELECT ... LIMIT n`; a
// string value is sent untyped, so that PostgreSQL converts it to its column's type as SQL Server would.

using System.Collections;
using System.Text.RegularExpressions;

using Npgsql;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Unlike the SqlClient class, this SqlConnection is not IDisposable, so it cannot stand in a
    /// using statement.
    /// </summary>
    public class SqlConnection
    {
        private NpgsqlConnection m_connection;
        internal NpgsqlConnection NpgsqlConnection
        {
            get
            {
                return m_connection;
            }
        }

        public SqlConnection(string connectionString)
        {
            m_connection = new NpgsqlConnection(connectionString);
        }

        public void Open()
        {
            m_connection.Open();
        }

        public void Close()
        {
            m_connection.Close();
        }
    }

    public class SqlCommand
    {
        private NpgsqlCommand m_command;
        private SqlConnection m_connection;

        internal NpgsqlCommand NpgsqlCommand
        {
            get
            {
                return m_command;
            }
        }

        public SqlCommand(string commandText, SqlConnection connection)
        {
            m_command = new NpgsqlCommand(ToPostgreSql(commandText), connection.NpgsqlConnection);
            m_connection = connection;
        }

        public SqlConnection Connection
        {
            get
            {
                return m_connection;
            }
        }

        public SqlParameterCollection Parameters
        {
            get
            {
                return new SqlParameterCollection(m_command.Parameters);
            }
        }

        public int ExecuteNonQuery()
        {
            return m_command.ExecuteNonQuery();
        }

        /// <summary>
        /// The one T-SQL form that the program sends and PostgreSQL lacks: SELECT TOP n ... becomes SELECT ... LIMIT n.
        /// </summary>
        internal static string ToPostgreSql(string commandText)
        {
            // Only a leading TOP is rewritten. One in a subquery or a later statement reaches
            // PostgreSQL unchanged and fails there, where SQL Server accepts it.
            Match top = Regex.Match(commandText, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            return top.Success ? "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value + ";" : commandText;
        }
    }

    public class SqlParameterCollection : IEnumerable
    {
        private NpgsqlParameterCollection m_parameters;

        internal SqlParameterCollection(NpgsqlParameterCollection parameters)
        {
            m_parameters = parameters;
        }

        public SqlParameter this[string parameterName]
        {
            get
            {
                return new SqlParameter(m_parameters[parameterName]);
            }
        }

        public SqlParameter Add(string parameterName, object value)
        {
            return AddWithValue(parameterName, value);
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            SqlParameter parameter = new SqlParameter(m_parameters.Add(new NpgsqlParameter(parameterName, null)));
            parameter.Value = value;

            return parameter;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (NpgsqlParameter parameter in m_parameters)
            {
                yield return new SqlParameter(parameter);
            }
        }
    }

    public class SqlParameter
    {
        private NpgsqlParameter m_parameter;

        internal SqlParameter(NpgsqlParameter parameter)
        {
            m_parameter = parameter;
        }

        /// <summary>
        /// A string goes untyped, for PostgreSQL to convert to its column's type; any other value is typed by Npgsql.
        /// </summary>
        public object Value
        {
            get
            {
                return m_parameter.Value;
            }
            set
            {
                m_parameter.ResetDbType();

                if (value is string)
                {
                    m_parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                }

                m_parameter.Value = value;
            }
        }
    }

    public class SqlDataAdapter
    {
        private NpgsqlDataAdapter m_adapter;
        private SqlCommand m_selectCommand;

        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
        {
            m_selectCommand = new SqlCommand(selectCommandText, selectConnection);
            m_adapter = new NpgsqlDataAdapter(m_selectCommand.NpgsqlCommand);
        }

        public SqlCommand SelectCommand
        {
            get
            {
                return m_selectCommand;
            }
        }

        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType)
        {
            return m_adapter.FillSchema(dataSet, schemaType);
        }

        public int Fill(DataTable dataTable)
        {
            return m_adapter.Fill(dataTable);
        }
    }
}
