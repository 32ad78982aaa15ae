/* Stand-in for the user32.dll call of the shell's window observer (WindowFocusObserver). There
   are no other programs' windows to watch here: the hook is accepted and answered with a handle,
   and no event is ever delivered. */
#include <stdint.h>

typedef void (*WinEventProc)(void *hook, uint32_t event, void *hwnd, int32_t idObject,
                             int32_t idChild, uint32_t thread, uint32_t time);

void *SetWinEventHook(uint32_t eventMin, uint32_t eventMax, void *module, WinEventProc proc,
                      uint32_t idProcess, uint32_t idThread, uint32_t flags)
{
    static int hook;
    (void)eventMin; (void)eventMax; (void)module; (void)proc;
    (void)idProcess; (void)idThread; (void)flags;
    return &hook;
}
