/*
 * Each test sets the shared Version row to a starting version, runs `TCSSInstaller.Install`, and
 * reads the row back. That shows whether the install moved the database to 2025.0 or left it
 * untouched. Message boxes the installer shows are closed by a timer so the calls return.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TCSSP.Tests
{
	/// <summary>
	/// Runs the pack's installer against the stand-in server, whose TCDB these tests share.
	/// </summary>
	public class InstallTests
	{
		/// <summary>
		/// Used both to set and read Version, and as the custom connection string.
		/// </summary>
		private const string TCDB = @"Data Source=(local)\TCSS;Initial Catalog=TCDB;User ID=sa;Password=sa";

		/// <summary>
		/// Only the instance name changes, so the installer checks an instance that is not running.
		/// </summary>
		private class StoppedInstance : TCSSInstaller
		{
			public override string InstanceName{get{return "STOPPED";}}
		}

		private static object Execute(string sql, int major, int revision)
		{
			using (SqlConnection conn = new SqlConnection(TCDB))
			{
				conn.Open();
				SqlCommand command = new SqlCommand(sql, conn);
				command.Parameters.AddWithValue("@major", major);
				command.Parameters.AddWithValue("@revision", revision);
				return command.ExecuteScalar();
			}
		}

		private static bool IsAt(int major, int revision)
		{
			// `COUNT(*)` comes back as an int; a true result needs exactly one matching row.
			return (int)Execute("SELECT COUNT(*) FROM Version WHERE Major = @major AND Revision = @revision", major, revision) == 1;
		}

		/// <summary>
		/// Installs from the given version, closing any message box that the installer shows.
		/// </summary>
		private static bool Install(int major, int revision, bool custom, string connectionString)
		{
			// There is no WHERE clause, so every Version row is set and each test starts from a
			// known version.
			Execute("UPDATE Version SET Major = @major, Revision = @revision", major, revision);

			using (Timer closer = new Timer())
			{
				closer.Interval = 500;
				// `ToArray` copies `OpenForms` first, because closing a form removes it from that
				// collection during enumeration.
				closer.Tick += (sender, e) => Array.ForEach(Application.OpenForms.Cast<Form>().ToArray(), form => form.Close());
				closer.Start();
				return new TCSSInstaller().Install(custom, connectionString);
			}
		}

		[Fact]
		public void InstallsOverDefaultConnection()
		{
			Assert.True(Install(2024, 4, false, ""));
			Assert.True(IsAt(2025, 0));
		}

		[Fact]
		public void InstallsOverCustomConnection()
		{
			Assert.True(Install(2024, 4, true, TCDB));
			Assert.True(IsAt(2025, 0));
		}

		[Fact]
		public void RefusesDatabaseBelow2024_4()
		{
			// 2024.3 is below the accepted starting version, so `Install` returns false and
			// Version stays unchanged.
			Assert.False(Install(2024, 3, false, ""));
			Assert.True(IsAt(2024, 3));
		}

		[Fact]
		public void EmptyCustomConnectionFails()
		{
			// An empty custom string makes `Install` return false instead of throwing.
			Assert.False(Install(2024, 4, true, ""));
			Assert.True(IsAt(2024, 4));
		}

		[Fact]
		public void StoppedServerFails()
		{
			Exception error = Assert.Throws<Exception>(() => new StoppedInstance().Install(false, ""));
			Assert.StartsWith("Unable to access MSSQL Server: ", error.Message);
		}
	}
}
