/*
 * Drives a session only through the exports, as the host shell does. It checks that state persists
 * between commands, that results and errors come back as text, and that closing disposes the
 * runspace.
 */
using System;
using System.Management.Automation.Runspaces;
using PowerShellInterop;
using Xunit;

public unsafe class SessionTests
{
	// Runs a command through the exports as the host does, and releases the reply.
	internal static string Execute(NativePowerShellSession* session, string command)
	{
		// fixed pins the string so the pointer stays valid while the export reads it.
		fixed (char* text = command)
		{
			char* reply = Module1.TCCPowerShell_Execute(session, text);
			try
			{
				return new string(reply);
			}
			finally
			{
				// The reply is copied into a managed string before it is freed, and the finally
				// frees it even if the copy fails.
				Module1.TCCPowerShell_FreeString(reply);
			}
		}
	}

	[Fact]
	public void SessionKeepsVariablesReturnsResultsAndErrorsAndCloses()
	{
		NativePowerShellSession* session = Module1.TCCPowerShell_CreateSession();
		// The managed session is fetched before closing so that its use after close can be
		// checked.
		ManagedPowerShellSession managed = Module1.GetManagedSession((SessionHandleRoot*)session);

		// An assignment outputs nothing, so the reply is empty.
		Assert.Equal(string.Empty, Execute(session, "$n = 6 * 7"));
		Assert.Equal("n is 42", Execute(session, "\"n is $n\""));
		Assert.Equal("1" + Environment.NewLine + "2" + Environment.NewLine + "3", Execute(session, "1..3"));
		// A terminating error's message is the whole reply.
		Assert.Equal("x", Execute(session, "throw 'x'"));
		// Results come before errors, so 'out' precedes Write-Error's message.
		Assert.Equal("out" + Environment.NewLine + "bad", Execute(session, "'out'; Write-Error 'bad'"));
		// The text holds a typographic and a straight quote, and once escaped and wrapped in
		// single quotes it evaluates back to itself.
		Assert.Equal("it’s 'so'", Execute(session, "'" + Module1.EscapeSingleQuotes("it’s 'so'") + "'"));

		Module1.TCCPowerShell_CloseSession(session);
		Assert.ThrowsAny<InvalidRunspaceStateException>(() => managed.Execute("1"));
	}
}
