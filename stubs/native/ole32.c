/* Stand-in for Windows' ole32/shell32 under Mono: COM security and OLE start-up succeed; there is
 * no shell here to paste virtual files, so the clipboard refuses them and the program logs it. */
#include <stdint.h>

int CoInitializeSecurity(void *sd, int cAuth, void *auth, void *reserved, uint32_t authn, uint32_t imp, void *list, uint32_t caps, void *reserved3) { return 0; }
int OleInitialize(void *reserved) { return 0; }
int OleSetClipboard(void *dataObject) { return (int)0x800401D0; /* CLIPBRD_E_CANT_OPEN */ }
void ReleaseStgMedium(void *medium) { }
int SHCreateStdEnumFmtEtc(unsigned count, const void *formats, void **enumerator) { return (int)0x80004001; /* E_NOTIMPL */ }
