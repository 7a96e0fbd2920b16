/*
 * Stand-in for the two kernel32.dll loader calls that NativeMethods imports, for Mono on Linux.
 * Lanromex.Jalrenor.Comms.J2534.dll.config maps kernel32.dll to this library. LoadLibrary opens a
 * shared library with dlopen and GetProcAddress looks up an export with dlsym.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}
