/* Stand-in for Windows' ole32/shell32 under Mono: COM security and OLE start-up succeed. The reader of
 * virtual files on the clipboard is the shell, a host program this machine lacks, so OleSetClipboard
 * does the shell's paste at once, on a thread of its own: it reads the data object's
 * FileGroupDescriptorW and pulls each entry's FileContents stream (the COM calls Explorer makes) into
 * the folder $WINSTUB_PASTE (default $WINSTUB_STATE/paste, $WINSTUB_STATE default /var/lib/pelrotec-winstub). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>

/* Mono declares ComTypes' FORMATETC and STGMEDIUM fields, and IDataObject's methods, in alphabetical
 * order and marshals them so: these are the layouts and the vtable slots that Mono's COM wrapper has
 * (GetData is slot 8, 3 in Windows' IDataObject). IStream keeps COM's order. */
typedef struct { uint16_t cfFormat; uint32_t dwAspect; int32_t lindex; void *ptd; uint32_t tymed; } FORMATETC;
typedef struct { void *release; uint32_t tymed; void *data; } STGMEDIUM;
typedef struct { void **vtbl; } COMOBJ;
typedef uint32_t (*RefFn)(COMOBJ *);
typedef int (*GetDataFn)(COMOBJ *, FORMATETC *, STGMEDIUM *);
typedef int (*ReadFn)(COMOBJ *, void *, uint32_t, uint32_t *);

unsigned RegisterClipboardFormatW(const char16_t *name); /* user32.c */

int CoInitializeSecurity(void *sd, int cAuth, void *auth, void *reserved, uint32_t authn, uint32_t imp, void *list, uint32_t caps, void *reserved3) { return 0; }
int OleInitialize(void *reserved) { return 0; }
void ReleaseStgMedium(void *medium) { }
int SHCreateStdEnumFmtEtc(unsigned count, const void *formats, void **enumerator) { return (int)0x80004001; /* E_NOTIMPL */ }

static void make_dirs(char *path) {
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
}

static void *paste(void *arg) {
    COMOBJ *obj = arg;
    GetDataFn get = (GetDataFn)obj->vtbl[8];
    FORMATETC f = { RegisterClipboardFormatW(u"FileGroupDescriptorW"), 1, -1, NULL, 1 /* TYMED_HGLOBAL */ };
    STGMEDIUM m = { 0 };
    char dir[512];
    const char *paste = getenv("WINSTUB_PASTE"), *state = getenv("WINSTUB_STATE");
    if (paste && *paste) snprintf(dir, sizeof dir, "%s", paste);
    else snprintf(dir, sizeof dir, "%s/paste", state && *state ? state : "/var/lib/pelrotec-winstub");
    if (get(obj, &f, &m) == 0 && m.data) {
        uint32_t count = *(uint32_t *)m.data;
        for (uint32_t i = 0; i < count; i++) {
            uint8_t *block = (uint8_t *)m.data + 4 + i * 592;
            char path[2048];
            size_t n = (size_t)snprintf(path, sizeof path, "%s/", dir);
            for (const char16_t *w = (const char16_t *)(block + 72); *w && n < sizeof path - 4; w++) {
                char16_t c = *w == '\\' ? '/' : *w; /* UTF-16 to UTF-8; names stay in the BMP */
                if (c < 0x80) path[n++] = (char)c;
                else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
                else { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
            }
            path[n] = 0;
            make_dirs(path);
            if (*(uint32_t *)(block + 36) & 0x10) { mkdir(path, 0755); continue; } /* FILE_ATTRIBUTE_DIRECTORY */
            FORMATETC c = { RegisterClipboardFormatW(u"FileContents"), 1, (int32_t)i, NULL, 4 /* TYMED_ISTREAM */ };
            STGMEDIUM s = { 0 };
            FILE *out;
            if (get(obj, &c, &s) != 0 || !s.data || !(out = fopen(path, "wb"))) continue;
            COMOBJ *stream = s.data;
            uint8_t buf[65536];
            uint32_t got;
            while (((ReadFn)stream->vtbl[3])(stream, buf, sizeof buf, &got) == 0 && got > 0) fwrite(buf, 1, got, out);
            fclose(out);
            ((RefFn)stream->vtbl[2])(stream);
        }
        free(m.data);
    }
    ((RefFn)obj->vtbl[2])(obj);
    return NULL;
}

int OleSetClipboard(void *dataObject) {
    pthread_t t;
    if (!dataObject) return 0;
    ((RefFn)((COMOBJ *)dataObject)->vtbl[1])(dataObject);
    if (pthread_create(&t, NULL, paste, dataObject) != 0) return (int)0x800401D0; /* CLIPBRD_E_CANT_OPEN */
    pthread_detach(t);
    return 0;
}
