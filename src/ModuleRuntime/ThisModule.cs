namespace ModuleRuntime
{
	/// <summary>
	/// Empty type that marks this module (see Module1.GetThisModuleHandle).
	/// </summary>
	internal class ThisModule
	{
	}
}
