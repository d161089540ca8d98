/* Stand-in for the Windows spooler (winspool.drv): the seven calls RawPrinterHelper makes.
   Each document goes on, raw, to the CUPS queue of the same name through libcups. */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    char name[256];
    int job;
} Printer;

typedef struct
{
    const uint16_t *docName;
    const uint16_t *outputFile;
    const uint16_t *dataType;
} DocInfo1;

static void ToUtf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, void **handle, void *defaults)
{
    (void)defaults;
    Printer *p = calloc(1, sizeof(Printer));
    ToUtf8(name, p->name, sizeof p->name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest)
    {
        free(p);
        *handle = NULL;
        errno = ENOENT;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = p;
    return 1;
}

unsigned int StartDocPrinterW(Printer *p, unsigned int level, const DocInfo1 *doc)
{
    char title[256];
    (void)level;
    ToUtf8(doc ? doc->docName : NULL, title, sizeof title);
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job == 0 || cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
    {
        errno = EIO;
        return 0;
    }
    return (unsigned int)p->job;
}

int StartPagePrinter(Printer *p)
{
    return p->job != 0;
}

int WritePrinter(Printer *p, const void *bytes, unsigned int count, unsigned int *written)
{
    *written = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE)
    {
        errno = EIO;
        return 0;
    }
    *written = count;
    return 1;
}

int EndPagePrinter(Printer *p)
{
    return p->job != 0;
}

int EndDocPrinter(Printer *p)
{
    int ok = cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK;
    p->job = 0;
    return ok;
}

int ClosePrinter(Printer *p)
{
    free(p);
    return 1;
}
