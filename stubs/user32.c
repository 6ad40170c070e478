/* Stand-in for the Windows user32.dll calls of the programs and of the WebView2 WinForms control
   (ShowWindowAsync, SetForegroundWindow, BeginPaint, EndPaint). Mono's windows are X11 windows
   that the window calls can't reach, so they succeed without acting. BeginPaint validates the
   window's invalid area through Mono's own WinForms paint calls, as Windows does; the WebView2
   control, which has no browser here, has nothing to draw. */
#include <stdint.h>
#include <string.h>

typedef struct _MonoObject MonoObject;
extern void *mono_image_loaded(const char *name);
extern void *mono_class_from_name(void *image, const char *space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int count);
extern MonoObject *mono_runtime_invoke(void *method, void *obj, void **params, MonoObject **exc);
extern void *mono_object_unbox(MonoObject *obj);

typedef struct { void *hdc; int32_t erase; int32_t left, top, right, bottom; int32_t restore, incUpdate; uint8_t reserved[32]; } PaintStruct;

int ShowWindowAsync(void *window, int command) { return window != 0; }
int SetForegroundWindow(void *window) { return window != 0; }
void *BeginPaint(void *window, PaintStruct *paint)
{
  static void *create, *start, *end;
  memset(paint, 0, sizeof *paint);
  if (!create) {
    void *forms = mono_image_loaded("System.Windows.Forms");
    if (!forms) return 0;
    void *xplat = mono_class_from_name(forms, "System.Windows.Forms", "XplatUI");
    create = mono_class_get_method_from_name(mono_class_from_name(forms, "System.Windows.Forms", "Message"), "Create", 4);
    start = mono_class_get_method_from_name(xplat, "PaintEventStart", 3);
    end = mono_class_get_method_from_name(xplat, "PaintEventEnd", 4);
    if (!create || !start || !end) { create = 0; return 0; }
  }
  MonoObject *exc = 0;
  int32_t id = 15; /* WM_PAINT */
  void *zero = 0; uint8_t client = 1;
  void *message[] = { &window, &id, &zero, &zero };
  MonoObject *boxed = mono_runtime_invoke(create, 0, message, &exc);
  if (exc || !boxed) return 0;
  void *msg = mono_object_unbox(boxed);
  void *begin[] = { msg, &window, &client };
  MonoObject *args = mono_runtime_invoke(start, 0, begin, &exc);
  if (exc) return 0;
  void *finish[] = { msg, &window, &client, args };
  mono_runtime_invoke(end, 0, finish, &exc);
  return 0;
}
int EndPaint(void *window, const PaintStruct *paint) { return 1; }
