/* Stand-in for the two user32.dll functions that BorderlessDraggableForm imports to let a
   borderless form be dragged (ReleaseCapture, then SendMessage WM_NCLBUTTONDOWN/HTCAPTION).
   Mono resolves its ANSI-default "SendMessage" to SendMessageA. Nothing is sent, so the form
   is not moved: ReleaseCapture returns 1, SendMessageA returns 0. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessageA(void *hwnd, unsigned msg, uintptr_t wparam, intptr_t lparam) { return 0; }
