/*
 * Checks the path from PowerShell code back to the host. Echo and Expand stand in for the command
 * and variable interfaces, and PowerShellHost.InvokeCommand and ExpandValue call them. Their
 * replies or error messages come back as text, whether called directly or from inside a session.
 */
using System;
using System.Runtime.InteropServices;
using PowerShellInterop;
using TakeCommand;
using Xunit;

// The only test class that sets or reads Module1.l and Module1.k: xunit runs classes in parallel.
public unsafe class HostInterfaceTests
{
	/// <summary>
	/// Echo's reply ends in two CRLF pairs, so the tests can see the trailing line ends trimmed
	/// off.
	/// </summary>
	[UnmanagedCallersOnly]
	private static char* Echo(char* text)
	{
		return (char*)Marshal.StringToCoTaskMemUni("echo " + new string(text) + "\r\n\r\n");
	}

	[UnmanagedCallersOnly]
	private static char* Expand(char* expression)
	{
		return (char*)Marshal.StringToCoTaskMemUni("value of " + new string(expression));
	}

	[Fact]
	public void InvokeCommandWithoutInterfaceSaysItIsNotInitialized()
	{
		// Clearing l first keeps the result from depending on an earlier test in this class that
		// set it.
		Module1.l = null;
		InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => PowerShellHost.InvokeCommand("dir"));
		Assert.EndsWith("command interface is not initialized.", error.Message);
	}

	[Fact]
	public void InvokeCommandRefusesEmptyTextAndTrimsTheReply()
	{
		Module1.l = (delegate* unmanaged<char*, char*>)&Echo;
		ArgumentException error = Assert.Throws<ArgumentException>(() => PowerShellHost.InvokeCommand(""));
		Assert.EndsWith("command cannot be null or empty.", error.Message);
		// Echo returns "echo dir\r\n\r\n", and trimming leaves "echo dir".
		Assert.Equal("echo dir", PowerShellHost.InvokeCommand("dir"));
	}

	[Fact]
	public void SessionCommandsCallBackIntoTheHostInterfaces()
	{
		// Expand returns its input unexpanded, so the test sees '%HOME%' reach k exactly as
		// written.
		Module1.TCCPowerShell_Initialize((delegate* unmanaged<char*, char*>)&Echo, (delegate* unmanaged<char*, char*>)&Expand);
		NativePowerShellSession* session = Module1.TCCPowerShell_CreateSession();
		try
		{
			Assert.Equal("echo dir", SessionTests.Execute(session, "[TakeCommand.PowerShellHost]::InvokeCommand('dir')"));
			Assert.Equal("value of %HOME%", SessionTests.Execute(session, "[TakeCommand.PowerShellHost]::ExpandValue('%HOME%')"));
			// Inside a session the ArgumentException stops the command, so its message comes back
			// in the reply text instead of being thrown.
			Assert.Contains("command cannot be null or empty.", SessionTests.Execute(session, "[TakeCommand.PowerShellHost]::InvokeCommand('')"));
		}
		finally
		{
			// Closing in finally frees the runspace and the unmanaged block even when an assertion
			// fails.
			Module1.TCCPowerShell_CloseSession(session);
		}
	}
}
