using System;
using System.Collections.Generic;

namespace ModuleRuntime
{
	/// <summary>
	/// Runs the module's tear-down handlers when the process exits, the last added first.
	/// </summary>
	internal class ModuleUninitializer
	{
		internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

		private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

		private ModuleUninitializer()
		{
			AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
		}

		internal void AddHandler(EventHandler handler)
		{
			handlers.Push(handler);
		}

		private void OnProcessExit(object sender, EventArgs e)
		{
			while (handlers.Count > 0)
			{
				handlers.Pop()(sender, e);
			}
		}
	}
}
