/* Stand-in for Windows' gdi32 under Mono: what RemoteView paints with. The HDC that Mono's
 * Graphics.GetHdc() hands out is libgdiplus' GpGraphics, so the DIB is drawn through GDI+. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount; uint32_t biCompression, biSizeImage; int32_t x, y; uint32_t used, important; } BITMAPINFOHEADER;
int GdipReleaseDC(void *graphics, void *hdc);
int GdipGetDC(void *graphics, void **hdc);
int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, const void *scan0, void **bitmap);
int GdipImageRotateFlip(void *image, int type);
int GdipSetInterpolationMode(void *graphics, int mode);
int GdipDrawImageRectRectI(void *graphics, void *image, int dx, int dy, int dw, int dh, int sx, int sy, int sw, int sh, int unit, void *attrs, void *cb, void *data);
int GdipDisposeImage(void *image);

static int stretch_mode = 3;

int SetStretchBltMode(void *hdc, int mode) { int old = stretch_mode; stretch_mode = mode; return old; }

/* The brush origin only matters to GDI's HALFTONE dithering; GDI+ interpolates instead. */
int SetBrushOrgEx(void *hdc, int x, int y, void *prev) { return 1; }

int StretchDIBits(void *hdc, int xd, int yd, int wd, int hd, int xs, int ys, int ws, int hs,
                  const void *bits, const BITMAPINFOHEADER *bmi, unsigned usage, unsigned rop) {
    if (!bmi || bmi->biBitCount != 32) return 0;
    void *bitmap = 0, *again = 0;
    int w = bmi->biWidth, h = abs(bmi->biHeight);
    GdipReleaseDC(hdc, hdc);
    int ok = GdipCreateBitmapFromScan0(w, h, w * 4, 0x00022009 /* 32bppRGB */, bits, &bitmap) == 0;
    if (ok) {
        if (bmi->biHeight > 0) GdipImageRotateFlip(bitmap, 6 /* RotateNoneFlipY */);
        GdipSetInterpolationMode(hdc, stretch_mode == 4 ? 6 /* HighQualityBilinear */ : 5 /* NearestNeighbor */);
        ok = GdipDrawImageRectRectI(hdc, bitmap, xd, yd, wd, hd, xs, ys, ws, hs, 2 /* UnitPixel */, 0, 0, 0) == 0;
        GdipDisposeImage(bitmap);
    }
    GdipGetDC(hdc, &again);
    return ok ? hs : 0;
}
