/* Stand-in for the Windows KERNEL32.dll, built as libKERNEL32.dll.so: only EncodePointer and
   DecodePointer, which the module's start-up and tear-down import. */
#include <stdint.h>

/* A pointer is stored XORed with this key; the same XOR turns it back. */
static const uintptr_t key = (uintptr_t)0x2545F4914F6CDD1DULL;

void *EncodePointer(void *ptr)
{
	return (void *)((uintptr_t)ptr ^ key);
}

void *DecodePointer(void *ptr)
{
	return (void *)((uintptr_t)ptr ^ key);
}
