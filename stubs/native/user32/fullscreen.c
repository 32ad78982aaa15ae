/* Stand-in for the user32.dll call of WindowFullscreenHandler (AlveVik/src/
   WindowFullscreenHandler.cs), which stretches a game window over its screen and puts it back.
   As in nativehelpers.c, there are no Win32 windows to place here: SetWindowPos answers 1
   (success) and moves nothing. */
int SetWindowPos(void *hwnd, void *insert_after, int x, int y, int cx, int cy, unsigned flags)
{
    return 1;
}
