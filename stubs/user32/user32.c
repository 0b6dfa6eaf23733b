/* A plain stand-in for Windows' user32.dll: the six calls that src/Native.cs declares, built as libuser32.so. */
#include <stddef.h>

int SetWindowDisplayAffinity(void *h, unsigned affinity) { return 1; }
int SetProcessDpiAwarenessContext(void *value) { return 1; }
int SetProcessDPIAware(void) { return 1; }
void *FindWindow(const void *cls, const void *title) { return NULL; }
int SetForegroundWindow(void *h) { return 1; }
int ShowWindow(void *h, int cmd) { return 1; }
