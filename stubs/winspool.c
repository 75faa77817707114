/* Stand-in for winspool.drv, the Windows spooler API that the class Winspool P/Invokes, built with gcc against
 * libcups into libwinspool.drv.so. OpenPrinter .. ClosePrinter send a RAW job to the CUPS queue, or write the
 * bytes to DOCINFO.pOutputFile when it is set; DeviceCapabilities answers from the queue's PPD and IPP
 * attributes. Strings are UTF-16, as Mono marshals CharSet.Unicode; errors go to errno, which
 * Marshal.GetLastWin32Error reads. */
#include <cups/cups.h>
#include <cups/ppd.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { WCHAR *pDocName, *pOutputFile, *pDataType; } DOCINFO;
typedef struct { char name[256], spool[1024]; FILE *out; cups_file_t *gz; int job; } PRINTER;

enum { DC_PAPERSIZE = 3, DC_MINEXTENT = 4, DC_MAXEXTENT = 5, DC_DUPLEX = 7, DC_BINNAMES = 12, DC_ENUMRESOLUTIONS = 13,
       DC_PAPERNAMES = 16, DC_COPIES = 18, DC_COLLATE = 22, DC_PRINTRATE = 26, DC_PRINTRATEUNIT = 27,
       DC_COLORDEVICE = 32, DC_NUP = 33, DC_MEDIATYPENAMES = 34 };
#define ERROR_INVALID_PRINTER_NAME 1801

static void narrow(const WCHAR *w, char *s, size_t size) {      /* UTF-16 -> UTF-8 */
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        if (*w < 0x80) s[n++] = (char) *w;
        else if (*w < 0x800) { s[n++] = (char) (0xc0 | *w >> 6); s[n++] = (char) (0x80 | (*w & 0x3f)); }
        else { s[n++] = (char) (0xe0 | *w >> 12); s[n++] = (char) (0x80 | (*w >> 6 & 0x3f)); s[n++] = (char) (0x80 | (*w & 0x3f)); }
    }
    s[n] = 0;
}

static void widen(const char *s, WCHAR *w, int chars) {         /* UTF-8 -> UTF-16, padded with NULs */
    const unsigned char *u = (const unsigned char *) s;
    int n = 0;
    memset(w, 0, chars * sizeof(WCHAR));
    while (*u && n < chars - 1) {
        if (*u < 0x80) w[n++] = *u++;
        else if ((*u & 0xe0) == 0xc0 && u[1]) { w[n++] = (WCHAR) ((*u & 0x1f) << 6 | (u[1] & 0x3f)); u += 2; }
        else if ((*u & 0xf0) == 0xe0 && u[1] && u[2]) { w[n++] = (WCHAR) ((*u & 0x0f) << 12 | (u[1] & 0x3f) << 6 | (u[2] & 0x3f)); u += 3; }
        else u++;
    }
}

int OpenPrinter(const WCHAR *name, PRINTER **handle, void *defaults) {
    char n[256];
    cups_dest_t *dest;
    narrow(name, n, sizeof n);
    *handle = NULL;
    if (!(dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, n, NULL))) {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(PRINTER));
    strcpy((*handle)->name, n);
    return 1;
}

/* CUPS writes a raw job into a file: device only when some filter runs, so the spooled bytes go gzip-compressed
 * and the scheduler's gziptoany restores them unchanged. */
int StartDocPrinter(PRINTER *p, int level, DOCINFO *di) {
    char title[256], file[1024];
    int fd;
    narrow(di->pDocName, title, sizeof title);
    if (di->pOutputFile) {
        narrow(di->pOutputFile, file, sizeof file);
        return (p->out = fopen(file, "wb")) != NULL;
    }
    if ((fd = cupsTempFd(p->spool, sizeof p->spool)) < 0) return 0;
    p->gz = cupsFileOpenFd(fd, "w9");
    if (!(p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL))) errno = cupsLastError();
    return p->job;
}

