/*
 * Stand-in for the few kernel32.dll functions that 2ndboot calls, for running it under Mono on
 * Linux (preloaded with LD_PRELOAD, since Mono maps kernel32.dll to __Internal).
 * A handle is the POSIX file descriptor that Mono's SafeFileHandle holds.
 * Byte-range locks are Linux open-file-description locks, which like Windows locks belong to
 * one opened file, so two FileStreams of one process block each other.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;

typedef struct {
    uintptr_t Internal, InternalHigh;
    DWORD Offset, OffsetHigh;
    void *hEvent;
} OVERLAPPED;

typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

#define LOCKFILE_FAIL_IMMEDIATELY 1
#define LOCKFILE_EXCLUSIVE_LOCK 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_LOCKED 158
#define ERROR_LOCK_VIOLATION 33

static BOOL lock_range(intptr_t fd, int cmd, short type, DWORD low, DWORD high, OVERLAPPED *ov)
{
    struct flock fl;
    memset(&fl, 0, sizeof fl);
    fl.l_type = type;
    fl.l_whence = SEEK_SET;
    fl.l_start = ((off_t)ov->OffsetHigh << 32) | ov->Offset;
    fl.l_len = ((off_t)high << 32) | low;
    while (fcntl((int)fd, cmd, &fl) != 0) {
        if (errno == EINTR)
            continue;
        errno = (errno == EAGAIN || errno == EACCES) ? ERROR_LOCK_VIOLATION : ERROR_ACCESS_DENIED;
        return 0;
    }
    return 1;
}

BOOL LockFileEx(intptr_t fd, DWORD flags, DWORD reserved, DWORD low, DWORD high, OVERLAPPED *ov)
{
    return lock_range(fd, (flags & LOCKFILE_FAIL_IMMEDIATELY) ? F_OFD_SETLK : F_OFD_SETLKW,
                      (flags & LOCKFILE_EXCLUSIVE_LOCK) ? F_WRLCK : F_RDLCK, low, high, ov);
}

BOOL UnlockFileEx(intptr_t fd, DWORD reserved, DWORD low, DWORD high, OVERLAPPED *ov)
{
    if (lock_range(fd, F_OFD_SETLK, F_UNLCK, low, high, ov))
        return 1;
    errno = ERROR_NOT_LOCKED;
    return 0;
}

BOOL ReadFile(intptr_t fd, void *buf, DWORD n, DWORD *done, OVERLAPPED *ov)
{
    ssize_t r = read((int)fd, buf, n);
    *done = r < 0 ? 0 : (DWORD)r;
    return r >= 0;
}

BOOL WriteFile(intptr_t fd, const void *buf, DWORD n, DWORD *done, OVERLAPPED *ov)
{
    ssize_t r = write((int)fd, buf, n);
    *done = r < 0 ? 0 : (DWORD)r;
    return r >= 0;
}

/* Returns the low 32 bits of the new position, or INVALID_SET_FILE_POINTER. */
DWORD SetFilePointer(intptr_t fd, int32_t dist, int32_t *distHigh, DWORD method)
{
    off_t off = distHigh ? (((off_t)*distHigh << 32) | (uint32_t)dist) : dist;
    off_t pos = lseek((int)fd, off, (int)method);
    if (pos < 0)
        return 0xFFFFFFFF;
    if (distHigh)
        *distHigh = (int32_t)(pos >> 32);
    return (DWORD)pos;
}

/* MS-DOS date and time (no time zone) to 100 ns intervals since 1601-01-01. */
BOOL DosDateTimeToFileTime(uint16_t date, uint16_t time, FILETIME *ft)
{
    int y = 1980 + (date >> 9), m = (date >> 5) & 15, d = date & 31;
    int hh = time >> 11, mi = (time >> 5) & 63, ss = (time & 31) * 2;
    if (m < 1 || m > 12 || d < 1 || hh > 23 || mi > 59 || ss > 59)
        return 0;
    /* days from 1601-01-01 (civil-from-days algorithm on a March-based year) */
    int yy = y - (m <= 2), era = yy / 400, yoe = yy - era * 400;
    int doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    long days = (long)era * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy - 584694;
    uint64_t t = ((uint64_t)days * 86400 + hh * 3600 + mi * 60 + ss) * 10000000ULL;
    ft->dwLowDateTime = (DWORD)t;
    ft->dwHighDateTime = (DWORD)(t >> 32);
    return 1;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
