using System.Runtime.InteropServices;

namespace PowerShellInterop
{
	/// <summary>
	/// Eight bytes that hold a GCHandle to a ManagedPowerShellSession.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct SessionHandleRoot
	{
	}
}
