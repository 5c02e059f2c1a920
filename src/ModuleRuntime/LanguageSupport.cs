using System.Runtime.InteropServices;

namespace ModuleRuntime
{
	/// <summary>
	/// The start-up's state on the stack; its first eight bytes hold a GCHandle to the current error
	/// message, read through MessageHandleRoot.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct LanguageSupport
	{
	}
}
