using System;

namespace ModuleRuntime
{
	/// <summary>
	/// Thrown when the module fails to start; the message names the last start-up step reached.
	/// </summary>
	internal class ModuleLoadException : Exception
	{
		public ModuleLoadException(string message)
			: base(message)
		{
		}

		public ModuleLoadException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
