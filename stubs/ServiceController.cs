// Stand-in for the Windows service manager (System.ServiceProcess) off Windows: the service MSSQL$NAME
// of the SQL Server instance NAME is the local PostgreSQL cluster "name", as `pg_lsclusters -h` lists it.
using System.Diagnostics;
using System.Linq;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped,
		StartPending,
		Running,
		Paused
	}

	public class ServiceController
	{
		private string _cluster;
		private string[] _fields;

		public ServiceController(string name)
		{
			_cluster = name.Substring(name.IndexOf('$') + 1).ToLowerInvariant();
		}

		public ServiceControllerStatus Status
		{
			get
			{
				// Any state but online gives Stopped here; the Windows class also reports pending
				// and paused states.
				return Fields[3] == "online" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
			}
		}

		public void Start()
		{
			Run("pg_ctlcluster", Fields[0] + " " + _cluster + " start");
		}

		public void Refresh()
		{
			_fields = null;
		}

		private string[] Fields
		{
			get
			{
				return _fields ??= FindCluster(_cluster);
			}
		}

		// version, name, port, status, ... of the cluster; none: InvalidOperationException, as for a missing service
		internal static string[] FindCluster(string cluster)
		{
			return Run("pg_lsclusters", "-h").Split('\n')
				.Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				.FirstOrDefault(fields => fields.Length > 3 && fields[1] == cluster)
				?? throw new InvalidOperationException("Service " + cluster + " was not found.");
		}

		private static string Run(string file, string arguments)
		{
			var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true });
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			if (process.ExitCode != 0)
			{
				throw new InvalidOperationException(file + " " + arguments + " failed.");
			}
			return output;
		}
	}
}
