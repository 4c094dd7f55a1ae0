/* Stand-in for user32.dll's PrintWindow, which Mono does not have. Built as libuser32.so and
 * found through LD_LIBRARY_PATH. Under Mono the window handle is the X window id and, under
 * libgdiplus, the HDC from Graphics.GetHdc() is the GpGraphics itself: the HDC is released, the
 * window's current X image is drawn into that Graphics as 32bpp ARGB with alpha set, and the HDC
 * is taken again for the caller to release. Windows' PrintWindow has the window render its full
 * content at once; here the paints that Mono still has queued are run first, through
 * Application.DoEvents of the Mono runtime this library is loaded into. */
#include <stdint.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

int GdipReleaseDC(void *graphics, void *hdc);
int GdipGetDC(void *graphics, void **hdc);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDisposeImage(void *image);

void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

#define PixelFormat32bppARGB 0x26200A

static int ignore(Display *display, XErrorEvent *error) { return 0; }

int PrintWindow(unsigned long hwnd, void *hdc, unsigned flags)
{
    Display *display = XOpenDisplay(NULL);
    XWindowAttributes a;
    XImage *image = NULL;
    void *bitmap, *again;
    int ok = 0, x, y;
    if (!display) return 0;
    void *forms = mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", "Application");
    void *doEvents = mono_class_get_method_from_name(forms, "DoEvents", 0);
    for (x = 0; x < 3; x++)
    {
        XSync(display, False);
        mono_runtime_invoke(doEvents, NULL, NULL, NULL);
        usleep(50000);
    }
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(ignore);
    if (XGetWindowAttributes(display, hwnd, &a))
        image = XGetImage(display, hwnd, 0, 0, a.width, a.height, AllPlanes, ZPixmap);
    XSetErrorHandler(old);
    if (image && image->bits_per_pixel == 32)
    {
        for (y = 0; y < image->height; y++)
            for (x = 0; x < image->width; x++)
                ((uint32_t *)(image->data + y * image->bytes_per_line))[x] |= 0xFF000000u;
        GdipReleaseDC(hdc, hdc);
        if (GdipCreateBitmapFromScan0(image->width, image->height, image->bytes_per_line, PixelFormat32bppARGB, (unsigned char *)image->data, &bitmap) == 0)
        {
            ok = GdipDrawImageI(hdc, bitmap, 0, 0) == 0;
            GdipDisposeImage(bitmap);
        }
        GdipGetDC(hdc, &again);
    }
    if (image) XDestroyImage(image);
    XCloseDisplay(display);
    return ok;
}
