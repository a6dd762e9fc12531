using System;
using Util.Sql;

namespace TCSSP
{
	/// <summary>
	/// The pack's installer: brings TCDB on the TCSS instance up with the scripts embedded
	/// under Scripts, one per revision.
	/// </summary>
	public class TCSSInstaller : SqlDatabaseInstaller
	{
		public override string InstanceName{get{return "TCSS";}}
		public override string DatabaseName{get{return "TCDB";}}

		protected override ISqlScriptSource GetDatabaseInstallScript(int major, int revision)
		{
			string script = LoadManifestResource(String.Format("TCSSP.Scripts.{0}.{1}.sql", major, revision));

			return script == null ? null : new SqlScriptText(script);
		}
	}
}
