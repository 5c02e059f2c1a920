/*
 * Both public methods pass their input to Module1.ba, differing only in the Module1 field given
 * and the two error messages supplied.
 */
namespace TakeCommand
{
	public static class PowerShellHost
	{
		public unsafe static string InvokeCommand(string command)
		{
			return Module1.ba(command, Module1.l, "Take Command command interface is not initialized.", "Take Command command cannot be null or empty.");
		}

		public unsafe static string ExpandValue(string expression)
		{
			return Module1.ba(expression, Module1.k, "Take Command variable interface is not initialized.", "Take Command variable expression cannot be null or empty.");
		}
	}
}
