/* Stand-in for the three Windows kernel32.dll calls of UpdateCore.Running (OpenProcess,
   QueryFullProcessImageName, CloseHandle), built to libkernel32.so beside Elravio.exe. A handle is
   the process id; the image path of a program that Mono runs is its exe from /proc/PID/cmdline,
   else the target of /proc/PID/exe. Mono reads errno as the last Win32 error. */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87

void *OpenProcess(uint32_t rights, int inherit, int pid) {
    char path[64];
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || access(path, F_OK) != 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return (void *)(intptr_t)pid;
}

int CloseHandle(void *handle) { (void)handle; return 1; }

/* argv[0] names mono: the first argument ending in .exe is the program. */
static int mono_image(int pid, char *out, size_t size) {
    char path[64], args[8192];
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(args, 1, sizeof args - 1, f);
    fclose(f);
    args[n] = 0;
    const char *name = strrchr(args, '/') ? strrchr(args, '/') + 1 : args;
    if (strncmp(name, "mono", 4) != 0) return 0;
    for (size_t at = strlen(args) + 1; at < n; at += strlen(args + at) + 1) {
        size_t len = strlen(args + at);
        if (len < 4 || args[at] == '-' || strcmp(args + at + len - 4, ".exe") != 0) continue;
        if (args[at] == '/') snprintf(out, size, "%s", args + at);
        else {
            char cwd[PATH_MAX]; ssize_t c;
            snprintf(path, sizeof path, "/proc/%d/cwd", pid);
            if ((c = readlink(path, cwd, sizeof cwd - 1)) < 0) return 0;
            cwd[c] = 0;
            snprintf(out, size, "%s/%s", cwd, args + at + (strncmp(args + at, "./", 2) == 0 ? 2 : 0));
        }
        return 1;
    }
    return 0;
}

int QueryFullProcessImageName(void *handle, uint32_t flags, uint16_t *out, uint32_t *length) {
    int pid = (int)(intptr_t)handle;
    char image[PATH_MAX + 8192], path[64];
    (void)flags;
    if (!mono_image(pid, image, sizeof image)) {
        ssize_t n;
        snprintf(path, sizeof path, "/proc/%d/exe", pid);
        if ((n = readlink(path, image, sizeof image - 1)) < 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
        image[n] = 0;
    }
    /* UTF-8 to UTF-16; the length comes back without the NUL. */
    uint32_t units = 0;
    for (const unsigned char *s = (const unsigned char *)image; *s; ) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*s++ & 63u) << 12; c |= (*s++ & 63u) << 6; c |= *s++ & 63u; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*s++ & 63u) << 6; c |= *s++ & 63u; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *s++ & 63u; }
        if (units + (c >= 0x10000 ? 2 : 1) >= *length) { errno = 122; return 0; }
        if (c >= 0x10000) { c -= 0x10000; out[units++] = 0xD800 | (c >> 10); out[units++] = 0xDC00 | (c & 1023); }
        else out[units++] = (uint16_t)c;
    }
    out[units] = 0;
    *length = units;
    return 1;
}
