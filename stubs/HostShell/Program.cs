// Stand-in for the host shell, a Windows program that this machine lacks. It does the host's part
// and no more: it hands the module its command and variable interfaces, opens one session, runs
// each line of standard input in it as a PowerShell command, prints the reply where there is one,
// and closes the session at the end of input.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PowerShellInterop;

internal static unsafe class Program
{
	// The command interface: runs the text with /bin/sh -c and returns what it printed.
	[UnmanagedCallersOnly]
	private static char* RunCommand(char* command)
	{
		ProcessStartInfo start = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true };
		start.ArgumentList.Add("-c");
		start.ArgumentList.Add(new string(command));
		using Process process = Process.Start(start);
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return (char*)Marshal.StringToCoTaskMemUni(output);
	}

	// The variable interface: expands %NAME% references to environment variables.
	[UnmanagedCallersOnly]
	private static char* ExpandVariables(char* expression)
	{
		return (char*)Marshal.StringToCoTaskMemUni(Environment.ExpandEnvironmentVariables(new string(expression)));
	}

	private static void Main()
	{
		Module1.TCCPowerShell_Initialize((delegate* unmanaged<char*, char*>)&RunCommand, (delegate* unmanaged<char*, char*>)&ExpandVariables);
		NativePowerShellSession* session = Module1.TCCPowerShell_CreateSession();
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			fixed (char* command = line)
			{
				char* reply = Module1.TCCPowerShell_Execute(session, command);
				string text = new string(reply);
				if (text.Length > 0)
				{
					Console.WriteLine(text);
				}
				Module1.TCCPowerShell_FreeString(reply);
			}
		}
		Module1.TCCPowerShell_CloseSession(session);
	}
}
