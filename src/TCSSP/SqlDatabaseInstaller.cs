/*
 * Brings a SQL Server database up to a target version by running numbered install scripts in
 * order. Install first makes sure the instance's Windows service is running. It then finds a
 * working connection: the caller's custom string, or else integrated login and then the sa login
 * against master. Next it reads Major and Revision from the Version table and stops with a message
 * box if the database is below a required step. After that it asks the subclass for every later
 * script by major and revision and runs each through InstallScript. InstallScript reuses the
 * connection choice Install stored in fields, so Install must run first.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.IO;
using Util.Sql;

namespace TCSSP
{	
	/// <summary>
	/// Subclasses supply the instance name, the database name and the script for each version. A
	/// null script means that version has nothing to run.
	/// </summary>
	public abstract class SqlDatabaseInstaller
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		
		//***********************************
		// Meta-data subclass MUST override
		//***********************************
		public abstract string InstanceName{get;}
		/// <summary>
		/// Without a custom connection, this name is looked up in master's sysdatabases and then
		/// made the current database before Version is read.
		/// </summary>
		public abstract string DatabaseName{get;}

		//***********************************
		//For TCSS Only
		//***********************************
		private int thisMajor = 2025;
		/// <summary>
		/// Together with thisMajor this is the version the scripts lead up to. Install loops majors
		/// up to thisMajor and sets the revision to this value in one case.
		/// </summary>
		private int thisRevision = 0;

		//***********************************
		protected abstract ISqlScriptSource GetDatabaseInstallScript(int major, int revision);

		/// <summary>
		/// Records which connection worked: 0 none, 1 integrated login, 2 sa login or custom
		/// string. Install sets it, and InstallScript reads it to open the same kind of connection
		/// for each script.
		/// </summary>
		private int testingSQlConnectionResult = 0;
		private string customConnectionStr = string.Empty;
		/// <summary>
		/// Copied from Install's argument so that InstallScript picks the custom string over the
		/// master strings.
		/// </summary>
		private bool isUse_Custom_ServerConnect;

		public SqlDatabaseInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
		}


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion


		/// <summary>
		/// Takes the text between the first '[' and the last ']'. For example, "[Sales]" gives
		/// "Sales". Input with no brackets, or "[]" (where sufix - prefix is 1), comes back
		/// unchanged.
		/// </summary>
		private string GetDBName(string dbName)
		{
			int prefix = dbName.IndexOf('[');
			int sufix = dbName.LastIndexOf(']');

			if (prefix >= 0 && sufix >= 0 && sufix - prefix > 1)
			{
				dbName = dbName.Substring(prefix + 1, sufix -prefix - 1);
			}

			return dbName;
		}

		/// <summary>
		/// Tries integrated login first and the sa login second, and returns the code of the first
		/// that opens. Any exception on a try is swallowed so the next option can be tried.
		/// </summary>
		private int TestSQLConnection()
		{
			// 0 = connection false
			// 1 = connect by "Integrated Security=SSPI"
			// 2 = connect by User ID"

			try
			{
				SqlConnection conn = new SqlConnection(MasterConnectionString);
				conn.Open();
				conn.Close();

				return 1;
			}
			catch
			{ }

			try
			{
				SqlConnection conn = new SqlConnection(MasterConnectionString2);
				conn.Open();
				conn.Close();

				return 2;
			}
			catch
			{ }

			return 0;
		}

		/// <summary>
		/// Success returns 2, so a custom string is handled like the non-integrated case.
		/// </summary>
		private int TestCustomSQLConnection()
		{
			// 0 = connection false
			// 1 = connect by "Integrated Security=SSPI"
			// 2 = connect by User ID"

			try
			{
				SqlConnection conn = new SqlConnection(customConnectionStr);

				conn.Open();

				conn.Close();

				return 2;
			}
			catch
			{ }

			return 0;
		}

		/// <summary>
		/// Returns false after showing a message for a failed connection, a missing database,
		/// missing version rows or a version too old. Service and SQL errors propagate as
		/// exceptions.
		/// </summary>
		public bool Install(bool isUse_Custom_ServerConnection, string customConnectionString)
		{
			SqlCommand cmd = new SqlCommand();
			string command = string.Empty;

			// Throws if the service cannot be started, so no connection is tried against a stopped
			// instance.
			ValidateService();

			int major;
			int revision;

			SqlConnection conn;

			if (isUse_Custom_ServerConnection == true)
			{
				isUse_Custom_ServerConnect = isUse_Custom_ServerConnection;
				customConnectionStr = customConnectionString;

				testingSQlConnectionResult = TestCustomSQLConnection();

				if (testingSQlConnectionResult == 0)
				{
					MessageBox.Show("Connect to TimeCost Sever failed. Please Contact 555-0100 for solve this problem.");
					return false;
				}

				// A new connection is opened here, not the one that was tested, which was already
				// closed.
				conn = new SqlConnection(customConnectionStr);

			}
			else 
			{
				isUse_Custom_ServerConnect = false;
				testingSQlConnectionResult = TestSQLConnection();

				if (testingSQlConnectionResult == 0)
				{
					MessageBox.Show("Connect to TimeCost Sever failed. Please Contact 555-0100 for solve this problem.");
					return false;
				}
				else if (testingSQlConnectionResult == 1)
				{
					// Uses the same login kind that just succeeded in TestSQLConnection.
					conn = new SqlConnection(MasterConnectionString);
				}
				else 
				{
					conn = new SqlConnection(MasterConnectionString2);
				}

			}

			conn.Open();

			try
			{
				// A custom connection skips the sysdatabases check and ChangeDatabase, so Version
				// is read in whatever database the custom string opens.
				if (isUse_Custom_ServerConnection == false)
				{
					command = "SELECT name FROM master.dbo.sysdatabases WHERE name = @name";
					cmd = new SqlCommand(command, conn);
					cmd.Parameters.AddWithValue("@name", (object)DatabaseName ?? DBNull.Value);

					if (cmd.ExecuteScalar() == null)
					{
						MessageBox.Show("Server not found");
						return false;
					}

					conn.ChangeDatabase(DatabaseName);
				}

				command = "SELECT Major FROM Version";
				cmd = new SqlCommand(command, conn);
				// ExecuteScalar returns the first column of the first row, or null when Version
				// has no rows.
				object obj = cmd.ExecuteScalar();
				if (obj == null)
				{
					MessageBox.Show("Version not found");
					return false;
 				}

				command = "SELECT Revision FROM Version";
				cmd = new SqlCommand(command, conn);
				object revisionObj = cmd.ExecuteScalar();
				if (revisionObj == null)
				{
					MessageBox.Show("Revision not found");
					return false;
				}

				// These casts need the Major and Revision columns to come back as int.
				major = (int)obj;
				revision = (int)revisionObj;

				// Each known release requires the one before it, one step at a time. For example,
				// 2016.1 is told to reach 2016.2, and 2016.2 is told to reach 2017.6. Versions
				// from 2024.4 upward match no branch and go on to the script loop.
				if (major < 2011)
				{
					MessageBox.Show("Please update the version for 2011.13 before you can run this Service pack.");
					return false;
				}
				else if ((major == 2011) && (revision < 13))
				{
					MessageBox.Show("Please update the version for 2011.13 before you can run this Service pack.");
					return false;
				}
				else if ((major == 2011) && (revision == 13))
				{
					MessageBox.Show("Please update the version for 2012.6 before you can run this Service pack.");
					return false;
				}
				else if ((major == 2012) && (revision < 6))
				{
					MessageBox.Show("Please update the version for 2012.6 before you can run this Service pack.");
					return false;
				}
				else if ((major == 2012) && (revision == 6))
				{
					MessageBox.Show("Please update the version for 2013.6 before you can run this Service pack.");
					return false;
				}
				else if ((major == 2013) && (revision < 6))
				{
					MessageBox.Show("Please update the version for 2013.6 before you can run this Service pack.");
					return false;
				}
				else if ((major == 2013) && (revision == 6))
				{
					MessageBox.Show("Please update the version for 2014.5 before you can run this Service pack.");
					return false;
				}
                else if ((major == 2014) && (revision < 5))
                {
                    MessageBox.Show("Please update the version for 2014.5 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2014) && (revision == 5))
                {
                    MessageBox.Show("Please update the version for 2015.5 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2015) && (revision < 5))
                {
                    MessageBox.Show("Please update the version for 2015.5 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2015) && (revision == 5))
                {
                    MessageBox.Show("Please update the version for 2016.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2016) && (revision < 2))
                {
                    MessageBox.Show("Please update the version for 2016.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2016) && (revision == 2))
                {
                    MessageBox.Show("Please update the version for 2017.6 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2017) && (revision < 6))
                {
                    MessageBox.Show("Please update the version for 2017.6 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2017) && (revision == 6))
                {
                    MessageBox.Show("Please update the version for 2018.3 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2018) && (revision < 3))
                {
                    MessageBox.Show("Please update the version for 2018.3 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2018) && (revision == 3))
                {
                    MessageBox.Show("Please update the version for 2019.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2019) && (revision < 2))
                {
                    MessageBox.Show("Please update the version for 2019.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2019) && (revision == 2))
                {
                    MessageBox.Show("Please update the version for 2020.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2020) && (revision < 2))
                {
                    MessageBox.Show("Please update the version for 2020.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2020) && (revision == 2))
                {
                    MessageBox.Show("Please update the version for 2021.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2021) && (revision < 2))
                {
                    MessageBox.Show("Please update the version for 2021.2 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2021) && (revision == 2))
                {
                    MessageBox.Show("Please update the version for 2022.5 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2022) && (revision < 5))
                {
                    MessageBox.Show("Please update the version for 2022.5 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2022) && (revision == 5))
                {
                    MessageBox.Show("Please update the version for 2023.1 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2023) && (revision < 1))
                {
                    MessageBox.Show("Please update the version for 2023.1 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2023) && (revision == 1))
                {
                    MessageBox.Show("Please update the version for 2024.4 before you can run this Service pack.");
                    return false;
                }
                else if ((major == 2024) && (revision < 4))
                {
                    MessageBox.Show("Please update the version for 2024.4 before you can run this Service pack.");
                    return false;
                }
                else if ((major == thisMajor) && (revision == 1))
                {
                    // A database at 2025.1 has its revision reset to thisRevision (0), so the loop
                    // below starts at revision 1 and runs that script again.
                    major = thisMajor;
                    revision = thisRevision;
                }
            }
			finally
			{
				// Closed before the scripts run, because InstallScript opens its own connection
				// for each script.
				conn.Close();
			}

            // Example: from 2024.4 this asks for 2024.5 through 2024.24, then 2025.1 through
            // 2025.24. Versions with no script return null from the subclass and are skipped.
            for (int i = major; i <= thisMajor; i++)
			{
				if (i == major)
				{
                    // Revisions are tried only up to 24 within any major.
                    for (int j = revision + 1; (j < 25); j++)
					{
						this.InstallScript(i, j);
					}
				}
				else
				{
                    for (int j = 1; (j < 25); j++)
					{
						this.InstallScript(i, j);
					}
				}
			}

			return true;
		}

        /// <summary>
        /// Opens a fresh connection for the script, using the custom string or the master login
        /// that Install recorded. Lines are then read until the source returns null. Directive
        /// lines are parsed here, and all other lines are sent to the server.
        /// </summary>
        private void InstallScript(int major, int revision)
        {
            ISqlScriptSource installScript = GetDatabaseInstallScript(major, revision);

            if (installScript != null)
            {
                SqlConnection conn;

                if (isUse_Custom_ServerConnect == true)
                {
                    conn = new SqlConnection(customConnectionStr);
                }
                else
                {
                    if (testingSQlConnectionResult == 1)
                    {
                        conn = new SqlConnection(MasterConnectionString);
                    }
                    else
                    {
                        conn = new SqlConnection(MasterConnectionString2);
                    }
                }

                // The connection starts in master, or in the custom string's database, until a USE
                // directive switches it.
                conn.Open();

                try
                {
                    SqlScriptLine nextLine = installScript.GetNextScriptLine();

                    while (nextLine != null)
                    {
                        // Blank lines are skipped after trimming.
                        string txtLine = nextLine.ScriptLine.Trim();

                        if (txtLine != string.Empty)
                        {
                            if (nextLine.Directive)
                            {
                                // The directive is uppercased before parsing, so the database name
                                // passed on is uppercase as well. For example, "use [Db1]" becomes
                                // "USE [DB1]", Substring(3) gives "[DB1]", and GetDBName returns
                                // "DB1".
                                txtLine = txtLine.ToUpper();

                                if (txtLine.StartsWith("USE"))
                                {
                                    string dbName = txtLine.Substring(3).Trim();
                                    conn.ChangeDatabase(GetDBName(dbName));
                                }
                            }
                            else
                            {
                                // Each non-directive line is sent as a single batch, with a
                                // 1200-second timeout.
                                SqlCommand command = new SqlCommand(txtLine, conn);
                                command.CommandTimeout = 1200;
                                command.ExecuteNonQuery();
                            }
                        }

                        nextLine = installScript.GetNextScriptLine();
                    }
                }
                catch (Exception ex)
                {
                    // An error whose message mentions switching between databases ends this script
                    // quietly, and the outer loop moves on to the next version. Every other error
                    // is rethrown, which stops Install.
                    if (!ex.Message.Contains("switch between databases."))
                    {
                        throw new Exception(ex.Message, ex);
                    }
                    else
                    {
                        return;
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
        }

		/// <summary>
		/// The number of seconds ValidateService waits for the service to reach Running after
		/// starting it.
		/// </summary>
		protected virtual int ServiceWaitTime{get{return 300;}}

		public virtual string MasterConnectionString
		{
			get
			{
				// Connects to master on the local named instance with Windows login and no
				// pooling. TestSQLConnection tries this first.
				return String.Format(@"Data Source=(local)\{0};Database=master;Integrated Security=SSPI;Pooling=False", InstanceName);
 			}
		}

		public virtual string MasterConnectionString2
		{
			get
			{
				// The fallback master connection, logging in as sa by user ID and password.
				return String.Format(@"Pooling=False;Data Source=(local)\{0};Initial Catalog=master;User ID=sa;Password=YOUR_SA_PASSWORD", InstanceName);
			}
		}

		public virtual string ConnectionString
		{
			get
			{
				// Same integrated login as MasterConnectionString, but aimed at DatabaseName
				// instead of master.
				return String.Format(@"Data Source=(local)\{0};Database={1};Integrated Security=SSPI;Pooling=False", InstanceName, DatabaseName);
			}
		}

		protected void ValidateService()
		{
			try
			{
				// A named instance's service is called MSSQL$ followed by the instance name.
				using (ServiceController svcController = new ServiceController("MSSQL$" + InstanceName))
				{
					if (svcController.Status != ServiceControllerStatus.Running)
					{
						svcController.Start();

						DateTime startTime = DateTime.Now;
						// Polls every 2 seconds until Running or until ServiceWaitTime seconds
						// have passed. With the default 300, that is about 150 polls.
						while ((DateTime.Now - startTime).TotalSeconds <= ServiceWaitTime)
						{
							Thread.Sleep(2000);
							svcController.Refresh();

							if (svcController.Status == ServiceControllerStatus.Running)
							{
								break;
							}
						}

						// Checked again after the loop because the wait may have run out between
						// polls.
						svcController.Refresh();
						if (svcController.Status != ServiceControllerStatus.Running)
						{
							throw new Exception("MSSQL Server takes too long to start");
						}
					}
				}
			}
			catch (Exception error)
			{
				// Every failure is rewrapped with this prefix, including the timeout above and a
				// missing service.
				throw new Exception("Unable to access MSSQL Server: " + error.Message, error);
			}
		}

		protected string LoadManifestResource(string name)
		{
			// GetCallingAssembly is the assembly of the method that called this one, so a subclass
			// in another assembly reads its own embedded resources. A missing resource returns
			// null.
			Assembly assembly = Assembly.GetCallingAssembly();
			if (assembly.GetManifestResourceInfo(name) != null)
			{
				using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(name)))
				{
					return reader.ReadToEnd();
				}
			}
			else
				return null;
		}

	}
}
