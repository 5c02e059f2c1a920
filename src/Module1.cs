/*
 * Connects native callers to a PowerShell runtime and manages the module's start-up and shutdown.
 * PowerShell results become text, strings are copied into COM task memory, and managed objects
 * stay alive for native code through GCHandles stored in the first 8 bytes of native structs.
 * InitializeLanguageSupport increments ac before running cm. Each load stage first writes its
 * failure message into a GCHandle-rooted string, so a load error reports the last stage reached.
 * DomainUnload and Cleanup decrement ac and run exit callbacks, and the domain handle is
 * reference-counted through AcquireDomainHandle and ReleaseDomainHandle.
 */
using System;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using ModuleRuntime;
using PowerShellInterop;

internal partial class Module1
{
	/// <summary>
	/// Set to 1 by the first DomainUnload that gets past its guard; Interlocked.Exchange makes sure
	/// only one caller does the unload work.
	/// </summary>
	[FixedAddressValueType]
	internal static int domainUninitialized;

	[FixedAddressValueType]
	internal static Progress nativeInitProgress;

	[FixedAddressValueType]
	internal static Progress perProcessInitProgress;

	[FixedAddressValueType]
	internal static int domainInitialized;

	[FixedAddressValueType]
	internal static bool isDefaultDomain;

	[FixedAddressValueType]
	internal static Progress vtableInitProgress;

	[FixedAddressValueType]
	internal static Progress perAppDomainInitProgress;

	/// <summary>
	/// Counts AddDomainReference calls not yet matched by ReleaseDomainReference; it is reset to 0
	/// whenever a new domain handle is created.
	/// </summary>
	[FixedAddressValueType]
	internal static int domainHandleRefCount;

	/// <summary>
	/// Raw GCHandle value, or null when there is none; GetDomainHandle rebuilds the handle from it.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* domainHandle;

	/// <summary>
	/// Begin and end are set to the same encoded pointer when the list is created, and the size is
	/// its slot capacity.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// Values stored with EncodePointer must go through DecodePointer before they can be used as
	/// addresses.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* DecodePointer(void* _Ptr);

	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* EncodePointer(void* _Ptr);

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxQueryExceptionSize();

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __CxxDetectRethrow(void* p0);

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void delete(void* p0);

	[DllImport("ole32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void CoTaskMemFree(void* p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* @new(ulong p0);

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* _getFiberPtrId();

	[DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint p0);

	[DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	/// <summary>
	/// Null or empty input becomes an empty string, so the caller always gets a real buffer holding
	/// at least the terminator. The caller owns that buffer and must release it with
	/// TCCPowerShell_FreeString.
	/// </summary>
	internal unsafe static char* ToCoTaskMemString(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			value = string.Empty;
		}
		IntPtr buffer = Marshal.StringToCoTaskMemUni(value);
		return (char*)buffer.ToPointer();
	}

	/// <summary>
	/// Removes every trailing CR and LF: "a\r\n\n" becomes "a". Null gives an empty string.
	/// </summary>
	internal static string TrimLineEnd(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}
		return value.TrimEnd('\r', '\n');
	}

	/// <summary>
	/// Puts a newline only between entries and skips empty values, so adding "x\r\n", "" and "y"
	/// gives "x", a newline, then "y", with no blank line and no trailing newline.
	/// </summary>
	internal static void AppendOutputLine(StringBuilder builder, string value)
	{
		if (!string.IsNullOrEmpty(value))
		{
			if (builder.Length > 0)
			{
				builder.AppendLine();
			}
			builder.Append(TrimLineEnd(value));
		}
	}

	/// <summary>
	/// Unwraps nested PSObjects recursively and returns strings unchanged. Any other value goes
	/// through PowerShell's own string conversion, and if that throws, the wrapper's ToString() is
	/// returned instead. A null result or null base object gives an empty string.
	/// </summary>
	internal static string ResultToString(PSObject result)
	{
		if (object.ReferenceEquals(result, null))
		{
			return string.Empty;
		}
		object baseObject = result.BaseObject;
		if (object.ReferenceEquals(baseObject, null))
		{
			return string.Empty;
		}
		if (baseObject is PSObject nested)
		{
			return ResultToString(nested);
		}
		if (baseObject is string text)
		{
			return text;
		}
		try
		{
			return LanguagePrimitives.ConvertTo<string>(baseObject);
		}
		catch (Exception)
		{
			return result.ToString();
		}
	}

	internal static string EscapeSingleQuotes(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}
		// Doubling a single quote is how PowerShell escapes it inside a single-quoted literal:
		// O'Brien becomes O''Brien. The typographic quotes (‘ ’ ‚ ‛) end the literal too.
		return CodeGeneration.EscapeSingleQuotedStringContent(value);
	}

