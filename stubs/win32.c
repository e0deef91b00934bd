/*
 * Stand-in for the Windows calls that the library makes, built as libuser32.so and
 * libkernel32.so. The stand-in Femtet has no window: a handle is never minimized, and each
 * window call writes a line naming itself and the handle to stderr. LoadLibrary,
 * GetProcAddress and FreeLibrary load a native library with dlopen.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>

int SetForegroundWindow(intptr_t hWnd)
{
    fprintf(stderr, "SetForegroundWindow: %ld\n", (long)hWnd);
    return 1;
}

int ShowWindowAsync(intptr_t hWnd, int nCmdShow)
{
    fprintf(stderr, "ShowWindowAsync: %ld %d\n", (long)hWnd, nCmdShow);
    return 1;
}

int IsIconic(intptr_t hWnd)
{
    fprintf(stderr, "IsIconic: %ld\n", (long)hWnd);
    return 0;
}

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
