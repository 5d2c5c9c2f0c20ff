/*
 * Stand-in for the Windows DLL calls of Jalsator, for builds that are not on Windows.
 * Mono maps user32.dll, kernel32.dll and winspool.drv here (dllmap in app.config).
 *
 * - user32:   DestroyIcon and SetWindowPos succeed (there is no Windows window manager).
 * - kernel32: SetThreadExecutionState keeps the state and returns the previous one.
 * - winspool: the printers are the subfolders of the folder named by WINSPOOL_DIR. A print job
 *   becomes a new numbered file job-N.bin in the printer's folder. A file "status" in that folder
 *   may hold the words offline, paper-out, jam and door-open; they give the PRINTER_INFO_2 bits.
 *   An unknown printer fails with last error 1801 (Mono reads errno as the last Win32 error).
 *   Strings are UTF-16, structs laid out as the C# declarations in Bon.cs.
 */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

/* ---------------- user32 ---------------- */

BOOL DestroyIcon(void *h) { (void)h; return 1; }

BOOL SetWindowPos(void *w, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)w; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

/* ---------------- kernel32 ---------------- */

static unsigned exec_state = 0x80000000u; /* ES_CONTINUOUS */

unsigned SetThreadExecutionState(unsigned flags)
{
    unsigned prev = exec_state;
    exec_state = flags;
    return prev;
}

/* ---------------- winspool ---------------- */

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct { WCHAR *pPrinterName; WCHAR *pServerName; int Attributes; } PRINTER_INFO_4;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    int Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct {
    char name[NAME_MAX + 1];
    char dir[PATH_MAX];
    char job[PATH_MAX];
    FILE *out;
    int jobs;
} Printer;

static BOOL fail(int code) { errno = code; return 0; }

