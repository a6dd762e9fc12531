/*
 * Checks that the main window gates installing on accepting the terms, and how `SqlScriptText`
 * splits text into directives and batches.
 */
using System;
using System.Windows.Forms;
using Util.Sql;
using Xunit;

namespace TCSSP.Tests
{
	public class WindowAndScriptTests
	{
		[Fact]
		public void MainWindowShowsTermsAndEnablesInstallOnceAccepted()
		{
			using (frmMain form = new frmMain())
			{
				form.Show();
				TextBox terms = (TextBox)form.Controls["txtTerms"];
				Assert.True(terms.ReadOnly);
				Assert.StartsWith("Terms and conditions", terms.Text);
				Assert.False(form.Controls["btnInstall"].Enabled);

				((CheckBox)form.Controls["chkAccept"]).Checked = true;
				Assert.True(form.Controls["btnInstall"].Enabled);
			}
		}

		[Fact]
		public void ScriptSplitsIntoBatchesAndDirectives()
		{
			// "use" matches case-insensitively and comes out first as a directive. The two UPDATE
			// lines form one batch, closed by "Go". "GOTO_TABLE" fails the word boundary after GO,
			// so it becomes a final batch.
			SqlScriptText script = new SqlScriptText("use [TCDB]\nUPDATE Version\nSET Major = 2025\nGo\nGOTO_TABLE\n");

			SqlScriptLine use = script.GetNextScriptLine();
			SqlScriptLine batch = script.GetNextScriptLine();
			SqlScriptLine go = script.GetNextScriptLine();
			SqlScriptLine last = script.GetNextScriptLine();

			Assert.Equal(new object[] { "use [TCDB]", true }, new object[] { use.ScriptLine, use.Directive });
			Assert.Equal("UPDATE Version" + Environment.NewLine + "SET Major = 2025" + Environment.NewLine, batch.ScriptLine);
			Assert.False(batch.Directive);
			Assert.Equal(new object[] { "Go", true }, new object[] { go.ScriptLine, go.Directive });
			// A batch keeps the line break after each of its lines, even a lone last one.
			Assert.Equal(new object[] { "GOTO_TABLE" + Environment.NewLine, false }, new object[] { last.ScriptLine, last.Directive });
			Assert.Null(script.GetNextScriptLine());
		}
	}
}
