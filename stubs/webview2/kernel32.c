/*
 * Stand-in for kernel32's LoadLibraryEx under Mono: takes the UTF-16 path the setup passes,
 * turns it into UTF-8 and loads the library with dlopen. Mapped by the dllmap in
 * SKDesk.Setup.exe.config.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

/* With CharSet.Unicode Mono looks for the W-suffixed name first. */
void *LoadLibraryExW(const uint16_t *name, void *file, uint32_t flags)
{
    char path[4096];
    size_t n = 0;
    (void)file; (void)flags;
    for (; *name && n + 4 < sizeof path; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (name[1] - 0xDC00);
            name++;
        }
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else { path[n++] = (char)(0xF0 | c >> 18); path[n++] = (char)(0x80 | (c >> 12 & 0x3F)); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[n] = 0;
    void *handle = dlopen(path, RTLD_NOW);
    if (!handle) errno = ENOENT;
    return handle;
}

