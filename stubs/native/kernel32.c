/* Stand-in for the Windows loader (kernel32.dll): LoadLibrary, GetProcAddress and FreeLibrary
 * over dlopen, dlsym and dlclose. Built as libkernel32.so beside the program, where Mono finds it
 * for [DllImport("kernel32")]. Names are 8-bit strings, as LoadLibraryA takes them. */
#include <dlfcn.h>
#include <stdio.h>

void *LoadLibrary(const char *path)
{
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (module == NULL)
    {
        fprintf(stderr, "kernel32: LoadLibrary(%s): %s\n", path, dlerror());
    }
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
