namespace ModuleRuntime
{
	/// <summary>
	/// The throw information of a native exception; only its pointer type is used.
	/// </summary>
	internal struct _s__ThrowInfo
	{
	}

	/// <summary>
	/// The exception and context records of a native exception; only its pointer type is used.
	/// </summary>
	internal struct _EXCEPTION_POINTERS
	{
	}
}
