/*
 * Stand-in for Windows' trust check (wintrust.dll WinVerifyTrust) on Linux. It does not check the
 * certificate chain: it answers 0 when the file named in WINTRUST_DATA is a PE image with an
 * Authenticode certificate table (the security data directory), TRUST_E_NOSIGNATURE when it is a
 * PE image without one, and TRUST_E_SUBJECT_FORM_UNKNOWN when it is not a PE image or can't be read.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile, *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

uint32_t WinVerifyTrust(void *hwnd, const void *action, WINTRUST_DATA *data)
{
    char path[4096];
    size_t n = 0;
    /* UTF-16 path to UTF-8, with Windows' backslashes as slashes */
    for (const uint16_t *s = data->pFile->pcwszFilePath; *s && n < sizeof path - 4; s++) {
        uint16_t c = *s == '\\' ? '/' : *s;
        if (c < 0x80) {
            path[n++] = (char)c;
        } else if (c < 0x800) {
            path[n++] = (char)(0xC0 | c >> 6);
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            path[n++] = (char)(0xE0 | c >> 12);
            path[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[n] = 0;

    FILE *f = fopen(path, "rb");
    if (!f)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    unsigned char dos[64], pe[24 + 240];
    uint32_t result = TRUST_E_SUBJECT_FORM_UNKNOWN;
    size_t got = 0;
    if (fread(dos, 1, sizeof dos, f) == sizeof dos && dos[0] == 'M' && dos[1] == 'Z'
        && fseek(f, le32(dos + 0x3C), SEEK_SET) == 0 && (got = fread(pe, 1, sizeof pe, f)) >= 26
        && memcmp(pe, "PE\0\0", 4) == 0) {
        /* optional header magic: PE32 has its data directories at 96, PE32+ at 112 */
        unsigned magic = pe[24] | pe[25] << 8;
        unsigned dirs = magic == 0x20B ? 112 : 96;
        /* entry 4 of the data directories is the certificate table */
        const unsigned char *security = pe + 24 + dirs + 4 * 8;
        if ((magic == 0x10B || magic == 0x20B) && got >= 24 + dirs + 5 * 8)
            result = le32(security) && le32(security + 4) ? 0 : TRUST_E_NOSIGNATURE;
    }
    fclose(f);
    return result;
}