int StartPagePrinter(PRINTER *p) { return 1; }

int EndPagePrinter(PRINTER *p) { return 1; }

int WritePrinter(PRINTER *p, const void *bytes, int count, int *written) {
    int ok = p->out ? fwrite(bytes, 1, count, p->out) == (size_t) count : p->gz && cupsFileWrite(p->gz, bytes, (size_t) count) == count;
    *written = ok ? count : 0;
    return ok;
}

/* an IPP request on the local queue NAME; resource gets its path, /printers/NAME */
static ipp_t *printer_request(ipp_op_t op, const char *name, char resource[300]) {
    char uri[1024];
    ipp_t *request = ippNewRequest(op);
    snprintf(resource, 300, "/printers/%s", name);
    httpAssembleURI(HTTP_URI_CODING_ALL, uri, sizeof uri, "ipp", NULL, "localhost", ippPort(), resource);
    ippAddString(request, IPP_TAG_OPERATION, IPP_TAG_URI, "printer-uri", NULL, uri);
    return request;
}

static int send_document(PRINTER *p) {
    char resource[300], buf[8192];
    ssize_t n;
    int fd = open(p->spool, O_RDONLY);
    ipp_t *request = printer_request(IPP_OP_SEND_DOCUMENT, p->name, resource);
    http_status_t status;
    ippAddInteger(request, IPP_TAG_OPERATION, IPP_TAG_INTEGER, "job-id", p->job);
    ippAddString(request, IPP_TAG_OPERATION, IPP_TAG_NAME, "requesting-user-name", NULL, cupsUser());
    ippAddString(request, IPP_TAG_OPERATION, IPP_TAG_MIMETYPE, "document-format", NULL, CUPS_FORMAT_RAW);
    ippAddString(request, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "compression", NULL, "gzip");
    ippAddBoolean(request, IPP_TAG_OPERATION, "last-document", 1);
    status = cupsSendRequest(CUPS_HTTP_DEFAULT, request, resource, CUPS_LENGTH_VARIABLE);
    while (status == HTTP_STATUS_CONTINUE && (n = read(fd, buf, sizeof buf)) > 0)
        status = cupsWriteRequestData(CUPS_HTTP_DEFAULT, buf, (size_t) n);
    close(fd);
    ippDelete(request);
    ippDelete(cupsGetResponse(CUPS_HTTP_DEFAULT, resource));
    errno = cupsLastError();
    return cupsLastError() <= IPP_STATUS_OK_CONFLICTING;
}

int EndDocPrinter(PRINTER *p) {
    int ok = 1;
    if (p->out) {
        ok = fclose(p->out) == 0;
        p->out = NULL;
    } else if (p->gz) {
        cupsFileClose(p->gz);
        p->gz = NULL;
        ok = p->job && send_document(p);
        unlink(p->spool);
    }
    return ok;
}

int ClosePrinter(PRINTER *p) {
    free(p);
    return 1;
}

static int tenths(float points) { return (int) (points * 254 / 72 + 0.5f); }

static int choices(ppd_file_t *ppd, const char *keyword, WCHAR *out, int chars) {
    ppd_option_t *o = ppdFindOption(ppd, keyword);
    for (int i = 0; o && out && i < o->num_choices; i++) widen(o->choices[i].text, out + i * chars, chars);
    return o ? o->num_choices : 0;
}

static int papers(ppd_file_t *ppd, short cap, void *out) {
    ppd_option_t *o = ppdFindOption(ppd, "PageSize");
    int n = 0;
    for (int i = 0; o && i < o->num_choices; i++) {
        ppd_size_t *size = ppdPageSize(ppd, o->choices[i].choice);
        if (!size || size->width <= 0) continue;
        if (out && cap == DC_PAPERNAMES) widen(o->choices[i].text, (WCHAR *) out + n * 64, 64);
        if (out && cap == DC_PAPERSIZE) {
            ((int32_t *) out)[2 * n] = tenths(size->width);
            ((int32_t *) out)[2 * n + 1] = tenths(size->length);
        }
        n++;
    }
    return n;
}

