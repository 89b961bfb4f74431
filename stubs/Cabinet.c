/*
 * Stand-in for Windows' cabinet extraction (Cabinet.dll FDICreate, FDICopy, FDIDestroy) on Linux.
 * The decompression is libmspack's; all file I/O and memory go through the callbacks the caller
 * passes to FDICreate. For each file FDICopy calls the caller's notify with COPY_FILE, writes the
 * data to the handle it got back (-1 aborts, 0 skips the file), then CLOSE_FILE_INFO. Cabinets
 * that span several files are not followed.
 */
#include <mspack.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef void *(*PFNALLOC)(int cb);
typedef void (*PFNFREE)(void *pv);
typedef intptr_t (*PFNOPEN)(const char *file, int oflag, int pmode);
typedef int (*PFNREADWRITE)(intptr_t hf, void *pv, int cb);
typedef int (*PFNCLOSE)(intptr_t hf);
typedef int (*PFNSEEK)(intptr_t hf, int dist, int seektype);

typedef struct {
    int32_t cb;
    char *psz1, *psz2, *psz3;
    void *pv;
    intptr_t hf;
    uint16_t date, time, attribs, setID, iCabinet, iFolder;
    int32_t fdie;
} FDINOTIFICATION;
typedef intptr_t (*PFNFDINOTIFY)(int type, FDINOTIFICATION *n);

typedef struct {
    int32_t erfOper, erfType, fError;
} ERF;

enum { FDIERROR_CABINET_NOT_FOUND = 1, FDIERROR_NOT_A_CABINET = 2, FDIERROR_CORRUPT_CABINET = 4,
       FDIERROR_ALLOC_FAIL = 5, FDIERROR_TARGET_FILE = 8, FDIERROR_USER_ABORT = 11 };
enum { fdintCOPY_FILE = 2, fdintCLOSE_FILE_INFO = 3 };

typedef struct fdi {
    struct mspack_system sys;
    PFNALLOC alloc;
    PFNFREE free;
    PFNOPEN open;
    PFNREADWRITE read, write;
    PFNCLOSE close;
    PFNSEEK seek;
    ERF *erf;
    struct mscab_decompressor *cabd;
    intptr_t output; /* the caller's handle that the next opened output goes to */
} FDI;

typedef struct {
    FDI *fdi;
    intptr_t hf;
    int output;
} CABFILE; /* what libmspack holds as a struct mspack_file */
#define F(file) ((CABFILE *)(file))

/* The context of the FDI call running on this thread: libmspack hands its callbacks copies of
 * the system structure, not the one in the context. */
static __thread FDI *current;

/* Each block keeps its context in front, since libmspack's free gets no context. */
static void *sys_alloc(struct mspack_system *self, size_t bytes)
{
    FDI **p = current->alloc((int)(bytes + 16));
    if (!p)
        return NULL;
    *p = current;
    return (char *)p + 16;
}

static void sys_free(void *ptr)
{
    if (ptr) {
        FDI **p = (FDI **)((char *)ptr - 16);
        (*p)->free(p);
    }
}

static struct mspack_file *sys_open(struct mspack_system *self, const char *name, int mode)
{
    FDI *fdi = current;
    intptr_t hf = mode == MSPACK_SYS_OPEN_WRITE ? fdi->output : fdi->open(name, 0x8000 /* _O_BINARY */, 0);
    CABFILE *f = hf == -1 ? NULL : sys_alloc(self, sizeof *f);
    if (f) {
        f->fdi = fdi;
        f->hf = hf;
        f->output = mode == MSPACK_SYS_OPEN_WRITE;
    }
    return (struct mspack_file *)f;
}

/* the caller closes its output itself on CLOSE_FILE_INFO */
static void sys_close(struct mspack_file *f)
{
    if (!F(f)->output)
        F(f)->fdi->close(F(f)->hf);
    sys_free(f);
}

