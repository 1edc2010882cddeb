/* Stand-in for the Windows libraries ole32, Kernel32 and user32, for running the add-in under
 * Mono. It hands out a minimal IUnknown for CoCreateInstance (the base of the Outlook stand-in's
 * COM objects), registers the stand-in's ComObject constructor as a no-op internal call, answers
 * GetCurrentThreadId with the thread id, and FindWindowA with 0: no window exists here. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef struct Unknown { void **vtbl; long refs; } Unknown;

/* IID_IUnknown is {00000000-0000-0000-C000-000000000046}; any other interface is refused, so
 * that a cast to an interface the object does not implement fails as it does in Outlook. */
static const unsigned char iid_unknown[16] = { 0,0,0,0, 0,0, 0,0, 0xC0,0,0,0,0,0,0,0x46 };

static int query_interface(Unknown *self, const void *iid, void **out)
{
    if (memcmp(iid, iid_unknown, 16) != 0) { *out = 0; return (int)0x80004002; }
    *out = self;
    self->refs++;
    return 0;
}
static unsigned add_ref(Unknown *self) { return (unsigned)++self->refs; }
static unsigned release(Unknown *self) { return (unsigned)(self->refs > 1 ? --self->refs : 1); }
static void *unknown_vtbl[] = { (void *)query_interface, (void *)add_ref, (void *)release };

int CoCreateInstance(const void *clsid, void *outer, unsigned ctx, const void *iid, void **out)
{
    Unknown *u = malloc(sizeof(Unknown));
    u->vtbl = unknown_vtbl;
    u->refs = 1;
    *out = u;
    return 0;
}

int CoInitializeEx(void *reserved, unsigned flags) { return 0; }
void CoUninitialize(void) { }
int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }
int FindWindowA(const char *cls, const char *name) { return 0; }
int PostMessageA(void *hwnd, int msg, void *w, void *l) { return 0; }
int PostMessage(void *hwnd, int msg, void *w, void *l) { return 0; }

static void noop_ctor(void *self) { }

__attribute__((constructor)) static void register_ctor(void)
{
    void (*add)(const char *, const void *) =
        (void (*)(const char *, const void *))dlsym(RTLD_DEFAULT, "mono_add_internal_call");
    if (add)
        add("Microsoft.Office.Interop.Outlook.ComObject::.ctor", (const void *)noop_ctor);
}
