/*
 * Stand-in for the Windows shell's ShellExecuteExW (shell32.dll), which doesn't exist here. Built
 * into libshell32.so by the README's start command; Mono loads it for BabylonViewer's DllImport of
 * shell32.dll when stubs/ is on LD_LIBRARY_PATH. It reads the SHELLEXECUTEINFOW that it is given
 * (UTF-16 strings, 64-bit layout) and prints the verb, the file and the app class that the file was
 * to be opened with. It returns TRUE when the file exists, else FALSE with errno set.
 */
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;

typedef struct {
    int32_t cbSize;
    uint32_t fMask;
    void *hwnd;
    const WCHAR *lpVerb;
    const WCHAR *lpFile;
    const WCHAR *lpParameters;
    const WCHAR *lpDirectory;
    int32_t nShow;
    void *hInstApp;
    void *lpIDList;
    const WCHAR *lpClass;
    void *hkeyClass;
    uint32_t dwHotKey;
    void *hIcon;
    void *hProcess;
} SHELLEXECUTEINFOW;

#define SEE_MASK_CLASSNAME 0x00000001

/* UTF-16 to UTF-8, cut to the buffer's size. */
static const char *utf8(const WCHAR *s, char *out, size_t size)
{
    size_t n = 0;
    if (!s) return "(null)";
    while (*s && n + 4 < size) {
        uint32_t c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

int ShellExecuteExW(SHELLEXECUTEINFOW *info)
{
    char verb[64], file[4096], cls[512];
    struct stat st;
    printf("ShellExecuteExW (stand-in): %s \"%s\" with %s\n", utf8(info->lpVerb, verb, sizeof verb),
           utf8(info->lpFile, file, sizeof file),
           (info->fMask & SEE_MASK_CLASSNAME) ? utf8(info->lpClass, cls, sizeof cls) : "the default app");
    fflush(stdout);
    /* stat sets errno when the file is missing. */
    return stat(file, &st) == 0;
}