/* UTF-16 to UTF-8; returns 0 when it does not fit. */
static int to_utf8(const WCHAR *s, char *out, size_t size)
{
    size_t n = 0;
    while (s && *s) {
        unsigned c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        unsigned char b[4]; int k;
        if (c < 0x80) { b[0] = c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 0x3F); b[2] = 0x80 | (c >> 6 & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
        if (n + k + 1 > size) return 0;
        memcpy(out + n, b, k); n += k;
    }
    out[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16 into out (may be NULL); returns the number of WCHARs with the terminator. */
static size_t to_utf16(const char *s, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        unsigned c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = (c & 15) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 31) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else { if (out) out[n] = c; n++; }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static const char *spool_dir(void)
{
    const char *d = getenv("WINSPOOL_DIR");
    return d && *d ? d : NULL;
}

static int is_printer(const char *root, const char *name, char *dir)
{
    struct stat sb;
    if (name[0] == '.' || strchr(name, '/')) return 0;
    if (snprintf(dir, PATH_MAX, "%s/%s", root, name) >= PATH_MAX) return 0;
    return stat(dir, &sb) == 0 && S_ISDIR(sb.st_mode);
}

BOOL OpenPrinterW(const WCHAR *name, void **h, void *defaults)
{
    (void)defaults;
    *h = NULL;
    const char *root = spool_dir();
    Printer *p = calloc(1, sizeof(Printer));
    if (!p) return fail(ERROR_INVALID_PRINTER_NAME);
    if (!root || !to_utf8(name, p->name, sizeof p->name) || !is_printer(root, p->name, p->dir)) {
        free(p);
        return fail(ERROR_INVALID_PRINTER_NAME);
    }
    *h = p;
    return 1;
}

BOOL ClosePrinter(void *h)
{
    Printer *p = h;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (p->out) fclose(p->out);
    free(p);
    return 1;
}

int StartDocPrinterW(void *h, int level, void *docInfo)
{
    Printer *p = h;
    (void)level; (void)docInfo;
    if (!p || p->out) return fail(ERROR_INVALID_HANDLE);
    snprintf(p->job, sizeof p->job, "%s/.job-%ld.tmp", p->dir, (long)getpid());
    p->out = fopen(p->job, "wb");
    if (!p->out) return fail(ERROR_INVALID_PRINTER_NAME);
    return ++p->jobs;
}

BOOL StartPagePrinter(void *h) { return h && ((Printer *)h)->out ? 1 : fail(ERROR_INVALID_HANDLE); }
BOOL EndPagePrinter(void *h) { return h && ((Printer *)h)->out ? 1 : fail(ERROR_INVALID_HANDLE); }

BOOL WritePrinter(void *h, const void *buf, int len, int *written)
{
    Printer *p = h;
    *written = 0;
    if (!p || !p->out) return fail(ERROR_INVALID_HANDLE);
    *written = (int)fwrite(buf, 1, len, p->out);
    return *written == len;
}

/* The finished job moves to the first free job-N.bin, so a reader never sees half a job. */
BOOL EndDocPrinter(void *h)
{
    Printer *p = h;
    char path[PATH_MAX];
    struct stat sb;
    if (!p || !p->out) return fail(ERROR_INVALID_HANDLE);
    fclose(p->out);
    p->out = NULL;
    for (int i = 1;; i++) {
        snprintf(path, sizeof path, "%s/job-%d.bin", p->dir, i);
        if (stat(path, &sb) != 0) break;
    }
    return rename(p->job, path) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL EnumPrintersW(int flags, const WCHAR *name, int level, void *buf, int size, int *needed, int *returned)
{
    (void)flags; (void)name;
    *needed = 0; *returned = 0;
    if (level != 4) return fail(ERROR_INSUFFICIENT_BUFFER);
    const char *root = spool_dir();
    DIR *d = root ? opendir(root) : NULL;
    if (!d) return 1;
    char names[64][NAME_MAX + 1], dir[PATH_MAX];
    int count = 0;
    size_t chars = 0;
    struct dirent *e;
    while (count < 64 && (e = readdir(d)) != NULL) {
        if (!is_printer(root, e->d_name, dir)) continue;
        strcpy(names[count], e->d_name);
        chars += to_utf16(names[count++], NULL);
    }
    closedir(d);
    *needed = (int)(count * sizeof(PRINTER_INFO_4) + chars * sizeof(WCHAR));
    if (size < *needed || !buf) return fail(ERROR_INSUFFICIENT_BUFFER);
    PRINTER_INFO_4 *info = buf;
    WCHAR *str = (WCHAR *)(info + count);
    for (int i = 0; i < count; i++) {
        info[i].pPrinterName = str;
        info[i].pServerName = NULL;
        info[i].Attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
        str += to_utf16(names[i], str);
    }
    *returned = count;
    return 1;
}

static int status_bits(const char *dir, int *attributes)
{
    char path[PATH_MAX], word[64];
    int status = 0;
    snprintf(path, sizeof path, "%s/status", dir);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fscanf(f, "%63s", word) == 1) {
        if (!strcmp(word, "offline")) { status |= 0x80; *attributes |= 0x400; }
        else if (!strcmp(word, "paper-out")) status |= 0x10;
        else if (!strcmp(word, "jam")) status |= 0x08;
        else if (!strcmp(word, "door-open")) status |= 0x400000;
    }
    fclose(f);
    return status;
}

BOOL GetPrinterW(void *h, int level, void *buf, int size, int *needed)
{
    Printer *p = h;
    *needed = 0;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (level != 2) return fail(ERROR_INSUFFICIENT_BUFFER);
    size_t chars = to_utf16(p->name, NULL);
    *needed = (int)(sizeof(PRINTER_INFO_2) + chars * sizeof(WCHAR));
    if (size < *needed || !buf) return fail(ERROR_INSUFFICIENT_BUFFER);
    PRINTER_INFO_2 *info = buf;
    memset(info, 0, sizeof *info);
    info->pPrinterName = (WCHAR *)(info + 1);
    to_utf16(p->name, info->pPrinterName);
    info->Attributes = 0x40;
    info->Status = status_bits(p->dir, &info->Attributes);
    return 1;
}
