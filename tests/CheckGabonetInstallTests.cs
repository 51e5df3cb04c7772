/*
 * Exercises CheckGabonetInstall.GetResult end to end against a live database instance, which it
 * reaches through the SA connection string. Before each test, the constructor creates both
 * databases and the login role. Tests that drop a part, stop the cluster or swap the SA string
 * restore it in finally blocks, so later tests find a complete install. Execute runs one SQL
 * statement over its own connection, and Shell runs a bash command and returns its standard
 * output.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using Xunit;

namespace CheckGabonetDB.Tests
{
	// Runs against the stand-in instance GABINET (stubs/make-instance.sh); each test leaves its parts in place.
	public class CheckGabonetInstallTests
	{
		public CheckGabonetInstallTests()
		{
			foreach (string sql in new[] { "CREATE DATABASE gabonet", "CREATE DATABASE gambinet", "CREATE ROLE admin1 LOGIN" })
			{
				try
				{
					Execute(sql);
				}
				catch (Exception)
				{
					/* Already there */
				}
			}
		}

		[Fact]
		public void CheckPassesOnAnInstalledGabinet()
		{
			Assert.Equal("0", new CheckGabonetInstall().GetResult());
		}

		[Fact]
		public void ExistsDBFindsOnlyExistingDatabases()
		{
			new CheckGabonetInstall().GetResult();
			Assert.True(CheckGabonetInstall.ExistsDB("gabonet"));
			Assert.False(CheckGabonetInstall.ExistsDB("nosuchdb"));
		}

		[Theory]
		[InlineData("DATABASE gabonet", "Błąd: brak bazy Gabinet")]
		[InlineData("DATABASE gambinet", "Błąd: brak bazy leków")]
		[InlineData("ROLE admin1", "Błąd: brak konta administracyjnego w bazie danych.")]
		public void EachMissingPartGivesItsMessage(string part, string message)
		{
			Execute("DROP " + part);
			try
			{
				Assert.Equal(message, new CheckGabonetInstall().GetResult());
			}
			finally
			{
				// Recreates the dropped part, giving a role LOGIN back as the constructor does;
				// for example, ROLE admin1 becomes CREATE ROLE admin1 LOGIN.
				Execute("CREATE " + part + (part.StartsWith("ROLE") ? " LOGIN" : ""));
			}
		}

		[Fact]
		public void CheckStartsAStoppedService()
		{
			// awk picks the version column of the gabinet row, so appending stop or start acts on
			// that cluster.
			string cluster = "pg_ctlcluster $(pg_lsclusters -h | awk '$2 == \"gabinet\" { print $1 }') gabinet ";
			Shell(cluster + "stop");
			try
			{
				Assert.Equal("0", new CheckGabonetInstall().GetResult());
				// Only passes if the check brought the stopped cluster back online.
				Assert.Contains(" online ", Shell("pg_lsclusters -h | grep ' gabinet '"));
			}
			finally
			{
				Shell(cluster + "start");
			}
		}

		[Fact]
		public void RefusedSALoginGivesTheSAMessage()
		{
			string saved = CheckGabonetInstall.CONNECTION_STRING_SA;
			// Text inserted after Password= makes the SA login fail; for example, Password=x
			// becomes Password=wrongx.
			CheckGabonetInstall.CONNECTION_STRING_SA = saved.Replace("Password=", "Password=wrong");
			try
			{
				Assert.Equal("Błąd: połączenie SA z bazą danych nie powiodło się", new CheckGabonetInstall().GetResult());
			}
			finally
			{
				// Restores the shared static string so later tests connect normally.
				CheckGabonetInstall.CONNECTION_STRING_SA = saved;
			}
		}

		private static void Execute(string sql)
		{
			var conn = new SqlConnection(CheckGabonetInstall.CONNECTION_STRING_SA);
			conn.Open();
			try
			{
				var command = conn.CreateCommand();
				command.CommandText = sql;
				command.ExecuteNonQuery();
			}
			finally
			{
				// Closes the connection even when the statement throws.
				conn.Close();
			}
		}

		private static string Shell(string command)
		{
			// The whole command goes to bash as one -c argument, so pipes and substitutions work;
			// output is returned whatever the exit status.
			var process = Process.Start(new ProcessStartInfo("bash", new[] { "-c", command }) { RedirectStandardOutput = true });
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}
	}
}
