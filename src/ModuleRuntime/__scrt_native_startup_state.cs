namespace ModuleRuntime
{
	/// <summary>
	/// The state of the native start-up; this build holds no native code, so it stays uninitialized.
	/// </summary>
	internal enum __scrt_native_startup_state
	{
		uninitialized
	}
}
