using System;
using System.Runtime.InteropServices;
using PowerShellInterop;

internal partial class Module1
{
	// The host's command and variable interfaces, null until the host hands them over. Each takes a
	// null-terminated UTF-16 text and returns a UTF-16 text allocated with CoTaskMem.
	internal unsafe static void* l;

	internal unsafe static void* k;

	internal unsafe static string ba(string text, void* entry, string notInitializedMessage, string emptyMessage)
	{
		if (entry == null)
		{
			throw new InvalidOperationException(notInitializedMessage);
		}
		if (string.IsNullOrEmpty(text))
		{
			throw new ArgumentException(emptyMessage);
		}
		char* input = ToCoTaskMemString(text);
		char* reply = null;
		try
		{
			reply = ((delegate* unmanaged<char*, char*>)entry)(input);
			return TrimLineEnd(new string(reply));
		}
		finally
		{
			TCCPowerShell_FreeString(reply);
			TCCPowerShell_FreeString(input);
		}
	}

	// The exports that the host calls.
	internal unsafe static void TCCPowerShell_Initialize(void* command, void* variables)
	{
		l = command;
		k = variables;
	}

	internal unsafe static NativePowerShellSession* TCCPowerShell_CreateSession()
	{
		NativePowerShellSession* session = (NativePowerShellSession*)Marshal.AllocHGlobal(sizeof(NativePowerShellSession));
		return InitializeSession(session);
	}

	// The reply is released by the host with TCCPowerShell_FreeString.
	internal unsafe static char* TCCPowerShell_Execute(NativePowerShellSession* session, char* command)
	{
		return ToCoTaskMemString(GetManagedSession((SessionHandleRoot*)session).Execute(new string(command)));
	}

	internal unsafe static void TCCPowerShell_CloseSession(NativePowerShellSession* session)
	{
		GetManagedSession((SessionHandleRoot*)session).Dispose();
		FreeSessionRoot((SessionHandleRoot*)session);
		Marshal.FreeHGlobal((IntPtr)session);
	}
}
