/*
 * Checks that a local SQL Server named instance is ready and returns "0" on success or the message
 * of the first check that fails. The service must exist and run; it is started if stopped or
 * paused. Both an integrated-security login and an SA login are tried, and the chosen connection
 * string is stored in _correctConnection. Two named databases and one login are then looked up
 * through it. _correctConnection is static shared state that loadData sets before ExistsDB and
 * existsDBAdminUser read it.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.ServiceProcess;

namespace CheckGabonetDB
{
	public class CheckGabonetInstall
	{
		private static string _serviceName = "MSSQL$GABINET";
		public static string CONNECTION_STRING = "Data Source=localhost\\Gabinet;Initial Catalog=master;Integrated Security=SSPI;Connect Timeout=10";
		/// <summary>
		/// The password is read from the environment once, when the class is first initialized, so
		/// later changes to the variable are not seen.
		/// </summary>
		public static string CONNECTION_STRING_SA = "Data Source=localhost\\Gabinet;Initial Catalog=master;User ID=sa;Password=" + Environment.GetEnvironmentVariable("GABINET_SA_PASSWORD") + ";Connect Timeout=10";			   

		public CheckGabonetInstall()
		{					  
		}
		public string GetResult()
		{
			return loadData();
		}			  

		/// <summary>
		/// ExistsDB and existsDBAdminUser open their connections with this, so it must be assigned
		/// by loadData before they run.
		/// </summary>
		private static string _correctConnection;

		static string loadData()
		{
			if (!getServiceStatus())
			{
				return "Błąd: brak serwisu bazy danych.";
			}

			// Both logins are attempted before either result is examined, so each costs up to the
			// 10-second connect timeout.
			bool connectToDBResult = connectToDB();
			bool connectSAResult = connectToDBSA();

			if (!connectSAResult)
			{
				return "Błąd: połączenie SA z bazą danych nie powiodło się";
			}

			if (!connectToDBResult && !connectSAResult)
			{
				return "Błąd: połączenie z bazą danych nie powiodło się.";
			}

			// Integrated security is preferred whenever it succeeded; the SA string is used only
			// otherwise.
			if (connectToDBResult)
			{
				_correctConnection = CONNECTION_STRING;
			}
			else
			{
				_correctConnection = CONNECTION_STRING_SA;
			}

			bool gabinetDBResult = ExistsDB("gabonet");
			bool lekiDBResult = ExistsDB("gambinet");

			if (!gabinetDBResult)
			{
				return "Błąd: brak bazy Gabinet";
			}
			if (!lekiDBResult)
			{
				return "Błąd: brak bazy leków";
			}

			bool dbAdminUserResult = existsDBAdminUser();
			if (!dbAdminUserResult)
			{
				return "Błąd: brak konta administracyjnego w bazie danych.";
			}

			return "0";
		}

		/// <summary>
		/// Returns null when the status cannot be read, for example when no service by that name is
		/// installed, which getServiceStatus treats as failure.
		/// </summary>
		private static ServiceControllerStatus? checkService()
		{
			var sc = new ServiceController(_serviceName);
			try
			{
				return sc.Status;
			}
			catch (Exception)
			{
				/* Ignored */
				return null;
			}
		}

		/// <summary>
		/// Opens and closes a connection only to test that it can be made; any exception becomes
		/// false.
		/// </summary>
		private static bool connectToDB()
		{
			SqlConnection conn = null;

			try
			{
				conn = new SqlConnection(CONNECTION_STRING);
				conn.Open();
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
			finally
			{
				try
				{
					if ((conn != null) && (conn.State != System.Data.ConnectionState.Closed))
					{
						conn.Close();
					}
				}
				catch (Exception)
				{
					/* Ignore */
				}
			}
		}

		private static bool connectToDBSA()
		{
			SqlConnection conn = null;			   

			try
			{
				conn = new SqlConnection(CONNECTION_STRING_SA);
				conn.Open();
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
			finally
			{
				try
				{
					if ((conn != null) && (conn.State != System.Data.ConnectionState.Closed))
					{
						conn.Close();
					}
				}
				catch (Exception)
				{
					/* Ignore */
				}
			}
		}
		/// <summary>
		/// ExecuteScalar yields null when no row matches, so a name that is absent gives false, and
		/// so does any connection or query error.
		/// </summary>
		public static bool ExistsDB(string dbName)
		{
			SqlConnection conn = null;

			try
			{
				conn = new SqlConnection(_correctConnection);
				conn.Open();

				using (var command = conn.CreateCommand())
				{
					command.CommandText = "SELECT NAME FROM sysdatabases where name = @dbname";
					command.Parameters.Clear();
					command.Parameters.AddWithValue("dbname", dbName);
					if (command.ExecuteScalar() == null)
					{
						return false;
					}

					return true;
				}
			}
			catch (Exception)
			{
				/* Ignored */
				return false;
			}
			finally
			{
				try
				{
					if ((conn != null) && (conn.State != System.Data.ConnectionState.Closed))
					{
						conn.Close();
					}
				}
				catch (Exception)
				{
					/* Ignore */
				}
			}
		}

		/// <summary>
		/// The login name is fixed in the query text, so no parameter is needed.
		/// </summary>
		private static bool existsDBAdminUser()
		{
			SqlConnection conn = null;

			try
			{
				conn = new SqlConnection(_correctConnection);
				conn.Open();

				using (var command = conn.CreateCommand())
				{
					command.CommandText = "select loginname from master.dbo.syslogins where loginname = 'admin1'";
					if (command.ExecuteScalar() == null)
					{
						return false;
					}

					return true;
				}
			}
			catch (Exception)
			{
				/* Ignored */
				return false;
			}
			finally
			{
				try
				{
					if ((conn != null) && (conn.State != System.Data.ConnectionState.Closed))
					{
						conn.Close();
					}
				}
				catch (Exception)
				{
					/* Ignore */
				}
			}
		}

		/// <summary>
		/// Stopped or Paused leads to a start attempt, Running passes, and any other state,
		/// including pending ones, counts as failure.
		/// </summary>
		private static bool getServiceStatus()
		{
			var status = checkService();
			if (null != status)
			{
				switch (status)
				{
					case ServiceControllerStatus.Stopped:
						return tryRunService();
					case ServiceControllerStatus.Running:
						return true;
					case ServiceControllerStatus.Paused:
						return tryRunService();
				}
			}

			return false;
		}

		/// <summary>
		/// Polls every 500 ms. Stopped returns false and Running returns true. Waiting continues
		/// only while the last refreshed status is StartPending.
		/// </summary>
		private static bool tryRunService()
		{
			try
			{
				var sc = new ServiceController(_serviceName);
				sc.Start();
				do
				{
					sc.Refresh();
					if (sc.Status == ServiceControllerStatus.Stopped)
					{
						return false;
					}
					else
					{
						if (sc.Status == ServiceControllerStatus.Running)
						{
							return true;
						}
						else
						{
							Thread.Sleep(500);
						}
					}

				} while (sc.Status == ServiceControllerStatus.StartPending);

				// Reached when the status was some other state, such as a pending pause or stop.
				return false;
			}
			catch (Exception e)
			{
				return false;
			}
		}
	}
}