	/// <summary>
	/// The native struct holds only the handle value in its first 8 bytes. The
	/// ManagedPowerShellSession stays reachable until FreeSessionRoot frees that handle.
	/// </summary>
	internal unsafe static NativePowerShellSession* InitializeSession(NativePowerShellSession* session)
	{
		IntPtr handle = (IntPtr)GCHandle.Alloc(new ManagedPowerShellSession());
		*(long*)session = (long)handle;
		return session;
	}

	/// <summary>
	/// Null is ignored. Anything else must come from ToCoTaskMemString or another CoTaskMem
	/// allocation.
	/// </summary>
	internal unsafe static void TCCPowerShell_FreeString(char* pszValue)
	{
		if (pszValue != null)
		{
			CoTaskMemFree(pszValue);
		}
	}

	/// <summary>
	/// Reads the handle from the first 8 bytes of the root. A zero slot, as left by
	/// FreeSessionRoot, cannot be turned back into a handle.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static ManagedPowerShellSession GetManagedSession(SessionHandleRoot* root)
	{
		IntPtr handle = new IntPtr(*(long*)root);
		return (ManagedPowerShellSession)((GCHandle)handle).Target;
	}

	/// <summary>
	/// Zeroing the slot after Free means a later read finds 0 instead of a handle that has already
	/// been released.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeSessionRoot(SessionHandleRoot* root)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)root = 0L;
	}

	/// <summary>
	/// Keeps both exceptions: the failure that stopped the load, and the one raised while cleaning
	/// up after it.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterUnloadHandler(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Returns false when the recorded reason is 0 or 1, and true for any other value.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		switch (__scrt_native_dllmain_reason)
		{
		default:
			return true;
		case 0u:
		case 1u:
			return false;
		}
	}

	[SecuritySafeCritical]
	internal unsafe static int DoNothing(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsNativeInitialization()
	{
		// True if bt() holds and ab is clear, or if bu() holds, ah is clear and native start-up is
		// still uninitialized. Clearing ab and ah in UninitializeDefaultDomain can therefore make
		// this true again.
		return (bt() && !ab) || (bu() && !ah && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool GetInitializationFlag()
	{
		return z;
	}

	/// <summary>
	/// Each resetter returns one piece of per-domain state to its starting value and touches no
	/// other field.
	/// </summary>
	internal static void ResetDomainInitialized()
	{
		domainInitialized = 0;
	}

	internal static void ResetDomainUninitialized()
	{
		domainUninitialized = 0;
	}

	internal static void ResetIsDefaultDomain()
	{
		isDefaultDomain = false;
	}

	internal static void ResetVtableInitProgress()
	{
		vtableInitProgress = Progress.NotStarted;
	}

	internal static void ResetNativeInitProgress()
	{
		nativeInitProgress = Progress.NotStarted;
	}

	internal static void ResetPerAppDomainInitProgress()
	{
		perAppDomainInitProgress = Progress.NotStarted;
	}

	internal static void ResetPerProcessInitProgress()
	{
		perProcessInitProgress = Progress.NotStarted;
	}

	[SecuritySafeCritical]
	internal unsafe static void InitializeDefaultDomain(LanguageSupport* languageSupport)
	{
		// The message is set before bx runs. If bx throws, the catch in InitializeLanguageSupport
		// reads this text as the load-failure message.
		SetRootString((MessageHandleRoot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		bx();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void RegisterUninitializer(LanguageSupport* languageSupport)
	{
		// The failure message is updated before DomainUnload is added to the module's unload
		// handlers.
		SetRootString((MessageHandleRoot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUnloadHandler(DomainUnload);
	}

	[SecurityCritical]
	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	[SecurityCritical]
	internal unsafe static int UninitializeDefaultDomain(void* cookie)
	{
		// Runs the exit callback and then clears the start-up flags. _cexit runs, and native state
		// goes back to uninitialized, only when ae was set; ae is cleared so this happens once.
		_exit_callback();
		ab = false;
		if (ae)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			ae = false;
		}
		ah = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[PrePrepareMethod]
	internal static void DomainUnload(object sender, EventArgs e)
	{
		// Runs only after initialization, and only for the first caller. Then ac is decremented
		// and the app exit callback runs. If ac was 2 it becomes 1 and only the callback runs; if
		// it was 1 it becomes 0 and cp runs after the callback.
		if (domainInitialized != 0 && Interlocked.Exchange(ref domainUninitialized, 1) == 0)
		{
			bool lastDomain = Interlocked.Decrement(ref ac) == 0;
			RunAppExitCallback();
			if (lastDomain)
			{
				cp();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void Cleanup(LanguageSupport* languageSupport, Exception innerException)
	{
		try
		{
			// Undoes the increment made in InitializeLanguageSupport, using the same zero test as
			// DomainUnload. An exception here is wrapped together with the original load error.
			if (Interlocked.Decrement(ref ac) == 0)
			{
				RunAppExitCallback();
				cp();
			}
			else
			{
				RunAppExitCallback();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedModuleLoadException(innerException, nestedException);
		}
	}

	[SecurityCritical]
	internal unsafe static LanguageSupport* CreateLanguageSupport(LanguageSupport* languageSupport)
	{
		// Gives the message root an empty handle. SetRootString and GetRootString need this to
		// have run first, because they cast the stored slot back to a handle.
		AllocRootString((MessageHandleRoot*)languageSupport);
		return languageSupport;
	}

	[SecurityCritical]
	internal unsafe static void DestroyLanguageSupport(LanguageSupport* languageSupport)
	{
		FreeRootString((MessageHandleRoot*)languageSupport);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void InitializeLanguageSupport(LanguageSupport* languageSupport)
	{
		bool registered = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// This default message is in place before any stage runs, in case the failure comes
			// before a stage sets its own text.
			SetRootString((MessageHandleRoot*)languageSupport, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// The increment and the registered flag are set together inside the finally block,
				// so the catch calls Cleanup only when ac was really incremented.
				Interlocked.Increment(ref ac);
				registered = true;
			}
			cm(languageSupport);
		}
		catch (Exception innerException)
		{
			if (registered)
			{
				Cleanup(languageSupport, innerException);
			}
			// Uses whatever message the last stage stored in the root and keeps the original
			// exception as the inner one.
			ThrowModuleLoadException(GetRootString((MessageHandleRoot*)languageSupport), innerException);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetRootString(MessageHandleRoot* root)
	{
		IntPtr handle = new IntPtr(*(long*)root);
		return (string)((GCHandle)handle).Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static MessageHandleRoot* SetRootString(MessageHandleRoot* root, string value)
	{
		// Changes the target of the existing handle in place, so the slot value the native side
		// holds stays valid.
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeRootString(MessageHandleRoot* root)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)root = 0L;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static MessageHandleRoot* AllocRootString(MessageHandleRoot* root)
	{
		// The handle starts with a null target, so GetRootString returns null until SetRootString
		// runs.
		IntPtr handle = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = (long)handle;
		return root;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ValueType GetDomainHandle()
	{
		// Returns a boxed GCHandle rebuilt from domainHandle, or null if no handle has been
		// stored.
		if (domainHandle != null)
		{
			IntPtr handle = new IntPtr(domainHandle);
			return GCHandle.FromIntPtr(handle);
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void InitializeDomainHandle(object value)
	{
		// Clears the stored pointer before calling db, so nothing depends on a previous value.
		domainHandle = null;
		db(value);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasDomainHandle()
	{
		return dc() != null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AddDomainReference()
	{
		// The first reference creates a handle and restarts the count at 0; the increment then
		// makes it 1.
		if (!HasDomainHandle())
		{
			InitializeDomainHandle(new object());
			domainHandleRefCount = 0;
		}
		domainHandleRefCount++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseDomainReference()
	{
		// The count is not checked before decrementing. dd is called when the count returns to
		// exactly 0.
		domainHandleRefCount--;
		if (domainHandleRefCount == 0)
		{
			dd();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireDomainHandle()
	{
		// Adds a reference and then reports whether a handle now exists; the _initatexit methods
		// allocate their lists only when it does.
		AddDomainReference();
		return HasDomainHandle();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseDomainHandle()
	{
		ReleaseDomainReference();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int num = 0;
		if (AcquireDomainHandle())
		{
			// Sets up the same way as _initatexit_app_domain but uses au, ay and ax, and returns 0
			// if the handle could not be acquired.
			au = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
			ay = au;
			ax = 32uL;
			num = 1;
		}
		return num;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (AcquireDomainHandle())
		{
			// 256 bytes hold 32 eight-byte function pointers, which is why the size is 32. Begin
			// and end start equal, with the encoded pointer, so the list is empty. The method
			// returns 1 even when no handle was acquired.
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(256).ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// The handle belongs to the module that contains ThisModule; ResolveMethodPointer resolves
		// tokens against it.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
		return (delegate*<void*>)methodHandle.GetFunctionPointer().ToPointer();
	}
}
