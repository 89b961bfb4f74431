/*
 * Stand-in fix for Mono's GDI+ (libgdiplus), not a Windows DLL: libgdiplus keeps one Pango font
 * map for the whole process, and Pango is not thread-safe, so two threads that lay out text at
 * once (2ndboot's progress window and a dialog shown by its update thread) crash the process.
 * Preloaded with LD_PRELOAD, this wraps the Pango calls of libgdiplus that lay out text or load
 * fonts in one process-wide lock, as GDI+ on Windows is safe to use from several threads.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

#define LOCKED(ret, name, params, args)                                   \
    ret name params                                                       \
    {                                                                     \
        static ret (*real) params;                                        \
        if (!real)                                                        \
            *(void **)&real = dlsym(RTLD_NEXT, #name);                    \
        pthread_mutex_lock(&lock);                                        \
        ret r = real args;                                                \
        pthread_mutex_unlock(&lock);                                      \
        return r;                                                         \
    }

#define LOCKED_VOID(name, params, args)                                   \
    void name params                                                      \
    {                                                                     \
        static void (*real) params;                                       \
        if (!real)                                                        \
            *(void **)&real = dlsym(RTLD_NEXT, #name);                    \
        pthread_mutex_lock(&lock);                                        \
        real args;                                                        \
        pthread_mutex_unlock(&lock);                                      \
    }

LOCKED_VOID(pango_layout_get_pixel_extents, (void *l, void *ink, void *logical), (l, ink, logical))
LOCKED_VOID(pango_layout_index_to_pos, (void *l, int index, void *pos), (l, index, pos))
LOCKED_VOID(pango_layout_context_changed, (void *l), (l))
LOCKED_VOID(pango_cairo_show_layout, (void *cr, void *l), (cr, l))
LOCKED_VOID(pango_cairo_layout_path, (void *cr, void *l), (cr, l))
LOCKED_VOID(pango_cairo_update_layout, (void *cr, void *l), (cr, l))
LOCKED_VOID(pango_cairo_update_context, (void *cr, void *c), (cr, c))
LOCKED(void *, pango_layout_get_iter, (void *l), (l))
LOCKED(void *, pango_layout_new, (void *c), (c))
LOCKED(void *, pango_font_map_create_context, (void *map), (map))
LOCKED(void *, pango_font_map_load_font, (void *map, void *c, const void *desc), (map, c, desc))
LOCKED(void *, pango_font_get_hb_font, (void *font), (font))
