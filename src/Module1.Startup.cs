using System;
using System.Runtime.InteropServices;
using System.Security;
using ModuleRuntime;

internal partial class Module1
{
	// Reasons 0 and 1 belong to a native DLL entry point, which this module never runs inside.
	internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

	internal static __scrt_native_startup_state __scrt_current_native_startup_state;

	// ab: the per-process step ran; ah: native start-up ran; ae: native start-up ran from the
	// module's own constructor; z: start-up finished.
	internal static bool ab;

	internal static bool ah;

	internal static bool ae;

	internal static bool z;

	// How many domains started the module.
	internal static int ac;

	// The process exit list: begin and end, stored encoded, and its capacity.
	internal unsafe static delegate*<void>* au;

	internal unsafe static delegate*<void>* ay;

	internal static ulong ax;

	static unsafe Module1()
	{
		LanguageSupport languageSupport;
		CreateLanguageSupport(&languageSupport);
		try
		{
			InitializeLanguageSupport(&languageSupport);
		}
		finally
		{
			DestroyLanguageSupport(&languageSupport);
		}
	}

	// The module has per-process start-up work: its process exit list.
	internal static bool bt()
	{
		return true;
	}

	// This build holds no native code, so there is no native start-up work.
	internal static bool bu()
	{
		return false;
	}

	[SecurityCritical]
	internal unsafe static void cm(LanguageSupport* languageSupport)
	{
		isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
		if (isDefaultDomain)
		{
			InitializeDefaultDomain(languageSupport);
		}
		perAppDomainInitProgress = Progress.Started;
		_initatexit_app_domain();
		perAppDomainInitProgress = Progress.Finished;
		domainInitialized = 1;
		RegisterUninitializer(languageSupport);
		z = true;
	}

	[SecurityCritical]
	internal static void bx()
	{
		if (NeedsNativeInitialization())
		{
			perProcessInitProgress = Progress.Started;
			_initatexit_m();
			ab = true;
			perProcessInitProgress = Progress.Finished;
		}
	}

	[SecurityCritical]
	internal unsafe static void cp()
	{
		if (ab)
		{
			UninitializeDefaultDomain(null);
		}
	}

	[SecurityCritical]
	internal unsafe static void _exit_callback()
	{
		RunExitList(ref au, ref ay, ref ax);
	}

	[SecurityCritical]
	internal unsafe static void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
	}

	// Calls the entries of an exit list, the last first, frees its block and releases the domain
	// handle that its _initatexit_ function acquired; a list never set up is left alone.
	private unsafe static void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref ulong size)
	{
		if (begin == null)
		{
			return;
		}
		delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
		delegate*<void>* last = (delegate*<void>*)DecodePointer(end);
		while (last > first)
		{
			last--;
			(*last)();
		}
		Marshal.FreeHGlobal((IntPtr)first);
		begin = null;
		end = null;
		size = 0uL;
		ReleaseDomainHandle();
	}

	[SecurityCritical]
	internal unsafe static void db(object value)
	{
		domainHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	[SecurityCritical]
	internal static ValueType dc()
	{
		return GetDomainHandle();
	}

	[SecurityCritical]
	internal unsafe static void dd()
	{
		GCHandle.FromIntPtr(new IntPtr(domainHandle)).Free();
		domainHandle = null;
	}
}
