using System.Runtime.InteropServices;

namespace PowerShellInterop
{
	/// <summary>
	/// A session as the host holds it; its first eight bytes are the SessionHandleRoot of the managed
	/// session (see Module1.InitializeSession).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct NativePowerShellSession
	{
	}
}
