namespace Util.Sql
{
	/// <summary>
	/// One item of a script: a batch of SQL text, or a directive line such as GO or USE.
	/// </summary>
	public class SqlScriptLine
	{
		private string scriptLine;
		private bool directive;

		public SqlScriptLine(string scriptLine, bool directive)
		{
			this.scriptLine = scriptLine;
			this.directive = directive;
		}

		public string ScriptLine{get{return scriptLine;}}
		public bool Directive{get{return directive;}}
	}
}
