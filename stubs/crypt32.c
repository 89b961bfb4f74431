/*
 * Stand-in for Windows' data protection (crypt32.dll CryptProtectData, CryptUnprotectData) on
 * Linux: a reversible protection bound to the entropy and the user (uid). It is no cipher of
 * strength, only a stand-in: the data is XORed with a keystream from the key, a check value
 * comes first, and the result is written as lower-case hex text, so its length is even and it
 * comes back whole through the caller's UTF-16 string. Unprotecting with another entropy or user
 * fails. The output is malloc'ed and freed by LocalFree (the kernel32 stand-in).
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define ERROR_INVALID_DATA 13

typedef struct {
    uint32_t cbData;
    unsigned char *pbData;
} DATA_BLOB;

static uint64_t mix(uint64_t x)
{
    x += 0x9E3779B97F4A7C15ull;
    x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9ull;
    x = (x ^ (x >> 27)) * 0x94D049BB133111EBull;
    return x ^ (x >> 31);
}

static uint64_t hash(uint64_t h, const unsigned char *p, size_t n)
{
    for (size_t i = 0; i < n; i++)
        h = mix(h ^ p[i]);
    return h;
}

static uint64_t key_of(const DATA_BLOB *entropy)
{
    uint64_t uid = getuid();
    uint64_t h = hash(0x43727970744B6579ull, (const unsigned char *)&uid, sizeof uid);
    return entropy ? hash(h, entropy->pbData, entropy->cbData) : h;
}

static void xor_stream(uint64_t key, unsigned char *p, size_t n)
{
    for (size_t i = 0; i < n; i++)
        p[i] ^= (unsigned char)(mix(key ^ (i / 8)) >> (8 * (i % 8)));
}

int CryptProtectData(DATA_BLOB *in, const void *description, DATA_BLOB *entropy, void *reserved,
                     void *prompt, uint32_t flags, DATA_BLOB *out)
{
    uint64_t key = key_of(entropy), check = hash(key, in->pbData, in->cbData);
    size_t n = 8 + in->cbData;
    unsigned char *raw = malloc(n);
    char *text = malloc(2 * n);
    for (int i = 0; i < 8; i++)
        raw[i] = (unsigned char)(check >> (8 * i));
    for (size_t i = 0; i < in->cbData; i++)
        raw[8 + i] = in->pbData[i];
    xor_stream(key, raw + 8, in->cbData);
    for (size_t i = 0; i < n; i++) {
        text[2 * i] = "0123456789abcdef"[raw[i] >> 4];
        text[2 * i + 1] = "0123456789abcdef"[raw[i] & 15];
    }
    free(raw);
    out->pbData = (unsigned char *)text;
    out->cbData = (uint32_t)(2 * n);
    return 1;
}

static int hexval(unsigned char c)
{
    return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, DATA_BLOB *entropy, void *reserved,
                       void *prompt, uint32_t flags, DATA_BLOB *out)
{
    size_t n = in->cbData / 2;
    if (in->cbData % 2 || n < 8) {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    unsigned char *raw = malloc(n);
    for (size_t i = 0; i < n; i++) {
        int hi = hexval(in->pbData[2 * i]), lo = hexval(in->pbData[2 * i + 1]);
        if (hi < 0 || lo < 0) {
            free(raw);
            errno = ERROR_INVALID_DATA;
            return 0;
        }
        raw[i] = (unsigned char)(hi << 4 | lo);
    }
    uint64_t key = key_of(entropy), check = 0;
    for (int i = 0; i < 8; i++)
        check |= (uint64_t)raw[i] << (8 * i);
    xor_stream(key, raw + 8, n - 8);
    if (hash(key, raw + 8, n - 8) != check) {
        free(raw);
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    unsigned char *plain = malloc(n - 8 + 1);
    for (size_t i = 8; i < n; i++)
        plain[i - 8] = raw[i];
    free(raw);
    out->pbData = plain;
    out->cbData = (uint32_t)(n - 8);
    return 1;
}