static int sys_read(struct mspack_file *f, void *buf, int n) { return F(f)->fdi->read(F(f)->hf, buf, n); }
static int sys_write(struct mspack_file *f, void *buf, int n) { return F(f)->fdi->write(F(f)->hf, buf, n); }
static int sys_seek(struct mspack_file *f, off_t off, int mode) { return F(f)->fdi->seek(F(f)->hf, (int)off, mode) == -1; }
static off_t sys_tell(struct mspack_file *f) { return F(f)->fdi->seek(F(f)->hf, 0, MSPACK_SYS_SEEK_CUR); }
static void sys_message(struct mspack_file *f, const char *format, ...) {}
static void sys_copy(void *src, void *dst, size_t n) { memmove(dst, src, n); }

static int fail(FDI *fdi, int oper)
{
    if (fdi->erf) {
        fdi->erf->erfOper = oper;
        fdi->erf->erfType = 0;
        fdi->erf->fError = 1;
    }
    return 0;
}

void *FDICreate(PFNALLOC alloc, PFNFREE free, PFNOPEN open, PFNREADWRITE read, PFNREADWRITE write,
                PFNCLOSE close, PFNSEEK seek, int cpuType, ERF *erf)
{
    FDI *fdi = alloc(sizeof *fdi);
    if (!fdi) {
        erf->erfOper = FDIERROR_ALLOC_FAIL;
        erf->fError = 1;
        return NULL;
    }
    memset(fdi, 0, sizeof *fdi);
    fdi->sys = (struct mspack_system){ sys_open, sys_close, sys_read, sys_write, sys_seek, sys_tell,
                                       sys_message, sys_alloc, sys_free, sys_copy, NULL };
    fdi->alloc = alloc;
    fdi->free = free;
    fdi->open = open;
    fdi->read = read;
    fdi->write = write;
    fdi->close = close;
    fdi->seek = seek;
    fdi->erf = erf;
    current = fdi;
    fdi->cabd = mspack_create_cab_decompressor(&fdi->sys);
    if (!fdi->cabd) {
        free(fdi);
        erf->erfOper = FDIERROR_ALLOC_FAIL;
        erf->fError = 1;
        return NULL;
    }
    return fdi;
}

int FDICopy(FDI *fdi, const char *cabinet, const char *cabPath, int flags, PFNFDINOTIFY notify,
            void *decrypt, void *user)
{
    char path[4096];
    snprintf(path, sizeof path, "%s%s", cabPath ? cabPath : "", cabinet ? cabinet : "");
    current = fdi;
    struct mscabd_cabinet *cab = fdi->cabd->open(fdi->cabd, path);
    if (!cab) {
        int err = fdi->cabd->last_error(fdi->cabd);
        return fail(fdi, err == MSPACK_ERR_OPEN ? FDIERROR_CABINET_NOT_FOUND : FDIERROR_NOT_A_CABINET);
    }
    int ok = 1;
    for (struct mscabd_file *file = cab->files; file && ok; file = file->next) {
        FDINOTIFICATION n;
        memset(&n, 0, sizeof n);
        n.cb = (int32_t)file->length;
        n.psz1 = file->filename;
        n.pv = user;
        n.date = (uint16_t)((file->date_y - 1980) << 9 | file->date_m << 5 | file->date_d);
        n.time = (uint16_t)(file->time_h << 11 | file->time_m << 5 | file->time_s / 2);
        n.attribs = (uint16_t)file->attribs;
        intptr_t hf = notify(fdintCOPY_FILE, &n);
        if (hf == -1) {
            ok = fail(fdi, FDIERROR_USER_ABORT);
        } else if (hf != 0) {
            fdi->output = hf;
            int err = fdi->cabd->extract(fdi->cabd, file, "");
            if (err) {
                ok = fail(fdi, err == MSPACK_ERR_WRITE ? FDIERROR_TARGET_FILE : FDIERROR_CORRUPT_CABINET);
            } else {
                n.hf = hf;
                n.cb = (file->attribs & MSCAB_ATTRIB_EXEC) != 0;
                if (notify(fdintCLOSE_FILE_INFO, &n) != 1)
                    ok = fail(fdi, FDIERROR_USER_ABORT);
            }
        }
    }
    fdi->cabd->close(fdi->cabd, cab);
    return ok;
}

int FDIDestroy(FDI *fdi)
{
    if (!fdi)
        return 0;
    current = fdi;
    mspack_destroy_cab_decompressor(fdi->cabd);
    fdi->free(fdi);
    return 1;
}
