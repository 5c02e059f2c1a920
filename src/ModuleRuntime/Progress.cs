namespace ModuleRuntime
{
	/// <summary>
	/// The progress of one start-up step of the module.
	/// </summary>
	internal enum Progress
	{
		NotStarted,
		Started,
		Finished
	}
}
