using System;

namespace ModuleRuntime
{
	/// <summary>
	/// Thrown when the clean-up after a failed start-up fails too; it keeps both exceptions.
	/// </summary>
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
			: base(message, innerException)
		{
			NestedException = nestedException;
		}

		public Exception NestedException { get; }
	}
}
