/*
 * Stand-in for the Windows print spooler (winspool.drv) on Linux, for Mono.
 * It exports only the ANSI entry points that RawPrinterHelper calls. A printer opens only when
 * CUPS lists it; each document's bytes go into one new file, named after its printer, in the
 * folder that WINSPOOL_STUB_DIR names. Failures set errno to the Windows error code, which Mono
 * hands to Marshal.GetLastWin32Error.
 * Build: gcc -shared -fPIC -o libwinspool.drv.so winspool.c -lcups
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_WRITE_FAULT 29
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804

typedef struct {
    char *pDocName;
    char *pOutputFile;
    char *pDatatype;
} DOC_INFO_1A;

typedef struct {
    char name[256];
    FILE *document;
} printer_t;

static int fail(int code)
{
    errno = code;
    return 0;
}

int OpenPrinterA(const char *name, printer_t **handle, void *defaults)
{
    (void)defaults;
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (!dest)
        return fail(ERROR_INVALID_PRINTER_NAME);
    cupsFreeDests(1, dest);

    printer_t *printer = calloc(1, sizeof *printer);
    snprintf(printer->name, sizeof printer->name, "%s", name);
    *handle = printer;
    return 1;
}

int ClosePrinter(printer_t *printer)
{
    if (!printer)
        return fail(ERROR_INVALID_HANDLE);
    if (printer->document)
        fclose(printer->document);
    free(printer);
    return 1;
}

unsigned int StartDocPrinterA(printer_t *printer, unsigned int level, DOC_INFO_1A *info)
{
    static unsigned int job_id;
    const char *dir = getenv("WINSPOOL_STUB_DIR");
    if (!printer || printer->document)
        return fail(ERROR_INVALID_HANDLE);
    if (level != 1 || !info || !dir)
        return fail(ERROR_INVALID_PARAMETER);
    if (info->pDatatype && strcasecmp(info->pDatatype, "RAW") != 0)
        return fail(ERROR_INVALID_DATATYPE);

    unsigned int id = __sync_add_and_fetch(&job_id, 1);
    char path[4096];
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    snprintf(path, sizeof path, "%s/%s-%ld%09ld-%u.prn", dir, printer->name,
             (long)now.tv_sec, now.tv_nsec, id);
    printer->document = fopen(path, "wb");
    if (!printer->document)
        return fail(ERROR_WRITE_FAULT);
    return id;
}

int StartPagePrinter(printer_t *printer)
{
    return printer && printer->document ? 1 : fail(ERROR_INVALID_HANDLE);
}

int WritePrinter(printer_t *printer, const void *bytes, unsigned int count, unsigned int *written)
{
    if (!printer || !printer->document)
        return fail(ERROR_INVALID_HANDLE);
    *written = (unsigned int)fwrite(bytes, 1, count, printer->document);
    return *written == count ? 1 : fail(ERROR_WRITE_FAULT);
}

int EndPagePrinter(printer_t *printer)
{
    return printer && printer->document ? 1 : fail(ERROR_INVALID_HANDLE);
}

int EndDocPrinter(printer_t *printer)
{
    if (!printer || !printer->document)
        return fail(ERROR_INVALID_HANDLE);
    int closed = fclose(printer->document) == 0;
    printer->document = NULL;
    return closed ? 1 : fail(ERROR_WRITE_FAULT);
}
