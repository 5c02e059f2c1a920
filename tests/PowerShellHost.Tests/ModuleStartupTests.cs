/*
 * Checks that first use starts the module and that domain unload tears it down. The unload runs
 * twice to show that the second tear-down finds everything already cleared and leaves it that way.
 */
using System;
using Xunit;

public class ModuleStartupTests
{
	[Fact]
	public unsafe void FirstUseStartsTheModuleAndDomainUnloadTearsItDownOnce()
	{
		// Any call into Module1 first runs its static constructor, which does the start-up checked
		// here.
		Module1.TrimLineEnd("first use");
		Assert.Equal(1, Module1.domainInitialized);
		Assert.Equal(1, Module1.ac);
		Assert.True(Module1.GetInitializationFlag());
		Assert.True(Module1.au != null && Module1.ax == 32uL);
		Assert.True(Module1.__onexitbegin_app_domain != null && Module1.__exit_list_size_app_domain == 32uL);
		// Two references are held, one for each of the process and domain exit lists.
		Assert.Equal(2, Module1.domainHandleRefCount);

		for (int call = 0; call < 2; call++)
		{
			// The second pass must find the same cleared state, with no error and no count below
			// zero.
			Module1.DomainUnload(null, EventArgs.Empty);
			Assert.Equal(0, Module1.ac);
			Assert.True(Module1.au == null && Module1.ay == null && Module1.ax == 0uL);
			Assert.True(Module1.__onexitbegin_app_domain == null && Module1.__onexitend_app_domain == null);
			Assert.Equal(0, Module1.domainHandleRefCount);
			Assert.True(Module1.domainHandle == null);
		}
	}
}
