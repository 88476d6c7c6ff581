/*
 * Stand-in for the native branding library (a renderer of the host's brand art, not rebuilt here).
 * GetImage gives a blank cx x cy placeholder icon; under Mono an icon handle is a libgdiplus image,
 * so the placeholder is a transparent 32-bit ARGB bitmap made by libgdiplus. UpdatePinProperty has
 * no taskbar to talk to and reports success.
 */
#include <stddef.h>

typedef void GpBitmap;
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format,
                                     unsigned char *scan0, GpBitmap **bitmap);

#define PixelFormat32bppARGB 0x0026200A

void *GetImage(int imageType, int cx, int cy)
{
    GpBitmap *bitmap = NULL;
    (void)imageType;
    if (cx <= 0) cx = 32;
    if (cy <= 0) cy = 32;
    if (GdipCreateBitmapFromScan0(cx, cy, 0, PixelFormat32bppARGB, NULL, &bitmap) != 0)
        return NULL;
    return bitmap;
}

int UpdatePinProperty(void *hWnd, const unsigned short *appUserModelId)
{
    (void)hWnd;
    (void)appUserModelId;
    return 0;
}
