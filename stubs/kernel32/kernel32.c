/* Stand-in for the Windows kernel32 functions that the program's driver check calls. Mono loads it
   as libkernel32.so for DllImport("kernel32"). A library is found as a file in the program's folder,
   the folder that this library is loaded from; its handle holds its path. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

void *LoadLibrary(const char *fileName)
{
    Dl_info info;
    char *folder, *path = NULL;

    if (dladdr((void *)LoadLibrary, &info) && info.dli_fname)
    {
        folder = strdup(info.dli_fname);
        path = malloc(strlen(folder) + strlen(fileName) + 2);
        sprintf(path, "%s/%s", dirname(folder), fileName);
        free(folder);
        if (access(path, R_OK) != 0)
        {
            free(path);
            path = NULL;
        }
    }
    return path;
}

unsigned int GetModuleFileName(void *module, char *fileName, int size)
{
    snprintf(fileName, size, "%s", (const char *)module);
    return strlen(fileName);
}

int FreeLibrary(void *module)
{
    free(module);
    return 1;
}
