using System.Management.Automation.Runspaces;

namespace PowerShellInterop
{
	/// <summary>
	/// A PowerShell session of the host: one runspace that lives as long as the session.
	/// </summary>
	internal class ManagedPowerShellSession
	{
		private readonly Runspace runspace;

		public ManagedPowerShellSession()
		{
			runspace = RunspaceFactory.CreateRunspace();
			runspace.Open();
		}
	}
}
