/* Stand-in for the advapi32.dll function that NamedPipeServer (AlveVik/src/NamedPipeServer.cs)
   calls to label the game's pipe for low-integrity clients:
   - SetSecurityInfo: ERROR_SUCCESS (0). Pipes here are Unix sockets, which have no integrity
     levels, so there is nothing to label. */
#include <stdint.h>

unsigned SetSecurityInfo(void *handle, int object_type, unsigned security_info,
                         void *owner, void *group, void *dacl, void *sacl)
{
    return 0;
}
