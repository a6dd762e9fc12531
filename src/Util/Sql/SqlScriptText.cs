using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Util.Sql
{
	/// <summary>
	/// Splits a script's text into items: a line whose first word is GO or USE is a directive of
	/// its own, and the lines between directives make one batch, line breaks kept.
	/// </summary>
	public class SqlScriptText : ISqlScriptSource
	{
		private StringReader reader;
		private string nextDirective;

		public SqlScriptText(string script)
		{
			reader = new StringReader(script);
		}

		public SqlScriptLine GetNextScriptLine()
		{
			StringBuilder batch = new StringBuilder();
			string line;

			if (nextDirective != null)
			{
				line = nextDirective;
				nextDirective = null;
				return new SqlScriptLine(line, true);
			}

			while ((line = reader.ReadLine()) != null)
			{
				if (Regex.IsMatch(line, @"^\s*(GO|USE)\b", RegexOptions.IgnoreCase))
				{
					if (batch.Length == 0)
					{
						return new SqlScriptLine(line, true);
					}

					nextDirective = line;
					break;
				}

				batch.AppendLine(line);
			}

			return batch.Length > 0 ? new SqlScriptLine(batch.ToString(), false) : null;
		}
	}
}
