using System.Runtime.InteropServices;

namespace ModuleRuntime
{
	/// <summary>
	/// Eight bytes that hold a GCHandle to a message string.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct MessageHandleRoot
	{
	}
}
