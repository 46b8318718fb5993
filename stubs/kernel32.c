/*
 * Stand-in for the four Windows kernel32 calls that FirmwareUpdater makes, so that it runs under
 * Mono on Linux. The test build maps kernel32.dll to this library in fw-update-ui.exe.config.
 */
#include <dlfcn.h>

/* The search path is Linux's own, so there is nothing to set. */
int SetDefaultDllDirectories(unsigned int flags)
{
    (void)flags;
    return 1;
}

/* Returns a non-zero cookie; the directory (a UTF-16 string) is not searched here. */
int AddDllDirectory(const void *directory)
{
    return directory != 0;
}

/* The handle of a library already loaded under that name (its soname), or 0; adds no reference. */
void *GetModuleHandleA(const char *name)
{
    void *handle = dlopen(name, RTLD_LAZY | RTLD_NOLOAD);
    if (handle)
    {
        dlclose(handle);
    }
    return handle;
}

/* Does not really unload: the runtime keeps its own handle to the library. */
int FreeLibrary(void *handle)
{
    return handle != 0;
}
