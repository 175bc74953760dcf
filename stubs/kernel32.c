/* Stand-in for the three kernel32 functions DllImporter declares (LoadLibraryW, GetProcAddress,
 * FreeLibrary), built as libkernel32.so on top of dlopen. EvaluateLib.dll.config maps
 * "kernel32.dll" to it under Mono. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryW(const uint16_t *path)
{
    size_t n = 0, o = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) /* surrogate pair */
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) {
            utf8[o++] = (char)c;
        } else if (c < 0x800) {
            utf8[o++] = (char)(0xC0 | (c >> 6));
            utf8[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            utf8[o++] = (char)(0xE0 | (c >> 12));
            utf8[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            utf8[o++] = (char)(0xF0 | (c >> 18));
            utf8[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            utf8[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[o] = 0;
    void *module = dlopen(utf8, RTLD_NOW);
    free(utf8);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}
