/*
 * Stand-in for Windows' credential dialog (credui.dll CredUIPromptForWindowsCredentials,
 * CredPackAuthenticationBuffer, CredUnPackAuthenticationBuffer) on Linux. The prompt is a text
 * one: it writes the caption and message to the terminal (/dev/tty, or standard error where there
 * is none) and reads the user name, the password and whether to save from it (or from standard
 * input). End of input or an empty user name answers ERROR_CANCELLED.
 * A packed buffer is the user name and the password as UTF-16, each ending in a 0.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CANCELLED 1223

typedef uint16_t WCHAR;
typedef struct {
    int cbSize;
    void *hwndParent;
    const WCHAR *pszMessageText, *pszCaptionText;
    void *hbmBanner;
} CREDUI_INFOW;

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

int CredPackAuthenticationBuffer(int flags, const WCHAR *user, const WCHAR *password,
                                 unsigned char *packed, int *size)
{
    size_t u = (wlen(user) + 1) * sizeof(WCHAR), p = (wlen(password) + 1) * sizeof(WCHAR);
    if (!packed || *size < (int)(u + p)) {
        *size = (int)(u + p);
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(packed, user ? user : (const WCHAR *)L"", u);
    memcpy(packed + u, password ? password : (const WCHAR *)L"", p);
    *size = (int)(u + p);
    return 1;
}

/* copies a 0-terminated string into out (count in characters, 0 included) */
static int copy_out(const WCHAR *s, WCHAR *out, int *count)
{
    int need = (int)wlen(s) + 1;
    if (!out || *count < need) {
        *count = need;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(out, s, need * sizeof(WCHAR));
    *count = need;
    return 1;
}

int CredUnPackAuthenticationBuffer(int flags, const void *buffer, int size, WCHAR *user,
                                   int *userCount, WCHAR *domain, int *domainCount,
                                   WCHAR *password, int *passwordCount)
{
    const WCHAR *u = buffer;
    int chars = size / (int)sizeof(WCHAR);
    if (!buffer || chars < 2 || u[chars - 1] != 0 || (int)wlen(u) >= chars - 1) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (domainCount) {
        if (domain && *domainCount > 0)
            domain[0] = 0;
        *domainCount = 0;
    }
    return copy_out(u, user, userCount) & copy_out(u + wlen(u) + 1, password, passwordCount);
}

static void put_utf8(FILE *out, const WCHAR *s)
{
    for (; s && *s; s++) {
        unsigned c = *s;
        if (c < 0x80)
            fputc(c, out);
        else if (c < 0x800)
            fprintf(out, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else
            fprintf(out, "%c%c%c", 0xE0 | c >> 12, 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* reads one line as UTF-16 into out (at most max - 1 characters); -1 at end of input */
static int get_line(FILE *in, WCHAR *out, int max)
{
    char line[1024];
    int n = 0;
    if (!fgets(line, sizeof line, in))
        return -1;
    for (unsigned char *p = (unsigned char *)line; *p && *p != '\n' && *p != '\r' && n < max - 1; p++) {
        if (*p >= 0xE0 && p[1] && p[2]) {
            out[n++] = (WCHAR)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F));
            p += 2;
        } else if (*p >= 0xC0 && p[1]) {
            out[n++] = (WCHAR)((p[0] & 0x1F) << 6 | (p[1] & 0x3F));
            p += 1;
        } else {
            out[n++] = *p;
        }
    }
    out[n] = 0;
    return n;
}

uint32_t CredUIPromptForWindowsCredentials(CREDUI_INFOW *info, uint32_t authError,
                                           uint32_t *authPackage, const void *inBuffer,
                                           uint32_t inSize, void **outBuffer, uint32_t *outSize,
                                           int *save, uint32_t flags)
{
    /* without a terminal, standard input is read unbuffered, so that what follows stays there */
    FILE *tty = fopen("/dev/tty", "r+");
    FILE *in = tty ? tty : fdopen(dup(0), "r"), *out = tty ? tty : stderr;
    WCHAR user[256], password[256], answer[8];
    struct termios saved;
    uint32_t result = ERROR_CANCELLED;
    *outBuffer = NULL;
    *outSize = 0;
    if (!in)
        return ERROR_CANCELLED;
    setvbuf(in, NULL, _IONBF, 0);

    fputc('\n', out);
    put_utf8(out, info ? info->pszCaptionText : NULL);
    fputc('\n', out);
    put_utf8(out, info ? info->pszMessageText : NULL);
    fputs("\nUser name: ", out);
    fflush(out);
    if (get_line(in, user, 256) > 0) {
        int hide = isatty(fileno(in)) && tcgetattr(fileno(in), &saved) == 0;
        if (hide) {
            struct termios quiet = saved;
            quiet.c_lflag &= ~ECHO;
            tcsetattr(fileno(in), TCSANOW, &quiet);
        }
        fputs("Password: ", out);
        fflush(out);
        int got = get_line(in, password, 256);
        if (hide) {
            tcsetattr(fileno(in), TCSANOW, &saved);
            fputc('\n', out);
        }
        if (got >= 0 && save && (flags & 0x2)) {
            fputs("Save the credential? [y/N]: ", out);
            fflush(out);
            *save = get_line(in, answer, 8) > 0 && (answer[0] == 'y' || answer[0] == 'Y');
        }
        if (got >= 0) {
            int size = 0;
            CredPackAuthenticationBuffer(0, user, password, NULL, &size);
            *outBuffer = malloc(size);
            CredPackAuthenticationBuffer(0, user, password, *outBuffer, &size);
            *outSize = (uint32_t)size;
            result = 0;
        }
    }
    if (result)
        fputs("(cancelled)\n", out);
    fclose(in);
    return result;
}
