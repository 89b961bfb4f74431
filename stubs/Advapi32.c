/*
 * Stand-in for the Windows credential store (Advapi32.dll CredReadW, CredWriteW, CredFree) on
 * Linux. Each credential is one file in a per-user folder ($XDG_DATA_HOME or ~/.local/share, then
 * wincred/), named by its type and target, so it outlives the process. The secret is stored as
 * the caller gives it; the caller protects it first.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87

typedef uint16_t WCHAR;
typedef struct {
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    unsigned char *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

/* <store>/<type>-<target as hex UTF-16>, creating the folder when asked */
static int cred_path(char *path, size_t size, const WCHAR *target, uint32_t type, int create)
{
    const char *base = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    int n = base && *base ? snprintf(path, size, "%s/wincred", base)
                          : snprintf(path, size, "%s/.local/share/wincred", home ? home : "/tmp");
    if (create) {
        char parent[4096];
        snprintf(parent, sizeof parent, "%.*s", (int)(strrchr(path, '/') - path), path);
        mkdir(parent, 0700);
        mkdir(path, 0700);
    }
    n += snprintf(path + n, size - n, "/%u-", type);
    for (size_t i = 0, len = wlen(target); i < len && n + 5 < (int)size; i++)
        n += snprintf(path + n, size - n, "%04x", target[i]);
    return n < (int)size;
}

int CredWriteW(const CREDENTIALW *cred, uint32_t flags)
{
    char path[8192];
    if (!cred || !cred->TargetName || !cred_path(path, sizeof path, cred->TargetName, cred->Type, 1)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    fchmod(fileno(f), 0600);
    uint32_t userBytes = (uint32_t)(wlen(cred->UserName) * sizeof(WCHAR));
    fwrite(&userBytes, 4, 1, f);
    fwrite(cred->UserName, 1, userBytes, f);
    fwrite(&cred->CredentialBlobSize, 4, 1, f);
    fwrite(cred->CredentialBlob, 1, cred->CredentialBlobSize, f);
    return fclose(f) == 0;
}

/* One block: the structure, then target, user name and blob. CredFree frees it. */
int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **out)
{
    char path[8192];
    FILE *f = cred_path(path, sizeof path, target, type, 0) ? fopen(path, "rb") : NULL;
    struct stat st;
    size_t targetBytes = (wlen(target) + 1) * sizeof(WCHAR);
    CREDENTIALW *c = f && fstat(fileno(f), &st) == 0 ? calloc(1, sizeof *c + targetBytes + st.st_size + sizeof(WCHAR)) : NULL;
    /* file: user name bytes (4-byte count first), then blob bytes (likewise) */
    uint32_t userBytes = 0, blobSize = 0;
    unsigned char *data = c ? (unsigned char *)(c + 1) + targetBytes : NULL;
    int ok = c && fread(data, 1, st.st_size, f) == (size_t)st.st_size && st.st_size >= 8
        && (memcpy(&userBytes, data, 4), userBytes <= st.st_size - 8)
        && (memcpy(&blobSize, data + 4 + userBytes, 4), blobSize == st.st_size - 8 - userBytes);
    if (f)
        fclose(f);
    if (!ok) {
        free(c);
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    c->Type = type;
    c->Persist = 2;
    c->TargetName = memcpy(c + 1, target, targetBytes);
    /* the user name moves to the front so that it gets a terminator; the blob follows it */
    memmove(data, data + 4, userBytes);
    memset(data + userBytes, 0, sizeof(WCHAR));
    c->UserName = (WCHAR *)data;
    c->CredentialBlobSize = blobSize;
    c->CredentialBlob = data + 8 + userBytes;
    *out = c;
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
