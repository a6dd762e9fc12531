/*
 * Yields install script lines one at a time; null ends the script.
 */
namespace Util.Sql
{
	public interface ISqlScriptSource
	{
		SqlScriptLine GetNextScriptLine();
	}
}
