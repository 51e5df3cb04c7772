// Stand-in for System.Data.SqlClient (SQL Server) off Windows: the instance host\NAME is the PostgreSQL cluster "name",
// through Npgsql; Integrated Security is the operating-system user over the Unix socket (peer authentication).
using System.Data.Common;
using System.ServiceProcess;
using Npgsql;

namespace System.Data.SqlClient
{
	public class SqlConnection
	{
		private NpgsqlConnection _connection;

		public SqlConnection(string connectionString)
		{
			var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
			string[] source = settings["Data Source"].ToString().Split('\\');
			// Connections are never pooled here, unlike SqlClient, which pools connections by
			// default.
			var builder = new NpgsqlConnectionStringBuilder
			{
				Host = source[0],
				Port = int.Parse(ServiceController.FindCluster(source[1].ToLowerInvariant())[2]),
				Database = settings["Initial Catalog"].ToString(),
				Timeout = settings.TryGetValue("Connect Timeout", out object timeout) ? Convert.ToInt32(timeout) : 15,
				Pooling = false
			};
			if (settings.TryGetValue("Integrated Security", out object integrated) && integrated.ToString().ToLowerInvariant() is "sspi" or "true" or "yes")
			{
				builder.Host = "/var/run/postgresql";
				builder.Username = Environment.UserName;
			}
			else
			{
				builder.Username = settings["User ID"].ToString();
				builder.Password = settings["Password"].ToString();
			}
			_connection = new NpgsqlConnection(builder.ConnectionString);
		}

		public ConnectionState State
		{
			get
			{
				return _connection.State;
			}
		}

		public void Open()
		{
			_connection.Open();
		}

		public void Close()
		{
			_connection.Close();
		}

		/// <summary>
		/// Returns an Npgsql command, where SqlClient returns a SqlCommand.
		/// </summary>
		public NpgsqlCommand CreateCommand()
		{
			return _connection.CreateCommand();
		}
	}
}
