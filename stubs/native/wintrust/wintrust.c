/* Stand-in for wintrust.dll's WinVerifyTrust, called by WinTrust.VerifyEmbeddedSignature
   (001_AlveVik/src/WinTrust.cs) to check the signature of a plug-in DLL. There is no Authenticode
   trust store here: every request, the verify and the closing call alike, answers 0 (trusted /
   success). */
#include <stdint.h>

int32_t WinVerifyTrust(void *hwnd, void *action_id, void *data)
{
    return 0;
}
