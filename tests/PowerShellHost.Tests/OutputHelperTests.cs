/*
 * Checks the text helpers that turn a command's results into its reply.
 */
using System;
using System.Management.Automation;
using System.Text;
using Xunit;

public class OutputHelperTests
{
	[Fact]
	public void OutputLinesSkipEmptyValuesTrimLineEndsAndUnwrapResults()
	{
		StringBuilder builder = new StringBuilder();
		// Null and empty values add nothing. Each other value loses its trailing line ends and is
		// joined to the previous one with Environment.NewLine, while an inner "\n" stays.
		Module1.AppendOutputLine(builder, null);
		Module1.AppendOutputLine(builder, "a\r\n\r\n");
		Module1.AppendOutputLine(builder, "");
		Module1.AppendOutputLine(builder, "b\nc\n");
		Assert.Equal("a" + Environment.NewLine + "b\nc", builder.ToString());
		Assert.Equal(string.Empty, Module1.TrimLineEnd(null));

		// A PSObject wrapped in another is unwrapped down to its base value before it becomes
		// text.
		Assert.Equal("text", Module1.ResultToString(new PSObject(new PSObject("text"))));
		Assert.Equal("42", Module1.ResultToString(PSObject.AsPSObject(42)));
	}
}
