/* Stand-in for the kernel32.dll functions that NativeHelpers (AlveVik/src/NativeHelpers.cs)
   declares:
   - GetCurrentThreadId: the calling thread's real Linux thread id (gettid).
   - OpenThread: a non-NULL pseudo handle (the thread id); CloseHandle: 1.
   - CancelSynchronousIo: 0, nothing cancelled (a Mono thread's blocking I/O cannot be cancelled
     from here).
   - AllocConsole: 1 (the process already has its standard streams); GetConsoleWindow: NULL (there
     is no console window to show or hide).
   Mono's own config (/etc/mono/config) maps "kernel32.dll" to its internal library, so an import
   written [DllImport("kernel32.dll")] never reaches this file; NativeHelpers writes
   [DllImport("kernel32")], which Windows resolves to kernel32.dll and Mono to libkernel32.so. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }
void *OpenThread(unsigned access, int inherit, unsigned thread_id)
{
    return (void *)(uintptr_t)thread_id;
}
int CancelSynchronousIo(void *thread) { return 0; }
int CloseHandle(void *handle) { return 1; }
int AllocConsole(void) { return 1; }
void *GetConsoleWindow(void) { return NULL; }