static int resolutions(ppd_file_t *ppd, int32_t *out) {
    ppd_option_t *o = ppdFindOption(ppd, "Resolution");
    ppd_attr_t *fallback = ppdFindAttr(ppd, "DefaultResolution", NULL);
    int n = 0, x, y;
    for (int i = 0; i < (o ? o->num_choices : fallback ? 1 : 0); i++) {
        int fields = sscanf(o ? o->choices[i].choice : fallback->value, "%dx%d", &x, &y);
        if (fields < 1) continue;
        if (out) {
            out[2 * n] = x;
            out[2 * n + 1] = fields == 2 ? y : x;
        }
        n++;
    }
    return n;
}

static int ipp_capability(const char *name, short cap, int32_t *out) {   /* from the queue's IPP attributes */
    char resource[300];
    ipp_t *request = printer_request(IPP_OP_GET_PRINTER_ATTRIBUTES, name, resource), *response;
    ipp_attribute_t *a;
    int n = -1, upper;
    if (!(response = cupsDoRequest(CUPS_HTTP_DEFAULT, request, "/"))) return -1;
    if (cap == DC_COPIES && (a = ippFindAttribute(response, "copies-supported", IPP_TAG_RANGE))) {
        ippGetRange(a, 0, &upper);
        n = upper;
    } else if (cap == DC_COLLATE && (a = ippFindAttribute(response, "multiple-document-handling-supported", IPP_TAG_KEYWORD))) {
        n = ippContainsString(a, "separate-documents-collated-copies");
    } else if (cap == DC_NUP && (a = ippFindAttribute(response, "number-up-supported", IPP_TAG_INTEGER))) {
        n = ippGetCount(a);
        for (int i = 0; out && i < n; i++) out[i] = ippGetInteger(a, i);
    }
    ippDelete(response);
    return n;
}

/* the value, or with out NULL the number of entries that the capability fills in; -1 when unsupported */
int DeviceCapabilities(const WCHAR *device, const WCHAR *port, short cap, void *out, void *devmode) {
    char name[256];
    const char *file;
    ppd_file_t *ppd;
    int n = -1;
    narrow(device, name, sizeof name);
    if (cap == DC_COPIES || cap == DC_COLLATE || cap == DC_NUP) return ipp_capability(name, cap, out);
    if (!(file = cupsGetPPD(name))) return -1;
    ppd = ppdOpenFile(file);
    unlink(file);
    if (!ppd) return -1;
    switch (cap) {
    case DC_PAPERNAMES: case DC_PAPERSIZE: n = papers(ppd, cap, out); break;
    case DC_BINNAMES: n = choices(ppd, "InputSlot", out, 24); break;
    case DC_MEDIATYPENAMES: n = choices(ppd, "MediaType", out, 64); break;
    case DC_ENUMRESOLUTIONS: n = resolutions(ppd, out); break;
    case DC_DUPLEX: n = ppdFindOption(ppd, "Duplex") != NULL; break;
    case DC_COLORDEVICE: n = ppd->color_device; break;
    case DC_MINEXTENT: case DC_MAXEXTENT:                       /* POINT in tenths of a mm, packed as LONG */
        if (ppd->variable_sizes) {
            float *extent = cap == DC_MINEXTENT ? ppd->custom_min : ppd->custom_max;
            n = (tenths(extent[0]) & 0xffff) | tenths(extent[1]) << 16;
        }
        break;
    case DC_PRINTRATE: if (ppd->throughput > 0) n = ppd->throughput; break;
    case DC_PRINTRATEUNIT: if (ppd->throughput > 0) n = 1; break;  /* PRINTRATEUNIT_PPM */
    }
    ppdClose(ppd);
    return n;
}
