using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace PowerShellInterop
{
	/// <summary>
	/// A PowerShell session of the host: one runspace that lives as long as the session, so
	/// variables and functions stay from one command to the next.
	/// </summary>
	internal class ManagedPowerShellSession : IDisposable
	{
		private readonly Runspace runspace;

		public ManagedPowerShellSession()
		{
			runspace = RunspaceFactory.CreateRunspace();
			runspace.Open();
		}

		/// <summary>
		/// Runs the command and returns the text of its results, then of its errors, one a line; a
		/// command that stops with an error returns that error's message.
		/// </summary>
		public string Execute(string command)
		{
			StringBuilder output = new StringBuilder();
			using (PowerShell powerShell = PowerShell.Create())
			{
				powerShell.Runspace = runspace;
				powerShell.AddScript(command);
				try
				{
					foreach (PSObject result in powerShell.Invoke())
					{
						Module1.AppendOutputLine(output, Module1.ResultToString(result));
					}
					foreach (ErrorRecord error in powerShell.Streams.Error)
					{
						Module1.AppendOutputLine(output, error.ToString());
					}
				}
				catch (RuntimeException exception)
				{
					Module1.AppendOutputLine(output, exception.Message);
				}
			}
			return output.ToString();
		}

		public void Dispose()
		{
			runspace.Dispose();
		}
	}
}
