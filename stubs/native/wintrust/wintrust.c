/* Stand-in for wintrust.dll's WinVerifyTrust, called by WinTrust.VerifyEmbeddedSignature
   (AlveVik/src/WinTrust.cs) to check the signature of a plug-in DLL. There is no Authenticode
   trust store here, so only the first half of the check is real: a file whose PE header carries
   no embedded signature (an empty certificate table) answers TRUST_E_NOSIGNATURE, as Windows does;
   a file with one answers 0 (trusted). The closing call (state action 2) answers 0. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

typedef struct { uint32_t cbStruct; const uint16_t *path; void *file; void *known_subject; } FILE_INFO;
typedef struct
{
    uint32_t cbStruct; void *policy; void *sip; uint32_t ui_choice; uint32_t revocation;
    uint32_t union_choice; FILE_INFO *file; uint32_t state_action;
} TRUST_DATA;

static int has_embedded_signature(const uint16_t *wide)
{
    char path[4096];
    size_t n = 0;
    for (; wide[n] && n < sizeof path - 1; n++)
        path[n] = wide[n] < 128 ? (char)wide[n] : '?';
    path[n] = 0;

    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    unsigned char header[4096];
    size_t read = fread(header, 1, sizeof header, f);
    fclose(f);

    if (read < 64 || header[0] != 'M' || header[1] != 'Z') return 0;
    uint32_t pe = header[0x3C] | header[0x3D] << 8 | header[0x3E] << 16 | (uint32_t)header[0x3F] << 24;
    if (pe + 24 + 2 > read || memcmp(header + pe, "PE\0\0", 4) != 0) return 0;
    uint32_t optional = pe + 24;
    uint16_t magic = header[optional] | header[optional + 1] << 8;
    uint32_t directories = optional + (magic == 0x20b ? 112 : 96);
    uint32_t security = directories + 4 * 8; /* IMAGE_DIRECTORY_ENTRY_SECURITY */
    if (security + 8 > read) return 0;
    uint32_t size = header[security + 4] | header[security + 5] << 8 | header[security + 6] << 16 |
                    (uint32_t)header[security + 7] << 24;
    return size > 0;
}

int32_t WinVerifyTrust(void *hwnd, void *action_id, void *data)
{
    TRUST_DATA *trust = data;
    if (trust->state_action == 2)
        return 0;
    return trust->file && trust->file->path && has_embedded_signature(trust->file->path) ? 0 : TRUST_E_NOSIGNATURE;
}
