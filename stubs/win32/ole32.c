/* Stand-in for the Windows ole32.dll, built as libole32.dll.so: only CoTaskMemFree. On Linux,
   .NET's CoTaskMem allocator is malloc, so the C library's free releases its blocks. */
#include <stdlib.h>

void CoTaskMemFree(void *ptr)
{
	free(ptr);
}
